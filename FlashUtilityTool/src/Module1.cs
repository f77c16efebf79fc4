/*
 * Holds two groups of static helpers on one partial class: start-up and shutdown bookkeeping for a
 * mixed native and managed module, and application helpers for a firmware flashing tool. On load,
 * TryInitialize stores a failure message in a GCHandle cell, raises LoadCount and calls
 * InitializeLanguageSupport. If that call throws, CleanupAfterFailure undoes the count and the
 * stored message goes to ThrowModuleLoadException. On unload, OnAppDomainUnload and RunExitCleanup
 * run the exit callbacks and clear the Initialized* flags, after which ShouldRunStartup can report
 * start-up work again. The application side writes log lines, turns byte counts into a progress
 * percentage, handles console Ctrl+C and close events, and maps error codes, resource ids and a
 * registry value to strings, sharing state through statics such as LoadCount, ExitGuardFlag, obj
 * and the progress globals.
 */
using CrtImplementationDetails;
using FlashUtilityTool;
using Microsoft.VisualC;
using Microsoft.Win32;
using std;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class Module1
{
	/// <summary>
	/// [FixedAddressValueType] keeps each of these statics at a fixed address, so native code
	/// holding a pointer to one keeps seeing the live value. OnAppDomainUnload sets this flag with
	/// Interlocked.Exchange so its body runs once; ResetExitGuard clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitGuardFlag;

	/// <summary>
	/// ResetLoadState sets this to Progress.State.Uninitialized; ExitState, RegistrationState and
	/// UnloadState have matching reset methods below.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State LoadState;

	[FixedAddressValueType]
	internal static bool CleanupDone;

	[FixedAddressValueType]
	internal static Progress.State ExitState;

	/// <summary>
	/// OnAppDomainUnload does nothing while this is zero; ResetExitHook sets it back to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitHookRegistered;

	[FixedAddressValueType]
	internal static Progress.State RegistrationState;

	[FixedAddressValueType]
	internal static Progress.State UnloadState;

	/// <summary>
	/// _initatexit_app_domain points begin and end at the same new 128-byte block, so an equal pair
	/// marks an empty list with room for __exit_list_size_app_domain entries (32).
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static HandleSlot ObjectHandleSlot;

	/// <summary>
	/// Returns false on failure; SetLastError = true keeps the Win32 error code available through
	/// Marshal.GetLastWin32Error.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, EntryPoint = "AttachConsole", ExactSpelling = true, PreserveSig = true, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern bool AttachConsole([MarshalAs(UnmanagedType.U4)] [In] uint dwProcessId);

	/// <summary>
	/// Either argument may be null to match any class or title; the result is the window handle, or
	/// zero when no window matches.
	/// </summary>
	[DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "FindWindowW", ExactSpelling = true, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern nint FindWindowW([MarshalAs(UnmanagedType.LPWStr)] [In] [Optional] string lpClassName, [MarshalAs(UnmanagedType.LPWStr)] [In] [Optional] string lpWindowName);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_amsg_exit", SetLastError = true)]
	public static extern void _amsg_exit([MarshalAs(UnmanagedType.I4)] [In] int p0);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "Sleep", SetLastError = true)]
	public static extern void Sleep([MarshalAs(UnmanagedType.U4)] [In] uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowModuleLoadException", SetLastError = true)]
	public static extern void ThrowModuleLoadException([MarshalAs(UnmanagedType.LPStr)] [In] string p0, Exception p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowModuleLoadException", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowModuleLoadException([MarshalAs(UnmanagedType.LPStr)] [In] string p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "InvokeNativeHelper", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void InvokeNativeHelper();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ThrowNestedModuleLoadException", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "AddUnloadHandler", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void AddUnloadHandler(EventHandler p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?terminate@@YAXXZ", SetLastError = true)]
	public static extern void terminate();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true)]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxQueryExceptionSize", SetLastError = true)]
	public static extern int __CxxQueryExceptionSize();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxDetectRethrow", SetLastError = true)]
	public static extern unsafe int __CxxDetectRethrow(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true)]
	public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxExceptionFilter", SetLastError = true)]
	public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, [MarshalAs(UnmanagedType.I4)] [In] int p2, void* p3);


	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetLocalTime", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void GetLocalTime(_SYSTEMTIME* p0);

	/// <summary>
	/// ThisCall imports take the C++ object pointer as their first argument: here p0 is the string
	/// being constructed and p1 the source, and the return value is p0.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@ABV01@@Z", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe StdString* CopyStdString(StdString* p0, StdString* p1);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAE@XZ", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DestroyStdString(StdString* p0);

	/// <summary>
	/// The returned char pointer belongs to the string object and is valid only while that object
	/// lives and is not modified.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?c_str@?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QBEPBDXZ", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* GetStdStringChars(StdString* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??4_Container_base@std@@QAEAAU01@ABU01@@Z", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe _Container_base* AssignContainerBase(_Container_base* p0, _Container_base* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??4_Iterator_base@std@@QAEAAU01@ABU01@@Z", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe _Iterator_base* AssignIteratorBase(_Iterator_base* p0, _Iterator_base* p1);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?what@exception@std@@UBEPBDXZ", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* GetExceptionWhat(exception* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FreeConsole", SetLastError = true)]
	public static extern int FreeConsole();

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "AllocConsole", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int AllocConsole();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0exception@std@@QAE@ABV01@@Z", SetLastError = true)]
	public static extern unsafe exception* CopyException(exception* p0, exception* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", SetLastError = true)]
	public static extern unsafe void FreeNativeMemory(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", SetLastError = true)]
	public static extern unsafe void* AllocateNativeMemory([MarshalAs(UnmanagedType.U4)] [In] uint p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1exception@std@@UAE@XZ", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DestroyException(exception* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z", SetLastError = true)]
	public static extern unsafe void delete(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??2@YAPAXI@Z", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* @new([MarshalAs(UnmanagedType.U4)] [In] uint p0);

	/// <summary>
	/// _itoa writes p0 in radix p2 into buffer p1 and returns p1; for example 255 with radix 16
	/// gives "ff". The buffer must hold the digits, a sign and the terminator.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_itoa", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* itoa([MarshalAs(UnmanagedType.I4)] [In] int p0, sbyte* p1, [MarshalAs(UnmanagedType.I4)] [In] int p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FreeLibrary", SetLastError = true)]
	public static extern unsafe int FreeLibrary(HINSTANCE__* p0);

	/// <summary>
	/// LoadLibraryW takes a null-terminated UTF-16 path; a null result means the load failed, and
	/// each successful load needs a matching FreeLibrary.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LoadLibraryW", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe HINSTANCE__* LoadLibraryW(char* p0);

	/// <summary>
	/// Converts the multibyte string p1 into at most p2 wide characters at p0 and returns the
	/// number written, not counting the terminator.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mbstowcs", SetLastError = true)]
	public static extern unsafe uint mbstowcs(char* p0, sbyte* p1, [MarshalAs(UnmanagedType.U4)] [In] uint p2);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_vswprintf", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int _vswprintf(char* p0, char* p1, sbyte* p2);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainSet()
	{
		int num;
		// uint.MaxValue in __native_dllmain_reason means no reason has been recorded, so the
		// result is false for that value alone.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainProcessAttach()
	{
		// Reason 1 is the process-attach code and 0 the process-detach code used by
		// IsNativeStateUnset below.
		return __native_dllmain_reason == 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainProcessDetach()
	{
		return __native_dllmain_reason == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasVcclritReason()
	{
		int num;
		if (__native_vcclrit_reason == uint.MaxValue)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStateUnset()
	{
		// Three checks in turn: true when no DllMain reason is recorded, true when any vcclrit
		// reason is recorded, and otherwise true only when the DllMain reason is neither attach
		// (1) nor detach (0). For example, reason 1 with no vcclrit reason gives false.
		int num;
		if (__native_dllmain_reason == uint.MaxValue)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		if ((byte)num == 0)
		{
			return true;
		}
		int num2;
		if (__native_vcclrit_reason == uint.MaxValue)
		{
			num2 = 0;
		}
		else
		{
			num2 = 1;
		}
		if ((byte)num2 != 0)
		{
			return true;
		}
		int num3;
		if (__native_dllmain_reason != 1 && __native_dllmain_reason != 0)
		{
			num3 = 1;
		}
		else
		{
			num3 = 0;
		}
		return (byte)num3 != 0;
	}

	internal unsafe static int KeepCookieAlive(void* cookie)
	{
		// The cookie argument is not used; the method returns 0.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunStartup()
	{
		int num;
		// Start-up is needed when per-process init exists but is not done, or native init exists,
		// is not done and the native start-up state is still __uninitialized. A native state past
		// __uninitialized blocks the second branch even if InitializedNative is false.
		if ((HasPerProcess() && !InitializedPerProcess) || (HasNative() && !InitializedNative && __native_startup_state == __enative_startup_state.__uninitialized))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitialized()
	{
		return Initialized;
	}

	internal static void ResetExitHook()
	{
		ExitHookRegistered = 0;
	}

	internal static void ResetExitGuard()
	{
		ExitGuardFlag = 0;
	}

	internal static void ResetCleanupFlag()
	{
		CleanupDone = false;
	}

	internal static void ResetRegistrationState()
	{
		RegistrationState = Progress.State.Uninitialized;
	}

	internal static void ResetExitState()
	{
		ExitState = Progress.State.Uninitialized;
	}

	internal static void ResetUnloadState()
	{
		UnloadState = Progress.State.Uninitialized;
	}

	internal static void ResetLoadState()
	{
		LoadState = Progress.State.Uninitialized;
	}

	internal unsafe static void ReportAppDomainInitFailure(LanguageSupport* e)
	{
		// The handle's message is replaced before InitializeDefaultAppDomain, so any later
		// GetHandleTarget on this cell returns this more specific text.
		SetHandleTarget((HandleCell*)e, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultAppDomain();
	}

	[DebuggerStepThrough]
	internal unsafe static void ReportUnloadRegistrationFailure(LanguageSupport* e)
	{
		SetHandleTarget((HandleCell*)e, "The C++ module failed to load during registration for the unload events.\n");
		// OnAppDomainUnload becomes the unload handler; it is what later runs the app exit
		// callback and, for the last load, UninitializeDefaultDomain.
		AddUnloadHandler(new EventHandler(OnAppDomainUnload));
	}

	internal static void InvokeAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// _cexit runs only when InitializedNativeCrt is set. Resetting the startup state to
	/// uninitialized and clearing InitializedNativeCrt lets a later startup run again.
	/// </summary>
	internal unsafe static int RunExitCleanup(void* cookie)
	{
		// _exit_callback runs first, while the Initialized* flags still hold their current values.
		_exit_callback();
		InitializedPerProcess = false;
		if (InitializedNativeCrt)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			InitializedNativeCrt = false;
		}
		// InitializedNative is cleared whether or not the native CRT was initialized; the cookie
		// argument is not used.
		InitializedNative = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		// Two conditions: an exit hook must be registered, and this call must be the one whose
		// Interlocked.Exchange turns ExitGuardFlag from 0 to 1. A second or concurrent unload sees
		// 1 and skips everything until ResetExitGuard clears the flag.
		if (ExitHookRegistered != 0 && Interlocked.Exchange(ref ExitGuardFlag, 1) == 0)
		{
			// LoadCount counts module loads; only the last one to unload calls
			// UninitializeDefaultDomain().
			bool flag = Interlocked.Decrement(ref LoadCount) == 0;
			// The app exit callback runs for every call that passes the guard, not only the last
			// load.
			_app_exit_callback();
			if (flag)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void CleanupAfterFailure(LanguageSupport* e, Exception innerException)
	{
		try
		{
			// Decrement first; UninitializeDefaultDomain() runs only when this was the last load.
			bool num = Interlocked.Decrement(ref LoadCount) == 0;
			// If the exit callback or uninitialization throws, the catches below pass both the
			// original load failure and the new exception to ThrowNestedModuleLoadException; an
			// exception that is not a System.Exception is passed as null.
			InvokeAppExitCallback();
			if (num)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception serializationException)
		{
			ThrowNestedModuleLoadException(innerException, serializationException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void TryInitialize(LanguageSupport* e)
	{
		bool flag = false;
		// The increment sits in the finally of an empty try inside a constrained region, so a
		// thread abort cannot land between Interlocked.Increment and flag = true; flag then tells
		// the catch whether LoadCount must be undone.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// The message is stored before anything can fail, so GetHandleTarget in the catches
			// has text to report; the first four bytes of e must already hold a handle from
			// AllocGCHandle.
			SetHandleTarget((HandleCell*)e, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref LoadCount);
				flag = true;
			}
			InitializeLanguageSupport(e);
		}
		catch (Exception exception)
		{
			if (flag)
			{
				// Undoes the LoadCount increment and runs the exit callback before the load exception is
				// raised.
				CleanupAfterFailure(e, exception);
			}
			// ThrowModuleLoadException is reached even after CleanupAfterFailure returns normally,
			// so any failure in InitializeLanguageSupport ends in a module-load exception carrying
			// the stored message.
			ThrowModuleLoadException(GetHandleTarget((HandleCell*)e), exception);
		}
		catch
		{
			if (flag)
			{
				CleanupAfterFailure(e, null);
			}
			ThrowModuleLoadException(GetHandleTarget((HandleCell*)e), null);
		}
	}

	internal unsafe static LanguageSupport* AllocateLanguageSupport(LanguageSupport* e)
	{
		// Allocates the GC handle in the cell of e and returns e; FreeLanguageSupport releases it.
		AllocGCHandle((HandleCell*)e);
		return e;
	}

	internal unsafe static void FreeLanguageSupport(LanguageSupport* e)
	{
		FreeGCHandle((HandleCell*)e);
	}

	[DebuggerStepThrough]
	internal unsafe static HandleCell* AllocGCHandle(HandleCell* e)
	{
		// The handle starts with a null target and is stored as a 32-bit int in the first four
		// bytes of the cell; FreeGCHandle, SetHandleTarget and GetHandleTarget rebuild the
		// GCHandle from those same bytes.
		IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		*(int*)e = value.ToInt32();
		return e;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGCHandle(HandleCell* e)
	{
		nint value = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)value;
		// After Free the cell is set to zero, the same value LoadObjectHandle treats as no handle.
		gCHandle.Free();
		*(int*)e = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static HandleCell* SetHandleTarget(HandleCell* e, string message)
	{
		nint value = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)value;
		// Setting Target changes what the existing handle refers to; no new handle is allocated.
		gCHandle.Target = message;
		return e;
	}

	internal unsafe static string GetHandleTarget(HandleCell* e)
	{
		nint value = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)value;
		// The cast expects a string or null, which is what SetHandleTarget stores; null comes back
		// if no message was set.
		return (string)gCHandle.Target;
	}

	internal unsafe static void RegisterAtExitAppDomain()
	{
		// Passes the address of OnAppDomainExit as a managed function pointer to
		// _atexit_m_appdomain.
		_atexit_m_appdomain(&OnAppDomainExit);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureAtExitTable()
	{
		// Initializes the table only when it is not ready, then checks readiness again, so false
		// means initialization did not take effect.
		if (!IsAtExitTableReady())
		{
			InitializeAtExitTable();
		}
		return IsAtExitTableReady();
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (EnsureAtExitTable())
		{
			// 128 bytes for a list size of 32 gives four bytes per entry, and begin equal to end
			// means the list is empty. The result is 1 on success and 0 when the table is not
			// ready, in which case the pointers are left untouched.
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate*<void>*)intPtr.ToPointer();
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when the table is not ready and no block is
		// allocated.
		if (EnsureAtExitTable())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)intPtr.ToPointer();
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal unsafe static void StoreObjectHandle(HandleSlot* e, object value)
	{
		*(int*)e = 0;
		AssignObjectHandle(e, value);
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType LoadObjectHandle(HandleSlot* e)
	{
		// A zero slot means no handle and yields null; otherwise the 32-bit value is turned back
		// into a GCHandle and returned boxed, so callers cast to GCHandle to reach the target.
		uint num = (uint)(*(int*)e);
		if (num != 0)
		{
			nint value = new IntPtr(num);
			return (ValueType)GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// ThisModule is used only to find the module that contains it, which is this module.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		// The pointer value is treated as a metadata method token: it is cast to int, resolved to
		// a method handle within this module, and that handle's native entry point is returned as
		// a function pointer.
		nint functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
		return (delegate*<void*>)functionPointer;
	}

	internal unsafe static void WriteLogLine(Log* e, string str)
	{
		try
		{
			// The directory is created if needed, and the text is appended to a fixed file in it.
			string text = "d:\\logs";
			if (!Directory.Exists(text))
			{
				Directory.CreateDirectory(text);
			}
			// Close flushes and releases the file before the next call opens it again; the e
			// argument is not used.
			StreamWriter streamWriter = File.AppendText(text + "\\log.txt");
			streamWriter.WriteLine(str);
			streamWriter.Close();
		}
		catch (Exception ex)
		{
			// MessageBox.Show takes the text first, then the caption.
			MessageBox.Show(ex.Message.ToString(), "Exception in file");
		}
	}

	internal unsafe static CHookFlashDLL* ResetFlashDllState(CHookFlashDLL* e)
	{
		*(int*)((nint)e + 12) = 0;
		return e;
	}

	/// <summary>
	/// Copies the two 32-bit fields at byte offsets 12 and 16 from flashDll into e; nothing else in
	/// e changes, and e is returned.
	/// </summary>
	internal unsafe static CHookFlashDLL* CopyFlashDllState(CHookFlashDLL* e, CHookFlashDLL* flashDll)
	{
		*(int*)((nint)e + 12) = *(int*)((nint)flashDll + 12);
		*(int*)((nint)e + 16) = *(int*)((nint)flashDll + 16);
		return e;
	}

	internal unsafe static sbyte* GetLogicErrorMessage(logic_error* e)
	{
		// The message std::string sits at byte offset 12 of the error object, and the returned
		// pointer is valid only while e lives.
		return GetStdStringChars((StdString*)((nint)e + 12));
	}

	internal unsafe static sbyte* GetRuntimeErrorMessage(runtime_error* e)
	{
		// Same layout as GetLogicErrorMessage: the message string is read at byte offset 12.
		return GetStdStringChars((StdString*)((nint)e + 12));
	}

	internal static unsafe int ConsoleHandler(uint CEvent)
	{
		// Event 0 is Ctrl+C and 2 is console close, as in the Windows console control codes.
		// Environment.Exit ends the process, so the breaks and the return below are not reached in
		// those cases, and every other event returns 1 at once.
		switch (CEvent)
		{
			case 0u:
				Console.WriteLine("in ctrl c");
				// Waits five seconds, then Application.ExitThread and Application.Exit close the
				// message loops before Environment.Exit ends the process with code 0.
				Sleep(5000u);
				Application.ExitThread();
				Application.Exit();
				Environment.Exit(0);
				break;
			case 2u:
				Console.WriteLine("in close event");
				// On close, CancelFlash(obj) runs before the shorter pause and the exit.
				CancelFlash(obj);
				Sleep(1000u);
				Application.ExitThread();
				Application.Exit();
				Environment.Exit(0);
				break;
		}
		// Returning 1 (TRUE) tells Windows the event was handled, so later handlers in the chain
		// are not called for it.
		return 1;
	}

	internal unsafe static void LogData(string data)
	{
		try
		{
			// Writes happen only when the 32-bit field at byte offset 8 of obj equals 1; any other
			// value skips logging.
			if (*(int*)((nint)obj + 8) == 1)
			{
				// The first field of obj is a pointer to a null-terminated UTF-16 path. The file is
				// opened in append mode, so earlier runs are kept.
				StreamWriter streamWriter = new StreamWriter(new string(*(char**)obj), append: true);
				streamWriter.WriteLine(data);
				streamWriter.Close();
				// Each line is followed by a 5 ms pause. Any exception from opening or writing is
				// caught and discarded, so LogData does not throw to its caller.
				Sleep(5u);
			}
		}
		catch (Exception)
		{
		}
	}

	internal unsafe static void g_UpdateFirmwareProgress(void* f_pCookie, CONST_PROGRESS f_progress, uint f_nTotalBytesTransmitted, uint f_TotalBytes)
	{
		// Percentage of bytes sent, truncated toward zero: 512 of 2048 gives 25, and 2047 of 2048
		// gives 99.
		g_nProgress = (uint)((double)(float)f_nTotalBytesTransmitted / (float)f_TotalBytes * 100.0);
		// The console message prints at most once, on the first call where transmitted bytes do
		// not exceed the total while g_bConsole is set; bfirstime is then cleared and nothing here
		// sets it back.
		if (f_TotalBytes >= f_nTotalBytesTransmitted && g_bConsole && bfirstime)
		{
			Console.WriteLine("Flashing is in Progress");
			bfirstime = false;
		}
	}

	internal unsafe static string GetResourceString(CHookFlashDLL* e, string f_pStrLiteralId)
	{
		// Strings come from the FlashUtilityTool.constants resources in the running assembly; a
		// new ResourceManager is built on each call.
		ResourceManager resourceManager = new ResourceManager("FlashUtilityTool.constants", Assembly.GetExecutingAssembly());
		string r = resourceManager.GetString(f_pStrLiteralId);
		// A resource whose text is "NULL" gives a null result; a missing id also returns null,
		// because GetString returns null for it.
		if (r != "NULL")
		{
			return r;
		}
		return null;
	}

	internal unsafe static string ReadApplicationHome(Commonclass* e)
	{
		// Reads from HKEY_LOCAL_MACHINE; the result is an empty string when the key cannot be
		// opened or holds no matching value.
		RegistryKey registryKey = Registry.LocalMachine;
		string[] subKeyNames;
		string result = "";
		string name = "SOFTWARE\\Honeywell\\EZConfig-Scanning";
		registryKey = registryKey.OpenSubKey(name);
		if (registryKey != null)
		{
			// GetValueNames lists the value names of the key. Matching is case-insensitive through
			// ToLower, and if several names match, the value of the last one wins.
			subKeyNames = registryKey.GetValueNames();
			int num = subKeyNames.Length;
			if (num > 0)
			{
				uint num2;
				for (num2 = 0u; num2 < subKeyNames.Length; num2++)
				{
					if (subKeyNames[num2].ToString().ToLower().Equals("applicationhome"))
					{
						result = registryKey.GetValue(subKeyNames[num2]).ToString();
					}
				}
			}
			registryKey.Close();
		}
		return result.ToString();
	}

	internal unsafe static string GetErrorMessage(Commonclass* e, int Errorcode)
	{
		// Codes 9 and 10, negative values and anything above 14 fall to the default and give an
		// empty string; 11 through 14 share one message, and e is not used.
		switch (Errorcode)
		{
			case 0:
				return "SUCCESS";
			case 1:
				return "FLASHING FAILED";
			case 2:
				return "FLASHING CANCELLED";
			case 3:
				return "BAD FILE";
			case 4:
				return "FILE INCOMPATIBLE";
			case 5:
				return "CUR_FAILURE_BRICK";
			case 6:
				return "RECOVERED SUCCESSFULLY";
			case 7:
				return "CUR_SCANNER_NOT_IN_BASE";
			case 8:
				return "CUR_SCANNER_LOW_BATTERY";
			case 11:
			case 12:
			case 13:
			case 14:
				return "FAILED AT SETTING";
			default:
				return "";
		}
	}
}
