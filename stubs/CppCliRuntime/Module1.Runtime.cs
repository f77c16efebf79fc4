// Stand-in for the C++/CLI runtime that the C++ compiler supplied to FlashUtilityTool.exe: the
// start-up and exit state and helpers that Module1.cs's plumbing (IsDllMainSet ...
// ResolveFunctionPointer) names, and the C++ standard library types of the std imports. Nothing
// in this program runs that plumbing; these declarations only let it compile.
using System.Runtime.InteropServices;
using CrtImplementationDetails;

internal partial class Module1
{
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool InitializedPerProcess;
	internal static bool Initialized;
	internal static bool InitializedNative;
	internal static int LoadCount;
	internal static bool InitializedNativeCrt;
	internal static uint __exit_list_size;
	internal static unsafe delegate*<void>* __onexitend_m;
	internal static unsafe delegate*<void>* __onexitbegin_m;

	internal static bool HasPerProcess() { return false; }
	internal static bool HasNative() { return false; }
	internal static void InitializeDefaultAppDomain() { }
	internal static unsafe void InitializeLanguageSupport(LanguageSupport* e) { }
	internal static void UninitializeDefaultDomain() { }
	internal static void InitializeAtExitTable() { }
	internal static bool IsAtExitTableReady() { return false; }
	internal static void OnAppDomainExit() { }
	internal static unsafe void AssignObjectHandle(HandleSlot* e, object value) { }
	internal static void _app_exit_callback() { }
	internal static void _exit_callback() { }
	internal static unsafe void _atexit_m_appdomain(delegate*<void> func) { }
}

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	internal struct StdString
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct _Container_base
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct _Iterator_base
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct exception
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal struct logic_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal struct runtime_error
	{
	}
}
