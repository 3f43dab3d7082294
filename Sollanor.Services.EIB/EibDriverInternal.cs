/*
 * Bridges a Falcon EIB interface on a serial port to remote subscribers. The constructor reads the
 * COM port number from the registry, opens the Falcon and routes its received telegrams to
 * EIBTelegramEventHandler. That handler passes each telegram to every attached EibDriverEvent
 * handler, with the group address as text. SendTelegram goes the other way, parsing a text address
 * before transmitting.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Sollanor.Hardware.Drivers.EIB;

namespace Sollanor.Services.EIB
{
	public class EibDriverInternal : MarshalByRefObject
	{
		private const string regSubKey = @"Software\Sollanor\Sollanor EIB Service";

		// No timeout: the singleton lives as long as its service, with its clients' event handlers.
		public override Object InitializeLifetimeService()
		{
			return null;
		}

		public delegate void EibDriverEventHandler(string groupAddress, byte[] data);
		private EibDriverEventHandler EibDriverEventEx;
		public event EibDriverEventHandler EibDriverEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				EibDriverEventEx += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				EibDriverEventEx -= value;
			}
		}

		internal EibDriverInternal()
		{
			RegistryKey rKey = Registry.LocalMachine.OpenSubKey(regSubKey);

			if (rKey == null) // Eib parameters not present in registry
			{
				throw new Exception("Registry key missing (" + regSubKey + ")");
			}

			// Defaults to port 1 when the value is absent; a stored value must be a DWORD, since
			// the unboxing cast to int throws for any other type.
			int eibSerialPort = (int)rKey.GetValue("eib_serial_port", 1);
			rKey.Close();

			falcon = new Falcon();
			falcon.ComPort = eibSerialPort;
			falcon.TelegramReceived += new EIBTelegramEventHandler(EIBTelegramEventHandler);
			// The handler is attached before Open, so it is in place from the moment the port
			// opens.
			falcon.Open();
		}

		~EibDriverInternal()
		{
			// Null when the constructor threw before creating the Falcon, as on a missing registry
			// key.
			if (falcon == null)
			{
				return;
			}
			falcon.TelegramReceived -= new EIBTelegramEventHandler(EIBTelegramEventHandler);
			falcon.Close();
			falcon = null;
		}

		private Falcon falcon;

		public void SendTelegram(string groupAddress, byte[] data, int noOfBits)
		{
			GroupAddress ga = new GroupAddress(groupAddress);
			falcon.Transmit(ga, data, noOfBits);
		}

		private void EIBTelegramEventHandler(GroupAddress groupAddress, byte[] data)
		{
			if (EibDriverEventEx != null)
			{
				// Iterating a snapshot lets a failing handler be removed inside the loop, and one
				// throwing subscriber does not stop delivery to the rest.
				Delegate[] handlers = EibDriverEventEx.GetInvocationList();
				EibDriverEventHandler handlerEx;
				foreach (Delegate handler in handlers)
				{
					handlerEx = (EibDriverEventHandler)handler;
					try
					{
						handlerEx(groupAddress.ToString(), data);
					}
					catch
					{
						// Under the same lock as add and remove, so no subscription made meanwhile is lost.
						lock (this) EibDriverEventEx -= handlerEx;
					}
				}
			}
		}
	}
}
