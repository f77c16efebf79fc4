// Stand-in for the C++/CLI runtime types that the compiler supplied to both CommunicationLib.dll
// and FlashUtilityTool.exe; declarations only, for the start-up plumbing to compile.
using System.Runtime.InteropServices;

internal enum __enative_startup_state
{
	__uninitialized
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

namespace CrtImplementationDetails
{
	internal class Progress
	{
		internal enum State
		{
			Uninitialized
		}
	}

	internal class ThisModule
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LanguageSupport
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct HandleCell
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct HandleSlot
	{
	}
}
