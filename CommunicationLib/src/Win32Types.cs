/*
 * Sequential layout keeps each struct's fields in declaration order, so one can be passed by
 * pointer to native code. Where no field is named, an explicit Size reserves the native byte
 * count. Pointer-sized members (nuint, void*) make some of these structs differ in size between
 * 32-bit and 64-bit processes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The Win32 structs of the extern signatures: a real layout where this library reads or writes
// them, a bare size where it only hands them on.

[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal struct _DCB
{
	/// <summary>
	/// The caller sets DCBlength to the struct's own size before the struct is passed on.
	/// </summary>
	internal uint DCBlength;
	internal uint BaudRate;
	// fBinary is bit 0, fParity bit 1, fOutxCtsFlow bit 2 and fRtsControl bits 12-13.
	internal uint Flags;
	internal ushort wReserved;
	internal ushort XonLim;
	internal ushort XoffLim;
	/// <summary>
	/// ByteSize, Parity and StopBits are byte codes, so each takes one byte and the struct ends
	/// with the two-byte wReserved1.
	/// </summary>
	internal byte ByteSize;
	internal byte Parity;
	internal byte StopBits;
	internal sbyte XonChar;
	internal sbyte XoffChar;
	internal sbyte ErrorChar;
	internal sbyte EofChar;
	internal sbyte EvtChar;
	internal ushort wReserved1;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal struct _COMMTIMEOUTS
{
	/// <summary>
	/// All five timeouts are in milliseconds. A read's total limit is ReadTotalTimeoutMultiplier
	/// times the bytes requested, plus ReadTotalTimeoutConstant, and writes work the same way.
	/// </summary>
	internal uint ReadIntervalTimeout;
	internal uint ReadTotalTimeoutMultiplier;
	internal uint ReadTotalTimeoutConstant;
	internal uint WriteTotalTimeoutMultiplier;
	internal uint WriteTotalTimeoutConstant;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _OVERLAPPED
{
	/// <summary>
	/// Internal and InternalHigh are pointer-sized, so hEvent's offset moves with the process
	/// bitness.
	/// </summary>
	internal nuint Internal;
	internal nuint InternalHigh;
	internal uint Offset;
	internal uint OffsetHigh;
	/// <summary>
	/// This is the event handle that the overlapped operation signals when it completes.
	/// </summary>
	internal void* hEvent;
}

/// <summary>
/// No fields are declared, so the 16 bytes are only copied as a whole, never read by member.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal struct _SP_DEVICE_INTERFACE_DATA
{
	internal uint cbSize;
	internal _GUID InterfaceClassGuid;
	internal uint Flags;
	/// <summary>
	/// Reserved is pointer-sized, so cbSize must be set to the size the running process's layout
	/// gives.
	/// </summary>
	internal nuint Reserved;
}

// cbSize, then the path in UTF-16 from offset 4.
[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
{
	internal uint cbSize;
	/// <summary>
	/// Only the first path character is declared. The rest lies past the struct's end, so the
	/// memory must be sized for the full detail length, not sizeof.
	/// </summary>
	internal char DevicePath;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential)]
internal struct _HIDD_ATTRIBUTES
{
	/// <summary>
	/// Size is set to the struct's own size before the struct is handed on.
	/// </summary>
	internal uint Size;
	internal ushort VendorID;
	internal ushort ProductID;
	internal ushort VersionNumber;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct _HIDP_CAPS
{
	/// <summary>
	/// Only the first five counts are named. The rest of the declared 64 bytes stays reserved.
	/// </summary>
	internal ushort Usage;
	internal ushort UsagePage;
	internal ushort InputReportByteLength;
	internal ushort OutputReportByteLength;
	internal ushort FeatureReportByteLength;
}

/// <summary>
/// Size 1 only gives the opaque type a body, and it is used through pointers alone.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _HIDP_PREPARSED_DATA
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct _SP_DEVINFO_DATA
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _SECURITY_ATTRIBUTES
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
}
