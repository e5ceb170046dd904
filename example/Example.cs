// Plays the SDK's caller: camera 0 reports its registers in the stand-in, then the module's helpers run.
using System;

unsafe
{
	// The LED controller answers (PIC 131 = 4) and the lens reads a magnification of 220.
	Module1.Registers[(0, "PIC", 131u)] = 4;
	Module1.Registers[(0, "PIC", 133u)] = 220;
	Module1.Registers[(0, "PIC", 128u)] = 6;
	Module1.nPid = 2497;
	Module1.SetVideoDeviceIndex(0);

	Console.WriteLine($"product {Module1.nPid}: AF4xxx {Module1.isAF4xxxSeries(Module1.nPid)}, AF4xxx_2 {Module1.isAF4xxx_2Series(Module1.nPid)}");

	Module1.SetFlicker(0, 1);
	Console.WriteLine($"flicker 1: register 288 of the 88x reads {Module1.ReadFrom88x(0, 288u)}");

	Module1.SetEFLC(0, 2, 12);
	Console.WriteLine($"LED quadrant 2 set to 12: register 19 reads {Module1.ReadFromPIC(0, 19u)}");

	Module1.GetAMR(0);
	Module1.bWait = true;
	Module1.Timer2AMRProc(null, 275u, 2u, 0u);
	Console.WriteLine($"magnification: {Module1.GetAMR(0)}");

	var data = (_bstr_t.Data_t*)Module1.AllocateBstrData((uint)sizeof(_bstr_t.Data_t));
	fixed (char* text = "Camera 0")
	{
		Module1.InitBstrData(data, text);
	}
	var name = new _bstr_t { m_Data = data };
	Console.WriteLine($"BSTR of length {Module1.BstrLength(&name)}: {new string(Module1.GetBstrDataString(data))}");
	Module1.FreeBstr(&name);
}
