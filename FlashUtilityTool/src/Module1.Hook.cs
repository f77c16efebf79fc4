using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CommunicationLib;
using FlashUtilityTool;

namespace CommunicationLib
{
	/// <summary>
	/// The link the flash library talks over; CreateInterface's numbers.
	/// </summary>
	public enum Interface_Type
	{
		INTERFACE_RS232 = 0,
		INTERFACE_USB_HID = 1
	}

	/// <summary>
	/// What the brick recovery call returns.
	/// </summary>
	public enum FIRMWARE_RECOVERY_STATUS
	{
		RECOVERED_SUCCESSFULLY = 0,
		RECOVERY_NOT_NEEDED = 1,
		RECOVERY_FAILED = 2
	}
}

/// <summary>
/// The flash library's progress phases, passed to g_UpdateFirmwareProgress.
/// </summary>
internal enum CONST_PROGRESS
{
	PROGRESS_START = 0,
	PROGRESS_TRANSFER = 1,
	PROGRESS_DONE = 2
}

/// <summary>
/// The hook on the flash library, 20 bytes: +0 a pointer to the log path (UTF-16), +8 the logging
/// switch (1 writes), +12/+16 state.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct CHookFlashDLL
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct Commonclass
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct Log
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _SYSTEMTIME
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

internal partial class Module1
{
	/// <summary>
	/// The hook, made at start with logging off and no log path.
	/// </summary>
	internal unsafe static CHookFlashDLL* obj = NewFlashDll();

	/// <summary>
	/// Percent of the firmware sent, from g_UpdateFirmwareProgress.
	/// </summary>
	internal static uint g_nProgress;

	/// <summary>
	/// Set while a flash or a brick recovery runs; the status threads poll them.
	/// </summary>
	internal static bool g_bFlash;
	internal static bool g_bRecovery;

	/// <summary>
	/// Set when the program runs as a console flash; bfirstime lets the progress notice print once.
	/// </summary>
	internal static bool g_bConsole;
	internal static bool bfirstime = true;

	/// <summary>
	/// The last flash result code, mapped to text by GetErrorMessage.
	/// </summary>
	internal static int g_errorcodes;

	internal static FIRMWARE_RECOVERY_STATUS recoverystatus;

	internal unsafe static CHookFlashDLL* NewFlashDll()
	{
		CHookFlashDLL* e = (CHookFlashDLL*)@new(20u);
		*(char**)e = null;
		*(int*)((nint)e + 8) = 0;
		return ResetFlashDllState(e);
	}

	/// <summary>
	/// Flashes the firmware file through the flash library with these line settings; its result
	/// code (0 success, 1 failed, 2 cancelled, 3 bad file).
	/// </summary>
	internal unsafe static int FlashFirmware(CHookFlashDLL* e, int nPort, int nBaudrate, string strFile, int nInterface, string strParity, string strStopBits, string strDataBits, string strFlowControl)
	{
		LogData("Flashing " + strFile + " on port " + nPort + " at " + nBaudrate + ", interface " + nInterface + ", parity " + strParity + ", stop bits " + strStopBits + ", data bits " + strDataBits + ", flow control " + strFlowControl);
		return FirmwareFlash.Flash(nPort, nBaudrate, strFile, nInterface, strParity, strStopBits, strDataBits, strFlowControl, ProgressCallback(), e);
	}

	/// <summary>
	/// Cancels the flash or recovery under way.
	/// </summary>
	internal unsafe static void CancelFlash(CHookFlashDLL* e)
	{
		LogData("Cancelling the download");
		FirmwareFlash.Cancel();
	}

	/// <summary>
	/// Sends the firmware file to a bricked device on the port, through the flash library.
	/// </summary>
	internal unsafe static FIRMWARE_RECOVERY_STATUS RecoverBrickDevice(CHookFlashDLL* e, int nPort, string strFile)
	{
		LogData("Recovering the device on port " + nPort + " with " + strFile);
		return (FIRMWARE_RECOVERY_STATUS)FirmwareFlash.RecoverBrick(nPort, strFile, ProgressCallback(), e);
	}

	/// <summary>
	/// g_UpdateFirmwareProgress as the flash library takes it, its phase an int.
	/// </summary>
	private unsafe static delegate*<void*, int, uint, uint, void> ProgressCallback()
	{
		return (delegate*<void*, int, uint, uint, void>)(void*)(delegate*<void*, CONST_PROGRESS, uint, uint, void>)&g_UpdateFirmwareProgress;
	}

	/// <summary>
	/// The start: the window without arguments; with them, a console flash with the arguments in
	/// FlashFirmware's order, its message printed and its code the exit status.
	/// </summary>
	[STAThread]
	internal unsafe static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Application.EnableVisualStyles();
			Application.Run(new Form1());
			return 0;
		}
		g_bConsole = true;
		bfirstime = true;
		// ATTACH_PARENT_PROCESS: print in the console that started the program.
		AttachConsole(uint.MaxValue);
		Console.CancelKeyPress += (sender, e) =>
		{
			e.Cancel = true;
			ConsoleHandler(0u);
		};
		if (args.Length != 8)
		{
			Console.WriteLine("usage: FlashUtilityTool.exe <port> <baud rate> <firmware file> <interface> <parity> <stop bits> <data bits> <flow control>");
			return 1;
		}
		g_errorcodes = FlashFirmware(obj, int.Parse(args[0]), int.Parse(args[1]), args[2], int.Parse(args[3]), args[4], args[5], args[6], args[7]);
		Console.WriteLine(GetErrorMessage(null, g_errorcodes));
		return g_errorcodes;
	}
}
