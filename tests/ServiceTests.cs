/*
 * Runs the X10 and EIB services as separate processes against simulated hardware, and checks that
 * drivers in the test process reach them over the network. Each test builds a Rig, starts a
 * simulated serial device on a numbered port, and then starts the service with that serial port
 * and a free remoting port. It then drives the service through one or two client drivers whose
 * events go into a BlockingCollection, so Rig.Take reads them in the order they were delivered.
 * Handlers are detached before Disconnect or Close, and the service is stopped last so its saved
 * settings can be checked.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Sollanor.Hardware.Drivers;
using Sollanor.Services.EIB;
using Sollanor.Services.X10;
using Xunit;

public class ServiceTests
{
	const string X10Key = "Sollanor X10 Service";
	const string EibKey = "Sollanor EIB Service";

	/// <summary>Stops the service with SIGTERM; its OnStop must write the settings out again.</summary>
	static void StopAndCheckSettings(Rig rig, Rig.Program service, string key, string serialName, int serialPort, int remotingPort)
	{
		// Deleting the file first means the later assertions can only pass if stopping the service
		// wrote it anew.
		File.Delete(Path.Combine(rig.KeyDir(key), "values.xml"));
		Rig.Terminate(service);
		string settings = rig.Settings(key);
		// The expected text has a newline between name and type, so it matches only that exact
		// layout of the written XML.
		Assert.Contains("<value name=\"" + serialName + "\"\ntype=\"int\">" + serialPort + "</value>", settings);
		Assert.Contains("<value name=\"remoting_port\"\ntype=\"int\">" + remotingPort + "</value>", settings);
	}

	/// <summary>A client program that ends with its handler still attached must end without an error.</summary>
	static void ClientEndsWithAHandlerAttached(Rig rig, string code)
	{
		string script = Path.Combine(rig.Dir, "client.cs");
		File.WriteAllText(script, code);
		// The script runs in a process of its own with only the drivers library referenced, so the
		// check covers a whole process ending while a handler is still attached.
		ProcessStartInfo info = new ProcessStartInfo("csharp", "-r:" + Path.Combine(Rig.Bin, "Sollanor.Hardware.Drivers.dll") + " " + script);
		info.UseShellExecute = false;
		Process client = Process.Start(info);
		// A client that hangs on exit fails here after 20 seconds instead of blocking the test
		// run.
		Assert.True(client.WaitForExit(20000), "the client did not end");
		Assert.Equal(0, client.ExitCode);
	}

	[Fact]
	public void X10ClientSendsAndReceivesThroughTheService()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(2);
			int port = Rig.FreePort();
			// Serial port 2 matches the simulated interface above, and port serves both as the
			// address drivers connect to and as the remoting_port checked in the settings at the
			// end.
			Rig.Program service = rig.Service("X10Service.exe", X10Key, port, "x10_serial_port", 2);
			X10Driver driver = new X10Driver("localhost", port);
			BlockingCollection<string> events = new BlockingCollection<string>();
			X10Driver.OnOffEventHandler onOff = (address, on) => events.Add(address + " " + on);
			X10Driver.DimEventHandler dim = (address, value) => events.Add(address + " dim " + value);
			X10Driver.BrightEventHandler bright = (address, value) => events.Add(address + " bright " + value);
			driver.X10OnOffEvent += onOff;
			driver.X10DimEvent += dim;
			driver.X10BrightEvent += bright;
			// A second driver in the same process has a channel of its own.
			X10Driver second = new X10Driver("localhost", port);
			X10Driver.OnOffEventHandler secondOnOff = (address, on) => events.Add("second " + address + " " + on);
			second.X10OnOffEvent += secondOnOff;
			try
			{
				driver.SendOnOffCommand("A1", true);
				driver.SendOnOffCommand("A12", false);
				driver.SendDimCommand("B2", 10);
				driver.SendBrightCommand("B3", 12);
				driver.SendX10Command("C", "AllLightsOff");
				driver.SendX10Command("C", "AllLightsOn");
				driver.SendX10Command("C", "AllUnitsOff");
				// Each unit command reaches the interface as an address line followed by a
				// function line, while house-wide functions take one line, so seven sends give
				// eleven lines.
				foreach (string line in new string[] { "A1", "A On", "A12", "A Off", "B2", "B Dim 10", "B3", "B Bright 12", "C AllLightsOff", "C AllLightsOn", "C AllUnitsOff" })
					x10Interface.Expect(line);
				// HailRequest is refused by SendX10Command, and the test pins the exact message
				// text.
				Exception e = Assert.ThrowsAny<Exception>(() => driver.SendX10Command("C", "HailRequest"));
				Assert.Equal("Function of type \"HailRequest\" not supported by SendX10Command.", e.Message);

				x10Interface.Type("D4 On");
				x10Interface.Type("D4 Dim 105");
				x10Interface.Type("D5 Bright 42");
				// Raw levels from the interface arrive rescaled, Dim 105 as 50 and Bright 42 as
				// 20. The on event reaches the first driver before the second, and these
				// assertions depend on that order.
				Assert.Equal("D4 True", Rig.Take(events));
				Assert.Equal("second D4 True", Rig.Take(events));
				Assert.Equal("D4 dim 50", Rig.Take(events));
				Assert.Equal("D5 bright 20", Rig.Take(events));
				// Disconnect refuses while handlers are still attached, which is why the finally
				// block removes every handler before disconnecting each driver.
				Assert.Contains("have not been removed", Assert.ThrowsAny<Exception>(() => driver.Disconnect()).Message);
			}
			finally
			{
				driver.X10OnOffEvent -= onOff;
				driver.X10DimEvent -= dim;
				driver.X10BrightEvent -= bright;
				driver.Disconnect();
				second.X10OnOffEvent -= secondOnOff;
				second.Disconnect();
			}
			ClientEndsWithAHandlerAttached(rig, "var driver = new Sollanor.Services.X10.X10Driver(\"localhost\", " + port + ");\n"
				+ "driver.X10OnOffEvent += (address, on) => {};\n");
			StopAndCheckSettings(rig, service, X10Key, "x10_serial_port", 2, port);
		}
	}

	[Fact]
	public void DeviceDriverSwitchesAndFollowsX10DevicesThroughTheService()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(3);
			int port = Rig.FreePort();
			rig.Service("X10Service.exe", X10Key, port, "x10_serial_port", 3);
			// Runs the shared scenario through a DeviceDriver built from a host and port rather
			// than a serial port number.
			DeviceDrivers.SwitchesAndFollowsX10(new DeviceDriver("localhost", port, DriverType.X10), x10Interface);
		}
	}

	[Fact]
	public void EibClientSendsAndReceivesThroughTheService()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program bus = rig.BusEnd(4);
			int port = Rig.FreePort();
			Rig.Program service = rig.Service("EibService.exe", EibKey, port, "eib_serial_port", 4);
			EibDriver driver = new EibDriver("localhost", port);
			BlockingCollection<string> telegrams = new BlockingCollection<string>();
			EibDriver.TelegramEventHandler handler = (address, data) => telegrams.Add(address + " " + BitConverter.ToString(data));
			driver.EibTelegramReceived += handler;
			EibDriver second = new EibDriver("localhost", port);
			EibDriver.TelegramEventHandler secondHandler = (address, data) => telegrams.Add("second " + address);
			second.EibTelegramReceived += secondHandler;
			try
			{
				driver.SendTelegram("1/2/3", new byte[] { 1 }, 1);
				// The last argument is the data length in bits: with 1 the bus end marks the
				// telegram short, and with 16 it shows both bytes.
				driver.SendTelegram("1/2/4", new byte[] { 0x0C, 0x1A }, 16);
				// The bus end prints group addresses as four hex digits, so 1/2/3 is 1×2048 +
				// 2×256 + 3 = 2563 = 0x0A03.
				bus.Expect("0A03 01 short");
				bus.Expect("0A04 0C 1A");
				bus.Type("0A01 0C 1A");
				// Received data comes as raw bytes, formatted here by BitConverter, and 0A01 on
				// the bus comes back as 1/2/1.
				Assert.Equal("1/2/1 0C-1A", Rig.Take(telegrams));
				Assert.Equal("second 1/2/1", Rig.Take(telegrams));
				Assert.Contains("have not been removed", Assert.ThrowsAny<Exception>(() => driver.Close()).Message);
			}
			finally
			{
				driver.EibTelegramReceived -= handler;
				driver.Close();
				second.EibTelegramReceived -= secondHandler;
				second.Close();
			}
			ClientEndsWithAHandlerAttached(rig, "var driver = new Sollanor.Services.EIB.EibDriver(\"localhost\", " + port + ");\n"
				+ "driver.EibTelegramReceived += (address, data) => {};\n");
			StopAndCheckSettings(rig, service, EibKey, "eib_serial_port", 4, port);
		}
	}

	[Fact]
	public void DeviceDriverSwitchesAndFollowsEibDevicesThroughTheService()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program bus = rig.BusEnd(5);
			int port = Rig.FreePort();
			rig.Service("EibService.exe", EibKey, port, "eib_serial_port", 5);
			DeviceDrivers.SwitchesAndFollowsEib(new DeviceDriver("localhost", port, DriverType.EIB), bus);
		}
	}
}
