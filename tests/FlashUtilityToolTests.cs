/*
 * Checks the flash tool's window end to end without user input. Each test gets a new Form1, a
 * 3000-byte firmware file of random bytes (seed 7, so the bytes repeat from run to run) and an
 * empty log file. The window's log field is pointed at that file by reflection before the window
 * is shown. Handlers are invoked by reflection, and Pump runs the window's messages until the
 * worker threads exit, while a background thread samples the global progress counter. Port 5 has
 * the loopback device and port 9 has none. The console test runs the built program as a separate
 * process and checks its output and exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using FlashUtilityTool;
using Xunit;

/// <summary>
/// What the window does, through Form1's own handlers and threads, on the loopback (COM5) or on
/// COM9 with no device; the console flash through the program itself.
/// </summary>
[Collection("loopback")]
public class FlashUtilityToolTests : IDisposable
{
	/// <summary>
	/// These flags reach private and static members, which the tests read and set directly.
	/// </summary>
	private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	/// <summary>
	/// The globals g_nProgress, g_bFlash, g_bRecovery and g_errorcodes are static fields of this
	/// type, found by name.
	/// </summary>
	private static readonly Type Module1 = typeof(Form1).Assembly.GetType("Module1");
	private readonly Form1 form = new Form1();
	private readonly string firmware = Path.GetTempFileName();
	private readonly string log = Path.GetTempFileName();
	/// <summary>
	/// maxProgress keeps the highest progress seen across every Pump in one test and is never
	/// reset, since each test gets a new instance.
	/// </summary>
	private uint maxProgress;

	public FlashUtilityToolTests()
	{
		byte[] bytes = new byte[3000];
		new Random(7).NextBytes(bytes);
		File.WriteAllBytes(firmware, bytes);
		File.WriteAllText(log, "");
		typeof(Form1).GetField("g_strAppLogfile", All).SetValue(form, log);
		form.Show();
	}

	public void Dispose()
	{
		form.Dispose();
		File.Delete(firmware);
		File.Delete(log);
	}

	private T Control<T>(string name) { return (T)typeof(Form1).GetField(name, All).GetValue(form); }

	private string Status { get { return Control<TextBox>("m_pTxtStatus").Text; } }

	/// <summary>
	/// The form itself is passed as the sender, as a real click would pass a control of the form.
	/// </summary>
	private void Click(string handler) { typeof(Form1).GetMethod(handler, All).Invoke(form, new object[] { form, EventArgs.Empty }); }

	private void SelectPort(int port)
	{
		ComboBox ports = Control<ComboBox>("m_pCmbPortNumber");
		string name = "/dev/ttyS" + port;
		// A port missing from the list, such as the no-device port, is added so it can be
		// selected.
		if (!ports.Items.Contains(name))
		{
			ports.Items.Add(name);
		}
		ports.SelectedItem = name;
	}

	private static uint Progress { get { return (uint)Module1.GetField("g_nProgress", All).GetValue(null); } }

	/// <summary>
	/// Runs the window's messages until the threads are done, noting the highest progress.
	/// </summary>
	private void Pump(Func<bool> until)
	{
		Stopwatch watch = Stopwatch.StartNew();
		bool done = false;
		// The watcher samples progress as often as it can, because the worker threads may move it
		// on and back between two pumped messages.
		Thread watcher = new Thread(() => { while (!done) { maxProgress = Math.Max(maxProgress, Progress); } });
		// As a background thread it cannot keep the test process alive if Join is never reached.
		watcher.IsBackground = true;
		watcher.Start();
		// Assigning done inside the condition stops the watcher as soon as the threads are seen
		// finished.
		while (!(done = until()))
		{
			// After 60 seconds the test fails rather than hanging.
			Assert.True(watch.Elapsed.TotalSeconds < 60, "timed out");
			// Running queued messages lets the window's control updates run on this thread.
			Application.DoEvents();
			Thread.Sleep(5);
		}
		watcher.Join();
		// One last pass applies updates posted just before the threads ended.
		Application.DoEvents();
	}

	private bool Done(params string[] threads)
	{
		foreach (string name in threads)
		{
			Thread t = Control<Thread>(name);
			// A thread that was never created counts as finished.
			if (t != null && t.IsAlive)
			{
				return false;
			}
		}
		return true;
	}

	private void Flash(string file, int port, bool logs = false)
	{
		Control<TextBox>("m_pTxtMocfFileForFlash").Text = file;
		Control<CheckBox>("m_pChklogs").Checked = logs;
		SelectPort(port);
		Click("m_buttonFlash_Click");
		// Both the work thread and its status thread must end before the result is read.
		Pump(() => Done("m_FlashThread", "m_FlashStatusThread"));
	}

	private void Recover(int port)
	{
		Control<TextBox>("m_pTxtMocfFileForRecovery").Text = firmware;
		SelectPort(port);
		Click("m_buttonRecoverBrickDevice_Click");
		Pump(() => Done("m_RecoveryThread", "m_RecoveryStatusThread"));
	}

	[Fact]
	public void FlashToTheDeviceSucceedsWithProgressAtOneHundred()
	{
		// The window lists the loopback's port from the start.
		Assert.Contains("/dev/ttyS" + LoopbackFixture.Port, Control<ComboBox>("m_pCmbPortNumber").Items.Cast<string>());
		Flash(firmware, LoopbackFixture.Port);
		Assert.Equal("SUCCESS", Status);
		// No blink of the status thread lands after the result.
		Assert.Equal(Color.White, Control<TextBox>("m_pTxtStatus").BackColor);
		Assert.Equal(100U, maxProgress);
		Assert.True(Control<Button>("m_pBtnFlash").Enabled);
	}

	[Fact]
	public void FlashReportsBadFileAndNoDevice()
	{
		// A missing file and an empty file both report BAD FILE, while a 10-byte file on a port
		// with no device reports FLASHING FAILED.
		Flash(firmware + ".missing", LoopbackFixture.Port);
		Assert.Equal("BAD FILE", Status);
		File.WriteAllBytes(firmware, new byte[0]);
		Flash(firmware, LoopbackFixture.Port);
		Assert.Equal("BAD FILE", Status);
		File.WriteAllBytes(firmware, new byte[10]);
		Flash(firmware, LoopbackFixture.NoDevicePort);
		Assert.Equal("FLASHING FAILED", Status);
	}

	[Fact]
	public void CancelDuringTheTransferCancelsTheFlash()
	{
		// At 9600 the transfer runs slowly enough that the cancel lands mid-transfer, once
		// progress has left 0.
		Control<ComboBox>("m_pCmbBaudRate").SelectedItem = "9600";
		Control<TextBox>("m_pTxtMocfFileForFlash").Text = firmware;
		SelectPort(LoopbackFixture.Port);
		Click("m_buttonFlash_Click");
		Pump(() => Progress > 0U);
		Click("m_buttonCancelDownload_Click");
		Pump(() => Done("m_FlashThread", "m_FlashStatusThread"));
		Assert.Equal("FLASHING CANCELLED", Status);
		// Progress must have started and not finished.
		Assert.InRange(maxProgress, 1U, 99U);
	}

	[Fact]
	public void EachRunShowsOnlyItsOwnStatusUntilItsResult()
	{
		// The same window is reused, so the cancelled status is still shown when the next flash
		// starts.
		CancelDuringTheTransferCancelsTheFlash();
		Control<TextBox>("m_pTxtMocfFileForFlash").Text = firmware;
		Click("m_buttonFlash_Click");
		Pump(() =>
		{
			if (Module1.GetField("g_bFlash", All).GetValue(null).Equals(true))
			{
				// While g_bFlash is set, the Flash button stays disabled and the old result must
				// already be gone.
				Assert.False(Control<Button>("m_pBtnFlash").Enabled);
				Assert.NotEqual("FLASHING CANCELLED", Status);
			}
			return Done("m_FlashThread", "m_FlashStatusThread");
		});
		Assert.Equal("SUCCESS", Status);
		// Long enough at the recovery's 115200 for more than one tick.
		File.WriteAllBytes(firmware, new byte[40000]);
		const string recovering = "Dont Unplug the device Recovery in Progress.";
		bool shown = false;
		Control<TextBox>("m_pTxtMocfFileForRecovery").Text = firmware;
		Click("m_buttonRecoverBrickDevice_Click");
		Pump(() =>
		{
			if (Module1.GetField("g_bRecovery", All).GetValue(null).Equals(true))
			{
				// During recovery the status box is either empty or shows the progress message,
				// never an earlier result.
				Assert.Contains(Status, new[] { "", recovering });
				shown |= Status == recovering;
			}
			return Done("m_RecoveryThread", "m_RecoveryStatusThread");
		});
		Assert.True(shown);
		Assert.Equal("Recovered Successfully", Status);
	}

	[Fact]
	public void RecoverySucceedsWithADeviceAndFailsWithout()
	{
		Recover(LoopbackFixture.Port);
		Assert.Equal("Recovered Successfully", Status);
		Recover(LoopbackFixture.NoDevicePort);
		Assert.Equal("Brick Recovery Failed", Status);
	}

	[Fact]
	public void LogsAreWrittenOnlyWhenEnabled()
	{
		Flash(firmware + ".missing", LoopbackFixture.Port, logs: true);
		string[] lines = File.ReadAllLines(log);
		// The log line begins with the file name and the bare port number.
		Assert.Contains(lines, l => l.StartsWith("Flashing " + firmware + ".missing on port 5"));
		Assert.Contains("Flashing status3", lines);
		Flash(firmware + ".missing", LoopbackFixture.Port, logs: false);
		// With logging off, a second run adds no lines.
		Assert.Equal(lines.Length, File.ReadAllLines(log).Length);
	}

	[Fact]
	public void StatusShowsTheResourceTextsForCodesSevenAndEight()
	{
		ResourceManager texts = new ResourceManager("FlashUtilityTool.constants", typeof(Form1).Assembly);
		foreach (int code in new[] { 7, 8 })
		{
			// Codes 7 and 8 are stored in the global before UpdateReturnvalues maps them to texts
			// from the constants resources.
			Module1.GetField("g_errorcodes", All).SetValue(null, code);
			form.UpdateReturnvalues();
			Assert.Equal(texts.GetString(code == 7 ? "CUR_SCANNER_NOT_IN_BASE" : "CUR_SCANNER_LOW_BATTERY"), Status);
			// This keeps a missing resource and an empty status from passing together.
			Assert.False(string.IsNullOrEmpty(Status));
		}
	}

	[Fact]
	public void GetInterfaceIsUsbHidForTheUsbAndHidButtons()
	{
		// RS232 is selected at the start and gives 0, while both USB and HID give 1.
		Assert.Equal(0, form.GetInterface());
		Control<RadioButton>("m_pRdbUsb").Checked = true;
		Assert.Equal(1, form.GetInterface());
		Control<RadioButton>("m_pRdbHid").Checked = true;
		Assert.Equal(1, form.GetInterface());
		Control<RadioButton>("m_pRdbRs232").Checked = true;
		Assert.Equal(0, form.GetInterface());
	}

	private static string Console(out int exitCode, params string[] args)
	{
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlashUtilityTool.exe");
		// The program runs under mono with standard output captured, and the arguments are joined
		// with single spaces.
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
		using (Process p = Process.Start(start))
		{
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			exitCode = p.ExitCode;
			return output;
		}
	}

	[Fact]
	public void ConsoleFlashPrintsItsResultAndExitsWithTheCode()
	{
		int code;
		// The arguments are the port number, baud rate, file and then five settings.
		string output = Console(out code, "5", "115200", firmware, "0", "None", "0", "8", "None");
		Assert.Equal("Flashing is in Progress\nSUCCESS\n", output);
		Assert.Equal(0, code);
		// Exit codes are 0 for success, 3 for a bad file and 1 for a failed flash. Each line ends
		// with a bare newline.
		Assert.Equal("BAD FILE\n", Console(out code, "5", "115200", firmware + ".missing", "0", "None", "0", "8", "None"));
		Assert.Equal(3, code);
		Assert.Equal("FLASHING FAILED\n", Console(out code, "9", "115200", firmware, "0", "None", "0", "8", "None"));
		Assert.Equal(1, code);
	}
}
