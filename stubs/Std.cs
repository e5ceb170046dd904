// Stand-in for the C++ standard library and the JSON reader's types: the strings, iterators, deques and
// exceptions that the module takes apart by offset, laid out as those offsets say, and the library
// functions it calls on them. Memory comes from the heap of Windows.cs.
using System;
using System.Runtime.InteropServices;

namespace std
{
	internal unsafe struct _Container_base_aux
	{
		internal _Aux_cont* aux;
	}

	internal unsafe struct _Iterator_base_secure
	{
		internal _Container_base_aux* container;
	}

	internal struct _Aux_cont
	{
	}

	// A string: its text, a heap copy, or null while never assigned.
	internal unsafe struct bw
	{
		internal sbyte* text;
	}

	[StructLayout(LayoutKind.Explicit)]
	internal struct logic_error
	{
		[FieldOffset(12)] internal bw message;
	}

	[StructLayout(LayoutKind.Explicit)]
	internal struct runtime_error
	{
		[FieldOffset(12)] internal bw message;
	}

	// A string iterator: its container, then the character it points at.
	internal unsafe struct bq
	{
		internal _Container_base_aux* container;
		internal sbyte* ptr;
	}

	internal struct ai
	{
		internal bq iterator;
	}

	// A deque of JSON value pointers: blocks of elements, found through a map of block pointers.
	[StructLayout(LayoutKind.Explicit)]
	internal unsafe struct dx
	{
		[FieldOffset(0)] internal _Aux_cont* aux;
		[FieldOffset(16)] internal Json.Value*** map;
		[FieldOffset(24)] internal uint mapSize;
		[FieldOffset(28)] internal uint count;
	}

	[StructLayout(LayoutKind.Explicit)]
	internal unsafe struct dy
	{
		[FieldOffset(0)] internal _Aux_cont* aux;
		[FieldOffset(16)] internal Json.Reader.ErrorInfo** map;
		[FieldOffset(24)] internal uint mapSize;
		[FieldOffset(28)] internal uint count;
	}

	internal struct cm
	{
		internal dx c;
	}

	internal unsafe struct el { internal _Aux_cont* aux; }
	internal unsafe struct en { internal _Aux_cont* aux; }
	internal unsafe struct eq { internal _Aux_cont* aux; }
	internal unsafe struct em { internal _Aux_cont* aux; }
	internal unsafe struct eo { internal _Aux_cont* aux; }
	internal unsafe struct er { internal _Aux_cont* aux; }

	// Allocators hold no state.
	internal struct ew { }
	internal struct ex { }
	internal struct fb { }
	internal struct fc { }
	internal struct fg { }
}

namespace Json
{
	internal struct Value
	{
	}

	internal struct Reader
	{
		internal struct ErrorInfo
		{
		}
	}
}

internal partial class Module1
{
	static unsafe sbyte* emptyText;

	internal static unsafe sbyte* cbb(std.bw* s)
	{
		if (s->text != null)
		{
			return s->text;
		}
		if (emptyText == null)
		{
			emptyText = (sbyte*)@new(1u);
		}
		return emptyText;
	}

	internal static unsafe void cax(std.bw* s, sbyte* text)
	{
		uint size = strlen(text) + 1;
		sbyte* copy = (sbyte*)cbu(size);
		Buffer.MemoryCopy(text, copy, size, size);
		cbx(s->text);
		s->text = copy;
	}

	internal static unsafe sbyte* ayf(std.bq* c)
	{
		return c->ptr;
	}

	internal static unsafe void ayh(std.bq* c, int offset)
	{
		c->ptr += offset;
	}

	internal static unsafe void axt(std.dx* c)
	{
		std.ex blocks = default;
		std.fb maps = default;
		for (uint i = 0; i < c->mapSize; i++)
		{
			if (c->map[i] != null)
			{
				// Four pointers a block, as in the 32-bit library.
				DeallocateValuePointers(&blocks, c->map[i], 4u);
			}
		}
		if (c->map != null)
		{
			DeallocateValueBlocks(&maps, c->map, c->mapSize);
		}
		c->map = null;
		c->mapSize = 0;
		c->count = 0;
		DestroyEl((std.el*)c);
	}

	internal static unsafe void aya(std.eq* c)
	{
		std.ew allocator = default;
		DeallocateAuxCont(&allocator, c->aux, 1u);
		c->aux = null;
	}

	internal static unsafe void ayc(std.er* c)
	{
		aya((std.eq*)c);
	}

	// The map elements are plain pointers, so destroying one does nothing.
	internal static unsafe void azc(Json.Value*** element)
	{
	}

	internal static unsafe void azd(Json.Reader.ErrorInfo** element)
	{
	}

	internal static float ayy(float x, int y)
	{
		return (float)Math.Pow(x, y);
	}
}
