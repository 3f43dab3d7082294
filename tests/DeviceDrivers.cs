/*
 * Each check adds devices to a given driver, feeds their events into a BlockingCollection that
 * Rig.Take waits on, and opens the driver. It then sets devices and matches the far end's output
 * lines in order, types incoming traffic there and checks events and states. The driver is closed
 * in a finally, so a failed assertion still frees the port.
 */
using System;
using System.Collections.Concurrent;
using Sollanor.Hardware.Drivers;
using Xunit;

/// <summary>
/// What DeviceDriver must do on each bus, the same whether the driver is local or a service's.
/// </summary>
public static class DeviceDrivers
{
	public static void SwitchesAndFollowsX10(DeviceDriver driver, Rig.Program x10Interface)
	{
		OnOffDevice lamp = new OnOffDevice("lamp", "A1");
		OnOffDevice inverted = new OnOffDevice("inverted", "A2");
		inverted.Inverted = true;
		driver.Devices.Add(lamp);
		driver.Devices.Add(inverted);
		BlockingCollection<string> events = new BlockingCollection<string>();
		lamp.OnOffEvent += (device, on) => events.Add(device.Name + " " + on);
		inverted.OnOffEvent += (device, on) => events.Add(device.Name + " " + on);

		driver.Open();
		try
		{
			Assert.Equal("Already connected!", Assert.ThrowsAny<Exception>(() => driver.Open()).Message);
			lamp.On = true;
			lamp.On = false;
			// Inverted reports the value it was set to while the wire gets the opposite, as the
			// expected A2 lines show.
			inverted.On = true;
			Assert.True(inverted.On);
			inverted.On = false;
			// Output lines queue up, so all four sets are checked here, each as an address line
			// then a function line for house A.
			foreach (string line in new string[] { "A1", "A On", "A1", "A Off", "A2", "A Off", "A2", "A On" })
				x10Interface.Expect(line);

			x10Interface.Type("A1 On");
			Assert.Equal("lamp True", Rig.Take(events));
			Assert.True(lamp.On);
			x10Interface.Type("A2 On");
			Assert.Equal("inverted False", Rig.Take(events));
			Assert.False(inverted.On);
		}
		finally
		{
			driver.Close();
		}
		// After Close, closing again and switching a device both fail.
		Assert.Equal("Not connected!", Assert.ThrowsAny<Exception>(() => driver.Close()).Message);
		Assert.Equal("Not connected!", Assert.ThrowsAny<Exception>(() => lamp.On = true).Message);
	}

	public static void SwitchesAndFollowsEib(DeviceDriver driver, Rig.Program bus)
	{
		// On the wire 1/2/3 becomes 1 × 2048 + 2 × 256 + 3 = 2563 = 0x0A03.
		OnOffDevice lamp = new OnOffDevice("lamp", "1/2/3");
		TemperatureSensor temperature = new TemperatureSensor("temperature", "1/2/1");
		S0PulseSensor meter = new S0PulseSensor("meter", "1/2/5");
		KLuxSensor light = new KLuxSensor("light", "1/2/6");
		WindVelocitySensor wind = new WindVelocitySensor("wind", "1/2/7");
		TemperatureSensor other = new TemperatureSensor("other", "1/2/8");
		foreach (Device device in new Device[] { lamp, temperature, meter, light, wind, other })
			driver.Devices.Add(device);
		BlockingCollection<string> events = new BlockingCollection<string>();
		lamp.OnOffEvent += (device, on) => events.Add("lamp " + on);
		temperature.TemperatureChangedEvent += value => events.Add("temperature " + value);
		meter.S0ChangedEvent += value => events.Add("meter " + value);
		light.KLuxChangedEvent += value => events.Add("light " + value);
		wind.WindVelocityChangedEvent += value => events.Add("wind " + value);
		other.TemperatureChangedEvent += value => events.Add("other " + value);

		driver.Open();
		try
		{
			lamp.On = true;
			bus.Expect("0A03 01 short");
			lamp.On = false;
			bus.Expect("0A03 00 short");

			bus.Type("0A03 01");
			Assert.Equal("lamp True", Rig.Take(events));
			Assert.True(lamp.On);
			// Two bytes to the on/off device, and to an address with no device, change nothing.
			bus.Type("0A03 00 01");
			bus.Type("0A09 0C 1A");
			bus.Type("0A01 0C 1A");
			// Read as the EIB two-byte float, 0x0C1A has exponent 1 and mantissa 1050, so 0.01 ×
			// 1050 × 2 = 21.
			Assert.Equal("temperature 21", Rig.Take(events));
			bus.Type("0A05 01 2C");
			// The bytes 01 2C are the plain count 0x012C = 300.
			Assert.Equal("meter 300", Rig.Take(events));
			bus.Type("0A06 01 2C");
			Assert.Equal("light 300", Rig.Take(events));
			bus.Type("0A07 8B E6");
			// The sign bit is set, so the mantissa is 0x3E6 − 2048 = −1050 and, with exponent 1,
			// the value is −21.
			Assert.Equal("wind -21", Rig.Take(events));
			Assert.Equal(21.0, temperature.Temperature);
			Assert.Equal(300, meter.S0PulseCount);
			Assert.Equal(300, light.KLux);
			Assert.Equal(-21.0, wind.WindVelocity);
			Assert.True(lamp.On);
			// 1/2/8 got no telegram and keeps 0.
			Assert.Equal(0, other.Temperature);
		}
		finally
		{
			driver.Close();
		}
	}
}
