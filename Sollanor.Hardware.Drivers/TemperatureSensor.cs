using System.Runtime.CompilerServices;

namespace Sollanor.Hardware.Drivers
{
	// A temperature sensor.
	public class TemperatureSensor : Device, ITemperature
	{
		// Current measured temperature.
		private double currentTemperature;

		public TemperatureSensor( string name, string address ) : base( name, address ) { }

		// Holds temperature value.
		public double Temperature { get { return currentTemperature; } }

		// This is a temperature related event.
		public void OnTemperatureEvent( double temperature )
		{
			// The value is stored before handlers run, so handlers reading Temperature see the new
			// reading.
			currentTemperature = temperature;

			if ( TemperatureChangedEvent != null )
				TemperatureChangedEvent( temperature );
		}

		// Event handlers should be added to this event.
		public event TemperatureChangedEventHander TemperatureChangedEvent = null;
	}
}
