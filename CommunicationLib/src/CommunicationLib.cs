/*
 * Keeps the static flags and counters that track loading and unloading of a mixed managed and
 * native module in an application domain, declares the native functions the module calls, and
 * implements helpers for an HSMLLIO device object reached through raw byte offsets. On load,
 * TryInitialize stores a failure message in a GC handle cell, raises LoadCount and runs
 * InitializeLanguageSupport. If anything throws, CleanupAfterFailure undoes the count and the
 * stored message is passed to ThrowModuleLoadException. OnAppDomainUnload and CleanupAfterFailure
 * share LoadCount, and whichever brings it to zero runs UninitializeDefaultDomain. The device
 * helpers share one internal block: the flag at offset 10468 must be nonzero for CopyDevicePath
 * and SetFlowControl to act, ResetLink clears it, and handle slots at offsets 128 to 144 use -1
 * for no handle.
 */
using CrtImplementationDetails;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class CommunicationLib
{
	/// <summary>
	/// FixedAddressValueType keeps each of these statics at one address for its whole lifetime, so
	/// pointers taken to them stay valid. OnAppDomainUnload does no unload work unless
	/// ExitHookRegistered is nonzero, and ResetExitHook sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitHookRegistered;

	/// <summary>
	/// Each of the four Progress.State fields here has a matching Reset method that puts it back to
	/// Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State RegistrationState;

	[FixedAddressValueType]
	internal static Progress.State UnloadState;

	/// <summary>
	/// OnAppDomainUnload atomically swaps this to 1. Only the caller that finds it still 0 goes on
	/// to do the unload work. ResetExitGuard reopens that gate.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitGuardFlag;

	[FixedAddressValueType]
	internal static Progress.State LoadState;

	[FixedAddressValueType]
	internal static bool CleanupDone;

	[FixedAddressValueType]
	internal static Progress.State ExitState;

	/// <summary>
	/// Capacity of the application-domain exit list, counted in entries. _initatexit_app_domain
	/// sets it to 32 together with a 128-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static HandleSlot ObjectHandleSlot;

	/// <summary>
	/// Start of the unmanaged block that holds the application-domain exit function pointers.
	/// _initatexit_app_domain points it at memory from Marshal.AllocHGlobal.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// End of the used part of the exit list. It starts equal to the begin pointer, which means the
	/// list holds zero entries.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Has no DllImport and is marked Unmanaged, so its body is native code inside this same module
	/// rather than in an external library.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static unsafe extern void* _getFiberPtrId();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_amsg_exit")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _amsg_exit(int p0);

	/// <summary>
	/// Like _getFiberPtrId, this is implemented natively within the module itself and has no
	/// DllImport.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void __security_init_cookie();

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void Sleep(uint p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowModuleLoadException")]
	public static extern void ThrowModuleLoadException(string p0, Exception p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowModuleLoadException")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowModuleLoadException(string p0);

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "InvokeNativeHelper")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void InvokeNativeHelper();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowNestedModuleLoadException")]
	public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AddUnloadHandler")]
	public static extern void AddUnloadHandler(EventHandler p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _cexit();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter")]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void delete(void* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??2@YAPAXI@Z")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* @new(uint p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "FlushFileBuffers")]
	public static extern unsafe int FlushFileBuffers(void* p0);

	/// <summary>
	/// WriteFile and ReadFile take an _OVERLAPPED pointer. That allows them to run asynchronously
	/// against a handle opened for overlapped use, with GetOverlappedResult, WaitForSingleObject
	/// and CancelIo to finish or abandon the operation.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "WriteFile")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "ReadFile")]
	public static extern unsafe int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	/// <summary>
	/// Millisecond counter that ReadWithTimeout samples to measure its overall deadline.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetTickCount")]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetTickCount();

	/// <summary>
	/// GetCommState and SetCommState read and write a _DCB, the Win32 serial port configuration
	/// structure. SetupComm and SetCommTimeouts set buffer sizes and timeouts on the same kind of
	/// handle.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCommState")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int SetCommState(void* p0, _DCB* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetCommState")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int GetCommState(void* p0, _DCB* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetupComm")]
	public static extern unsafe int SetupComm(void* p0, uint p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCommTimeouts")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int SetCommTimeouts(void* p0, _COMMTIMEOUTS* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "PurgeComm")]
	public static extern unsafe int PurgeComm(void* p0, uint p1);

	/// <summary>
	/// CreateFileW takes a UTF-16 path, which fits the UTF-16 device name that CopyDevicePath reads
	/// at offset 8416.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "CreateFileW")]
	public static extern unsafe void* CreateFileW(char* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxUnregisterExceptionObject")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxQueryExceptionSize")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxDetectRethrow")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __CxxDetectRethrow(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxRegisterExceptionObject")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxExceptionFilter")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	/// <summary>
	/// CloseHandles calls this for each slot that does not hold -1 and ignores the returned status.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "CloseHandle")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CloseHandle(void* p0);

	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_SetFeature")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe byte HidD_SetFeature(void* p0, void* p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetOverlappedResult")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int GetOverlappedResult(void* p0, _OVERLAPPED* p1, uint* p2, int p3);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "WaitForSingleObject")]
	public static extern unsafe uint WaitForSingleObject(void* p0, uint p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "CancelIo")]
	public static extern unsafe int CancelIo(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLastError")]
	public static extern uint GetLastError();

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "ResetEvent")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int ResetEvent(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("setupapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetupDiDestroyDeviceInfoList")]
	public static extern unsafe int SetupDiDestroyDeviceInfoList(void* p0);

	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_FlushQueue")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe byte HidD_FlushQueue(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcscpy_s")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int wcscpy_s(char* p0, uint p1, char* p2);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcsncpy_s")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int wcsncpy_s(char* p0, uint p1, char* p2, uint p3);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcschr")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe char* wcschr(char* p0, [MarshalAs(UnmanagedType.U2)] char p1);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void free(void* p0);

	/// <summary>
	/// SetupDiGetClassDevsW, SetupDiEnumDeviceInterfaces and SetupDiGetDeviceInterfaceDetailW
	/// together enumerate device interfaces of a class GUID, such as the one HidD_GetHidGuid
	/// returns. SetupDiDestroyDeviceInfoList frees the list they produce.
	/// </summary>
	[DllImport("setupapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetupDiGetDeviceInterfaceDetailW")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int SetupDiGetDeviceInterfaceDetailW(void* p0, _SP_DEVICE_INTERFACE_DATA* p1, _SP_DEVICE_INTERFACE_DETAIL_DATA_W* p2, uint p3, uint* p4, _SP_DEVINFO_DATA* p5);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("setupapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetupDiEnumDeviceInterfaces")]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetupDiEnumDeviceInterfaces(void* p0, _SP_DEVINFO_DATA* p1, _GUID* p2, uint p3, _SP_DEVICE_INTERFACE_DATA* p4);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("setupapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetupDiGetClassDevsW")]
	public static extern unsafe void* SetupDiGetClassDevsW(_GUID* p0, char* p1, HWND__* p2, uint p3);

	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_GetHidGuid")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void HidD_GetHidGuid(_GUID* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_SetNumInputBuffers")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe byte HidD_SetNumInputBuffers(void* p0, uint p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_GetAttributes")]
	public static extern unsafe byte HidD_GetAttributes(void* p0, _HIDD_ATTRIBUTES* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "CreateEventA")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* CreateEventA(_SECURITY_ATTRIBUTES* p0, int p1, int p2, sbyte* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_FreePreparsedData")]
	public static extern unsafe byte HidD_FreePreparsedData(_HIDP_PREPARSED_DATA* p0);

	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidP_GetCaps")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int HidP_GetCaps(_HIDP_PREPARSED_DATA* p0, _HIDP_CAPS* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "HidD_GetPreparsedData")]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe byte HidD_GetPreparsedData(void* p0, _HIDP_PREPARSED_DATA** p1);

	/// <summary>
	/// Returns false only when the native entry point reason is 0 or 1 and the managed initialiser
	/// reason is still uint.MaxValue. For example, a reason of 1 with vcclrit at MaxValue gives
	/// false, while a reason of 3 gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStateUnset()
	{
		// True once the native entry point reason was never set (MaxValue), a managed initialiser
		// already ran, or the load reason is neither attach (1) nor detach (0).
		return CommunicationLib.__native_dllmain_reason == uint.MaxValue || CommunicationLib.__native_vcclrit_reason != uint.MaxValue || (CommunicationLib.__native_dllmain_reason != 1U && CommunicationLib.__native_dllmain_reason != 0U);
	}

	/// <summary>
	/// Ignores cookie and returns 0 in every case. The KeepAlive call is made on a constant, not on
	/// the argument.
	/// </summary>
	internal unsafe static int KeepCookieAlive(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True when the per-process part exists but has not been initialised, or when the native part
	/// exists, is not initialised and its startup state is still __uninitialized. RunExitCleanup
	/// resets that state, so this can turn true again after an exit.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunStartup()
	{
		return (CommunicationLib.HasPerProcess() && !CommunicationLib.InitializedPerProcess) || (CommunicationLib.HasNative() && !CommunicationLib.InitializedNative &&
			   CommunicationLib.__native_startup_state == __enative_startup_state.__uninitialized);
	}

	/// <summary>
	/// These reset helpers each return a single field to its starting value of 0, false or
	/// Uninitialized. None of them changes LoadCount.
	/// </summary>
	internal static void ResetExitHook()
	{
		CommunicationLib.ExitHookRegistered = 0;
	}

	internal static void ResetExitGuard()
	{
		CommunicationLib.ExitGuardFlag = 0;
	}

	internal static void ResetCleanupFlag()
	{
		CommunicationLib.CleanupDone = false;
	}

	internal static void ResetRegistrationState()
	{
		CommunicationLib.RegistrationState = Progress.State.Uninitialized;
	}

	internal static void ResetExitState()
	{
		CommunicationLib.ExitState = Progress.State.Uninitialized;
	}

	internal static void ResetUnloadState()
	{
		CommunicationLib.UnloadState = Progress.State.Uninitialized;
	}

	internal static void ResetLoadState()
	{
		CommunicationLib.LoadState = Progress.State.Uninitialized;
	}

	/// <summary>
	/// p must already hold a handle from AllocateLanguageSupport, because SetHandleTarget turns the
	/// stored value back into a GCHandle. The message is stored before the initialisation call so
	/// that, if the call throws, a handler reading the cell reports this stage.
	/// </summary>
	internal unsafe static void ReportAppDomainInitFailure(LanguageSupport* p)
	{
		CommunicationLib.SetHandleTarget((HandleCell*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		CommunicationLib.InitializeDefaultAppDomain();
	}

	/// <summary>
	/// Same pattern as ReportAppDomainInitFailure: the message is stored first, then
	/// OnAppDomainUnload is registered. Its (object, EventArgs) signature is what lets it pass as
	/// an EventHandler.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void ReportUnloadRegistrationFailure(LanguageSupport* p)
	{
		CommunicationLib.SetHandleTarget((HandleCell*)p, "The C++ module failed to load during registration for the unload events.\n");
		CommunicationLib.AddUnloadHandler(CommunicationLib.OnAppDomainUnload);
	}

	/// <summary>
	/// Both the unload path and the failure path call this before they decide whether to run
	/// UninitializeDefaultDomain.
	/// </summary>
	internal static void InvokeAppExitCallback()
	{
		CommunicationLib._app_exit_callback();
	}

	/// <summary>
	/// The order matters: the exit callback runs first, then the flags are cleared. _cexit runs
	/// only when the native CRT was initialised, and afterwards the startup state returns to
	/// __uninitialized so ShouldRunStartup's native branch can fire again. cookie is not read, and
	/// the result is always 0.
	/// </summary>
	internal unsafe static int RunExitCleanup(void* cookie)
	{
		CommunicationLib._exit_callback();
		CommunicationLib.InitializedPerProcess = false;
		if (CommunicationLib.InitializedNativeCrt)
		{
			CommunicationLib._cexit();
			CommunicationLib.__native_startup_state = __enative_startup_state.__uninitialized;
			CommunicationLib.InitializedNativeCrt = false;
		}
		CommunicationLib.InitializedNative = false;
		return 0;
	}

	/// <summary>
	/// PrePrepareMethod and the reliability contract prepare this method ahead of time, so it can
	/// run during unload without being compiled at that point.
	/// </summary>
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		// ExitHookRegistered must be set and the swap on ExitGuardFlag ensures the unload work runs
		// only once even if several events fire.
		if (CommunicationLib.ExitHookRegistered != 0 && Interlocked.Exchange(ref CommunicationLib.ExitGuardFlag, 1) == 0)
		{
			// Only the caller that drops the reference count to zero runs the final cleanup in
			// UninitializeDefaultDomain, after InvokeAppExitCallback.
			bool flag = Interlocked.Decrement(ref CommunicationLib.LoadCount) == 0;
			// The exit callback runs even when other loads keep the count above zero, so
			// per-domain exit work happens on every unload that passes the guard.
			CommunicationLib.InvokeAppExitCallback();
			if (flag)
			{
				CommunicationLib.UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the LoadCount increment made in TryInitialize. Unlike OnAppDomainUnload, it checks
	/// neither ExitHookRegistered nor ExitGuardFlag. p is not read. If the cleanup itself throws,
	/// both the original and the new exception go to ThrowNestedModuleLoadException.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void CleanupAfterFailure(LanguageSupport* p, Exception innerException)
	{
		try
		{
			// With LoadCount at 1, the decrement gives 0, flag is true and the default domain is
			// uninitialised. With LoadCount at 2, it drops to 1 and only the callback runs.
			bool flag = Interlocked.Decrement(ref CommunicationLib.LoadCount) == 0;
			CommunicationLib.InvokeAppExitCallback();
			if (flag)
			{
				CommunicationLib.UninitializeDefaultDomain();
			}
		}
		catch (Exception ex)
		{
			CommunicationLib.ThrowNestedModuleLoadException(innerException, ex);
		}
	}

	/// <summary>
	/// Runs module initialisation under a constrained execution region. Every failure ends in
	/// ThrowModuleLoadException carrying the message last stored in p's handle cell.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void TryInitialize(LanguageSupport* p)
	{
		// Stays false until the increment has happened, so a throw from the first SetHandleTarget
		// call does not decrement a count that was never raised.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// A generic message is stored before anything else, so the catch block always has text
			// to report even if no later step replaces it.
			CommunicationLib.SetHandleTarget((HandleCell*)p, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The count is raised inside a finally block so an interrupt cannot leave it
				// unbalanced; flag records whether CleanupAfterFailure must undo it.
				Interlocked.Increment(ref CommunicationLib.LoadCount);
				flag = true;
			}

			// If this call, or anything it reaches, stores a newer message in the same cell, the
			// catch reports that latest message instead of the generic one.
			CommunicationLib.InitializeLanguageSupport(p);
		}
		catch (Exception innerException)
		{
			if (flag)
			{
				CommunicationLib.CleanupAfterFailure(p, innerException);
			}
			// The message is read back from the cell only at this point, so whichever
			// SetHandleTarget call ran last decides the text.
			CommunicationLib.ThrowModuleLoadException(CommunicationLib.GetHandleTarget((HandleCell*)p), innerException);
		}
	}

	/// <summary>
	/// Treats the start of LanguageSupport as a HandleCell and gives it a fresh handle whose target
	/// stays null until SetHandleTarget is called.
	/// </summary>
	internal unsafe static LanguageSupport* AllocateLanguageSupport(LanguageSupport* p)
	{
		CommunicationLib.AllocGCHandle((HandleCell*)p);
		return p;
	}

	/// <summary>
	/// After this the cell holds 0. Any later SetHandleTarget or GetHandleTarget on it would fail
	/// when it converts 0 back to a GCHandle.
	/// </summary>
	internal unsafe static void FreeLanguageSupport(LanguageSupport* p)
	{
		CommunicationLib.FreeGCHandle((HandleCell*)p);
	}

	/// <summary>
	/// GCHandle.Alloc(null) creates a normal handle with no target. The value is then truncated
	/// into the first four bytes of the cell.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static HandleCell* AllocGCHandle(HandleCell* p)
	{
		// The handle slot is 32-bit, so this storage only holds handles on a 32-bit process.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = value.ToInt32();
		return p;
	}

	/// <summary>
	/// Converting a zero value to GCHandle throws InvalidOperationException, so calling this a
	/// second time on the same cell throws rather than freeing anything twice.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void FreeGCHandle(HandleCell* p)
	{
		IntPtr value = new IntPtr(*(int*)p);
		GCHandle gchandle = (GCHandle)value;
		gchandle.Free();
		*(int*)p = 0;
	}

	/// <summary>
	/// Replaces the handle's target with the string and returns p unchanged, so a call can be
	/// nested inside another call.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static HandleCell* SetHandleTarget(HandleCell* p, string value)
	{
		IntPtr value2 = new IntPtr(*(int*)p);
		GCHandle gchandle = (GCHandle)value2;
		gchandle.Target = value;
		return p;
	}

	/// <summary>
	/// The target is cast to string. A handle whose target was never set yields null.
	/// </summary>
	internal unsafe static string GetHandleTarget(HandleCell* p)
	{
		IntPtr value = new IntPtr(*(int*)p);
		GCHandle gchandle = (GCHandle)value;
		return (string)gchandle.Target;
	}

	/// <summary>
	/// Registers the address of OnAppDomainExit, a static function pointer rather than a delegate,
	/// in the application-domain exit list.
	/// </summary>
	internal unsafe static void RegisterAtExitAppDomain()
	{
		CommunicationLib._atexit_m_appdomain(&CommunicationLib.OnAppDomainExit);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureAtExitTable()
	{
		if (!CommunicationLib.IsAtExitTableReady())
		{
			CommunicationLib.InitializeAtExitTable();
		}
		return CommunicationLib.IsAtExitTableReady();
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (CommunicationLib.EnsureAtExitTable())
		{
			// 128 bytes holds 32 four-byte function pointers, matching the list size set to 32.
			IntPtr value = Marshal.AllocHGlobal(128);
			CommunicationLib.__onexitbegin_m = (delegate*<void>*)value.ToPointer();
			CommunicationLib.__onexitend_m = CommunicationLib.__onexitbegin_m;
			CommunicationLib.__exit_list_size = 32U;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (CommunicationLib.EnsureAtExitTable())
		{
			// Marshal.AllocHGlobal throws OutOfMemoryException instead of returning null, which is
			// why there is no null check before the pointers are set.
			IntPtr value = Marshal.AllocHGlobal(128);
			CommunicationLib.__onexitbegin_app_domain = (delegate*<void>*)value.ToPointer();
			CommunicationLib.__onexitend_app_domain = CommunicationLib.__onexitbegin_app_domain;
			CommunicationLib.__exit_list_size_app_domain = 32U;
		}
		// Unlike _initatexit_m, this returns 1 even when EnsureAtExitTable reports the table is
		// not ready.
		return 1;
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType LoadObjectHandle(HandleSlot* p)
	{
		uint num = (uint)(*(int*)p);
		if (num != 0U)
		{
			IntPtr value = new IntPtr(num);
			return GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// ThisModule is used only to reach the module that contains this code, so that tokens
		// resolve against its metadata.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		IntPtr functionPointer = CommunicationLib.GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	internal unsafe static HSMLLIO* ConstructHSMLLIO(HSMLLIO* p)
	{
		// The buffer is 10484 bytes; every offset used in this file, up to 10480 plus 4, must stay
		// inside it.
		HSMLLIO_internal* ptr = (HSMLLIO_internal*)CommunicationLib.@new((uint)sizeof(HSMLLIO_internal));
		bool flag = false;
		HSMLLIO_internal* value;
		try
		{
			if (ptr != null)
			{
				value = CommunicationLib.ConstructHSMLLIOInternal(ptr);
				flag = true;
			}
			else
			{
				value = null;
				flag = true;
			}
		}
		finally
		{
			// If ConstructHSMLLIOInternal throws, the raw allocation is freed here; on success
			// ownership passes to the caller through the pointer written into p.
			if (!flag)
			{
				CommunicationLib.delete((void*)ptr);
			}
		}

		*(HSMLLIO_internal**)p = value;
		return p;
	}

	internal unsafe static int CopyDevicePath(HSMLLIO* p, sbyte* pBuffer, uint buflen)
	{
		HSMLLIO_internal* ptr = *(HSMLLIO_internal**)p;
		if (pBuffer == null)
		{
			return -1;
		}
		// A zero length is rejected before anything is written, so the terminator store below
		// never lands outside the buffer.
		if (buflen < 1U)
		{
			return -1;
		}
		*pBuffer = 0;
		// The flag at offset 10468 gates every public call here; ResetLink clears it, so a closed
		// or never-opened instance returns -1 after the buffer has already been set to an empty
		// string.
		if (*(int*)((byte*)ptr + 10468) == 0)
		{
			return -1;
		}
		// The name is stored as UTF-16 at offset 8416 and copied out one byte per character,
		// keeping only the low byte of each; characters above 0xFF come out changed.
		char* ptr2 = (char*)((byte*)ptr + 8416);
		// ptr3 walks to the terminator, so ptr3 - ptr2 is the name length in characters. A
		// 4-character name gives 4 and needs a buflen of at least 5.
		char* ptr3 = ptr2;
		ushort num = *ptr2;
		if (num != 0)
		{
			do
			{
				ptr3++;
			}
			while (*ptr3 != '\0');
		}
		// The buffer must hold every character plus the terminator; a 5-character name needs
		// buflen of at least 6, otherwise -1 is returned and the buffer stays an empty string.
		if (buflen < (ulong)((long)(ptr3 - ptr2) + 1L))
		{
			return -1;
		}
		// Each UTF-16 value is narrowed to one signed byte. For example, 0x0141 is written as
		// 0x41.
		while (num != 0)
		{
			*(pBuffer++) = (sbyte)num;
			ptr2++;
			num = *ptr2;
		}
		*pBuffer = 0;
		return 0;
	}

	/// <summary>
	/// The checks run in a fixed order: the open flag gives -1, then a kind other than 2 and a zero
	/// at offset 44 each give 0, and only then does SwitchFlowControl run.
	/// </summary>
	internal unsafe static int SetFlowControl(HSMLLIO* p, int enabled)
	{
		HSMLLIO_internal* ptr = *(HSMLLIO_internal**)p;
		if (*(int*)((byte*)ptr + 10468) == 0)
		{
			return -1;
		}
		// Only an instance whose kind field at offset 4 equals 2 acts on the setting; any other
		// kind reports success without touching the device.
		if (*(int*)((byte*)ptr + 4) != 2)
		{
			return 0;
		}
		// A zero at offset 44 also means nothing to change, and this is reported as success rather
		// than failure.
		if (*(int*)((byte*)ptr + 44) == 0)
		{
			return 0;
		}
		int num;
		// Any nonzero input is narrowed to 1, so SwitchFlowControl only ever sees 0 or 1.
		if (enabled == 0)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}

		int newvalue = num;
		// The result of SwitchFlowControl is passed straight back to the caller.
		return CommunicationLib.SwitchFlowControl(ptr, newvalue);
	}

	/// <summary>
	/// Clears the open flag and the related fields at offsets 10464 to 10480, and sets the kind at
	/// offset 4 to 0. After this, CopyDevicePath and SetFlowControl return -1. The result is always
	/// 0.
	/// </summary>
	internal unsafe static int ResetLink(HSMLLIO_internal* pI)
	{
		// Offset 32 is set to -1 below, so a second call still reaches CancelAndCloseHandles;
		// CancelAndCloseHandles must therefore tolerate being run on an already reset instance.
		if (*(int*)((byte*)pI + 32) != 0)
		{
			// Runs before any field is cleared, so it still sees the instance's current handles
			// and values.
			CommunicationLib.CancelAndCloseHandles(pI);
		}
		*(int*)((byte*)pI + 32) = -1;
		*(int*)((byte*)pI + 10464) = 0;
		*(int*)((byte*)pI + 10468) = 0;
		*(int*)((byte*)pI + 10472) = 0;
		*(int*)((byte*)pI + 10480) = 0;
		*(int*)((byte*)pI + 10476) = 0;
		*(int*)((byte*)pI + 4) = 0;
		return 0;
	}

	/// <summary>
	/// Closes the five handle slots at offsets 128, 140, 144, 132 and 136 in that order. Return
	/// values from CloseHandle are ignored, and this always returns 0.
	/// </summary>
	internal unsafe static int CloseHandles(HSMLLIO_internal* pI)
	{
		// Each handle slot uses -1 as "none"; the slot is reset to -1 even when it was already
		// empty, so calling this twice never closes the same handle twice.
		uint num = (uint)(*(int*)((byte*)pI + 128));
		if (num != uint.MaxValue)
		{
			CommunicationLib.CloseHandle((void*)num);
		}
		*(int*)((byte*)pI + 128) = -1;
		uint num2 = (uint)(*(int*)((byte*)pI + 140));
		if (num2 != uint.MaxValue)
		{
			CommunicationLib.CloseHandle((void*)num2);
		}
		*(int*)((byte*)pI + 140) = -1;
		uint num3 = (uint)(*(int*)((byte*)pI + 144));
		if (num3 != uint.MaxValue)
		{
			CommunicationLib.CloseHandle((void*)num3);
		}
		*(int*)((byte*)pI + 144) = -1;
		uint num4 = (uint)(*(int*)((byte*)pI + 132));
		if (num4 != uint.MaxValue)
		{
			CommunicationLib.CloseHandle((void*)num4);
		}
		*(int*)((byte*)pI + 132) = -1;
		uint num5 = (uint)(*(int*)((byte*)pI + 136));
		if (num5 != uint.MaxValue)
		{
			CommunicationLib.CloseHandle((void*)num5);
		}
		*(int*)((byte*)pI + 136) = -1;
		return 0;
	}

	internal unsafe static int ReadWithTimeout(HSMLLIO_internal* pI, byte* pBuf, uint nbytes, uint timeout_mSecs)
	{
		// A missing handle at offset 140 gives -2, the same code as a device-gone error, so
		// callers cannot tell a closed port from an unplugged one.
		if (*(int*)((byte*)pI + 140) == -1)
		{
			return -2;
		}
		int num = 0;
		// The start time is sampled once, before the first piece is requested, so every retry
		// counts against the same deadline.
		uint tickCount = CommunicationLib.GetTickCount();
		// Data is read in pieces of at most 56 bytes; a 130-byte request becomes calls for 56, 56
		// and 18 bytes, each with the full timeout.
		while (nbytes != 0U)
		{
			uint num2 = nbytes;
			if (nbytes > 56U)
			{
				num2 = 56U;
			}
			// When a piece returns fewer bytes than asked, the next request shrinks to match. For
			// example, 20 bytes out of 56 leaves nbytes at 110, so the next request is again 56.
			int num3 = CommunicationLib.ReadReport(pI, pBuf, num2, timeout_mSecs);
			// Only a positive count advances the buffer; zero or negative results fall through to
			// the error and timeout checks.
			if (num3 > 0)
			{
				num = num3 + num;
				pBuf += num3;
				nbytes -= (uint)num3;
			}
			else
			{
				// Win32 error 1167 means the device is not connected, so the read stops at once
				// with -2 and discards any bytes already counted.
				if (CommunicationLib.GetLastError() == 1167U)
				{
					return -2;
				}
				// The deadline is measured from the first call, not per piece; unsigned
				// subtraction keeps this right across the GetTickCount wrap after about 49.7 days.
				if (CommunicationLib.GetTickCount() - tickCount > timeout_mSecs)
				{
					break;
				}
			}
		}
		// A partial read returns the byte count so far; -1 means nothing arrived before the
		// deadline.
		if (num == 0)
		{
			num = -1;
		}
		return num;
	}

	/// <summary>
	/// Offset 56 holds the requested flow control setting and offset 128 the handle that shows
	/// whether the port is open. SetFlowControl has already narrowed newvalue to 0 or 1.
	/// </summary>
	internal unsafe static int SwitchFlowControl(HSMLLIO_internal* p, int newvalue)
	{
		// With no open handle at offset 128 the value is only stored, to be applied when the port
		// is later configured.
		if (*(int*)((byte*)p + 128) == -1)
		{
			*(int*)((byte*)p + 56) = newvalue;
			return 0;
		}
		// The value at offset 44 is what ApplyFlowControl applies when enabling; zero means there
		// is nothing to drive, so the new value is not stored.
		int num = *(int*)((byte*)p + 44);
		if (num == 0)
		{
			return 0;
		}
		*(int*)((byte*)p + 56) = newvalue;
		int result;
		if (newvalue != 0)
		{
			// Enabling applies the value from offset 44; disabling applies 0.
			result = CommunicationLib.ApplyFlowControl(p, num);
		}
		else
		{
			// Either way, the result of ApplyFlowControl becomes this method's return value.
			result = CommunicationLib.ApplyFlowControl(p, 0);
		}
		return result;
	}
}
