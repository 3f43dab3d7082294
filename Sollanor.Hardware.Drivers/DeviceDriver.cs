/*
 * Ties one bus connection, local serial or networked and EIB or X10 as fixed at construction, to a
 * collection of devices. Open builds the matching driver object and subscribes a handler to its
 * incoming events, SendOnOff routes outgoing on/off commands through it, and Close unsubscribes
 * and drops it. Incoming events are matched to devices by their address string and passed on
 * through the sensor interfaces a device implements. Calls must go Open, then SendOnOff, then
 * Close; opening twice, or closing or sending while unconnected, throws.
 */
using System;
using Sollanor.Hardware.Drivers.EIB;

namespace Sollanor.Hardware.Drivers
{
	/// <summary>
	/// The supported (bus-independent) device drivers.
	/// </summary>
	public enum DriverType
	{
		EIB,
		X10
	}

	/// <summary>
	/// A device driver. Use driver collection to keep track of your devices.
	/// </summary>
	public class DeviceDriver
	{
		// Connection types.
		private enum ConnectionType
		{
			EibLocal,
			EibRemote,
			X10Local,
			X10Remote
		}

		// Holds connection info.
		private class ConnectionInfo
		{
			public ConnectionType Type;
			public int ComPort;
			public string Server;
			public int Port;
		}

		// Holds connection details.
		private ConnectionInfo conn = new ConnectionInfo();

		// Holds connection state.
		private bool bConnected = false;

		// Local EIB driver (created if local used).
		private Falcon localEib = null;

		// Local X10 driver (created if local used).
		private X10 localX10 = null;

		// Networked EIB driver (created if remote used).
		private Sollanor.Services.EIB.EibDriver remoteEib = null;

		// Networked X10 driver (created if remote used).
		private Sollanor.Services.X10.X10Driver remoteX10 = null;

		/// <summary>
		/// All devices associated with this driver.
		/// </summary>
		public DeviceCollection Devices;

		/// <summary>
		/// True if connected to bus interface.
		/// </summary>
		public bool Connected { get { return bConnected; } }

		/// <summary>
		/// Create a new driver.
		/// </summary>
		public DeviceDriver( int comPort, DriverType type )
		{
			conn.ComPort = comPort;

			switch ( type )
			{
				case DriverType.EIB:	conn.Type = ConnectionType.EibLocal; break;
				case DriverType.X10:	conn.Type = ConnectionType.X10Local; break;
			}
			// Passing this lets the collection set each added device's Driver to this instance,
			// which OnOffDevice.On then uses to send.
			Devices = new DeviceCollection( this );
		}

		/// <summary>
		/// Create a new driver.
		/// </summary>
		public DeviceDriver( string hostAddress, int port, DriverType type )
		{
			conn.Server = hostAddress;
			conn.Port = port;

			switch ( type )
			{
				case DriverType.EIB:	conn.Type = ConnectionType.EibRemote; break;
				case DriverType.X10:	conn.Type = ConnectionType.X10Remote; break;
			}
			Devices = new DeviceCollection( this );
		}

		/// <summary>
		/// Open new connection to bus.
		/// </summary>
		public void Open()
		{
			if ( Connected )
				throw new Exception( "Already connected!" );

			// Any failure is rethrown as a plain Exception carrying only the inner message; the
			// inner exception object is not attached.
			try
			{
				switch ( conn.Type )
				{
					case ConnectionType.EibLocal:
						localEib = new Falcon();
						localEib.ComPort = conn.ComPort;
						localEib.TelegramReceived += new EIBTelegramEventHandler( this.OnEibTelegramEvent );
						localEib.Open();
						break;

					case ConnectionType.EibRemote:
						remoteEib = new Sollanor.Services.EIB.EibDriver( conn.Server, conn.Port );
						remoteEib.EibTelegramReceived += new Sollanor.Services.EIB.EibDriver.TelegramEventHandler( this.OnRemoteEibTelegramEvent );
						break;

					case ConnectionType.X10Local:
						localX10 = new X10( conn.ComPort );
						localX10.OnOffEvent += new X10.X10OnOffEventHandler( this.OnX10OnOffEvent );
						localX10.Connect();
						break;

					case ConnectionType.X10Remote:
						remoteX10 = new Sollanor.Services.X10.X10Driver( conn.Server, conn.Port );
						remoteX10.X10OnOffEvent += new Sollanor.Services.X10.X10Driver.OnOffEventHandler( this.OnRemoteX10OnOffEvent );
						break;
				}

				// Set only after the selected driver is built and subscribed, so a failure leaves
				// the driver unconnected and Open can be called again.
				bConnected = true;
			}
			catch ( Exception e )
			{
				throw new Exception( "Failed to open device driver connection [" + e.Message + "]." );
			}
		}

		/// <summary>
		/// Close a previously opened connection to bus.
		/// </summary>
		public void Close()
		{
			if ( !Connected )
				throw new Exception( "Not connected!" );

			try
			{
				switch ( conn.Type )
				{
					case ConnectionType.EibLocal:
						localEib.TelegramReceived -= new EIBTelegramEventHandler( this.OnEibTelegramEvent );
						localEib.Close();
						localEib = null;
						break;

					case ConnectionType.EibRemote:
						remoteEib.EibTelegramReceived -= new Sollanor.Services.EIB.EibDriver.TelegramEventHandler( this.OnRemoteEibTelegramEvent );
						remoteEib.Close();
						remoteEib = null;
						break;

					case ConnectionType.X10Local:
						localX10.OnOffEvent -= new X10.X10OnOffEventHandler( this.OnX10OnOffEvent );
						localX10.Disconnect();
						localX10 = null;
						break;

					case ConnectionType.X10Remote:
						remoteX10.X10OnOffEvent -= new Sollanor.Services.X10.X10Driver.OnOffEventHandler( this.OnRemoteX10OnOffEvent );
						remoteX10.Disconnect();
						remoteX10 = null;
						break;
				}

				// If the underlying close or disconnect throws, this is skipped and the driver
				// stays connected, so Close can be retried.
				bConnected = false;
			}
			catch ( Exception e )
			{
				throw new Exception( "Failed to close device driver connection [" + e.Message + "]." );
			}
		}

		/// <summary>
		/// Send on/off telegram to device.
		/// </summary>
		public void SendOnOff( Device device, bool bOn )
		{
			if ( !Connected )
				throw new Exception( "Not connected!" );

			try
			{
				switch ( conn.Type )
				{
					// conn.Type never changes after construction, so at most one of the four
					// driver fields is ever set, the one this case uses.
					case ConnectionType.EibLocal:
						// An on/off telegram is one byte, 1 for on and 0 for off; OnOffDevice
						// passes the bus state, already inverted where set.
						localEib.Transmit( new GroupAddress( device.Address ), new byte[] { (byte) ( bOn ? 1 : 0 ) }, 1 );
						break;

					case ConnectionType.EibRemote:
						remoteEib.SendTelegram( device.Address, new byte[] { (byte) ( bOn ? 1 : 0 ) }, 1 );
						break;

					case ConnectionType.X10Local:
						// The address's first character is the house code and the rest is the
						// device number, so an address of A3 gives house A and device 3; a
						// non-numeric remainder makes Int32.Parse throw, reported at 352.
						localX10.SendX10On( X10.ParseHouseCode( device.Address.Substring( 0, 1 ) ), X10.ParseDeviceCode( Int32.Parse( device.Address.Substring( 1 ) ) ), bOn );
						break;

					case ConnectionType.X10Remote:
						remoteX10.SendOnOffCommand( device.Address, bOn );
						break;
				}
			}
			catch ( Exception e )
			{
				throw new Exception( "Failed to send on/off telegram [" + e.Message + "]." );
			}
		}

		// Local EIB bus event handler.
		private void OnEibTelegramEvent( Sollanor.Hardware.Drivers.EIB.GroupAddress groupAddress, byte[] data )
		{
			foreach ( Device device in Devices )
			{
				// Matching is plain string equality against GroupAddress.ToString, so device
				// addresses must use that exact text format; every device with the address is
				// notified, not just the first.
				if ( device.Address == groupAddress.ToString() )
				{
					// Payload length picks the kind of event, and other lengths are ignored. With
					// one byte, any nonzero value means on.
					switch ( data.Length )
					{
						case 1:
							if ( device is IOnOff )
								((IOnOff) device).OnOnOffEvent( data[0] == 0 ? false : true );
							break;

						// Two bytes are decoded once for each interface the device implements, as
						// a 16-bit float for temperature and wind, or as a 16-bit counter for
						// pulses and light, so a device implementing several gets every event.
						case 2:
							if ( device is ITemperature )
								((ITemperature) device).OnTemperatureEvent( EISValue.ToDouble( data, EISType.EIS5_16BitFloat ) );

							if ( device is IS0PulseSensor )
								((IS0PulseSensor) device).OnS0Event( EISValue.ToUInt16( data, EISType.EIS10_16BitCounter ) );

							if ( device is IKLuxSensor )
								((IKLuxSensor) device).OnKLuxEvent( EISValue.ToUInt16( data, EISType.EIS10_16BitCounter ) );

							if ( device is IWindVelocity )
								((IWindVelocity) device).OnWindVelocityEvent( EISValue.ToDouble( data, EISType.EIS5_16BitFloat ) );
							break;
					}
				}
			}
		}

		// Remote EIB bus event handler.
		private void OnRemoteEibTelegramEvent( String groupAddress, byte[] data )
		{
			// Same dispatch as the local EIB handler, except the group address arrives already as
			// a string.
			foreach ( Device device in Devices )
			{
				if ( device.Address == groupAddress )
				{
					switch ( data.Length )
					{
						case 1:
							if ( device is IOnOff )
								((IOnOff) device).OnOnOffEvent( data[0] == 0 ? false : true );
							break;

						case 2:
							if ( device is ITemperature )
								((ITemperature) device).OnTemperatureEvent( EISValue.ToDouble( data, EISType.EIS5_16BitFloat ) );

							if ( device is IS0PulseSensor )
								((IS0PulseSensor) device).OnS0Event( EISValue.ToUInt16( data, EISType.EIS10_16BitCounter ) );

							if ( device is IKLuxSensor )
								((IKLuxSensor) device).OnKLuxEvent( EISValue.ToUInt16( data, EISType.EIS10_16BitCounter ) );

							if ( device is IWindVelocity )
								((IWindVelocity) device).OnWindVelocityEvent( EISValue.ToDouble( data, EISType.EIS5_16BitFloat ) );
							break;
					}
				}
			}
		}

		// Local X10 bus event handler.
		private void OnX10OnOffEvent( X10.X10HouseCode hc, X10.X10DeviceCode dc, bool bOn )
		{
			foreach ( Device device in Devices )
			{
				// The address is rebuilt as the house code followed by the device number, the same
				// form SendOnOff splits apart, and compared with each device's address.
				if ( X10.GetHouseCode( hc ) + X10.GetDeviceCode( dc ).ToString() == device.Address )
				{
					if ( device is IOnOff )
						((IOnOff) device).OnOnOffEvent( bOn );
				}
			}
		}

		// Remote X10 bus event handler.
		private void OnRemoteX10OnOffEvent( string X10Address, bool bOn )
		{
			foreach ( Device device in Devices )
			{
				// The remote address string is compared as is, so devices must use the service's
				// address format; only IOnOff devices react.
				if ( X10Address == device.Address )
				{
					if ( device is IOnOff )
						((IOnOff) device).OnOnOffEvent( bOn );
				}
			}
		}
	}
}
