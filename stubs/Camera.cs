// Stand-in for the camera and its driver: one register map, keyed by device, chip ("PIC", "88x", "90x",
// "ProcAmp") and register, in place of the USB transfers. A register never written reads 0.
using System.Collections.Generic;

internal partial class Module1
{
	internal static readonly Dictionary<(int Device, string Chip, uint Register), uint> Registers = new Dictionary<(int Device, string Chip, uint Register), uint>();

	static uint ReadRegister(int deviceIndex, string chip, uint register)
	{
		Registers.TryGetValue((deviceIndex, chip, register), out uint value);
		return value;
	}

	internal static uint ReadFromPIC(int deviceIndex, uint register)
	{
		return ReadRegister(deviceIndex, "PIC", register);
	}

	internal static void WriteToFLC(int deviceIndex, uint register, uint value)
	{
		// The LED controller sits behind the PIC, so its registers read back through ReadFromPIC.
		Registers[(deviceIndex, "PIC", register)] = value;
	}

	internal static uint ReadFrom88x(int deviceIndex, uint register)
	{
		return ReadRegister(deviceIndex, "88x", register);
	}

	internal static void WriteTo88x(int deviceIndex, uint register, uint value)
	{
		Registers[(deviceIndex, "88x", register)] = value;
	}

	internal static void WriteTo90x(int deviceIndex, uint register, uint value)
	{
		Registers[(deviceIndex, "90x", register)] = value;
	}

	internal static void SetVideoProcAmp(int property, int value)
	{
		Registers[(afv, "ProcAmp", (uint)property)] = (uint)value;
	}
}
