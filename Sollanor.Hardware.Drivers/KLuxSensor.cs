using System;

namespace Sollanor.Hardware.Drivers
{
	// A light level sensor.
	public class KLuxSensor : Device, IKLuxSensor
	{
		// Current measured light level.
		private Int32 currentKLux;

		public KLuxSensor( string name, string address ) : base( name, address ) { }

		// Holds light level value.
		public double KLux { get { return currentKLux; } }

		// This is a light level related event.
		public void OnKLuxEvent( Int32 kLux )
		{
			// The reading replaces the previous one; KLux returns it widened to double.
			currentKLux = kLux;

			if ( KLuxChangedEvent != null )
				KLuxChangedEvent( currentKLux );
		}

		// Event handlers should be added to this event.
		public event KLuxChangedEventHander KLuxChangedEvent = null;
	}
}
