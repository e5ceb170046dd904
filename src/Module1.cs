/*
 * Static helpers for a native camera-control layer. Product-id range tests pick a camera series,
 * and several of them also refresh ul80 and ul84 from PIC registers 128 and 132 of device nTmpIdx.
 * SetFlicker and SetEFLC send a setting to 90x, 88x or FLC registers, or to SetVideoProcAmp,
 * depending on the product id. GetAMR picks the device that later Count890Rate calls read, and
 * Timer2AMRProc repeats that read while bWait is set. The rest are reference-counted BSTR wrapper
 * helpers, overflow-checked unsigned arithmetic, register-word encoders, and a 4x4 float
 * determinant and adjoint built from 3x3 minors.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
	// Product id of the camera in use; its caller sets it.
	internal static int nPid;
	// Device whose PIC registers the series checks and Count890Rate read.
	internal static int nTmpIdx;
	// Last readings of PIC registers 128 and 132.
	internal static uint ul80, ul84;
	// Video device in use; SetVideoProcAmp acts on it.
	internal static int afv;
	/// <summary>
	/// EnableMicroTouch writes this field, always as 1 or 0.
	/// </summary>
	internal static int m_EnableMT;
	// Last magnification reading; while bWait is true, timer ticks recount it.
	internal static double f890Rate;
	/// <summary>
	/// Timer2AMRProc checks this on every tick; while it is false, ticks leave f890Rate unchanged.
	/// </summary>
	internal static bool bWait;

	/// <summary>
	/// Overwrites f890Rate with a fresh read each time it is called. The uint register value widens
	/// to double, so f890Rate only ever holds whole numbers.
	/// </summary>
	internal static void Count890Rate()
	{
		// The magnification of device nTmpIdx is a whole number in PIC register 133.
		f890Rate = ReadFromPIC(nTmpIdx, 133u);
	}

	/// <summary>
	/// Leaves c as it is and copies nothing from _Right; it returns c so that chained assignment
	/// yields the left operand.
	/// </summary>
	[SpecialName]
	internal static unsafe std._Container_base_aux* AssignContainerBase(std._Container_base_aux* c, std._Container_base_aux* _Right)
	{
		return c;
	}

	/// <summary>
	/// Has nothing to release.
	/// </summary>
	internal static unsafe void DestroyContainerBase(std._Container_base_aux* c)
	{
	}

	/// <summary>
	/// Compares the first int of each iterator; two iterators on the same container hold equal
	/// values there.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SameContainer(std._Iterator_base_secure* c, std._Iterator_base_secure* _Other)
	{
		return *(int*)c == *(int*)_Other;
	}

	/// <summary>
	/// A nonzero first int means the iterator is attached to a container.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasContainer(std._Iterator_base_secure* c)
	{
		return *(int*)c != 0;
	}

	/// <summary>
	/// Hands the member 12 bytes into the exception object to cbb and returns its result;
	/// RuntimeErrorWhat uses the same offset.
	/// </summary>
	internal static unsafe sbyte* LogicErrorWhat(std.logic_error* c)
	{
		return cbb((std.bw*)((nint)c + 12));
	}

	internal static unsafe sbyte* RuntimeErrorWhat(std.runtime_error* c)
	{
		return cbb((std.bw*)((nint)c + 12));
	}

	/// <summary>
	/// Only negative HRESULTs count as failures, so a positive status such as 1 passes without
	/// raising.
	/// </summary>
	internal static void CheckComError(int hr)
	{
		if (hr < 0)
		{
			_com_issue_error(hr);
		}
	}

	/// <summary>
	/// Unsigned addition wraps, and a wrapped sum is always smaller than the addend. Example:
	/// 0xFFFFFFFF + 2 wraps to 1, which is less than 2, so the method returns -1 and leaves
	/// *puResult untouched. On success it returns 0.
	/// </summary>
	internal static unsafe int UIntAdd(uint uAugend, uint uAddend, uint* puResult)
	{
		int result;
		if (uAugend + uAddend < uAddend)
		{
			result = -1;
		}
		else
		{
			*(int*)puResult = (int)(uAugend + uAddend);
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// The product is formed in 64 bits, so it cannot wrap before the check. Example: 65536 * 65536
	/// = 2^32 exceeds uint.MaxValue, so the method returns -1 and *puResult is not written.
	/// </summary>
	internal static unsafe int UIntMult(uint uMultiplicand, uint uMultiplier, uint* puResult)
	{
		int result;
		ulong num = (ulong)uMultiplicand * (ulong)uMultiplier;
		if (num <= uint.MaxValue)
		{
			*puResult = (uint)num;
			result = 0;
		}
		else
		{
			result = -1;
		}
		return result;
	}

	/// <summary>
	/// Copies the Data_t pointer and adds a reference, so both wrappers share one Data_t and each
	/// must later go through FreeBstr.
	/// </summary>
	[SpecialName]
	internal static unsafe _bstr_t* CopyBstr(_bstr_t* c, _bstr_t* s)
	{
		*(int*)c = *(int*)s;
		AddRefBstr(c);
		return c;
	}

	internal static unsafe void DestroyBstr(_bstr_t* c)
	{
		FreeBstr(c);
	}

	/// <summary>
	/// A wrapper with no Data_t yields null; otherwise the result is the wide string stored in the
	/// first field of Data_t. BstrToConstWideString works the same way.
	/// </summary>
	internal static unsafe char* BstrToWideString(_bstr_t* c)
	{
		int num;
		if (*(int*)c == 0)
		{
			num = 0;
		}
		else
		{
			num = *(int*)GetBstrDataWideString(*(_bstr_t.Data_t**)c);
		}
		char* result = (char*)num;
		return result;
	}

	internal static unsafe char* BstrToConstWideString(_bstr_t* c)
	{
		int num;
		if (*(int*)c == 0)
		{
			num = 0;
		}
		else
		{
			num = *(int*)GetBstrDataWideString(*(_bstr_t.Data_t**)c);
		}
		char* result = (char*)num;
		return result;
	}

	/// <summary>
	/// Returns 0 for a wrapper with no Data_t and never dereferences null.
	/// </summary>
	internal static unsafe uint BstrLength(_bstr_t* c)
	{
		uint result = ((*(int*)c != 0) ? BstrDataLength(*(_bstr_t.Data_t**)c) : 0u);
		return result;
	}

	internal static unsafe void AddRefBstr(_bstr_t* c)
	{
		if (*(int*)c != 0)
		{
			AddRefBstrData(*(_bstr_t.Data_t**)c);
		}
	}

	/// <summary>
	/// Drops one reference, then clears the pointer, so a second call on the same wrapper does
	/// nothing.
	/// </summary>
	internal static unsafe void FreeBstr(_bstr_t* c)
	{
		if (*(int*)c != 0)
		{
			ReleaseBstrData(*(_bstr_t.Data_t**)c);
			*(int*)c = 0;
		}
	}

	/// <summary>
	/// Data_t layout: the wide string at offset 0, a cached narrow string at offset 4 (0 means not
	/// built yet) and the reference count at offset 8, which starts at 1 for the creating wrapper.
	/// </summary>
	internal static unsafe _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* c, sbyte* s)
	{
		*(int*)((nint)c + 4) = 0;
		*(int*)((nint)c + 8) = 1;
		*(int*)c = cbt(s);
		return c;
	}

	internal static unsafe _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* c, char* s)
	{
		*(int*)((nint)c + 4) = 0;
		*(int*)((nint)c + 8) = 1;
		*(int*)c = SysAllocString(s);
		// SysAllocString also returns null for null input, so the error is raised only when a
		// non-null source string failed to allocate.
		if (*(int*)c == 0 && s != null)
		{
			_com_issue_error(-2147024882);
		}
		_bstr_t.Data_t* result = c;
		return result;
	}

	/// <summary>
	/// The count is incremented atomically, and the returned value is read back from the field
	/// afterwards.
	/// </summary>
	internal static unsafe uint AddRefBstrData(_bstr_t.Data_t* c)
	{
		InterlockedIncrement((int*)((nint)c + 8));
		uint result = (uint)(*(int*)((nint)c + 8));
		return result;
	}

	internal unsafe static uint ReleaseBstrData(_bstr_t.Data_t* c)
	{
		// Deletion depends on the value InterlockedDecrement itself returns, so only the call that
		// takes the count to zero frees the block. Example: a count of 2 drops to 1 and the block
		// stays; a count of 1 drops to 0 and the strings and block are freed.
		uint count = (uint)InterlockedDecrement((int*)((nint)c + 8));
		if (count == 0u)
		{
			DeleteBstrData(c, 1u);
		}
		return count;
	}

	/// <summary>
	/// Bit 0 of flags decides whether the block itself is deleted as well as its strings. The
	/// pointer is returned either way.
	/// </summary>
	internal static unsafe void* DeleteBstrData(_bstr_t.Data_t* c, uint flags)
	{
		DestroyBstrData(c);
		if ((flags & 1u) != 0u)
		{
			delete(c);
		}
		void* result = c;
		return result;
	}

	/// <summary>
	/// Because the wide string is the first field, the Data_t pointer also serves as a pointer to
	/// it.
	/// </summary>
	internal static unsafe char** GetBstrDataWideString(_bstr_t.Data_t* c)
	{
		return (char**)c;
	}

	/// <summary>
	/// The narrow copy is built by cbs on the first request only and cached at offset 4. Later
	/// calls reuse it until FreeBstrData passes it to cbx.
	/// </summary>
	internal static unsafe sbyte* GetBstrDataString(_bstr_t.Data_t* c)
	{
		if (*(int*)((nint)c + 4) == 0)
		{
			*(int*)((nint)c + 4) = cbs(*(int*)c);
		}
		sbyte* result = (sbyte*)*(int*)((nint)c + 4);
		return result;
	}

	internal static unsafe uint BstrDataLength(_bstr_t.Data_t* c)
	{
		// SysStringLen counts characters without the terminator; a null string gives 0.
		uint result = ((*(int*)c != 0) ? SysStringLen(*(int*)c) : 0u);
		return result;
	}

	internal static unsafe void* AllocateBstrData(uint sz)
	{
		void* result = @new(sz);
		return result;
	}

	internal static unsafe void DestroyBstrData(_bstr_t.Data_t* c)
	{
		FreeBstrData(c);
	}

	/// <summary>
	/// Frees both strings when they are present; the fields keep their old values afterwards.
	/// </summary>
	internal static unsafe void FreeBstrData(_bstr_t.Data_t* c)
	{
		if (*(int*)c != 0)
		{
			SysFreeString(*(int*)c);
		}
		if (*(int*)((nint)c + 4) != 0)
		{
			cbx((void*)*(int*)((nint)c + 4));
		}
	}

	/// <summary>
	/// VariantInit runs first so that VariantCopy finds an empty destination. A failing HRESULT
	/// from the copy goes through CheckComError.
	/// </summary>
	[SpecialName]
	internal static unsafe _variant_t* CopyVariant(_variant_t* c, _variant_t* varSrc)
	{
		VariantInit((tagVARIANT*)c);
		CheckComError(VariantCopy((tagVARIANT*)c, (tagVARIANT*)varSrc));
		return c;
	}

	/// <summary>
	/// Computes in double and narrows the result to float; log, pow and powf follow the same
	/// pattern.
	/// </summary>
	internal static float logf(float _X)
	{
		float result = (float)Math.Log((double)_X);
		return result;
	}

	internal static float powf(float _X, float _Y)
	{
		float result = (float)Math.Pow((double)_X, (double)_Y);
		return result;
	}

	internal static float log(float _X)
	{
		float result = logf(_X);
		return result;
	}

	internal static float pow(float _X, float _Y)
	{
		float result = powf(_X, _Y);
		return result;
	}

	internal static float pow(float _X, int _Y)
	{
		// The integer-exponent overload goes to ayy, not to Math.Pow.
		float result = ayy(_X, _Y);
		return result;
	}

	/// <summary>
	/// Only the low two bits of each length and the low byte of addr are kept, so addr 0x134
	/// encodes the same as 0x34.
	/// </summary>
	internal static int EncodeRegister(int addr, int lenIdx, int lenData)
	{
		// Layout is bits 10..11 for lenIdx, 8..9 for lenData and the low byte for addr. Example:
		// addr 0x34, lenIdx 2, lenData 1 gives 0x934.
		int result = ((lenIdx & 3) << 10) | ((lenData & 3) << 8) | (byte)addr;
		return result;
	}

	internal static int EncodeRegisterRead(int addr, int lenIdx, int lenData)
	{
		// Bit 12 marks a read. Example: 0x934 becomes 0x1934.
		int result = EncodeRegister(addr, lenIdx, lenData) | 0x1000;
		return result;
	}

	internal static int EncodeIndexData(int idx, int data)
	{
		// idx fills bits 16 and up. data is not masked, so a value above 0xFFFF would overlap idx.
		// Example: idx 3 with data 0x20 gives 0x30020.
		int result = (idx << 16) | data;
		return result;
	}

	internal static int EncodePort(int port)
	{
		// Example: port 2 gives 0x200.
		int result = port << 8;
		return result;
	}

	internal static int EncodePortMask(int port, int mask)
	{
		// Bit 10 flags that a mask is present.
		int result = (port << 8) | 0x400 | (byte)mask;
		return result;
	}

	/// <summary>
	/// Has the Win32 timer-callback shape. All four arguments are ignored; each tick only refreshes
	/// the reading while bWait is set.
	/// </summary>
	internal unsafe static void Timer2AMRProc(HWND__* hWnd, uint uMsg, uint idEvent, uint dwTime)
	{
		if (bWait)
		{
			Count890Rate();
		}
	}

	internal static int getFormat()
	{
		return 15;
	}

	/// <summary>
	/// m is a row-major 4x4 float array, with entry (r, c) at index r * 4 + c. The method returns
	/// the 3x3 determinant of the chosen rows and columns, expanded along r0, with the products
	/// formed in double. Example: for the identity matrix, rows 1..3 and columns 1..3 give 1.
	/// </summary>
	internal static unsafe float Minor(float* m, int r0, int r1, int r2, int c0, int c1, int c2)
	{
		return (float)(*(float*)((nint)m + (r0 * 4 + c0) * 4)
			* ((double)(*(float*)((nint)m + (r1 * 4 + c1) * 4))
			* (double)(*(float*)((nint)m + (r2 * 4 + c2) * 4))
			- (double)(*(float*)((nint)m + (r2 * 4 + c1) * 4))
			* (double)(*(float*)((nint)m + (r1 * 4 + c2) * 4)))
			- *(float*)((nint)m + (r0 * 4 + c1) * 4)
			* ((double)(*(float*)((nint)m + (r1 * 4 + c0) * 4))
			* (double)(*(float*)((nint)m + (r2 * 4 + c2) * 4))
			- (double)(*(float*)((nint)m + (r2 * 4 + c0) * 4))
			* (double)(*(float*)((nint)m + (r1 * 4 + c2) * 4)))
			+ *(float*)((nint)m + (r0 * 4 + c2) * 4)
			* ((double)(*(float*)((nint)m + (r1 * 4 + c0) * 4))
			* (double)(*(float*)((nint)m + (r2 * 4 + c1) * 4))
			- (double)(*(float*)((nint)m + (r2 * 4 + c0) * 4))
			* (double)(*(float*)((nint)m + (r1 * 4 + c1) * 4)))
			);
	}

	internal static unsafe float Det(float* m)
	{
		// Laplace expansion along row 0 with alternating signs, using m[0..3] at byte offsets 0,
		// 4, 8 and 12.
		return (float)((double)(*m) * (double)Minor(m, 1, 2, 3, 1, 2, 3) - (double)(*(float*)((nint)m + 4)) * (double)Minor(m, 1, 2, 3, 0, 2, 3) + (double)(*(float*)((nint)m + 8)) * (double)Minor(m, 1, 2, 3, 0, 1, 3) - (double)(*(float*)((nint)m + 12)) * (double)Minor(m, 1, 2, 3, 0, 1, 2));
	}

	/// <summary>
	/// Writes the transposed cofactors, so adjOut[i * 4 + j] is the signed minor of m at (j, i).
	/// Example: the entry at offset 4 removes row 1 and column 0. Dividing by Det(m), when it is
	/// nonzero, gives the inverse. adjOut needs room for 16 floats and must not overlap m, because
	/// every later entry still reads m.
	/// </summary>
	internal static unsafe void Adjoint(float* m, float* adjOut)
	{
		*adjOut = Minor(m, 1, 2, 3, 1, 2, 3);
		*(float*)((nint)adjOut + 4) = -Minor(m, 0, 2, 3, 1, 2, 3);
		*(float*)((nint)adjOut + 8) = Minor(m, 0, 1, 3, 1, 2, 3);
		*(float*)((nint)adjOut + 12) = -Minor(m, 0, 1, 2, 1, 2, 3);
		*(float*)((nint)adjOut + 16) = -Minor(m, 1, 2, 3, 0, 2, 3);
		*(float*)((nint)adjOut + 20) = Minor(m, 0, 2, 3, 0, 2, 3);
		*(float*)((nint)adjOut + 24) = -Minor(m, 0, 1, 3, 0, 2, 3);
		*(float*)((nint)adjOut + 28) = Minor(m, 0, 1, 2, 0, 2, 3);
		*(float*)((nint)adjOut + 32) = Minor(m, 1, 2, 3, 0, 1, 3);
		*(float*)((nint)adjOut + 36) = -Minor(m, 0, 2, 3, 0, 1, 3);
		*(float*)((nint)adjOut + 40) = Minor(m, 0, 1, 3, 0, 1, 3);
		*(float*)((nint)adjOut + 44) = -Minor(m, 0, 1, 2, 0, 1, 3);
		*(float*)((nint)adjOut + 48) = -Minor(m, 1, 2, 3, 0, 1, 2);
		*(float*)((nint)adjOut + 52) = Minor(m, 0, 2, 3, 0, 1, 2);
		*(float*)((nint)adjOut + 56) = -Minor(m, 0, 1, 3, 0, 1, 2);
		*(float*)((nint)adjOut + 60) = Minor(m, 0, 1, 2, 0, 1, 2);
	}

	internal static unsafe char* chr2wch(sbyte* buffer)
	{
		uint length = strlen(buffer);
		checked
		{
			// A null output buffer makes this call only measure, returning the UTF-16 count for
			// code page 0.
			uint wideLength = (uint)MultiByteToWideChar(0u, 0u, buffer, (int)length, null, 0);
			// Room for length characters plus two terminators. For example, length 5 allocates 7 * 2 =
			// 14 bytes. If doubling would overflow, the size saturates to 0xFFFFFFFF instead of
			// wrapping to a small buffer.
			uint count = length + 2;
			uint size;
			if (count <= int.MaxValue)
			{
				size = count * 2;
			}
			else
			{
				size = uint.MaxValue;
			}
			char* ptr = (char*)cbu(size);
			// Both terminators follow the converted characters, which a multi-byte code page makes
			// fewer than length.
			ptr[wideLength] = '\0';
			ptr[wideLength + 1] = '\0';
			// This second call fills ptr, after the terminators have been placed.
			MultiByteToWideChar(0u, 0u, buffer, (int)length, ptr, (int)length);
			return ptr;
		}
	}

	internal static int isAF3xxxSeries(int nPid)
	{
		// Like the other isXxxSeries tests, it returns 1 or 0 rather than bool. The range covers
		// 16 consecutive ids.
		return (nPid >= 2512 && nPid <= 2527) ? 1 : 0;
	}

	internal static int isAM73xxxSeries(int nPid)
	{
		return (nPid >= 2480 && nPid <= 2495) ? 1 : 0;
	}

	internal static int isAM3xxxR4Series(int nPid)
	{
		return (nPid >= 2464 && nPid <= 2479) ? 1 : 0;
	}

	internal static int isAM3xxxR4_2Series(int nPid)
	{
		// Ids 2464..2477 of the R4 range; 2478 belongs to isAM3xxxR4_3Series. The R4Basic ids
		// 2473..2476 are inside this list.
		switch (nPid)
		{
			case 2464:
			case 2465:
			case 2466:
			case 2467:
			case 2468:
			case 2469:
			case 2470:
			case 2471:
			case 2472:
			case 2473:
			case 2474:
			case 2475:
			case 2476:
			case 2477:
				return 1;
			default:
				return 0;
		}
	}

	internal static int isAM3xxxR4_3Series(int nPid)
	{
		return (nPid == 2478) ? 1 : 0;
	}

	internal static int isAM3xxxR4BasicSeries(int nPid)
	{
		switch (nPid)
		{
			case 2473:
			case 2474:
			case 2475:
			case 2476:
				return 1;
			default:
				return 0;
		}
	}

	internal static int isAM4xxxSeries(int nPid)
	{
		return (nPid >= 2160 && nPid <= 2207 || nPid >= 2320 && nPid <= 2335) ? 1 : 0;
	}

	internal static int isAF4xxxSeries(int nPid)
	{
		// Refreshes ul80 from device nTmpIdx on every call, although the result depends only on
		// nPid. isAM4xx7Series does the same.
		ul80 = ReadFromPIC(nTmpIdx, 128u);
		return (nPid >= 2496 && nPid <= 2511) ? 1 : 0;
	}

	internal static int isAM4xx7Series(int nPid)
	{
		ul80 = ReadFromPIC(nTmpIdx, 128u);
		return (nPid >= 2528 && nPid <= 2543) ? 1 : 0;
	}

	internal static void SetFlicker(int deviceIndex, int Value)
	{
		checked
		{
			// Uses the static nPid, not a parameter. For ids 2528..2543 only SetVideoProcAmp on
			// device afv changes: 1 maps to 2 and 2 maps to 1. These ids match none of the later
			// ranges, so deviceIndex is never written for them.
			if (nPid >= 2528 && nPid <= 2543)
			{
				if (Value == 1)
				{
					SetVideoProcAmp(13, 2);
				}
				if (Value == 2)
				{
					SetVideoProcAmp(13, 1);
				}
			}

			// Register 288 as read, and as written back; a Value other than 1 or 2 writes 0.
			ushort current;
			ushort updated = 0;
			// In this group, Value 0 writes 52 to 15361. Values 1 and 2 write 180 there first,
			// then 0 or 4 to 15360.
			if (nPid >= 2304 && nPid <= 2313 || nPid >= 2336 && nPid <= 2383 || nPid >= 2400 && nPid <= 2463 || nPid >= 2480 && nPid <= 2495)
			{
				if (Value == 0)
				{
					WriteTo90x(deviceIndex, 15361, 52u);
				}
				if (Value == 1)
				{
					WriteTo90x(deviceIndex, 15361, 180u);
					WriteTo90x(deviceIndex, 15360, 0u);
				}
				if (Value == 2)
				{
					WriteTo90x(deviceIndex, 15361, 180u);
					WriteTo90x(deviceIndex, 15360, 4u);
				}
			}
			else
			{
				if (nPid >= 2160 && nPid <= 2175)
				{
					// Read-modify-write of register 288: Value 1 sets bit 0, and Value 2 keeps
					// only bits 1..7. Example: 0x0103 stays 0x0103 for Value 1 and becomes 0x02
					// for Value 2. The branches below repeat this for other id ranges.
					current = unchecked((ushort)ReadFrom88x(deviceIndex, 288u));
					if (Value == 1)
					{
						updated = unchecked((ushort)(current | 1u));
					}
					if (Value == 2)
					{
						updated = unchecked((ushort)(current & 0xFEu));
					}
					WriteTo88x(deviceIndex, 288u, updated);
				}
				else
				{
					if (nPid >= 2176 && nPid <= 2191 || nPid >= 2320 && nPid <= 2335)
					{
						current = unchecked((ushort)ReadFrom88x(deviceIndex, 288u));
						if (Value == 1)
						{
							updated = unchecked((ushort)(current | 1u));
						}
						if (Value == 2)
						{
							updated = unchecked((ushort)(current & 0xFEu));
						}
						WriteTo88x(deviceIndex, 288u, updated);
					}
					else
					{
						if (nPid >= 2496 && nPid <= 2511)
						{
							current = unchecked((ushort)ReadFrom88x(deviceIndex, 288u));
							if (Value == 1)
							{
								updated = unchecked((ushort)(current | 1u));
							}
							if (Value == 2)
							{
								updated = unchecked((ushort)(current & 0xFEu));
							}
							WriteTo88x(deviceIndex, 288u, updated);
						}
						else
						{
							if (nPid >= 2464 && nPid <= 2479 || nPid >= 2512 && nPid <= 2527)
							{
								// Registers 34 and 35 are written as a pair. Value 0 writes
								// nothing in this group.
								if (Value == 1)
								{
									WriteTo88x(deviceIndex, 34u, 127u);
									WriteTo88x(deviceIndex, 35u, 3u);
								}
								if (Value == 2)
								{
									WriteTo88x(deviceIndex, 34u, 153u);
									WriteTo88x(deviceIndex, 35u, 2u);
								}
							}
						}
					}
				}
			}
		}
	}

	internal static int isAM4xxx_2Series(int nPid)
	{
		checked
		{
			// Shares no id with isAM4xxx_3Series. Some ids in the isAM4xxxSeries range, such as
			// 2167 and 2183, are in neither list.
			switch (nPid)
			{
				case 2160:
				case 2161:
				case 2163:
				case 2165:
				case 2166:
				case 2168:
				case 2170:
				case 2171:
				case 2172:
				case 2176:
				case 2177:
				case 2179:
				case 2181:
				case 2182:
				case 2184:
				case 2187:
				case 2189:
				case 2191:
				case 2192:
				case 2193:
				case 2195:
				case 2197:
				case 2198:
				case 2200:
				case 2203:
				case 2205:
				case 2207:
				case 2320:
				case 2321:
				case 2323:
				case 2325:
				case 2326:
				case 2327:
				case 2328:
				case 2331:
				case 2333:
				case 2335:
					return 1;
				default:
					return 0;
			}
		}
	}

	internal static int isAM4xxx_3Series(int nPid)
	{
		checked
		{
			switch (nPid)
			{
				case 2162:
				case 2164:
				case 2169:
				case 2173:
				case 2174:
				case 2175:
				case 2178:
				case 2180:
				case 2185:
				case 2186:
				case 2188:
				case 2190:
				case 2194:
				case 2196:
				case 2199:
				case 2201:
				case 2202:
				case 2204:
				case 2206:
				case 2322:
				case 2324:
				case 2329:
				case 2330:
				case 2332:
				case 2334:
					return 1;
				default:
					return 0;
			}
		}
	}

	internal static int isAM7xxxR4Series(int nPid)
	{
		return (nPid >= 2336 && nPid <= 2351) ? 1 : 0;
	}

	internal static int isAM7xxxR4_2Series(int nPid)
	{
		// Ids 2345..2351 fall inside isAM7xxxR4Series but in neither the _2 nor the _3 list.
		switch (nPid)
		{
			case 2336:
			case 2337:
			case 2339:
			case 2340:
			case 2341:
				return 1;
			default:
				return 0;
		}
	}

	internal static int AM7x15_AXI_Series(int nPid)
	{
		// 2424 is also in the isAM7xxx_3Series list.
		return (nPid == 2424) ? 1 : 0;
	}

	internal static int isAM7xxxR4_3Series(int nPid)
	{
		switch (nPid)
		{
			case 2338:
			case 2342:
			case 2343:
			case 2344:
				return 1;
			default:
				return 0;
		}
	}

	internal static int isAM7xxxSeries(int nPid)
	{
		return (nPid >= 2400 && nPid <= 2463) ? 1 : 0;
	}

	internal static int isEdof40(int nPid)
	{
		return (nPid >= 2320 && nPid <= 2335 || nPid >= 2432 && nPid <= 2447) ? 1 : 0;
	}

	internal static int isEdof50(int nPid)
	{
		// Shares no id with isEdof40, and includes the whole AF4xxx range 2496..2511.
		return (nPid >= 2448 && nPid <= 2463 || nPid >= 2480 && nPid <= 2495 || nPid >= 2496 && nPid <= 2511 || nPid >= 2528 && nPid <= 2543) ? 1 : 0;
	}

	internal static int isAM7xxx_2Series(int nPid)
	{
		checked
		{
			switch (nPid)
			{
				case 2400:
				case 2401:
				case 2402:
				case 2403:
				case 2404:
				case 2405:
				case 2406:
				case 2407:
				case 2416:
				case 2417:
				case 2418:
				case 2419:
				case 2420:
				case 2421:
				case 2422:
				case 2423:
				case 2432:
				case 2448:
				case 2449:
				case 2450:
				case 2451:
				case 2452:
					return 1;
				default:
					return 0;
			}
		}
	}

	internal static int isAM7xxx_3Series(int nPid)
	{
		checked
		{
			switch (nPid)
			{
				case 2408:
				case 2409:
				case 2410:
				case 2411:
				case 2412:
				case 2413:
				case 2424:
				case 2425:
				case 2426:
				case 2427:
				case 2428:
				case 2429:
				case 2430:
				case 2431:
				case 2453:
				case 2454:
				case 2455:
				case 2456:
					return 1;
				default:
					return 0;
			}
		}
	}

	internal static int isAF4xxx_2Series(int nPid)
	{
		checked
		{
			// Both registers are re-read before the id test, so ul80 and ul84 change even when
			// nPid is not listed.
			ul80 = ReadFromPIC(nTmpIdx, 128u);
			ul84 = ReadFromPIC(nTmpIdx, 132u);
			switch (nPid)
			{
				case 2496:
				case 2497:
				case 2498:
				case 2499:
				case 2500:
				case 2501:
				case 2502:
					{
						int result;
						// Bits 1..2 must read 11, as in the other _2 checks. For example, 0x06 passes
						// here but fails the _3 check, which needs bits 1..2 to equal 0b01.
						if ((ul80 & 6u) == 6)
						{
							result = 1;
						}
						else
						{
							result = 0;
						}
						return result;
					}
				default:
					return 0;
			}
		}
	}

	internal static int isAF4xxx_3Series(int nPid)
	{
		checked
		{
			ul80 = ReadFromPIC(nTmpIdx, 128u);
			ul84 = ReadFromPIC(nTmpIdx, 132u);
			switch (nPid)
			{
				case 2496:
				case 2497:
				case 2498:
				case 2499:
				case 2500:
				case 2501:
				case 2502:
					{
						int result;
						// Bits 1..2 must equal 01. Example: 0x0B & 6 = 2 passes, while 0x06 fails.
						if ((ul80 & 6u) == 2)
						{
							result = 1;
						}
						else
						{
							result = 0;
						}
						return result;
					}
				default:
					return 0;
			}
		}
	}

	internal static int isAF3xxx_2Series(int nPid)
	{
		checked
		{
			ul80 = ReadFromPIC(nTmpIdx, 128u);
			ul84 = ReadFromPIC(nTmpIdx, 132u);
			switch (nPid)
			{
				case 2512:
				case 2513:
				case 2514:
				case 2519:
				case 2520:
					{
						int result;
						if ((ul80 & 6u) == 6)
						{
							result = 1;
						}
						else
						{
							result = 0;
						}
						return result;
					}
				default:
					return 0;
			}
		}
	}

	internal static int isAF3xxx_3Series(int nPid)
	{
		ul80 = ReadFromPIC(nTmpIdx, 128u);
		ul84 = ReadFromPIC(nTmpIdx, 132u);
		// Only id 2516 can pass, and only with bits 1..2 of register 128 equal to 01.
		return (nPid == 2516 && (ul80 & 6u) == 2) ? 1 : 0;
	}

	internal static int isAM3xxx_FLC_Series(int nPid)
	{
		// A pure id test; unlike the AF3xxx checks, it reads no register.
		switch (nPid)
		{
			case 2512:
			case 2513:
			case 2514:
			case 2515:
			case 2516:
			case 2517:
			case 2518:
				return 1;
			default:
				return 0;
		}
	}

	internal static int isAm4xx7Series(int nPid)
	{
		// Same id range as isAM4xx7Series, but it does not touch ul80.
		return (nPid >= 2528 && nPid <= 2543) ? 1 : 0;
	}

	/// <summary>
	/// Id and bit rules mirror isAF4xxx_2Series, over ids 2528..2534.
	/// </summary>
	internal static int isAm4xx7_2Series(int nPid)
	{
		checked
		{
			ul80 = ReadFromPIC(nTmpIdx, 128u);
			ul84 = ReadFromPIC(nTmpIdx, 132u);
			switch (nPid)
			{
				case 2528:
				case 2529:
				case 2530:
				case 2531:
				case 2532:
				case 2533:
				case 2534:
					{
						int result;
						if ((ul80 & 6u) == 6)
						{
							result = 1;
						}
						else
						{
							result = 0;
						}
						return result;
					}
				default:
					return 0;
			}
		}
	}

	internal static int isAm4xx7_3Series(int nPid)
	{
		checked
		{
			ul80 = ReadFromPIC(nTmpIdx, 128u);
			ul84 = ReadFromPIC(nTmpIdx, 132u);
			switch (nPid)
			{
				case 2528:
				case 2529:
				case 2530:
				case 2531:
				case 2532:
				case 2533:
				case 2534:
					{
						int result;
						if ((ul80 & 6u) == 2)
						{
							result = 1;
						}
						else
						{
							result = 0;
						}
						return result;
					}
				default:
					return 0;
			}
		}
	}

	internal static unsafe void Wchar_tToString(std.bw* szDst, char* wchar)
	{
		// Passing -1 makes the measured byteCount include the terminator, so the second call
		// writes a null-terminated string into sz for code page 1.
		uint byteCount = (uint)WideCharToMultiByte(1u, 0u, wchar, -1, null, 0, UIntPtr.Zero, null);
		sbyte* sz = (sbyte*)cbu(byteCount);
		WideCharToMultiByte(1u, 0u, wchar, -1, sz, (int)byteCount, UIntPtr.Zero, null);
		cax(szDst, sz);
		// sz has already been handed to cax; this passes it on to cbx.
		cbx(sz);
	}

	internal static void SetEFLC(int DeviceIndex, int Quadrant, int Value)
	{
		// Nothing happens unless PIC register 131 reads 4. Quadrant 0 writes FLC register 3.
		// Quadrants 1..4 map to registers 18..21. Quadrants outside 0..4 do nothing.
		int num = (int)ReadFromPIC(DeviceIndex, 131u);
		checked
		{
			if (num == 4)
			{
				if (Quadrant == 0)
				{
					// Inside checked, (uint)Value throws OverflowException for a negative Value.
					// Every FLC write here is followed by a 50 ms pause.
					WriteToFLC(DeviceIndex, 3u, (uint)Value);
					Sleep(50u);
				}
				if (Quadrant == 1)
				{
					// When the register already reads 31, 30 is written first and given its own
					// pause before the new value.
					if (ReadFromPIC(DeviceIndex, 18u) == 31)
					{
						WriteToFLC(DeviceIndex, 18u, 30u);
						Sleep(50u);
					}
					WriteToFLC(DeviceIndex, 18u, (uint)Value);
					Sleep(50u);
				}
				if (Quadrant == 2)
				{
					if (ReadFromPIC(DeviceIndex, 19u) == 31)
					{
						WriteToFLC(DeviceIndex, 19u, 30u);
						Sleep(50u);
					}
					WriteToFLC(DeviceIndex, 19u, (uint)Value);
					Sleep(50u);
				}
				if (Quadrant == 3)
				{
					if (ReadFromPIC(DeviceIndex, 20u) == 31)
					{
						WriteToFLC(DeviceIndex, 20u, 30u);
						Sleep(50u);
					}
					WriteToFLC(DeviceIndex, 20u, (uint)Value);
					Sleep(50u);
				}
				if (Quadrant == 4)
				{
					if (ReadFromPIC(DeviceIndex, 21u) == 31)
					{
						WriteToFLC(DeviceIndex, 21u, 30u);
						Sleep(50u);
					}
					WriteToFLC(DeviceIndex, 21u, (uint)Value);
					Sleep(50u);
				}
			}
		}
	}

	internal static int GetVideoDeviceIndex()
	{
		return afv;
	}

	internal static void SetVideoDeviceIndex(int idx)
	{
		afv = idx;
	}

	/// <summary>
	/// Any value other than 1 disables the feature. The return value is the new state, so 2 returns
	/// 0.
	/// </summary>
	internal static int EnableMicroTouch(int bEnableMT)
	{
		checked
		{
			int result;
			if (bEnableMT == 1)
			{
				m_EnableMT = 1;
				result = 1;
			}
			else
			{
				m_EnableMT = 0;
				result = 0;
			}
			return result;
		}
	}

	internal unsafe static void DestroyCm(std.cm* c)
	{
		axt((std.dx*)c);
	}

	internal static double GetAMR(int deviceIndex)
	{
		// Both -1 and 90 select device 90. The return value is the cached f890Rate, not a fresh
		// read; the new nTmpIdx only affects later Count890Rate calls.
		nTmpIdx = ((deviceIndex == -1 || deviceIndex == 90) ? 90 : deviceIndex);
		return f890Rate;
	}

	internal unsafe static void DestroyEl(std.el* c)
	{
		DestroyEn((std.en*)c);
	}

	internal unsafe static void DestroyEm(std.em* c)
	{
		DestroyEo((std.eo*)c);
	}

	internal unsafe static void DestroyEn(std.en* c)
	{
		aya((std.eq*)c);
	}

	internal unsafe static void DestroyEo(std.eo* c)
	{
		ayc((std.er*)c);
	}

	internal unsafe static sbyte* GetCString(std.ai* c)
	{
		return ayf((std.bq*)c);
	}

	/// <summary>
	/// count is ignored; the whole block goes to delete. The other Deallocate helpers below behave
	/// the same way.
	/// </summary>
	internal static unsafe void DeallocateAuxCont(std.ew* c, std._Aux_cont* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsEmptyDx(std.dx* c)
	{
		// Returns true when the int at byte offset 28 is 0; IsEmptyDy applies the same test.
		return *(int*)((nint)c + 28) == 0;
	}

	internal static unsafe void DeallocateValuePointers(std.ex* c, Json.Value** _Ptr, uint count)
	{
		delete(_Ptr);
	}

	internal static unsafe void DeallocateValueBlocks(std.fb* c, Json.Value*** _Ptr, uint count)
	{
		delete(_Ptr);
	}

	internal static unsafe void DestroyValueBlocks(std.fb* c, Json.Value*** _Ptr)
	{
		azc(_Ptr);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsEmptyDy(std.dy* c)
	{
		return *(int*)((nint)c + 28) == 0;
	}

	internal static unsafe void DeallocateErrorInfo(std.fc* c, Json.Reader.ErrorInfo* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	internal static unsafe void DeallocateErrorInfoBlocks(std.fg* c, Json.Reader.ErrorInfo** _Ptr, uint count)
	{
		delete(_Ptr);
	}

	internal static unsafe void DestroyErrorInfoBlocks(std.fg* c, Json.Reader.ErrorInfo** _Ptr)
	{
		azd(_Ptr);
	}

	internal static unsafe std.ai* AdvanceBy(std.ai* c, int _Off)
	{
		// c is moved in place by ayh, and the same pointer is returned so calls can be chained.
		ayh((std.bq*)c, _Off);
		return c;
	}
}
