// Stand-in for the vendor's firmware flash library, the DLL that Module1's hook drives (not to
// be had): flash, cancel and brick recovery, only what the hook calls. It reads the firmware file,
// opens \\.\COM<port> through the Win32 calls, applies the line settings, sends the file in
// 256-byte blocks and reads each block back from the device to check it, reports progress
// through the callback and honours Cancel. It uses the numbered port for every interface: the
// interface number is taken and not used.
using System;
using System.IO;
using System.Runtime.InteropServices;

public static unsafe class FirmwareFlash
{
	// Flash results, as Module1.GetErrorMessage maps them.
	public const int SUCCESS = 0;
	public const int FLASHING_FAILED = 1;
	public const int FLASHING_CANCELLED = 2;
	public const int BAD_FILE = 3;

	// Recovery results, as FIRMWARE_RECOVERY_STATUS numbers them.
	public const int RECOVERED_SUCCESSFULLY = 0;
	public const int RECOVERY_FAILED = 2;

	// Progress phases passed to the callback.
	private const int PROGRESS_START = 0;
	private const int PROGRESS_TRANSFER = 1;
	private const int PROGRESS_DONE = 2;

	private const int BlockSize = 256;

	private static volatile bool s_bCancel;

	[StructLayout(LayoutKind.Sequential)]
	private struct DCB
	{
		public uint DCBlength, BaudRate, Flags;
		public ushort wReserved, XonLim, XoffLim;
		public byte ByteSize, Parity, StopBits;
		public sbyte XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
		public ushort wReserved1;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct COMMTIMEOUTS
	{
		public uint ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern void* CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int GetCommState(void* handle, DCB* dcb);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int SetCommState(void* handle, DCB* dcb);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int SetCommTimeouts(void* handle, COMMTIMEOUTS* timeouts);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int PurgeComm(void* handle, uint flags);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int WriteFile(void* handle, void* buffer, uint count, uint* written, void* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int ReadFile(void* handle, void* buffer, uint count, uint* read, void* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern int CloseHandle(void* handle);

	/// <summary>
	/// Flashes the firmware file. strParity: None, Odd, Even, Mark or Space; strStopBits: 0 one,
	/// 1 one and a half, 2 two; strFlowControl: Hardware for RTS/CTS.
	/// </summary>
	public static int Flash(int nPort, int nBaudrate, string strFile, int nInterface, string strParity, string strStopBits, string strDataBits, string strFlowControl,
		delegate*<void*, int, uint, uint, void> pfnProgress, void* pCookie)
	{
		s_bCancel = false;
		byte[] firmware = ReadFirmware(strFile);
		if (firmware == null)
		{
			return BAD_FILE;
		}
		int nParity = Array.IndexOf(new[] { "None", "Odd", "Even", "Mark", "Space" }, strParity);
		int nStopBits, nDataBits;
		if (nParity < 0 || !int.TryParse(strStopBits, out nStopBits) || !int.TryParse(strDataBits, out nDataBits))
		{
			return FLASHING_FAILED;
		}
		return Transfer(nPort, nBaudrate, nParity, nStopBits, nDataBits, strFlowControl == "Hardware", firmware, pfnProgress, pCookie);
	}

	/// <summary>
	/// Stops the flash or recovery under way before its next block.
	/// </summary>
	public static void Cancel()
	{
		s_bCancel = true;
	}

	/// <summary>
	/// Sends the firmware to a bricked device's boot loader, which listens at 115200 8N1.
	/// </summary>
	public static int RecoverBrick(int nPort, string strFile, delegate*<void*, int, uint, uint, void> pfnProgress, void* pCookie)
	{
		s_bCancel = false;
		byte[] firmware = ReadFirmware(strFile);
		if (firmware == null || Transfer(nPort, 115200, 0, 0, 8, false, firmware, pfnProgress, pCookie) != SUCCESS)
		{
			return RECOVERY_FAILED;
		}
		return RECOVERED_SUCCESSFULLY;
	}

	private static byte[] ReadFirmware(string strFile)
	{
		try
		{
			byte[] firmware = File.ReadAllBytes(strFile);
			return firmware.Length > 0 ? firmware : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static int Transfer(int nPort, int nBaudrate, int nParity, int nStopBits, int nDataBits, bool bHardwareFlow, byte[] firmware,
		delegate*<void*, int, uint, uint, void> pfnProgress, void* pCookie)
	{
		void* hCom;
		fixed (char* pName = "\\\\.\\COM" + nPort)
		{
			hCom = CreateFileW(pName, 0xC0000000U, 0U, null, 3U, 0U, null);
		}
		if (hCom == (void*)-1)
		{
			return FLASHING_FAILED;
		}
		try
		{
			DCB dcb;
			COMMTIMEOUTS timeouts = new COMMTIMEOUTS { ReadIntervalTimeout = 100U, ReadTotalTimeoutConstant = 2000U, WriteTotalTimeoutConstant = 2000U };
			if (GetCommState(hCom, &dcb) == 0)
			{
				return FLASHING_FAILED;
			}
			dcb.BaudRate = (uint)nBaudrate;
			dcb.ByteSize = (byte)nDataBits;
			dcb.Parity = (byte)nParity;
			dcb.StopBits = (byte)nStopBits;
			// fBinary, fParity, and fOutxCtsFlow with the RTS handshake or RTS simply on.
			dcb.Flags = 1U | (nParity != 0 ? 2U : 0U) | (bHardwareFlow ? 4U | (2U << 12) : 1U << 12);
			// PURGE_TXCLEAR | PURGE_RXCLEAR: nothing left over from before is taken for an answer.
			if (SetCommState(hCom, &dcb) == 0 || SetCommTimeouts(hCom, &timeouts) == 0 || PurgeComm(hCom, 12U) == 0)
			{
				return FLASHING_FAILED;
			}
			uint nTotal = (uint)firmware.Length;
			byte* echo = stackalloc byte[BlockSize];
			pfnProgress(pCookie, PROGRESS_START, 0U, nTotal);
			for (uint nSent = 0U; nSent < nTotal; )
			{
				if (s_bCancel)
				{
					return FLASHING_CANCELLED;
				}
				uint nBlock = Math.Min((uint)BlockSize, nTotal - nSent);
				uint nDone = 0U, nRead = 0U;
				fixed (byte* pBlock = &firmware[nSent])
				{
					if (WriteFile(hCom, pBlock, nBlock, &nDone, null) == 0 || nDone != nBlock)
					{
						return FLASHING_FAILED;
					}
					// The device answers each block with the block; anything else fails the flash.
					for (nDone = 0U; nDone < nBlock; nDone += nRead)
					{
						if (ReadFile(hCom, echo + nDone, nBlock - nDone, &nRead, null) == 0 || nRead == 0U)
						{
							return FLASHING_FAILED;
						}
					}
					for (uint i = 0U; i < nBlock; i++)
					{
						if (echo[i] != pBlock[i])
						{
							return FLASHING_FAILED;
						}
					}
				}
				nSent += nBlock;
				pfnProgress(pCookie, PROGRESS_TRANSFER, nSent, nTotal);
			}
			pfnProgress(pCookie, PROGRESS_DONE, nTotal, nTotal);
			return SUCCESS;
		}
		finally
		{
			CloseHandle(hCom);
		}
	}
}
