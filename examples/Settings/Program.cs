using System;

/// <summary>
/// Prints ReadSetting(name, default) for the name and default given on the command line, then
/// one temporary file name.
/// </summary>
internal static class Program
{
	private static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.WriteLine("usage: SettingsExample.exe <name> <default>");
			return 2;
		}
		Console.WriteLine(args[0] + " = " + CApplicationSettings.ReadSetting(args[0], args[1]));
		Console.WriteLine("temporary file: " + CApplicationSettings.GetTemporaryFileName());
		return 0;
	}
}
