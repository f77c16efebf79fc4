// Stand-in for the C++/CLI runtime that the C++ compiler supplied to CommunicationLib.dll:
// the start-up and exit state and helpers that CommunicationLib.cs's plumbing (bv ... dp)
// names. Nothing in this program runs that plumbing; these declarations only let it compile.
using b;

internal partial class CommunicationLib
{
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool ao;
	internal static bool aq;
	internal static bool av;
	internal static int ar;
	internal static uint bb;
	internal static unsafe delegate*<void>* bc;
	internal static unsafe delegate*<void>* bd;

	internal static bool bx() { return false; }
	internal static bool bz() { return false; }
	internal static void cb() { }
	internal static unsafe void cp(LanguageSupport* p) { }
	internal static void cs() { }
	internal static void dc() { }
	internal static bool dd() { return false; }
	internal static void df() { }
	internal static void _app_exit_callback() { }
	internal static void _exit_callback() { }
	internal static unsafe void _atexit_m_appdomain(delegate*<void> func) { }
}
