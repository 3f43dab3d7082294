// Stand-in for the Falcon driver's interop libraries (FalconInterfacesLib, FalconInternalInterfacesLib,
// FalconLib, EibaClassCreatorLib), for the EIB interface and for the bus, holding only what the
// project names. The bus is the serial line COM<n> named by the port GUID, in plain text, one
// telegram a line: the group address in four hex digits, then the data bytes in hex, and "short" for
// a value written with fewer than 7 bits (e.g. "0A79 01 short"). Each such line that arrives from
// the far end (e.g. `socat pty,link=COM2,raw,echo=0 STDIO`) is handed to the advised sinks as an
// incoming telegram.
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FalconInterfacesLib
{
	public enum ConnectionMode { LINKLAYER }

	public enum DeviceOpenError { SUCCESS, PORT_NOT_OPENED }

	public enum DeviceWriteError { SUCCESS }

	public enum Priority { HIGH }

	public enum InternalMessageType { }

	public struct FalconMessage { }

	public struct _GUID
	{
		public uint Data1;
		public ushort Data2;
		public ushort Data3;
		public byte[] Data4;
	}

	public interface IConnection { }

	public interface IConnectionCustom
	{
		ConnectionMode Mode { get; set; }
		DeviceOpenError Open(_GUID device);
	}

	public interface IGroupDataTransfer
	{
		IConnection get_Connection();
		void set_Connection(IConnection pVal);
		DeviceWriteError Read(object GroupAddress, Priority Prio, int RoutingCnt);
		DeviceWriteError Write(object GroupAddress, Priority Prio, int RoutingCnt, bool Less7Bits, object Data);
		object ReadSync(object GroupAddress, Priority Prio, int RoutingCnt);
		DeviceWriteError SendReadResponse(object GroupAddress, Priority Prio, int RoutingCnt, bool Less7Bits, object Data);
	}

	public interface ICustomClientGroupDataEvent
	{
		void GroupDataConfirmationWrite(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data);
		void GroupDataIndicationWrite(int GroupAddress, int RoutingCnt, Priority Prio, object Data);
		void GroupDataIndicationResponse(int GroupAddress, int RoutingCnt, Priority Prio, object Data);
		void GroupDataConfirmationResponse(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data);
		void GroupDataIndicationRead(int GroupAddress, int RoutingCnt, Priority Prio, object Data);
		void GroupDataConfirmationRead(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data);
		void Status(InternalMessageType MsgType, int Data);
	}
}

namespace FalconInternalInterfacesLib
{
	public enum EnableQueue { }

	public interface IBusmon
	{
		FalconInterfacesLib.IConnection get_Connection();
		void set_Connection(FalconInterfacesLib.IConnection pVal);
		EnableQueue get_EnableReceiveQueue();
		void set_EnableReceiveQueue(EnableQueue pVal);
	}
}

namespace EibaClassCreatorLib
{
	public enum tagCLSCTX { CLSCTX_LOCAL_SERVER }

	public class ClassCreator
	{
		/// <summary>
		/// Makes the connection object; the licence key is passed on by the caller and not looked at.
		/// </summary>
		public object CreateInstanceLic(string progId, tagCLSCTX context, string serverName, string licenseKey)
		{
			if (progId != "Falcon.ConnectionObject.1")
				throw new ArgumentException("Class not registered [" + progId + "]");
			return new FalconLib.ConnectionObject();
		}
	}
}

namespace FalconLib
{
	using FalconInterfacesLib;

	public enum PortNumber { PORT1 = 1, PORT2, PORT3, PORT4, PORT5, PORT6, PORT7, PORT8 }

	public enum EdiType { SERIAL }

	public class EdiManager
	{
		/// <summary>
		/// The braced GUID of a serial interface names its port number in the first field.
		/// </summary>
		public string GetStandardEdiGuid(PortNumber port, EdiType type)
		{
			return new Guid((int)port, (short)type, 0, new byte[8]).ToString("B");
		}
	}

	/// <summary>
	/// The connection to the interface on the serial port that the GUID it is opened with names.
	/// </summary>
	public class ConnectionObject : IConnectionCustom, IConnection
	{
		internal CommPort Port = new CommPort();
		private ConnectionMode mode;

		public ConnectionMode Mode
		{
			get { return mode; }
			set { mode = value; }
		}

		public DeviceOpenError Open(_GUID device)
		{
			Port.PortNum = (int)device.Data1;
			// A short read timeout lets the reader notice soon that the port was closed.
			Port.ReadTimeout = 100;
			try
			{
				Port.Open();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return DeviceOpenError.PORT_NOT_OPENED;
			}
			return DeviceOpenError.SUCCESS;
		}
	}

	/// <summary>
	/// Sends and receives group telegrams over a connection. It is its own only connection point,
	/// for the group data event interface; a reader thread runs while a sink is advised, and the
	/// connection's port is closed when the last sink is unadvised.
	/// </summary>
	public class GroupData : IGroupDataTransfer, UCOMIConnectionPointContainer, UCOMIConnectionPoint
	{
		private static readonly Guid eventInterface = new Guid("0826ffc4-ff34-11d3-b34b-009027434ffa");

		private ConnectionObject connection;
		private Hashtable sinks = new Hashtable();
		private int lastCookie = 0;

		public IConnection get_Connection()
		{
			return connection;
		}

		public void set_Connection(IConnection pVal)
		{
			connection = (ConnectionObject)pVal;
		}

		public DeviceWriteError Write(object GroupAddress, Priority Prio, int RoutingCnt, bool Less7Bits, object Data)
		{
			StringBuilder line = new StringBuilder(((int)GroupAddress).ToString("X4"));
			foreach (byte b in (byte[])Data)
				line.Append(" " + b.ToString("X2"));
			if (Less7Bits)
				line.Append(" short");
			connection.Port.Write(Encoding.ASCII.GetBytes(line + "\n"));
			return DeviceWriteError.SUCCESS;
		}

		public DeviceWriteError Read(object GroupAddress, Priority Prio, int RoutingCnt)
		{
			throw new NotSupportedException();
		}

		public object ReadSync(object GroupAddress, Priority Prio, int RoutingCnt)
		{
			throw new NotSupportedException();
		}

		public DeviceWriteError SendReadResponse(object GroupAddress, Priority Prio, int RoutingCnt, bool Less7Bits, object Data)
		{
			throw new NotSupportedException();
		}

		public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
		{
			if (riid != eventInterface)
				throw new ArgumentException("No connection point for " + riid);
			ppCP = this;
		}

		public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
		{
			throw new NotSupportedException();
		}

		public void Advise(object pUnkSink, out int pdwCookie)
		{
			lock (sinks)
			{
				sinks[++lastCookie] = (ICustomClientGroupDataEvent)pUnkSink;
				pdwCookie = lastCookie;
				if (sinks.Count == 1)
				{
					Thread reader = new Thread(new ThreadStart(ReadLines));
					reader.IsBackground = true;
					reader.Start();
				}
			}
		}

		public void Unadvise(int dwCookie)
		{
			lock (sinks)
			{
				sinks.Remove(dwCookie);
				if (sinks.Count > 0)
					return;
			}
			connection.Port.Close();
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			throw new NotSupportedException();
		}

		public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
		{
			throw new NotSupportedException();
		}

		public void EnumConnections(out UCOMIEnumConnections ppEnum)
		{
			throw new NotSupportedException();
		}

		private void ReadLines()
		{
			CommPort port = connection.Port;
			StringBuilder line = new StringBuilder();
			while (port.Opened)
			{
				foreach (byte b in port.Read(256))
				{
					if (b != '\n')
					{
						line.Append((char)b);
						continue;
					}
					Indicate(line.ToString().Trim());
					line.Length = 0;
				}
			}
		}

		/// <summary>
		/// Hands one line to every sink. The line carries no routing count or priority, so the ones
		/// Falcon.Transmit writes with are passed. A sink's exception reaches a COM server only as a
		/// failure result, so it is printed and the reader goes on.
		/// </summary>
		private void Indicate(string line)
		{
			if (line.Length == 0)
				return;
			string[] parts = line.Split(' ');
			int count = parts[parts.Length - 1] == "short" ? parts.Length - 1 : parts.Length;
			byte[] data = new byte[Math.Max(count - 1, 0)];
			int address;
			try
			{
				if (count < 2 || parts[0].Length != 4)
					throw new FormatException();
				address = int.Parse(parts[0], NumberStyles.AllowHexSpecifier);
				for (int i = 1; i < count; i++)
					data[i - 1] = byte.Parse(parts[i], NumberStyles.AllowHexSpecifier);
			}
			catch (Exception)
			{
				Console.WriteLine("Bus: cannot read [" + line + "], ignored");
				return;
			}

			ICustomClientGroupDataEvent[] targets;
			lock (sinks)
			{
				targets = new ICustomClientGroupDataEvent[sinks.Count];
				sinks.Values.CopyTo(targets, 0);
			}
			foreach (ICustomClientGroupDataEvent sink in targets)
			{
				try
				{
					sink.GroupDataIndicationWrite(address, 6, Priority.HIGH, data);
				}
				catch (Exception e)
				{
					Console.WriteLine("Bus: the sink failed [" + e.Message + "]");
				}
			}
		}
	}
}
