using System;
using Sollanor.Hardware.Drivers;

/// <summary>
/// One on/off device on one bus: prints its on/off events and switches it on for a line "on" and
/// off for a line "off" on standard input, until the input ends.
/// </summary>
class OnOffExample
{
	static int Main(string[] args)
	{
		if ((args.Length != 3 && args.Length != 4) || (args[0] != "eib" && args[0] != "x10"))
		{
			Console.WriteLine("usage: OnOffExample eib|x10 <com port> <address>");
			Console.WriteLine("       OnOffExample eib|x10 <service host> <service port> <address>");
			return 1;
		}
		DriverType type = args[0] == "eib" ? DriverType.EIB : DriverType.X10;
		DeviceDriver driver = args.Length == 3 ? new DeviceDriver(int.Parse(args[1]), type) : new DeviceDriver(args[1], int.Parse(args[2]), type);
		OnOffDevice device = new OnOffDevice("device", args[args.Length - 1]);
		driver.Devices.Add(device);
		device.OnOffEvent += delegate(Device d, bool on) { Console.WriteLine(d.Address + (on ? " is on" : " is off")); };
		driver.Open();

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (line == "on" || line == "off")
				device.On = line == "on";
		}
		driver.Close();
		return 0;
	}
}
