using System;
using System.Timers;
using System.Runtime.Remoting;

namespace Sollanor.Services.X10
{
    /// <summary>
    /// The <c>X10Service</c> class is meant to act as an extension to the 
    /// <c>Sollanor.Hardware.Drivers.X10</c> class.  It serves the purpose of providing
    /// <strong>MSRemoting</strong> functionality to the X10 serial port
    /// driver.
    ///
    /// This class is suppoed to be run as a Windows Service that can be 
    /// automatically managed by the kernel.
    /// </summary>
    public class X10Service : System.ServiceProcess.ServiceBase
    {
        const string regSubKey = @"Software\Sollanor\Sollanor X10 Service";
        const string serviceName = "Sollanor X10 Service";

        private int	comPort;
        private int	port;
        private System.Runtime.Remoting.Channels.Tcp.TcpChannel chan;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        #region Constructor / Main (Program Entry) / other stuff

        public X10Service()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        // The main entry point for the process
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
			
            ServicesToRun = new System.ServiceProcess.ServiceBase[] 
					{ new Sollanor.Services.X10.X10Service() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        // The Component Designer generated code below customizes the service and sets
        // the name of the actual network service.  Do not modify this portion of code!!
        private void InitializeComponent()
        {
            this.ServiceName = serviceName;
        }

        // Clean up any resources being used.
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
                components.Dispose();

            base.Dispose( disposing );
        }

		#endregion

        // When the Service is started by the system
        //
        protected override void OnStart(string[] args)
        {
            // Open up the Registry
            //
            Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regSubKey);

            if (r == null)
            {
                r = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regSubKey);
                this.EventLog.WriteEntry("Creating registry sub key for service settings [" + regSubKey + "].");
            }

            if (r == null)
                throw new System.Exception(serviceName + " registry sub key could not be accessed.");

            // Read each value from it
            //
            this.comPort	= (int) r.GetValue("x10_serial_port", 1);
            this.port	= (int) r.GetValue("remoting_port", 8000);
            r.Close();

            // Start Network Services; a Full type filter lets clients hand in event handlers
            System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider provider = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
            provider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
            System.Collections.IDictionary props = new System.Collections.Hashtable();
            props["port"] = this.port;
            this.chan = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(props, null, provider);
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(this.chan);
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(X10DriverInternal),"X10Driver", System.Runtime.Remoting.WellKnownObjectMode.Singleton);

            this.EventLog.WriteEntry("Settings info:\n" +
						"X10 serial port: COM" + comPort.ToString() + "\n" +
                        "Remoting port number: " + this.port.ToString());
        }
   
        // When the Service is stopped by the system
        //
        protected override void OnStop()
        {
            // Save settings and stop Network Services
            Microsoft.Win32.RegistryKey r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regSubKey, true);

            if (r == null)
                throw new System.Exception(serviceName + " registry sub key could not be accessed.");

            r.SetValue("x10_serial_port", this.comPort);
            r.SetValue("remoting_port", this.port);
            r.Close(); // writes the values out (Mono's registry saves a key when it is closed)
            System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(this.chan);
        }
    }
}
