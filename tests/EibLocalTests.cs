/*
 * Runs Falcon, the EIB OnOffDevice and a local DeviceDriver against a socat bus end in a Rig
 * directory. Lines typed into the bus end arrive as telegrams, and lines Falcon writes come out of
 * it. Handlers fill BlockingCollections that Rig.Take waits on.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Sollanor.Hardware.Drivers;
using Sollanor.Hardware.Drivers.EIB;
using Xunit;

public class EibLocalTests
{
	[Fact]
	public void FalconTransmitsAndReceivesOverTheBus()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program bus = rig.BusEnd(2);
			Falcon falcon = new Falcon();
			// Port 2 matches the COM2 link that BusEnd(2) made in the working directory.
			falcon.ComPort = 2;
			BlockingCollection<string> telegrams = new BlockingCollection<string>();
			falcon.TelegramReceived += (address, data) => telegrams.Add(address + " " + BitConverter.ToString(data));
			TextWriter console = Console.Out;
			StringWriter trace = new StringWriter();
			// Console output is captured so Falcon's trace can be checked, and it is restored in
			// the finally.
			Console.SetOut(trace);
			falcon.Open();
			try
			{
				falcon.Transmit(new GroupAddress("1/2/121"), new byte[] { 1 }, 1);
				falcon.Transmit(new GroupAddress("1/2/122"), new byte[] { 0x0C, 0x1A }, 16);
				// 1/2/121 packs to 2048 + 512 + 121 = 0x0A79. The expected lines show that a third
				// argument of 1 marks the line short and 16 does not.
				bus.Expect("0A79 01 short");
				bus.Expect("0A7A 0C 1A");

				bus.Type("0A01 0C 1A");
				Assert.Equal("1/2/1 0C-1A", Rig.Take(telegrams));
				bus.Type("0A03 01");
				bus.Type("0A04 00");
				Assert.Equal("1/2/3 01", Rig.Take(telegrams));
				// The trace follows the handlers; a telegram is handled after the one before is traced.
				Assert.Equal("1/2/4 00", Rig.Take(telegrams));
				// 3098 is the raw value 0x0C1A.
				Assert.Contains("1/2/1=> 3098", trace.ToString());
				Assert.Contains("1/2/1(temp) => 21", trace.ToString());
				Assert.Contains("1/2/3: 1, 1", trace.ToString());

				falcon.Close();
				// The same Falcon object must receive again after it is reopened.
				falcon.Open();
				bus.Type("0A03 00");
				Assert.Equal("1/2/3 00", Rig.Take(telegrams));
			}
			finally
			{
				falcon.Close();
				Console.SetOut(console);
			}
		}
	}

	[Fact]
	public void OnOffDeviceFollowsItsOwnAddressAndRefusesOtherData()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program bus = rig.BusEnd(1);
			Falcon falcon = new Falcon();
			Sollanor.Hardware.Drivers.EIB.OnOffDevice device = new Sollanor.Hardware.Drivers.EIB.OnOffDevice(falcon, new GroupAddress("1/2/3"));
			BlockingCollection<string> states = new BlockingCollection<string>();
			device.OnOffEvent += on => states.Add(on.ToString());
			falcon.Open();
			try
			{
				bus.Type("0A04 01");
				bus.Type("0A03 02");
				// Two bytes make the device throw; the bus goes on with the next telegram.
				bus.Type("0A03 01 00");
				bus.Type("0A03 00");
				// The single byte 02 already reads as on. 0A04 and the two-byte line raise
				// nothing, which the empty check confirms.
				Assert.Equal("True", Rig.Take(states));
				Assert.Equal("False", Rig.Take(states));
				Assert.Empty(states);
			}
			finally
			{
				falcon.Close();
			}
		}
	}

	[Fact]
	public void DeviceDriverSwitchesAndFollowsEibDevices()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program bus = rig.BusEnd(3);
			DeviceDrivers.SwitchesAndFollowsEib(new DeviceDriver(3, DriverType.EIB), bus);
		}
	}

	[Fact]
	public void PortsOutsideOneToEightAndMissingPortsAreRefused()
	{
		using (Rig rig = new Rig())
		{
			Falcon falcon = new Falcon();
			falcon.ComPort = 8;
			// Values out of range throw and leave the earlier 8 in place.
			Assert.Equal("Invalid com port number [1-8]", Assert.ThrowsAny<Exception>(() => falcon.ComPort = 9).Message);
			Assert.Equal("Invalid com port number [1-8]", Assert.ThrowsAny<Exception>(() => falcon.ComPort = 0).Message);
			Assert.Equal(8, falcon.ComPort);
			// No COM8 link exists in the rig directory, so Open fails.
			Assert.StartsWith("Open error", Assert.ThrowsAny<Exception>(() => falcon.Open()).Message);
			// A failed Open leaves nothing to close.
			falcon.Close();
			Exception e = Assert.ThrowsAny<Exception>(() => new DeviceDriver(8, DriverType.EIB).Open());
			// DeviceDriver wraps Falcon's open error in its own message.
			Assert.StartsWith("Failed to open device driver connection [Open error", e.Message);
		}
	}
}
