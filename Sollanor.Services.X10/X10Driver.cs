/*
 * Lets a program send X10 home-automation commands and receive X10 device events through a remote
 * service over .NET Remoting TCP. X10Driver is the client proxy: its Send methods forward to a
 * remote X10DriverInternal, which parses addresses and drives the serial-port hardware driver.
 * Events flow the other way: the hardware driver raises events on X10DriverInternal, which calls
 * every subscribed client callback. Each X10Driver holds one remote subscription per event type
 * and re-raises it to its local handlers. A client must be built with a hostname, must remove
 * every handler it added, and only then call Disconnect.
 */
using System;
using System.Collections;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;

using Sollanor.Hardware.Drivers;

namespace Sollanor.Services.X10
{
	/// <summary>
	/// Derives from MarshalByRefObject so the server receives a reference, not a copy, when this
	/// instance's On... methods are subscribed remotely, and can call them back through the client
	/// channel.
	/// </summary>
	public class X10Driver : System.MarshalByRefObject
	{
	    /** no timeout of this object (activation permanent) */
	    public override Object InitializeLifetimeService()
	    {
		    // Matters here because the server holds delegates pointing at this instance; if the
		    // lease expired, those callbacks would stop reaching it.
		    return null;
	    } // InitializeLifetimeService

        /// <summary>
        /// Shared by both classes; the address string is a house letter followed by a unit number,
        /// for example "A3", as produced by OnOnOffEvent and parsed by the Send methods of
        /// X10DriverInternal.
        /// </summary>
        public delegate void DimEventHandler(string address, int dimValue);
        public delegate void BrightEventHandler(string address, int brightValue);
        public delegate void OnOffEventHandler(string address, bool bOn);

        /// <summary>
        /// Local subscribers of this client; null means none, and that null state decides whether
        /// the remote subscription exists.
        /// </summary>
        private event DimEventHandler X10DimEventInternal = null;
        private event BrightEventHandler X10BrightEventInternal = null;
        private event OnOffEventHandler X10OnOffEventInternal = null;

        public event DimEventHandler X10DimEvent
        {
            add
            {
                // Only the first local handler causes a remote subscription; later ones are only
                // appended locally, so the server holds one callback per client and event type
                // however many local handlers exist. This needs x10 set by a hostname constructor.
                if (X10DimEventInternal == null)
                {
                    x10.X10DimEvent += new X10Driver.DimEventHandler(OnX10DimEvent);
                }
                X10DimEventInternal += value;
            }

            remove
            {
                X10DimEventInternal -= value;
                // When the last local handler leaves, the remote subscription is dropped. The
                // freshly created delegate matches the one added earlier because delegate equality
                // compares target and method.
                if (X10DimEventInternal == null)
                {
                    x10.X10DimEvent -= new X10Driver.DimEventHandler(OnX10DimEvent);
                }
            }
        }
        /// <summary>
        /// Same one-remote-subscription pattern as X10DimEvent, for brightness changes.
        /// </summary>
        public event BrightEventHandler X10BrightEvent
        {
            add
            {
                if (X10BrightEventInternal == null)
                {
                    x10.X10BrightEvent += new X10Driver.BrightEventHandler(OnX10BrightEvent);
                }
                X10BrightEventInternal += value;
            }

            remove
            {
                X10BrightEventInternal -= value;
                if (X10BrightEventInternal == null)
                {
                    x10.X10BrightEvent -= new X10Driver.BrightEventHandler(OnX10BrightEvent);
                }
            }
        }
        /// <summary>
        /// Same one-remote-subscription pattern as X10DimEvent, for on/off changes.
        /// </summary>
        public event OnOffEventHandler X10OnOffEvent
        {
            add
            {
                if (X10OnOffEventInternal == null)
                {
                    x10.X10OnOffEvent += new X10Driver.OnOffEventHandler(OnX10OnOffEvent);
                }
                X10OnOffEventInternal += value;
            }

            remove
            {
                X10OnOffEventInternal -= value;
                if (X10OnOffEventInternal == null)
                {
                    x10.X10OnOffEvent -= new X10Driver.OnOffEventHandler(OnX10OnOffEvent);
                }
            }
        }

        // ----------------------------------------------------------
        // Constructor
        // ----------------------------------------------------------

        private X10DriverInternal x10 = null;
        /// <summary>
        /// Client channel registered in the constructor and unregistered in Disconnect; it also
        /// receives the server's event callbacks.
        /// </summary>
        private TcpChannel chan = null;

        /// <summary>
        /// Leaves x10 and chan null, so sending commands or adding handlers on such an instance
        /// throws NullReferenceException.
        /// </summary>
        public X10Driver()
		{
			// do nothin!
		}

        public X10Driver(string hostname)
        {
            Hashtable props = new Hashtable();
            props["name"] = ""; // unnamed, so that each driver registers a channel of its own
            // Port 0 lets the system choose any free port, so this channel can listen for
            // callbacks without colliding with other clients on the same machine.
            props["port"] = 0;
            chan = new TcpChannel(props, null, null);
            ChannelServices.RegisterChannel(chan);
            // GetObject only builds a proxy and does not contact the server; a missing or
            // unreachable service shows up on the first call. The server port is fixed at 8000 in
            // this overload.
            x10 = (X10DriverInternal)Activator.GetObject(
                typeof(X10DriverInternal),
                "tcp://" + hostname + ":8000/X10Driver");
        }
        public X10Driver(string hostname, int port)
        {
            Hashtable props = new Hashtable();
            props["name"] = ""; // unnamed, so that each driver registers a channel of its own
            props["port"] = 0;
            chan = new TcpChannel(props, null, null);
            ChannelServices.RegisterChannel(chan);
            x10 = (X10DriverInternal)Activator.GetObject(
                typeof(X10DriverInternal),
                "tcp://" + hostname + ":" + port.ToString() + "/X10Driver");
        }
        ~X10Driver()
        {
            // A finalizer must not throw (it would end the process): Disconnect refuses while
            // handlers are attached, and unregistering can fail while the runtime shuts down.
            try
            {
                Disconnect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// All three handler checks run before anything is released, so a refused call leaves the
        /// instance fully usable. After success, every Send method throws NullReferenceException.
        /// </summary>
        public void Disconnect()
        {
            if (X10DimEventInternal != null)
                throw new Exception("All events (X10Driver) have not been removed. Make sure that all events (of type X10DimEvent) you have added (+=) are also removed (-=)");
            if (X10BrightEventInternal != null)
                throw new Exception("All events (X10Driver) have not been removed. Make sure that all events (of type X10BrightEvent) you have added (+=) are also removed (-=)");
            if (X10OnOffEventInternal != null)
                throw new Exception("All events (X10Driver) have not been removed. Make sure that all events (of type X10OnOffEvent) you have added (+=) are also removed (-=)");

            // The null check makes a second Disconnect, including the one from the finalizer, do
            // nothing.
            if ( chan != null )
                ChannelServices.UnregisterChannel(chan);
            chan = null;
            x10 = null;
        }

        // ----------------------------------------------------------
        // Actual methods
        // ----------------------------------------------------------

        public void SendOnOffCommand(string address, bool bOn)
        {
            // Each Send is a remote round trip; exceptions thrown on the server, such as a
            // malformed address, reach the caller.
            x10.SendOnOffCommand(address, bOn);
        }
        public void SendDimCommand(string address, int dimValue)
        {
            x10.SendDimCommand(address, dimValue);
        }
        public void SendBrightCommand(string address, int brightValue)
        {
            x10.SendBrightCommand(address, brightValue);
        }
        /// <summary>
        /// Maps the name to the hardware enum on the client, so only these three house-wide
        /// functions can be sent. Matching is exact and case-sensitive: "AllLightsOff" works,
        /// "alllightsoff" throws.
        /// </summary>
        public void SendX10Command(string houseCode, string function)
        {
            Sollanor.Hardware.Drivers.X10.X10Function x10func;
            switch (function)
            {
                case "AllLightsOff" :
                    x10func = Sollanor.Hardware.Drivers.X10.X10Function.X10_AllLightsOff;
                    break;
                case "AllLightsOn":
                    x10func = Sollanor.Hardware.Drivers.X10.X10Function.X10_AllLightsOn;
                    break;
                case "AllUnitsOff":
                    x10func = Sollanor.Hardware.Drivers.X10.X10Function.X10_AllUnitsOff;
                    break;
                default : throw new Exception("Function of type \"" + function + "\" not supported by SendX10Command.");
            }
            // The house code is passed as given; the server parses it.
            x10.SendX10Command(houseCode, x10func);
        }

        // ----------------------------------------------------------
        // X10 events
        // ----------------------------------------------------------

        public void OnX10OnOffEvent(string address, bool bOn)
        {
            // Called by the server when hardware reports a change. An exception from a local
            // handler travels back to the server, which then removes this client's callback for
            // that event type.
            if (X10OnOffEventInternal != null)
                X10OnOffEventInternal(address, bOn);
        }
        public void OnX10DimEvent(string address, int dimValue)
        {
            if (X10DimEventInternal != null)
                X10DimEventInternal(address, dimValue);
        }
        public void OnX10BrightEvent(string address, int brightValue)
        {
            if (X10BrightEventInternal != null)
                X10BrightEventInternal(address, brightValue);
        }
    }

    // ----------------------------------------------------------
    // X10DriverInternal (accessed by remoting)
    // ----------------------------------------------------------

    public class X10DriverInternal : System.MarshalByRefObject
    {
        /// <summary>
        /// Server-side object owning the hardware driver; the null lease keeps it alive for as long
        /// as it is hosted.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Read from HKEY_LOCAL_MACHINE in the constructor; without this key construction fails.
        /// </summary>
        private const string regSubKey = "Software\\Sollanor\\Sollanor X10 Service";

        /// <summary>
        /// Callbacks of remote subscribers, usually X10Driver instances; each is invoked separately
        /// when events are fired.
        /// </summary>
        private X10Driver.DimEventHandler X10DimEventInternal = null;
        private X10Driver.BrightEventHandler X10BrightEventInternal = null;
        private X10Driver.OnOffEventHandler X10OnOffEventInternal = null;

        public event X10Driver.DimEventHandler X10DimEvent
        {
            // Synchronized on an instance method locks this, the same lock taken in the event
            // handlers when a failing callback is removed, so add, remove and removal are
            // serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { X10DimEventInternal += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { X10DimEventInternal -= value; }
        }
        public event X10Driver.BrightEventHandler X10BrightEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { X10BrightEventInternal += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { X10BrightEventInternal -= value; }
        }
        public event X10Driver.OnOffEventHandler X10OnOffEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { X10OnOffEventInternal += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { X10OnOffEventInternal -= value; }
        }

        // ----------------------------------------------------------
        // Constructor
        // ----------------------------------------------------------

        private Sollanor.Hardware.Drivers.X10 x10driver = null;

        /// <summary>
        /// Internal, so only code in this assembly can create the instance that gets published. It
        /// subscribes to the hardware events and then connects to the serial port.
        /// </summary>
        internal X10DriverInternal()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regSubKey);
            if (regKey == null)
                throw new Exception("Registry key missing (" + regSubKey + ")");

            // Defaults to port 1 when the value is absent; the unboxing cast requires a DWORD
            // value, so a string value throws InvalidCastException.
            int x10port = (int)regKey.GetValue("x10_serial_port", 1);
            regKey.Close();

            x10driver = new Sollanor.Hardware.Drivers.X10(x10port);
            x10driver.OnOffEvent += new Sollanor.Hardware.Drivers.X10.X10OnOffEventHandler(this.OnOnOffEvent);
            x10driver.DimEvent += new Sollanor.Hardware.Drivers.X10.X10DimBrightEventHandler(this.OnDimEvent);
            x10driver.BrightEvent += new Sollanor.Hardware.Drivers.X10.X10DimBrightEventHandler(this.OnBrightEvent);
            
            x10driver.Connect();
        }

        ~X10DriverInternal()
		{
			// Close is idempotent, so a finalizer run after an explicit Close does nothing.
			Close();
        }

        // ----------------------------------------------------------
        // Actual methods
        // ----------------------------------------------------------

        public void Close()
        {
			// Unsubscribes the same three handlers added in the constructor, relying on delegate
			// equality, then disconnects; setting null makes later calls no-ops here and makes
			// Send methods throw.
			if (x10driver != null)
			{
				x10driver.OnOffEvent -= new Sollanor.Hardware.Drivers.X10.X10OnOffEventHandler(this.OnOnOffEvent);
				x10driver.DimEvent -= new Sollanor.Hardware.Drivers.X10.X10DimBrightEventHandler(this.OnDimEvent);
				x10driver.BrightEvent -= new Sollanor.Hardware.Drivers.X10.X10DimBrightEventHandler(this.OnBrightEvent);

				x10driver.Disconnect();
				x10driver = null;
			}
        }

        /// <summary>
        /// The first character is the house code and the rest is the unit number: "A3" gives "A"
        /// and int.Parse("3") = 3. An empty address throws from Substring; "A" alone throws
        /// FormatException from int.Parse("").
        /// </summary>
        public void SendOnOffCommand(string address, bool bOn)
        {
			x10driver.SendX10On(
                Sollanor.Hardware.Drivers.X10.ParseHouseCode(address.Substring(0, 1)), 
                Sollanor.Hardware.Drivers.X10.ParseDeviceCode(int.Parse(address.Substring(1)))
                , bOn);
        }
        public void SendDimCommand(string address, int dimValue)
        {
			// Same address parsing as SendOnOffCommand; dimValue is passed on unchecked.
			x10driver.SendX10Dim(
                Sollanor.Hardware.Drivers.X10.ParseHouseCode(address.Substring(0, 1)), 
                Sollanor.Hardware.Drivers.X10.ParseDeviceCode(int.Parse(address.Substring(1)))
                , dimValue);
        }
        public void SendBrightCommand(string address, int brightValue)
        {
			// Same address parsing as SendOnOffCommand; brightValue is passed on unchecked.
			x10driver.SendX10Bright(
                Sollanor.Hardware.Drivers.X10.ParseHouseCode(address.Substring(0, 1)), 
                Sollanor.Hardware.Drivers.X10.ParseDeviceCode(int.Parse(address.Substring(1)))
                , brightValue);
        }
        public void SendX10Command(string houseCode, Sollanor.Hardware.Drivers.X10.X10Function func)
        {
            // Unlike the other Send methods, the whole string is the house code, with no unit
            // number.
            x10driver.SendX10(Sollanor.Hardware.Drivers.X10.ParseHouseCode(houseCode), func);
        }

        // ----------------------------------------------------------
        // X10 events
        // ----------------------------------------------------------

        private void OnOnOffEvent(Sollanor.Hardware.Drivers.X10.X10HouseCode hc, Sollanor.Hardware.Drivers.X10.X10DeviceCode dc,	bool bOn)
        {
            // Builds the same letter-plus-number address the Send methods parse. Each callback is
            // invoked on its own, so a client that fails, for example one gone without
            // unsubscribing, cannot stop the others; the failing one is removed for good.
            if (X10OnOffEventInternal != null)
            {
                string sAddress = Sollanor.Hardware.Drivers.X10.GetHouseCode(hc) + Sollanor.Hardware.Drivers.X10.GetDeviceCode(dc);

                // The snapshot of the invocation list lets the loop remove a failing handler from
                // the field without disturbing the iteration.
                Delegate[] invokeList = X10OnOffEventInternal.GetInvocationList();

                foreach(Delegate del in invokeList)
                {
                    X10Driver.OnOffEventHandler handler = (X10Driver.OnOffEventHandler)del;
                    try
                    {
                        handler(sAddress, bOn);
                    }
                    catch
                    {
                        // Remove broken event handler, under the lock that add and remove hold
                        lock (this) X10OnOffEventInternal -=handler;
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out and failing-callback removal as OnOnOffEvent, for dim events.
        /// </summary>
        private void OnDimEvent(Sollanor.Hardware.Drivers.X10.X10HouseCode hc, Sollanor.Hardware.Drivers.X10.X10DeviceCode dc,	int dimValue)
        {
            if (X10DimEventInternal != null)
            {
                string sAddress = Sollanor.Hardware.Drivers.X10.GetHouseCode(hc) + Sollanor.Hardware.Drivers.X10.GetDeviceCode(dc);

                Delegate[] invokeList = X10DimEventInternal.GetInvocationList();

                foreach(Delegate del in invokeList)
                {
                    X10Driver.DimEventHandler handler = (X10Driver.DimEventHandler)del;
                    try
                    {
                        handler(sAddress, dimValue);
                    }
                    catch
                    {
                        // Remove broken event handler, under the lock that add and remove hold
                        lock (this) X10DimEventInternal -=handler;
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out and failing-callback removal as OnOnOffEvent, for bright events.
        /// </summary>
        private void OnBrightEvent(Sollanor.Hardware.Drivers.X10.X10HouseCode hc, Sollanor.Hardware.Drivers.X10.X10DeviceCode dc,	int brightValue)
        {
            if (X10BrightEventInternal != null)
            {
                string sAddress = Sollanor.Hardware.Drivers.X10.GetHouseCode(hc) + Sollanor.Hardware.Drivers.X10.GetDeviceCode(dc);

                Delegate[] invokeList = X10BrightEventInternal.GetInvocationList();

                foreach(Delegate del in invokeList)
                {
                    X10Driver.BrightEventHandler handler = (X10Driver.BrightEventHandler)del;
                    try
                    {
                        handler(sAddress, brightValue);
                    }
                    catch
                    {
                        // Remove broken event handler, under the lock that add and remove hold
                        lock (this) X10BrightEventInternal -=handler;
                    }
                }
            }
        }
    }
}
