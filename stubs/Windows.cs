// Stand-in for the Windows API and the C++ runtime's heap and COM support: new/delete, BSTRs, VARIANTs,
// the code page conversions and the interlocked counters, done here over one low memory region and .NET.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal partial class Module1
{
	// The module keeps pointers in 32-bit ints, so every block comes from one region mapped below 2 GB.
	const int HeapSize = 64 << 20;
	static nint heapNext, heapEnd;
	// Blocks not yet deleted; blocks are never reused, so a freed one stays out of this set.
	internal static readonly HashSet<nint> LiveBlocks = new HashSet<nint>();

	[DllImport("libc")]
	static extern nint mmap(nint address, nuint length, int protection, int flags, int fd, nint offset);

	static nint MapLowRegion()
	{
		// Read and write; MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, so a hint that is taken fails
		// and the next one up is tried.
		for (nint hint = 0x10000000; hint + HeapSize <= 0x80000000; hint += HeapSize)
		{
			if (mmap(hint, HeapSize, 3, 0x100022, -1, 0) == hint)
			{
				return hint;
			}
		}
		throw new OutOfMemoryException("no free region below 2 GB");
	}

	internal static unsafe void* @new(uint size)
	{
		lock (LiveBlocks)
		{
			if (heapNext == 0)
			{
				heapNext = MapLowRegion();
				heapEnd = heapNext + HeapSize;
			}
			// 16-byte steps, at least one, so each block has its own address; the mapping is zero-filled.
			long step = Math.Max(16, (size + 15L) & ~15L);
			if (step > heapEnd - heapNext)
			{
				throw new OutOfMemoryException();
			}
			nint block = heapNext;
			heapNext += (nint)step;
			LiveBlocks.Add(block);
			return (void*)block;
		}
	}

	internal static unsafe void delete(void* block)
	{
		lock (LiveBlocks)
		{
			LiveBlocks.Remove((nint)block);
		}
	}

	internal static unsafe void* cbu(uint size)
	{
		return @new(size);
	}

	internal static unsafe void cbx(void* block)
	{
		delete(block);
	}

	internal static unsafe uint strlen(sbyte* text)
	{
		uint length = 0;
		while (text[length] != 0)
		{
			length++;
		}
		return length;
	}

	internal static void Sleep(uint milliseconds)
	{
		Thread.Sleep((int)milliseconds);
	}

	internal static unsafe int InterlockedIncrement(int* value)
	{
		return Interlocked.Increment(ref *value);
	}

	internal static unsafe int InterlockedDecrement(int* value)
	{
		return Interlocked.Decrement(ref *value);
	}

	// Code page 0 (ANSI) is Windows-1252 and 1 (OEM) is 437.
	static Encoding CodePage(uint codePage)
	{
		int number = codePage == 0 ? 1252 : codePage == 1 ? 437 : (int)codePage;
		return CodePagesEncodingProvider.Instance.GetEncoding(number) ?? Encoding.GetEncoding(number);
	}

	// A length of -1 takes the text up to and with its terminator; an output length of 0 asks for the size.
	internal static unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* text, int length, char* wide, int wideLength)
	{
		if (length == -1)
		{
			length = (int)strlen(text) + 1;
		}
		Encoding encoding = CodePage(codePage);
		int count = encoding.GetCharCount((byte*)text, length);
		if (wideLength == 0)
		{
			return count;
		}
		if (count > wideLength)
		{
			return 0;
		}
		return encoding.GetChars((byte*)text, length, wide, wideLength);
	}

	// Unmappable characters take .NET's best fit, else '?'; defaultChar and usedDefaultChar are not used.
	internal static unsafe int WideCharToMultiByte(uint codePage, uint flags, char* wide, int wideLength, sbyte* text, int length, UIntPtr defaultChar, int* usedDefaultChar)
	{
		if (wideLength == -1)
		{
			wideLength = new string(wide).Length + 1;
		}
		Encoding encoding = CodePage(codePage);
		int count = encoding.GetByteCount(wide, wideLength);
		if (length == 0)
		{
			return count;
		}
		if (count > length)
		{
			return 0;
		}
		return encoding.GetBytes(wide, wideLength, (byte*)text, length);
	}

	// A BSTR is its length in bytes, the text and a terminator; its handle points at the text.
	static unsafe int NewBstr(char* text, int length)
	{
		int* block = (int*)@new((uint)(length * 2 + 6));
		*block = length * 2;
		Buffer.MemoryCopy(text, block + 1, length * 2, length * 2);
		return (int)(block + 1);
	}

	internal static unsafe int SysAllocString(char* text)
	{
		return text == null ? 0 : NewBstr(text, new string(text).Length);
	}

	internal static unsafe uint SysStringLen(int bstr)
	{
		return bstr == 0 ? 0u : (uint)(((int*)bstr)[-1] / 2);
	}

	internal static unsafe void SysFreeString(int bstr)
	{
		if (bstr != 0)
		{
			delete((int*)bstr - 1);
		}
	}

	// Narrow text to a new BSTR, through the ANSI code page.
	internal static unsafe int cbt(sbyte* text)
	{
		if (text == null)
		{
			return 0;
		}
		string wide = new string(text, 0, (int)strlen(text), CodePage(0));
		fixed (char* chars = wide)
		{
			return NewBstr(chars, wide.Length);
		}
	}

	// A BSTR to a new narrow copy from cbu, through the ANSI code page.
	internal static unsafe int cbs(int bstr)
	{
		if (bstr == 0)
		{
			return 0;
		}
		byte[] bytes = CodePage(0).GetBytes(new string((char*)bstr, 0, (int)SysStringLen(bstr)));
		byte* text = (byte*)cbu((uint)bytes.Length + 1);
		Marshal.Copy(bytes, 0, (nint)text, bytes.Length);
		return (int)text;
	}

	internal static unsafe void VariantInit(tagVARIANT* variant)
	{
		*variant = default;
	}

	// Known types are those whose value the variant holds itself, vt 0..8, 10, 11 and 16..23; a VT_BSTR
	// (8) gets its own copy of the string.
	internal static unsafe int VariantCopy(tagVARIANT* destination, tagVARIANT* source)
	{
		VariantInit(destination);
		if (source->vt >= 24 || ((0xFF0DFF >> source->vt) & 1) == 0)
		{
			return unchecked((int)0x80020008);
		}
		*destination = *source;
		if (source->vt == 8 && source->bstrVal != 0)
		{
			destination->bstrVal = NewBstr((char*)source->bstrVal, (int)SysStringLen(source->bstrVal));
		}
		return 0;
	}

	internal static void _com_issue_error(int hr)
	{
		throw new COMException("HRESULT 0x" + hr.ToString("X8"), hr);
	}
}

internal unsafe struct _bstr_t
{
	internal Data_t* m_Data;

	// The BSTR at +0, its narrow copy at +4 and the reference count at +8, each kept in 32 bits.
	internal struct Data_t
	{
		internal int bstr;
		internal int text;
		internal int count;
	}
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct tagVARIANT
{
	[FieldOffset(0)] internal ushort vt;
	[FieldOffset(8)] internal long llVal;
	[FieldOffset(8)] internal int bstrVal;
}

internal struct _variant_t
{
	internal tagVARIANT variant;
}

internal struct HWND__
{
}
