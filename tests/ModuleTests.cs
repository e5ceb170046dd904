/*
 * Each test sets up registers or builds structures in heap blocks, calls the module's helpers, and
 * then checks the returned values, the register map, or whether blocks are still in LiveBlocks.
 * Every test reads and writes the same static register map and fields, so parallel runs are turned
 * off for the whole assembly and the constructor resets that state. Text and structures that the
 * module dereferences are put in the module's heap through Narrow or @new, never in managed
 * memory.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The module's state is static, so each test starts from a camera with no register written.
public unsafe class ModuleTests
{
	/// <summary>
	/// xUnit makes a new instance for each fact, so this runs before every test.
	/// </summary>
	public ModuleTests()
	{
		Module1.Registers.Clear();
		// These are the fields later tests depend on: afv is the device that SetVideoProcAmp keys
		// its entries by, and bWait decides whether a timer tick recounts anything.
		Module1.nTmpIdx = 0;
		Module1.afv = 0;
		Module1.bWait = false;
		Module1.f890Rate = 0;
	}

	// A C string in the module's heap, below 2 GB as the module's pointers need.
	static sbyte* Narrow(params byte[] bytes)
	{
		// No terminator is written. The spare byte is already zero because the mapping starts
		// zero-filled and blocks are never reused.
		sbyte* text = (sbyte*)Module1.cbu((uint)bytes.Length + 1);
		Marshal.Copy(bytes, 0, (nint)text, bytes.Length);
		return text;
	}

	/// <summary>
	/// Copies a fixed count of bytes, so an expected array can include the terminator.
	/// </summary>
	static byte[] Bytes(sbyte* text, int count)
	{
		return new ReadOnlySpan<byte>(text, count).ToArray();
	}

	[Fact]
	public void BstrIsSharedAndFreedWithItsLastHolder()
	{
		var data = (_bstr_t.Data_t*)Module1.AllocateBstrData((uint)sizeof(_bstr_t.Data_t));
		fixed (char* text = "Caf\u00e9")
		{
			Module1.InitBstrData(data, text);
		}
		_bstr_t first = new _bstr_t { m_Data = data }, second = default;
		// The copy shares the same Data_t instead of making a new one, so the reference count goes
		// to 2.
		Module1.CopyBstr(&second, &first);
		Assert.Equal(2, data->count);
		Assert.Equal(4u, Module1.BstrLength(&second));
		Assert.Equal("Caf\u00e9", new string(Module1.BstrToWideString(&second)));
		sbyte* narrow = Module1.GetBstrDataString(data);
		// The narrow copy goes through code page 1252, where é is the single byte 0xE9.
		Assert.Equal(new byte[] { 0x43, 0x61, 0x66, 0xE9, 0 }, Bytes(narrow, 5));
		// The BSTR handle points at the text. Its block starts 4 bytes earlier, at the length
		// prefix, and that block address is what LiveBlocks holds.
		nint bstr = data->bstr - 4;

		// The first release only lowers the count. The last one frees the Data_t, the BSTR block
		// and the narrow copy.
		Module1.FreeBstr(&first);
		Assert.Contains((nint)data, Module1.LiveBlocks);
		Module1.FreeBstr(&second);
		Assert.DoesNotContain((nint)data, Module1.LiveBlocks);
		Assert.DoesNotContain(bstr, Module1.LiveBlocks);
		Assert.DoesNotContain((nint)narrow, Module1.LiveBlocks);
		Assert.Equal(0u, Module1.BstrLength(&second));
	}

	[Fact]
	public void BstrFromNullOrNarrowSource()
	{
		var data = (_bstr_t.Data_t*)Module1.AllocateBstrData((uint)sizeof(_bstr_t.Data_t));
		// A null wide source leaves the BSTR handle at 0. The same data is then filled again from
		// a narrow source, which is read through the ANSI code page.
		Module1.InitBstrData(data, (char*)null);
		Assert.Equal(0, data->bstr);
		Module1.InitBstrData(data, Narrow(0x43, 0x61, 0x66, 0xE9));
		_bstr_t text = new _bstr_t { m_Data = data };
		Assert.Equal("Caf\u00e9", new string(Module1.BstrToConstWideString(&text)));
	}

	[Fact]
	public void VariantCopyOwnsItsStringAndRaisesBadTypes()
	{
		_variant_t source = default, copy = default;
		// _variant_t holds only its tagVARIANT, so a pointer to it can be read as the variant
		// itself.
		var from = (tagVARIANT*)&source;
		var to = (tagVARIANT*)&copy;
		from->vt = 8;
		fixed (char* text = "lens")
		{
			from->bstrVal = Module1.SysAllocString(text);
		}
		Module1.CopyVariant(&copy, &source);
		Assert.Equal(8, to->vt);
		// VariantCopy makes a separate BSTR, so the two variants never share a string.
		Assert.NotEqual(from->bstrVal, to->bstrVal);
		Assert.Equal("lens", new string((char*)to->bstrVal));

		// 0x7FFF is at least 24, so VariantCopy fails with 0x80020008 and CopyVariant surfaces
		// that as a COMException. VariantCopy clears the destination before the type check, so vt
		// reads 0 afterwards.
		from->vt = 0x7FFF;
		COMException error = null;
		try
		{
			Module1.CopyVariant(&copy, &source);
		}
		catch (COMException e)
		{
			error = e;
		}
		Assert.Equal(unchecked((int)0x80020008), error?.HResult);
		Assert.Equal(0, to->vt);
		// S_FALSE is no failure.
		Module1.CheckComError(1);
	}

	[Fact]
	public void UIntAddAndMultLeaveTheResultOnOverflow()
	{
		uint result = 0;
		// 0xFFFFFFFE + 1 still fits and gives 0xFFFFFFFF. 0xFFFFFFFF + 2 wraps, returns -1 and
		// leaves the earlier result in place.
		Assert.Equal(0, Module1.UIntAdd(0xFFFFFFFEu, 1u, &result));
		Assert.Equal(0xFFFFFFFFu, result);
		Assert.Equal(-1, Module1.UIntAdd(0xFFFFFFFFu, 2u, &result));
		Assert.Equal(0xFFFFFFFFu, result);
		// 65536 × 65535 = 0xFFFF0000 fits, while 65536 × 65536 = 2^32 overflows and does not
		// change result.
		Assert.Equal(0, Module1.UIntMult(65536u, 65535u, &result));
		Assert.Equal(0xFFFF0000u, result);
		Assert.Equal(-1, Module1.UIntMult(65536u, 65536u, &result));
		Assert.Equal(0xFFFF0000u, result);
	}

	[Fact]
	public void FloatLogAndPow()
	{
		Assert.Equal(1f, Module1.log(MathF.E), 5);
		Assert.Equal(1.5f, Module1.pow(2.25f, 0.5f));
		// The int-exponent overload handles a negative power: 2^-3 = 0.125.
		Assert.Equal(0.125f, Module1.pow(2f, -3));
	}

	[Fact]
	public void RegisterWordsKeepTheirFields()
	{
		// The expected words show each field in its own bits. For example, 0x12 sits at bit 16
		// above the 0x34 data, and port 3 is shifted into bits 8 and up.
		Assert.Equal(0x934, Module1.EncodeRegister(0x34, 2, 1));
		Assert.Equal(0x1980, Module1.EncodeRegisterRead(0x80, 2, 1));
		Assert.Equal(0x5FF, Module1.EncodePortMask(1, 0xFF));
		Assert.Equal(0x120034, Module1.EncodeIndexData(0x12, 0x34));
		Assert.Equal(0x300, Module1.EncodePort(3));
	}

	[Fact]
	public void AdjointTimesMatrixIsDeterminantTimesIdentity()
	{
		// A row-major 4×4 matrix with determinant -25.
		float[] matrix = { 2, 0, 1, 3, 1, 1, 0, 2, 0, 3, 1, 1, 4, 0, 2, 1 };
		float[] adjoint = new float[16];
		fixed (float* m = matrix, a = adjoint)
		{
			Assert.Equal(-25f, Module1.Det(m), 4);
			Module1.Adjoint(m, a);
		}
		// Row r of the matrix times column c of the adjoint must give -25 on the diagonal and 0
		// elsewhere. A wrong sign or a transposed cofactor would break this.
		for (int r = 0; r < 4; r++)
		{
			for (int c = 0; c < 4; c++)
			{
				float sum = 0;
				for (int k = 0; k < 4; k++)
				{
					sum += matrix[r * 4 + k] * adjoint[k * 4 + c];
				}
				Assert.Equal(r == c ? -25f : 0f, sum, 4);
			}
		}
	}

	[Fact]
	public void TextConvertsThroughTheAnsiAndOemCodePages()
	{
		// Byte 0xE9 becomes U+00E9 through code page 1252. Wchar_tToString then encodes it back
		// into a different byte.
		char* wide = Module1.chr2wch(Narrow(0x43, 0x61, 0x66, 0xE9));
		Assert.Equal("Caf\u00e9", new string(wide));
		std.bw text = default;
		Module1.Wchar_tToString(&text, wide);
		// Code page 437 holds the letter at 0x82.
		Assert.Equal(new byte[] { 0x43, 0x61, 0x66, 0x82, 0 }, Bytes(Module1.cbb(&text), 5));
	}

	[Fact]
	public void ProductFamiliesByRange()
	{
		Assert.Equal(1, Module1.isAM4xxxSeries(2330));
		Assert.Equal(0, Module1.isAM4xxxSeries(2208));
		// 2477 and 2478 sit on either side of the boundary between the R4_2 and R4_3 ranges.
		Assert.Equal(1, Module1.isAM3xxxR4_2Series(2477));
		Assert.Equal(0, Module1.isAM3xxxR4_2Series(2478));
		Assert.Equal(1, Module1.isAM3xxxR4_3Series(2478));
		Assert.Equal(1, Module1.isAM4xxx_3Series(2322));
		Assert.Equal(0, Module1.isAM4xxx_2Series(2322));
		Assert.Equal(1, Module1.isEdof40(2440));
		Assert.Equal(0, Module1.isEdof50(2440));
		Assert.Equal(1, Module1.isAM7xxx_3Series(2424));
		Assert.Equal(1, Module1.AM7x15_AXI_Series(2424));
	}

	[Fact]
	public void SeriesVariantsReadThePicFlagsOfTheSelectedDevice()
	{
		Module1.GetAMR(3);
		// PIC register 128 picks the variant for the same product number. 0x04 matches neither the
		// _2 nor the _3 series, 0x06 matches the _2 series, and 0x02 matches the _3 series.
		Module1.Registers[(3, "PIC", 128u)] = 0x04;
		Module1.Registers[(3, "PIC", 132u)] = 0x11;
		Assert.Equal(0, Module1.isAF4xxx_2Series(2497));
		Assert.Equal(0, Module1.isAF4xxx_3Series(2497));
		// The check also keeps register 132's value in ul84, and later the flag value in ul80.
		Assert.Equal(0x11u, Module1.ul84);

		Module1.Registers[(3, "PIC", 128u)] = 0x06;
		Assert.Equal(1, Module1.isAF4xxx_2Series(2497));
		Assert.Equal(0, Module1.isAF4xxx_2Series(2503));
		Assert.Equal(1, Module1.isAF3xxx_2Series(2512));
		Assert.Equal(1, Module1.isAm4xx7_2Series(2528));
		Assert.Equal(0, Module1.isAm4xx7_3Series(2528));

		Module1.Registers[(3, "PIC", 128u)] = 0x02;
		Assert.Equal(1, Module1.isAF4xxx_3Series(2497));
		Assert.Equal(1, Module1.isAF3xxx_3Series(2516));
		Assert.Equal(0, Module1.isAF3xxx_3Series(2512));
		Assert.Equal(1, Module1.isAm4xx7_3Series(2534));
		Assert.Equal(1, Module1.isAF4xxxSeries(2500));
		Assert.Equal(2u, Module1.ul80);
	}

	[Fact]
	public void SetFlickerWritesEachFamilysRegisters()
	{
		Module1.nPid = 2400;
		// For product 2400, mode 2 writes 180 and 4 to 90x registers 15361 and 15360, and mode 0
		// writes 52 to 15361.
		Module1.SetFlicker(1, 2);
		Assert.Equal(180u, Module1.Registers[(1, "90x", 15361u)]);
		Assert.Equal(4u, Module1.Registers[(1, "90x", 15360u)]);
		Module1.SetFlicker(1, 0);
		Assert.Equal(52u, Module1.Registers[(1, "90x", 15361u)]);

		Module1.nPid = 2170;
		// Register 288 is read and rewritten. Starting from 0x1F3, mode 2 leaves 0xF2, and a later
		// mode 1 on product 2500 leaves 0xF3.
		Module1.Registers[(1, "88x", 288u)] = 0x1F3;
		Module1.SetFlicker(1, 2);
		Assert.Equal(0xF2u, Module1.ReadFrom88x(1, 288u));
		Module1.nPid = 2500;
		Module1.SetFlicker(1, 1);
		Assert.Equal(0xF3u, Module1.ReadFrom88x(1, 288u));

		Module1.nPid = 2520;
		Module1.SetFlicker(1, 2);
		Assert.Equal(153u, Module1.ReadFrom88x(1, 34u));
		Assert.Equal(2u, Module1.ReadFrom88x(1, 35u));

		// This range only sets the power-line property of the video device in use.
		int written = Module1.Registers.Count;
		// The ProcAmp entry is keyed by the selected video device, 2, not by the device 1 passed
		// in. The count shows that nothing else was written.
		Module1.nPid = 2530;
		Module1.SetVideoDeviceIndex(2);
		Module1.SetFlicker(1, 1);
		Assert.Equal(2u, Module1.Registers[(2, "ProcAmp", 13u)]);
		Assert.Equal(written + 1, Module1.Registers.Count);
	}

	[Fact]
	public void SetEFLCWritesQuadrantsOnlyWhenTheControllerAnswers()
	{
		// Register 131 reading 4 means the controller answers. Quadrant 0 goes to register 3, and
		// quadrant 3 overwrites the 31 in register 20.
		Module1.Registers[(0, "PIC", 131u)] = 4;
		Module1.Registers[(0, "PIC", 20u)] = 31;
		Module1.SetEFLC(0, 0, 9);
		Module1.SetEFLC(0, 3, 12);
		Assert.Equal(9u, Module1.ReadFromPIC(0, 3u));
		Assert.Equal(12u, Module1.ReadFromPIC(0, 20u));

		// Device 1 answers 5, so SetEFLC writes nothing and register 18 never appears.
		Module1.Registers[(1, "PIC", 131u)] = 5;
		Module1.SetEFLC(1, 1, 7);
		Assert.False(Module1.Registers.ContainsKey((1, "PIC", 18u)));
	}

	[Fact]
	public void TimerTicksRecountTheMagnificationOnlyWhileWaiting()
	{
		Module1.Registers[(0, "PIC", 133u)] = 220;
		Module1.Registers[(90, "PIC", 133u)] = 45;
		Module1.GetAMR(0);
		// While bWait is false a tick changes nothing, so the magnification still reads 0.
		Module1.Timer2AMRProc(null, 275u, 1u, 0u);
		Assert.Equal(0.0, Module1.GetAMR(0));

		Module1.bWait = true;
		Module1.Timer2AMRProc(null, 275u, 1u, 0u);
		Assert.Equal(220.0, Module1.GetAMR(-1));
		Module1.Timer2AMRProc(null, 275u, 1u, 0u);
		Assert.Equal(45.0, Module1.GetAMR(90));
	}

	[Fact]
	public void MicroTouchVideoDeviceAndFormat()
	{
		// A request of 1 returns and stores 1, and a request of 2 returns and stores 0.
		Assert.Equal(1, Module1.EnableMicroTouch(1));
		Assert.Equal(1, Module1.m_EnableMT);
		Assert.Equal(0, Module1.EnableMicroTouch(2));
		Assert.Equal(0, Module1.m_EnableMT);
		Module1.SetVideoDeviceIndex(5);
		Assert.Equal(5, Module1.GetVideoDeviceIndex());
		Assert.Equal(15, Module1.getFormat());
	}

	[Fact]
	public void IteratorsKnowTheirContainer()
	{
		// Two separate blocks give two distinct containers. The default iterator has a null
		// container.
		var first = (std._Container_base_aux*)Module1.@new((uint)sizeof(std._Container_base_aux));
		var second = (std._Container_base_aux*)Module1.@new((uint)sizeof(std._Container_base_aux));
		std._Iterator_base_secure a = new std._Iterator_base_secure { container = first }, b = a, other = a, none = default;
		other.container = second;
		Assert.True(Module1.SameContainer(&a, &b));
		Assert.False(Module1.SameContainer(&a, &other));
		Assert.True(Module1.HasContainer(&a));
		Assert.False(Module1.HasContainer(&none));
	}

	[Fact]
	public void ErrorsGiveTheirMessages()
	{
		var logic = (std.logic_error*)Module1.@new((uint)sizeof(std.logic_error));
		var runtime = (std.runtime_error*)Module1.@new((uint)sizeof(std.runtime_error));
		// A new block is zero-filled, so the message starts unset and its text is empty.
		Assert.Equal(0, *Module1.LogicErrorWhat(logic));
		// cax copies the text into a new heap block and frees the one it held before.
		Module1.cax(&logic->message, Narrow("bad index"u8.ToArray()));
		Module1.cax(&runtime->message, Narrow("no device"u8.ToArray()));
		Assert.Equal("bad index\0"u8.ToArray(), Bytes(Module1.LogicErrorWhat(logic), 10));
		Assert.Equal("no device\0"u8.ToArray(), Bytes(Module1.RuntimeErrorWhat(runtime), 10));
	}

	[Fact]
	public void StringIteratorAdvances()
	{
		std.ai iterator = default;
		iterator.iterator.ptr = Narrow("focus"u8.ToArray());
		// Advancing two characters through "focus" lands on 'c'.
		Assert.Equal((sbyte)'c', *Module1.GetCString(Module1.AdvanceBy(&iterator, 2)));
	}

	[Fact]
	public void DestroyCmFreesBlocksMapAndAuxContainer()
	{
		var stack = (std.cm*)Module1.@new((uint)sizeof(std.cm));
		std.dx* deque = &stack->c;
		deque->aux = (std._Aux_cont*)Module1.@new(4u);
		// The map has eight block slots and only slot 1 in use. Destruction must free that block,
		// the map and the aux container, and null out both pointers.
		deque->mapSize = 8;
		deque->map = (Json.Value***)Module1.@new(8u * (uint)sizeof(nint));
		deque->map[1] = (Json.Value**)Module1.@new(4u * (uint)sizeof(nint));
		deque->count = 1;
		nint[] blocks = { (nint)deque->aux, (nint)deque->map, (nint)deque->map[1] };
		Assert.False(Module1.IsEmptyDx(deque));

		Module1.DestroyCm(stack);
		Assert.True(Module1.IsEmptyDx(deque));
		Assert.True(deque->aux == null && deque->map == null);
		foreach (nint block in blocks)
		{
			Assert.DoesNotContain(block, Module1.LiveBlocks);
		}
	}

	[Fact]
	public void DestroyEmFreesItsAuxContainer()
	{
		// DestroyEm frees the aux block, and IsEmptyDy looks only at count.
		std.em part = new std.em { aux = (std._Aux_cont*)Module1.@new(4u) };
		nint aux = (nint)part.aux;
		Module1.DestroyEm(&part);
		Assert.DoesNotContain(aux, Module1.LiveBlocks);

		std.dy errors = default;
		Assert.True(Module1.IsEmptyDy(&errors));
		errors.count = 2;
		Assert.False(Module1.IsEmptyDy(&errors));
	}
}
