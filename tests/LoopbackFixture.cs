using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the device loopback (stubs/loopback) on COM5 and its HID link for the tests that talk to
/// a device; COM9 has none.
/// </summary>
public sealed class LoopbackFixture : IDisposable
{
	public const int Port = 5;
	public const int NoDevicePort = 9;

	public LoopbackFixture() { Run("start"); }

	public void Dispose() { Run("stop"); }

	public static void Run(string command)
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "stubs", "loopback")))
		{
			dir = Path.GetDirectoryName(dir.TrimEnd('/'));
		}
		using (Process p = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "loopback") + " " + command + " " + Port) { UseShellExecute = false }))
		{
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}
	}
}

[CollectionDefinition("loopback")]
public class LoopbackCollection : ICollectionFixture<LoopbackFixture>
{
}
