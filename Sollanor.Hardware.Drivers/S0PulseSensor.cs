using System;
using System.Runtime.CompilerServices;


namespace Sollanor.Hardware.Drivers
{
	// A power meter device that implements the S0 pulse standard (or similar).
	public class S0PulseSensor : Device, IS0PulseSensor
	{
		// Last reported pulse count.
		private Int32 currentPulseCount;

		public S0PulseSensor( string name, string address ) : base( name, address ) { }

		// Holds last reported pulse count.
		public double S0PulseCount { get { return currentPulseCount; } }

		// This is a pulse count related event.
		public void OnS0Event( Int32 s0pulses )
		{
			// The count replaces the previous one rather than adding to it; the value is whatever
			// the last telegram reported.
			currentPulseCount = s0pulses;

			if ( S0ChangedEvent != null )
				S0ChangedEvent( currentPulseCount );
		}

		// Event handlers should be added to this event.
		public event S0ChangedEventHander S0ChangedEvent = null;
	}
}
