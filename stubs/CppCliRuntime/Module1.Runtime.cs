// Stand-in for the C++/CLI runtime that the C++ compiler supplied to FlashUtilityTool.exe: the
// start-up and exit state and helpers that Module1.cs's plumbing (IsDllMainNotSet ...
// ResolveFunctionPointer) names, its names for the handle cells c and g, and the C++ standard
// library types of the std imports. Nothing in this program runs that plumbing; these
// declarations only let it compile.
global using HandleCell = b.c;
global using HandleSlot = b.g;
using System.Runtime.InteropServices;
using b;

internal partial class Module1
{
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool fh;
	internal static bool fi;
	internal static bool fj;
	internal static int fk;
	internal static bool fs;
	internal static uint fy;
	internal static unsafe delegate*<void>* fz;
	internal static unsafe delegate*<void>* ga;

	internal static bool ki() { return false; }
	internal static bool kj() { return false; }
	internal static void km() { }
	internal static unsafe void la(LanguageSupport* e) { }
	internal static void ld() { }
	internal static void lo() { }
	internal static bool lp() { return false; }
	internal static void lt() { }
	internal static unsafe void mb(HandleSlot* e, object value) { }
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
	internal struct CopyBuffer
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct MoveBuffer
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
