/*
 * Drives the X10 serial driver directly against simulated interfaces, with no service in between.
 * Most tests use a Rig interface program that logs what the driver sends and types lines that the
 * driver must turn into events. The last tests open the far end of the line as a CommPort and
 * carry out the byte exchange themselves. Connect comes before any traffic, and Disconnect sits in
 * finally because it ends the receive thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Sollanor.Hardware.Drivers;
using Xunit;

public class X10LocalTests
{
	const X10.X10HouseCode A = X10.X10HouseCode.X10_A;

	[Fact]
	public void DriverSendsAndRaisesEventsThroughTheInterface()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(3);
			X10 x10 = new X10(3);
			BlockingCollection<string> events = new BlockingCollection<string>();
			x10.OnOffEvent += (house, unit, on) => events.Add(X10.GetHouseCode(house) + X10.GetDeviceCode(unit) + " " + on);
			x10.DimEvent += (house, unit, value) => events.Add(X10.GetHouseCode(house) + X10.GetDeviceCode(unit) + " dim " + value);
			x10.BrightEvent += (house, unit, value) => events.Add(X10.GetHouseCode(house) + X10.GetDeviceCode(unit) + " bright " + value);
			x10.AllUnitsOff += () => events.Add("all units off");
			x10.AllLightsOn += () => events.Add("all lights on");
			x10.AllLightsOff += () => events.Add("all lights off");
			x10.Connect();
			try
			{
				x10.SendX10On(A, X10.X10DeviceCode.X10_1);
				x10.SendX10Off(X10.X10HouseCode.X10_P, X10.X10DeviceCode.X10_16);
				// The third argument picks on or off, so this sends A2 followed by A Off.
				x10.SendX10On(A, X10.X10DeviceCode.X10_2, false);
				x10.SendX10Dim(A, X10.X10DeviceCode.X10_3, 22);
				x10.SendX10Bright(X10.X10HouseCode.X10_M, X10.X10DeviceCode.X10_13, 5);
				x10.SendX10(X10.X10HouseCode.X10_B, X10.X10Function.X10_AllUnitsOff);
				foreach (string line in new string[] { "A1", "A On", "P16", "P Off", "A2", "A Off", "A3", "A Dim 22", "M13", "M Bright 5", "B AllUnitsOff" })
					x10Interface.Expect(line);
				// Twenty alternating commands sent back to back must arrive complete and in order,
				// each as its address line and then its function.
				for (int i = 0; i < 20; i++)
					x10.SendX10On(A, X10.X10DeviceCode.X10_4, i % 2 == 0);
				for (int i = 0; i < 20; i++)
				{
					x10Interface.Expect("A4");
					x10Interface.Expect(i % 2 == 0 ? "A On" : "A Off");
				}

				// Dim 105 arrives as 50 and Bright 210 as 100, while house-wide functions raise
				// the parameterless events.
				foreach (string line in new string[] { "C5 On", "C5 Off", "A7 Dim 105", "A8 Bright 210", "A AllUnitsOff", "A AllLightsOn", "A AllLightsOff" })
					x10Interface.Type(line);
				foreach (string expected in new string[] { "C5 True", "C5 False", "A7 dim 50", "A8 bright 100", "all units off", "all lights on", "all lights off" })
					Assert.Equal(expected, Rig.Take(events));

				// Asked for the time, the driver sets the clock; the rig reports the day of year,
				// the weekday and a trailing hh:mm:ss, which must lie within ten seconds before
				// now.
				x10Interface.Type("clock");
				string clock = x10Interface.Next();
				DateTime now = DateTime.Now;
				Assert.StartsWith("Clock set to day " + now.DayOfYear + " (" + now.DayOfWeek + ") ", clock);
				Assert.InRange(TimeSpan.Parse(clock.Substring(clock.Length - 8)), now.TimeOfDay - TimeSpan.FromSeconds(10), now.TimeOfDay);
			}
			finally
			{
				x10.Disconnect();
			}
			// Disconnect ended the receive thread: traffic raises nothing any more.
			x10Interface.Type("A1 On");
			string late;
			// Two seconds without an event is taken as proof that nothing more is raised.
			Assert.False(events.TryTake(out late, 2000), "event after Disconnect: " + late);
		}
	}

	[Fact]
	public void X10OnOffDeviceFollowsItsOwnUnitOnly()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(1);
			X10 x10 = new X10(1);
			X10OnOffDevice device = new X10OnOffDevice(x10, A, X10.X10DeviceCode.X10_2);
			BlockingCollection<string> states = new BlockingCollection<string>();
			device.OnOffEvent += on => states.Add(on.ToString());
			x10.Connect();
			try
			{
				// A1 and B2 are typed first, so any wrong delivery would reach the collection
				// ahead of A2 and break the first Take.
				x10Interface.Type("A1 On");
				x10Interface.Type("B2 On");
				x10Interface.Type("A2 On");
				x10Interface.Type("A2 Off");
				Assert.Equal("True", Rig.Take(states));
				Assert.Equal("False", Rig.Take(states));
				// Both expected states have already been taken, so this checks that nothing else
				// was queued by then.
				Assert.Empty(states);
			}
			finally
			{
				x10.Disconnect();
			}
		}
	}

	[Fact]
	public void DeviceDriverSwitchesAndFollowsX10Devices()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(2);
			DeviceDrivers.SwitchesAndFollowsX10(new DeviceDriver(2, DriverType.X10), x10Interface);
		}
	}

	[Fact]
	public void CheckComPortFindsTheInterface()
	{
		using (Rig rig = new Rig())
		{
			Rig.Program x10Interface = rig.X10Interface(4);
			Assert.True(X10.CheckComPort(4));
			// The probe on port 4 leaves the interface logging a clock set.
			Assert.StartsWith("Clock set to day", x10Interface.Next());
			Assert.False(X10.CheckComPort(5));
			// With no interface on port 5, Connect fails with this exact message.
			Exception e = Assert.ThrowsAny<Exception>(() => new X10(5).Connect());
			Assert.Equal("Could not connect to X10 hardware", e.Message);
		}
	}

	[Fact]
	public void UploadsThatStallOrFillTheBufferKeepTheReceiveThreadRunning()
	{
		using (Rig rig = new Rig())
		{
			CommPort far = FarEnd(rig, 6);
			X10 x10 = new X10(6);
			BlockingCollection<string> events = new BlockingCollection<string>();
			x10.OnOffEvent += (house, unit, on) => events.Add(X10.GetHouseCode(house) + X10.GetDeviceCode(unit) + " " + on);
			x10.Connect();
			try
			{
				// Length 2, the mask, then nothing: the driver's read times out and drops the upload.
				Upload(far, new byte[] { 2, 0x02 });
				// The pause lets the driver's read time out before the next upload starts.
				Thread.Sleep(2000);
				// The longest upload: A1 to A7, then "A On" in its last place.
				Upload(far, new byte[] { 9, 0x80, 0x66, 0x6E, 0x62, 0x6A, 0x61, 0x69, 0x65, 0x62 });
				Assert.Equal("A7 True", Rig.Take(events));
			}
			finally
			{
				x10.Disconnect();
				far.Close();
			}
		}
	}

	[Fact]
	public void DisconnectLetsAnExchangeInProgressEnd()
	{
		using (Rig rig = new Rig())
		{
			CommPort far = FarEnd(rig, 7);
			X10 x10 = new X10(7);
			x10.Connect();
			// Asked for the time, the driver sends it (0x9B and six bytes) and waits for its checksum.
			far.Write(new byte[] { 0xA5 });
			Assert.Equal(0x9B, Read(far, 7)[0]);
			x10.Disconnect();
			// Left unanswered, it sent the six bytes twice more before Disconnect closed the port.
			Assert.Equal(12, Read(far, 12).Length);
			far.Close();
		}
	}

	/// <summary>The far end of COM{port}, where the interface sits, driven by the test.</summary>
	static CommPort FarEnd(Rig rig, int port)
	{
		rig.X10Line(port);
		CommPort far = new CommPort();
		far.PortName = "X10";
		far.BaudRate = 4800;
		far.Open();
		return far;
	}

	/// <summary>As the interface does, repeats 0x5A until the driver asks for the upload (0xC3).</summary>
	static void Upload(CommPort far, byte[] upload)
	{
		for (int i = 0; ; i++)
		{
			// Ten unanswered tries fail the test rather than letting it loop forever.
			Assert.True(i < 10, "the driver does not take the upload");
			far.Write(new byte[] { 0x5A });
			// An empty answer means nothing came back in time, and the loop tries again.
			byte[] answer = far.Read(1);
			if (answer.Length > 0 && answer[0] == 0xC3)
				break;
		}
		far.Write(upload);
	}

	/// <summary>Up to n bytes, as many as come before a read times out.</summary>
	static byte[] Read(CommPort far, int n)
	{
		byte[] all = new byte[0];
		byte[] part;
		// Stops at n bytes or at the first read that returns nothing, so a short result shows the
		// far end fell silent.
		while (all.Length < n && (part = far.Read(n - all.Length)).Length > 0)
			all = all.Concat(part).ToArray();
		return all;
	}

	[Fact]
	public void CodesOutsideTheirRangesThrow()
	{
		// House codes run from A to P and device codes from 1 to 16, so Q, 0 and 17 lie just
		// outside and must throw.
		Assert.Equal(X10.X10HouseCode.X10_P, X10.ParseHouseCode("P"));
		Assert.Equal("P", X10.GetHouseCode(X10.X10HouseCode.X10_P));
		Assert.Equal(X10.X10DeviceCode.X10_16, X10.ParseDeviceCode(16));
		Assert.Equal(16, X10.GetDeviceCode(X10.X10DeviceCode.X10_16));
		Assert.ThrowsAny<Exception>(() => X10.ParseHouseCode("Q"));
		Assert.ThrowsAny<Exception>(() => X10.ParseDeviceCode(0));
		Assert.ThrowsAny<Exception>(() => X10.ParseDeviceCode(17));
	}
}
