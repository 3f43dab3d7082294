namespace Sollanor.Hardware.Drivers
{
	// A wind velocity sensor.
	public class WindVelocitySensor : Device, IWindVelocity
	{
		// Current measured wind velocity.
		private double currentWindVelocity;

		public WindVelocitySensor( string name, string address ) : base( name, address ) { }

		// Holds velocity value.
		public double WindVelocity { get { return currentWindVelocity; } }

		// This is a wind velocity related event.
		public void OnWindVelocityEvent( double velocity )
		{
			// The value is stored before handlers run, so handlers reading WindVelocity see the
			// new reading.
			currentWindVelocity = velocity;

			if ( WindVelocityChangedEvent != null )
				WindVelocityChangedEvent( velocity );
		}

		// Event handlers should be added to this event.
		public event WindVelocityChangedEventHander WindVelocityChangedEvent = null;
	}
}
