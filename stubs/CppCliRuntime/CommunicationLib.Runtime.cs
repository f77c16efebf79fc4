// Stand-in for the C++/CLI runtime that the C++ compiler supplied to CommunicationLib.dll:
// the start-up and exit state and helpers that CommunicationLib.cs's plumbing
// (IsNativeStateUnset ... ResolveFunctionPointer) names. Nothing in this program runs that
// plumbing; these declarations only let it compile.
using CrtImplementationDetails;

internal partial class CommunicationLib
{
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool InitializedPerProcess;
	internal static bool InitializedNative;
	internal static bool InitializedNativeCrt;
	internal static int LoadCount;
	internal static uint __exit_list_size;
	internal static unsafe delegate*<void>* __onexitend_m;
	internal static unsafe delegate*<void>* __onexitbegin_m;

	internal static bool HasPerProcess() { return false; }
	internal static bool HasNative() { return false; }
	internal static void InitializeDefaultAppDomain() { }
	internal static unsafe void InitializeLanguageSupport(LanguageSupport* p) { }
	internal static void UninitializeDefaultDomain() { }
	internal static void InitializeAtExitTable() { }
	internal static bool IsAtExitTableReady() { return false; }
	internal static void OnAppDomainExit() { }
	internal static void _app_exit_callback() { }
	internal static void _exit_callback() { }
	internal static unsafe void _atexit_m_appdomain(delegate*<void> func) { }
}
