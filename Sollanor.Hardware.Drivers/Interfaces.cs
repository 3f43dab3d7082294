namespace Sollanor.Hardware.Drivers
{
	/// <summary>
	/// Defines an on/off delegate, used for raising events.
	/// </summary>
	public delegate void OnOffEventHandler( Device device, bool bOn );
	
	/// <summary>
	/// Defines a delegate for temperature events.
	/// </summary>
	public delegate void TemperatureChangedEventHander( double temperature );

	/// <summary>
	/// Defines a delegate for S0 pulse events.
	/// </summary>
	public delegate void S0ChangedEventHander( int s0pulses );

	/// <summary>
	/// Defines a delegate for KLux events.
	/// </summary>
	public delegate void KLuxChangedEventHander( int kLux );

	/// <summary>
	/// Defines a delegate for wind velocity events.
	/// </summary>
	public delegate void WindVelocityChangedEventHander( double velocity );

	/// <summary>
	/// All devices that implement this interface must be able to turn on/off.
	/// </summary>
	public interface IOnOff
	{
		/// <summary>
		/// Get/set on/off status of device.
		/// </summary>
		bool On { get; set; }

		/// <summary>
		/// Called when turning on/off event occurs (don't call this).
		/// </summary>
		void OnOnOffEvent( bool bOn );

		/// <summary>
		/// Occurs when turning on/off event occurs.
		/// </summary>
		event OnOffEventHandler OnOffEvent;
	}
	
	/// <summary>
	/// All devices that implement this interface must be able to provide temperature readings.
	/// </summary>
	public interface ITemperature
	{
		/// <summary>
		/// Get the current temperature.
		/// </summary>
		double Temperature { get; }
	
		/// <summary>
		/// Called when temperature event occurs (don't call this).
		/// </summary>
		void OnTemperatureEvent( double temperature );
		
		/// <summary>
		/// Occurs when temperature event occurs.
		/// </summary>
		event TemperatureChangedEventHander TemperatureChangedEvent;
	}

	/// <summary>
	/// All devices that implement this interface must be able to provide S0 pulse count.
	/// </summary>
	public interface IS0PulseSensor
	{
		/// <summary>
		/// Get the current pulse count.
		/// </summary>
		double S0PulseCount { get; }
	
		/// <summary>
		/// Called when S0 pulse count event occurs (don't call this).
		/// </summary>
		void OnS0Event( int s0pulses );
		
		/// <summary>
		/// Occurs when S0 pulse count event occurs.
		/// </summary>
		event S0ChangedEventHander S0ChangedEvent;
	}

	/// <summary>
	/// All devices that implement this interface must be able to provide KLux events.
	/// </summary>
	public interface IKLuxSensor
	{
		/// <summary>
		/// Get the current kilo Lux value.
		/// </summary>
		double KLux { get; }
	
		/// <summary>
		/// Called when KLux event occurs (don't call this).
		/// </summary>
		void OnKLuxEvent( int kLux );
		
		/// <summary>
		/// Occurs when KLux event occurs.
		/// </summary>
		event KLuxChangedEventHander KLuxChangedEvent;
	}

	/// <summary>
	/// All devices that implement this interface must be able to provide wind velocity events.
	/// </summary>
	public interface IWindVelocity
	{
		/// <summary>
		/// Get the current wind velocity.
		/// </summary>
		double WindVelocity { get; }
	
		/// <summary>
		/// Called when wind velocity event occurs (don't call this).
		/// </summary>
		void OnWindVelocityEvent( double velocity );
		
		/// <summary>
		/// Occurs when wind velocity event occurs.
		/// </summary>
		event WindVelocityChangedEventHander WindVelocityChangedEvent;
	}
}
