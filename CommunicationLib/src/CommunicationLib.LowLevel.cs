using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The low-level I/O object that IDeviceInterface's classes hold: one pointer to its
/// HSMLLIO_internal.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
public unsafe struct HSMLLIO
{
	private void* m_pInternal;

	/// <summary>
	/// The open device's path into wchPath (nSize characters). CopyDevicePath copies it one byte a
	/// character; the bytes are then widened in place from the end. When CopyDevicePath refuses,
	/// the buffer is left an empty string.
	/// </summary>
	internal void GetDevicePath(char* wchPath, uint nSize)
	{
		fixed (HSMLLIO* p = &this)
		{
			sbyte* pNarrow = (sbyte*)wchPath;
			if (CommunicationLib.CopyDevicePath(p, pNarrow, nSize) == 0)
			{
				int n = 0;
				while (pNarrow[n] != 0)
				{
					n++;
				}
				for (; n >= 0; n--)
				{
					wchPath[n] = (char)(byte)pNarrow[n];
				}
			}
			else if (nSize != 0U)
			{
				*wchPath = '\0';
			}
		}
	}
}

/// <summary>
/// 10484 bytes reached by offsets: +4 kind (1 HID, 2 serial port); +32 link state (1 open, -1
/// reset, 0 never set up); +44 the flow control mode applied when it is switched on, +56 the
/// switch; +128 the COM handle; +132/+136 the HID read/write events; +140/+144 the HID
/// read/write handles; +148/+152 the HID input/output report lengths; +160/+192 the read/write
/// OVERLAPPED; +224 the input report; +8416 the device path in UTF-16; +10468 the open flag.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 10484)]
internal unsafe struct HSMLLIO_internal
{
	public HSMLLIO_internal()
	{
		fixed (HSMLLIO_internal* p = &this)
		{
			CommunicationLib.ConstructHSMLLIOInternal(p);
		}
	}
}

internal partial class CommunicationLib
{
	internal unsafe static HSMLLIO_internal* ConstructHSMLLIOInternal(HSMLLIO_internal* pI)
	{
		// Every byte starts at zero; the link state and the handle slots then take -1, "none",
		// as ResetLink and CloseHandles leave them.
		for (int i = 0; i < sizeof(HSMLLIO_internal); i += 4)
		{
			*(int*)((byte*)pI + i) = 0;
		}
		*(int*)((byte*)pI + 32) = -1;
		for (int i = 128; i <= 144; i += 4)
		{
			*(int*)((byte*)pI + i) = -1;
		}
		return pI;
	}

	internal unsafe static int CancelAndCloseHandles(HSMLLIO_internal* pI)
	{
		// A HID read still pending is cancelled before CloseHandles closes the handles.
		uint num = (uint)(*(int*)((byte*)pI + 140));
		if (num != uint.MaxValue)
		{
			CommunicationLib.CancelIo((void*)num);
		}
		return CommunicationLib.CloseHandles(pI);
	}

	internal unsafe static int ApplyFlowControl(HSMLLIO_internal* p, int mode)
	{
		// mode is the RTS control to run with CTS flow control (2, handshake); 0 turns flow
		// control off and leaves RTS on.
		void* hCom = (void*)(uint)(*(int*)((byte*)p + 128));
		_DCB dcb;
		if (CommunicationLib.GetCommState(hCom, &dcb) == 0)
		{
			return -1;
		}
		dcb.Flags &= ~0x3004U;
		if (mode != 0)
		{
			dcb.Flags |= 4U | ((uint)mode << 12);
		}
		else
		{
			dcb.Flags |= 1U << 12;
		}
		return CommunicationLib.SetCommState(hCom, &dcb) != 0 ? 0 : -1;
	}

	internal unsafe static int ReadReport(HSMLLIO_internal* pI, byte* pBuf, uint nbytes, uint timeout_mSecs)
	{
		void* hRead = (void*)(uint)(*(int*)((byte*)pI + 140));
		void* hEvent = (void*)(uint)(*(int*)((byte*)pI + 132));
		byte* pReport = (byte*)pI + 224;
		_OVERLAPPED* pOv = (_OVERLAPPED*)((byte*)pI + 160);
		*pOv = default(_OVERLAPPED);
		pOv->hEvent = hEvent;
		CommunicationLib.ResetEvent(hEvent);
		uint nRead = 0U;
		if (CommunicationLib.ReadFile(hRead, pReport, (uint)(*(int*)((byte*)pI + 148)), &nRead, pOv) == 0)
		{
			if (CommunicationLib.GetLastError() != 997U)
			{
				return -1;
			}
			// No report in time: the read is cancelled and nothing counted; ReadWithTimeout keeps
			// its own deadline.
			if (CommunicationLib.WaitForSingleObject(hEvent, timeout_mSecs) != 0U)
			{
				CommunicationLib.CancelIo(hRead);
				return 0;
			}
			if (CommunicationLib.GetOverlappedResult(hRead, pOv, &nRead, 0) == 0)
			{
				return -1;
			}
		}
		// Byte 1 of a report counts the data bytes that follow from byte 2, 56 at most.
		uint num = pReport[1];
		if (num > 56U)
		{
			num = 56U;
		}
		if (num > nbytes)
		{
			num = nbytes;
		}
		for (uint i = 0U; i < num; i++)
		{
			pBuf[i] = pReport[2U + i];
		}
		return (int)num;
	}
}
