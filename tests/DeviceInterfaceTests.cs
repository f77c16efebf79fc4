/*
 * Drives the three link kinds of IDeviceInterface against a loopback serial device on
 * LoopbackFixture.Port, and against LoopbackFixture.NoDevicePort where nothing answers. Helpers
 * send NUL-terminated ASCII commands, read replies into a stack buffer, and fetch the link's path
 * into a preset buffer. The collection attribute keeps these tests from running alongside others
 * that use the same port.
 */
using System;
using System.Diagnostics;
using System.Text;
using DeviceInterface;
using Xunit;

[Collection("loopback")]
public unsafe class DeviceInterfaceTests
{
	private static int Send(IDeviceInterface link, string command)
	{
		// The NUL terminator is sent, yet the count Write returns excludes it, so "hello" gives 5.
		byte[] bytes = Encoding.ASCII.GetBytes(command + "\0");
		fixed (byte* p = bytes)
		{
			return link.Write(p);
		}
	}

	private static string Receive(IDeviceInterface link, out int n)
	{
		byte* buffer = stackalloc byte[1024];
		n = link.Read(buffer);
		// Text is decoded only for a positive count, so error codes -1 and -2 come back as empty
		// text.
		return n > 0 ? Encoding.ASCII.GetString(buffer, n) : "";
	}

	private static string Path(IDeviceInterface link, uint size, out bool ok)
	{
		// The buffer is preset to "x", so a call that leaves it untouched reads "x" and one that
		// empties it reads "".
		char* path = stackalloc char[64];
		path[0] = 'x';
		path[1] = '\0';
		ok = link.GetPath(path, size);
		return new string(path);
	}

	[Fact]
	public void CreateInterfaceGivesEachLinkKindAndNullOtherwise()
	{
		Assert.IsType<RS232InterfaceImp>(IDeviceInterface.CreateInterface(0));
		Assert.IsType<USBHIDInterfaceImp>(IDeviceInterface.CreateInterface(1));
		Assert.IsType<USBSerialInterfaceImp>(IDeviceInterface.CreateInterface(2));
		Assert.Null(IDeviceInterface.CreateInterface(3));
		Assert.Null(IDeviceInterface.CreateInterface(-1));
	}

	[Fact]
	public void SerialLinkEchoesCommandsAndGivesItsPathOnlyWhileOpen()
	{
		IDeviceInterface link = IDeviceInterface.CreateInterface(2);
		// The last argument is the data-bit count: 7 here, 8 in the other opens, and 9 is rejected
		// below.
		Assert.True(link.Open(LoopbackFixture.Port, 115200, 2, 0, 1, 7));
		Assert.Equal(5, Send(link, "hello"));
		Assert.Equal("hello", Receive(link, out int n));
		Assert.Equal(6, Send(link, "second"));
		Assert.Equal("second", Receive(link, out n));

		bool ok;
		// The path is eight characters. With size 9 it fits with its terminator, but with 8 the
		// buffer is emptied while the call still reports success.
		Assert.Equal("\\\\.\\COM5", Path(link, 64, out ok));
		Assert.True(ok);
		// CopyDevicePath's buffer checks: the path and its terminator must fit, else the buffer is
		// left empty.
		Assert.Equal("\\\\.\\COM5", Path(link, 9, out ok));
		Assert.Equal("", Path(link, 8, out ok));
		Assert.True(ok);
		// A size of 0 leaves the buffer untouched.
		Assert.Equal("x", Path(link, 0, out ok));

		// ResetLink: closed, the link neither answers nor gives a path, and opens again.
		link.Close();
		Assert.Equal("x", Path(link, 64, out ok));
		Assert.False(ok);
		// After Close, Write and Read both return -1.
		Assert.Equal(-1, Send(link, "gone"));
		Receive(link, out n);
		Assert.Equal(-1, n);
		link.Close();
		Assert.True(link.Open(LoopbackFixture.Port, 9600, 0, 0, 0, 8));
		Assert.Equal(4, Send(link, "back"));
		Assert.Equal("back", Receive(link, out n));
		link.Close();
	}

	[Fact]
	public void OpenFailsWithNoDeviceOrBadSettings()
	{
		IDeviceInterface link = IDeviceInterface.CreateInterface(0);
		Assert.False(link.Open(LoopbackFixture.NoDevicePort, 9600, 0, 0, 0, 8));
		// Nine data bits make Open fail even though the port exists.
		Assert.False(link.Open(LoopbackFixture.Port, 9600, 0, 0, 0, 9));
		// After a failed Open the link has nothing to write to.
		Assert.Equal(-1, Send(link, "x"));
		// HID: Open before FindDevice has found nothing to open.
		Assert.False(IDeviceInterface.CreateInterface(1).Open(LoopbackFixture.Port, 9600, 0, 0, 0, 8));
	}

	[Fact]
	public void HidLinkSendsAndReadsInPiecesOfFiftySixBytes()
	{
		IDeviceInterface link = IDeviceInterface.CreateInterface(1);
		int n;
		// ReadWithTimeout: a missing handle gives -2.
		Receive(link, out n);
		// Before Open, Read returns -2, not the -1 of a timeout.
		Assert.Equal(-2, n);
		Assert.True(link.FindDevice());
		Assert.True(link.Open(0, 0, 0, 0, 0, 0));
		Assert.StartsWith("/dev/hid/hid#vid_0c2e", Path(link, 64, out bool ok));

		// The command is 116 characters, so it travels as pieces of 56, 56 and 4, and the echo is
		// reassembled to the full string.
		string command = new string('a', 56) + new string('b', 56) + "tail";
		Assert.Equal(command.Length, Send(link, command));
		Assert.Equal(command, Receive(link, out n));

		// Nothing sent: -1 once the 500 ms deadline has passed.
		Stopwatch watch = Stopwatch.StartNew();
		Receive(link, out n);
		Assert.Equal(-1, n);
		// The bounds leave room either side of the 500 ms deadline.
		Assert.InRange(watch.ElapsedMilliseconds, 450, 3000);
		link.Close();
		Receive(link, out n);
		Assert.Equal(-2, n);
	}

	[Fact]
	public void GetAutobaudrateFindsARateOnlyWithADevice()
	{
		IDeviceInterface link = IDeviceInterface.CreateInterface(0);
		// On the loopback device the rate found is 9600, and with no device the result is -1.
		Assert.Equal(9600, link.GetAutobaudrate(LoopbackFixture.Port, 0, 0, 0, 8));
		Assert.Equal(-1, link.GetAutobaudrate(LoopbackFixture.NoDevicePort, 0, 0, 0, 8));
	}
}
