// Stand-in for CommPort, the outside serial-port class that SollanorSerialCom was written against.
// It opens COM<PortNum> (or PortName) relative to the working directory, so a real port or a
// pseudo terminal is linked there, and drives it through Mono's own serial helpers, which work on
// both (System.IO.Ports cannot open a pseudo terminal under Mono).
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

public class CommPort
{
	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern int open_serial(string portName);

	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern bool set_attributes(int fd, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake);

	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern int poll_serial(int fd, out int error, int timeout);

	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern int read_serial(int fd, byte[] buffer, int offset, int count);

	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern int write_serial(int fd, byte[] buffer, int offset, int count, int timeout);

	[DllImport("MonoPosixHelper", SetLastError = true)]
	static extern int close_serial(int fd);

	private int fd = -1;
	// Read holds this while it uses the descriptor, so Close never frees one that a read still polls.
	private object readLock = new object();
	private string portName;

	public int PortNum = 1;
	public int BaudRate = 9600;
	public int ReadTimeout = 1000;

	public string PortName
	{
		get { return portName != null ? portName : "COM" + PortNum; }
		set { portName = value; }
	}

	public bool Opened
	{
		get { return fd >= 0; }
	}

	public void Open()
	{
		int handle = open_serial(PortName);
		if (handle < 0)
			throw new IOException("Could not open " + PortName + " (error " + Marshal.GetLastWin32Error() + ")");
		if (!set_attributes(handle, BaudRate, Parity.None, 8, StopBits.One, Handshake.None))
		{
			close_serial(handle);
			throw new IOException("Could not set up " + PortName + " (error " + Marshal.GetLastWin32Error() + ")");
		}
		fd = handle;
	}

	/// <summary>
	/// Marks the port closed at once, so that reads stop, then frees the descriptor once no read
	/// polls it any more (within ReadTimeout); does nothing on a port that is not open.
	/// </summary>
	public void Close()
	{
		int handle = fd;
		if (handle < 0)
			return;
		fd = -1;
		lock (readLock)
			close_serial(handle);
	}

	/// <summary>
	/// What arrived within ReadTimeout, up to n bytes; empty when nothing came or the port is closed.
	/// </summary>
	public byte[] Read(int n)
	{
		lock (readLock)
		{
			int handle = fd;
			int error;
			if (handle < 0 || poll_serial(handle, out error, ReadTimeout) <= 0)
				return new byte[0];
			byte[] buffer = new byte[n];
			int count = read_serial(handle, buffer, 0, n);
			if (count < 0)
				throw new IOException("Read from " + PortName + " failed (error " + Marshal.GetLastWin32Error() + ")");
			Array.Resize(ref buffer, count);
			return buffer;
		}
	}

	/// <summary>
	/// Mono's helper writes the whole buffer, waiting up to a second each time the line is full.
	/// </summary>
	public void Write(byte[] data)
	{
		if (fd < 0)
			throw new IOException(PortName + " is not open");
		if (write_serial(fd, data, 0, data.Length, 1000) < 0)
			throw new IOException("Write to " + PortName + " failed (error " + Marshal.GetLastWin32Error() + ")");
	}
}
