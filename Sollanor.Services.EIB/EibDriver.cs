using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Sollanor.Services.EIB
{
	public class EibDriver : MarshalByRefObject
	{
		// No timeout: the service calls back on this object for as long as a handler is attached.
		public override Object InitializeLifetimeService()
		{
			return null;
		}

		public delegate void TelegramEventHandler(string groupAddress, byte[] data);
		private event TelegramEventHandler EibTelegramReceivedInternal;
		public event TelegramEventHandler EibTelegramReceived
		{
			add
			{
				if (EibTelegramReceivedInternal == null)
				{
					eib.EibDriverEvent += new EibDriverInternal.EibDriverEventHandler(OnEibEvent);
				}
				EibTelegramReceivedInternal += value;
			}
			remove
			{
				EibTelegramReceivedInternal -= value;
				if (EibTelegramReceivedInternal == null)
				{
					eib.EibDriverEvent -= new EibDriverInternal.EibDriverEventHandler(OnEibEvent);
				}
			}
		}

		private EibDriverInternal eib;
		private TcpChannel chan = null;

		public EibDriver()
		{
		}

		public EibDriver(string hostname)
		{
			Hashtable props = new Hashtable();
			props["name"] = ""; // unnamed, so that each driver registers a channel of its own
			props["port"] = 0;
			chan = new TcpChannel(props, null, null);
			ChannelServices.RegisterChannel(chan);

			eib = (EibDriverInternal)Activator.GetObject(typeof(EibDriverInternal), "tcp://" + hostname + ":8000/EibDriver");
		}


		public EibDriver(string hostname, int port)
		{
			Hashtable props = new Hashtable();
			props["name"] = ""; // unnamed, so that each driver registers a channel of its own
			props["port"] = 0;
			chan = new TcpChannel(props, null, null);
			ChannelServices.RegisterChannel(chan);

			eib = (EibDriverInternal)Activator.GetObject(typeof(EibDriverInternal), "tcp://" + hostname + ":" + port + "/EibDriver");
		}

		~EibDriver()
		{
			// A finalizer must not throw (it would end the process): Close refuses while handlers
			// are attached, and unregistering can fail while the runtime shuts down.
			try
			{
				Close();
			}
			catch
			{
			}
		}

		public void Close()
		{
			if (EibTelegramReceivedInternal != null)
			{
				throw new Exception("All events (EibDriver) have not been removed. Make sure that all events you have added (+=) are also removed (-=)");
			}
			if (chan != null)
			{
				ChannelServices.UnregisterChannel(chan);
			}
			chan = null;
			eib = null;
		}

		public void SendTelegram(string groupAddress, byte[] data, int noOfBits)
		{
			eib.SendTelegram(groupAddress, data, noOfBits);
		}

		public void OnEibEvent(string groupAddress, byte[] data)
		{
			if (EibTelegramReceivedInternal != null)
			{
				EibTelegramReceivedInternal(groupAddress, data);
			}
		}

	}
}
