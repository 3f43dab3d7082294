using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Sollanor.Services.EIB
{
	/// <summary>
	/// Windows service that shares the EIB driver over .NET Remoting: it registers EibDriverInternal
	/// as the well-known singleton "EibDriver" on the remoting port of its settings.
	/// </summary>
	public class EibService : ServiceBase
	{
		private const string regSubKey = @"Software\Sollanor\Sollanor EIB Service";

		private int comPort;
		private int port;
		private TcpChannel chan;

		public EibService()
		{
			this.ServiceName = "Sollanor EIB Service";
		}

		static void Main()
		{
			ServiceBase.Run(new EibService());
		}

		protected override void OnStart(string[] args)
		{
			// EibDriverInternal reads eib_serial_port from this key itself.
			RegistryKey r = Registry.LocalMachine.CreateSubKey(regSubKey);
			comPort = (int)r.GetValue("eib_serial_port", 1);
			port = (int)r.GetValue("remoting_port", 8000);
			r.Close();

			// A Full type filter lets clients hand in event handlers.
			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel = TypeFilterLevel.Full;
			IDictionary props = new Hashtable();
			props["port"] = port;
			chan = new TcpChannel(props, null, provider);
			ChannelServices.RegisterChannel(chan);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(EibDriverInternal), "EibDriver", WellKnownObjectMode.Singleton);
		}

		protected override void OnStop()
		{
			RegistryKey r = Registry.LocalMachine.CreateSubKey(regSubKey);
			r.SetValue("eib_serial_port", comPort);
			r.SetValue("remoting_port", port);
			r.Close();
			ChannelServices.UnregisterChannel(chan);
		}
	}
}
