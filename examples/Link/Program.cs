using System;
using System.Text;
using DeviceInterface;

/// <summary>
/// LinkExample.exe kind port command...: kind 0 RS232, 1 USB HID, 2 USB serial. Opens the link
/// (9600 8N1, FindDevice first for HID), sends each command and prints the answer and the
/// device path, closes it, then prints GetAutobaudrate for the port.
/// </summary>
internal static unsafe class Program
{
	private static int Main(string[] args)
	{
		if (args.Length < 3)
		{
			Console.WriteLine("usage: LinkExample.exe <kind 0|1|2> <port> <command>...");
			return 2;
		}
		int kind = int.Parse(args[0]);
		int port = int.Parse(args[1]);
		IDeviceInterface link = IDeviceInterface.CreateInterface(kind);
		if (link == null)
		{
			Console.WriteLine("no interface of kind " + kind);
			return 2;
		}
		if (kind == 1 && !link.FindDevice())
		{
			Console.WriteLine("FindDevice: no scanner found");
		}
		bool opened = link.Open(port, 9600, 0, 0, 0, 8);
		Console.WriteLine(opened ? "Open: ok" : "Open: failed, no device on port " + port);
		byte* answer = stackalloc byte[1025];
		char* path = stackalloc char[512];
		for (int i = 2; opened && i < args.Length; i++)
		{
			byte[] command = Encoding.ASCII.GetBytes(args[i] + "\0");
			fixed (byte* pCommand = command)
			{
				Console.WriteLine("Write: " + link.Write(pCommand) + " bytes");
			}
			int n = link.Read(answer);
			Console.WriteLine("Read: " + (n > 0 ? "\"" + Encoding.ASCII.GetString(answer, n) + "\"" : n.ToString()));
		}
		if (link.GetPath(path, 512))
		{
			Console.WriteLine("GetPath: " + new string(path));
		}
		link.Close();
		Console.WriteLine("GetAutobaudrate: " + link.GetAutobaudrate(port, 0, 0, 0, 8));
		return opened ? 0 : 1;
	}
}
