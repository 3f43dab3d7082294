using System;
using System.Collections;

namespace Sollanor.Hardware.Drivers
{
	/// <summary>
	/// A device.
	/// </summary>
	public class Device
	{
		// Associated driver.
		private DeviceDriver driver = null;

		public string Name;
		public string Address;

		/// <summary>
		/// Assign the driver to use.
		/// </summary>
		public DeviceDriver Driver
		{
			get { return driver; }
			set
			{
				// The hook runs before the field changes, so an override can still read the old
				// driver.
				OnDriverChanging( value );
				driver = value;
			}
		}

		/// <summary>
		/// Create a new device.
		/// </summary>
		public Device( string name, string address )
		{
			Name = name;
			Address = address;
		}

		/// <summary>
		/// Called with null when the device is removed from a collection.
		/// </summary>
		public virtual void OnDriverChanging( DeviceDriver newDriver )
		{}
	}

	/// <summary>
	/// Any number of devices.
	/// </summary>
	public class DeviceCollection : ICollection
	{
		private DeviceDriver driver;
		private ArrayList devices = new ArrayList();

		public DeviceCollection( DeviceDriver driver )
		{
			this.driver = driver;
		}

		/// <summary>
		/// The device is bound to this driver before it is stored, which triggers its
		/// OnDriverChanging hook with the new driver.
		/// </summary>
		public void Add( Device d )
		{
			d.Driver = driver;
			devices.Add( d );
		}

		public void Remove( Device d )
		{
			devices.Remove( d );
			// The driver is cleared after removal so the device stops sending through it.
			d.Driver = null;
		}

		public int Count { get { return devices.Count; } }
		public Device this[int index] { get { return (Device) devices[index]; } }

		public void CopyTo( Array array, int index )
		{
			devices.CopyTo( array, index );
		}

		/// <summary>
		/// Not synchronized: the underlying ArrayList is accessed without locking.
		/// </summary>
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }

		public IEnumerator GetEnumerator()
		{
			return devices.GetEnumerator();
		}
	}

	/// <summary>
	/// A device with on/off capabilites.
	/// </summary>
	public class OnOffDevice : Device, IOnOff
	{
		private bool bOn;
		public bool Inverted = false; // true = on is off.

		/// <summary>
		/// This is where OnOffEvent event handler are added.
		/// </summary>
		public event OnOffEventHandler OnOffEvent = null;

		// Create new on/off device.
		public OnOffDevice( string name, string address ) : base( name, address ) { bOn = false; }

		// Tells you whether this device is considered on or off.
		public bool On
		{
			get { return bOn; }
			set
			{
				// The stored state is the device's, as in OnOnOffEvent; the bus state sent is
				// inverted where set, so with Inverted set, setting On to true sends false.
				bOn = value;

				// Without a driver the state changes only locally and nothing is sent.
				if ( Driver != null )
					Driver.SendOnOff( this, Inverted ? !bOn : bOn );
			}
		}

		// This is an on/off event.
		public void OnOnOffEvent( bool bOn )
		{
			// Incoming bus state is stored with the same inversion rule as the setter.
			if ( Inverted )
				this.bOn = !bOn;
			else
				this.bOn = bOn;

			if ( OnOffEvent != null )
				OnOffEvent( this, this.bOn );
		}
	}
}
