/*
 * Drives a powerline interface on a serial port. The Send methods encode an address byte and a
 * function byte and push each one through SendData's checksum-echo handshake. The background loop
 * started by Connect reacts to bytes the interface sends on its own: one kind leads to an upload
 * request, which is then parsed into address and function entries that raise the events below, and
 * another kind is answered with the current clock. Connect must run before any send, because every
 * send uses the port it opens.
 */
namespace Sollanor.Hardware.Drivers
{
	using System;
	using System.Threading;

	/// <summary>
	/// Driver for a powerline interface on a serial port; one background thread reads incoming
	/// traffic while the public Send methods write from the caller's thread, each holding a lock
	/// on this object while it uses the port.
	/// </summary>
	public class X10
	{
		/// <summary>
		/// Each letter maps to a four-bit code that SendAddress and SendFunction place in the high
		/// nibble of the second byte, and ParseAndSendFunction reads it back from there. The codes
		/// are not in letter order, so convert with GetHouseCode and ParseHouseCode rather than
		/// with arithmetic.
		/// </summary>
		public enum X10HouseCode
		{
			X10_A = 6,
			X10_B = 14,
			X10_C = 2,
			X10_D = 10,
			X10_E = 1,
			X10_F = 9,
			X10_G = 5,
			X10_H = 13,
			X10_I = 7,
			X10_J = 15,
			X10_K = 3,
			X10_L = 11,
			X10_M = 0,
			X10_N = 8,
			X10_O = 4,
			X10_P = 12
		}

		/// <summary>
		/// These are the same four-bit codes as the house letters, but they go in the low nibble of
		/// the address byte. X10_1 is 6, not 1, so use GetDeviceCode and ParseDeviceCode to get or
		/// give a unit number.
		/// </summary>
		public enum X10DeviceCode
		{
			X10_1 = 6,
			X10_2 = 14,
			X10_3 = 2,
			X10_4 = 10,
			X10_5 = 1,
			X10_6 = 9,
			X10_7 = 5,
			X10_8 = 13,
			X10_9 = 7,
			X10_10 = 15,
			X10_11 = 3,
			X10_12 = 11,
			X10_13 = 0,
			X10_14 = 8,
			X10_15 = 4,
			X10_16 = 12
		}


		/// <summary>
		/// The value becomes the low nibble of the function byte, with the house code in the high
		/// nibble.
		/// </summary>
		public enum X10Function
		{
			X10_AllUnitsOff = 0,
			X10_AllLightsOn = 1,
			X10_AllLightsOff = 6,
			X10_On = 2,
			X10_Off = 3,
			X10_Dim = 4,
			X10_Bright = 5,
			X10_ExtendedCode = 7,
			X10_HailRequest = 8,
			X10_HailAcknowledge = 9,
			X10_PreSetDim1 = 10,
			X10_PreSetDim2 = 11,
			X10_ExtendedDataTransfer = 12,
			X10_StatusOn = 13,
			X10_StatusOff = 14
		}

		#region Events
		/// <summary>
		/// Raised on the receive thread while it holds the instance lock, so a handler that blocks
		/// also holds up sends from other threads. The device is the one from the last address
		/// entry parsed.
		/// </summary>
		public delegate void X10OnOffEventHandler(X10HouseCode houseCode, X10DeviceCode deviceCode, bool bOn);
		public event X10OnOffEventHandler OnOffEvent;

		/// <summary>
		/// dimValue is the received amount scaled toward percent; ParseAndSendFunction shows how.
		/// </summary>
		public delegate void X10DimBrightEventHandler(X10HouseCode houseCode, X10DeviceCode deviceCode, int dimValue);
		public event X10DimBrightEventHandler DimEvent;
		public event X10DimBrightEventHandler BrightEvent;

		public delegate void X10EventHandler();
		public event X10EventHandler AllLightsOff;
		public event X10EventHandler AllUnitsOff;
		public event X10EventHandler AllLightsOn;
		#endregion
		/// <summary>
		/// Set by ParseAddress and read by every device event. It keeps its value across uploads,
		/// so a function with no address before it is reported against the previous device. Before
		/// any address arrives it is the default 0, which is X10_13.
		/// </summary>
		private X10DeviceCode m_lastRecDevCode;
		
		private SollanorSerialCom port = null;
		private Thread receiveThread = null;
		/// <summary>
		/// Holds one upload: index 0 is the count of bytes that follow, index 1 is the
		/// function/address bitmask, and the entries start at index 2. Ten bytes allow a count of
		/// at most 9, which ReceiveInterfaceData checks.
		/// </summary>
		private byte[] m_interfaceDataBuffer = new byte[10];
		private int comPort = 1;

		public X10(int comPort)
		{
			this.comPort = comPort;
		}

		/// <summary>
		/// Lets an instance that is dropped without Disconnect still close its port and stop its
		/// thread.
		/// </summary>
		~X10()
		{
			Disconnect();
		}

		#region X10 public control functions
		/// <summary>
		/// Sends only the function byte, with a zero amount and no address byte before it.
		/// </summary>
		public void SendX10(X10HouseCode hc, X10Function func)
		{
			SendFunction(hc, func, 0);
		}

		/// <summary>
		/// The address and the function go out as two separate locked transmissions. The lock is
		/// released between them, so the receive loop or another thread's send can run in between.
		/// The bool results are not passed back to the caller.
		/// </summary>
		public void SendX10On(X10HouseCode hc, X10DeviceCode dc)
		{
			SendAddress(hc, dc);
			SendFunction(hc, X10Function.X10_On, 0);
		}

		public void SendX10Off(X10HouseCode hc, X10DeviceCode dc)
		{
			SendAddress(hc, dc);
			SendFunction(hc, X10Function.X10_Off, 0);
		}

		/// <summary>
		/// dimValue ends up in the top bits of the function header byte; SendFunction shows its
		/// usable range.
		/// </summary>
		public void SendX10Dim(X10HouseCode hc, X10DeviceCode dc, int dimValue)
		{
			SendAddress(hc, dc);
			SendFunction(hc, X10Function.X10_Dim, dimValue);
		}

		public void SendX10Bright(X10HouseCode hc, X10DeviceCode dc, int brightValue)
		{
			SendAddress(hc, dc);
			SendFunction(hc, X10Function.X10_Bright, brightValue);
		}

		/// <summary>
		/// Same as the two-argument SendX10On or SendX10Off, chosen by bOn.
		/// </summary>
		public void SendX10On(X10HouseCode hc, X10DeviceCode dc, bool bOn)
		{
			SendAddress(hc, dc);
			if (bOn == true)
			{
				SendFunction(hc, X10Function.X10_On, 0);
			}
			else
			{
				SendFunction(hc, X10Function.X10_Off, 0);
			}
		}

		/// <summary>
		/// Frame is a fixed 0x04 header, then the house code in the high nibble and the device code
		/// in the low nibble. For example, house A (6) and unit 1 (6) give 0x04, 0x66, so SendData
		/// waits for 0x6A to be echoed.
		/// </summary>
		private bool SendAddress(X10HouseCode houseCode, X10DeviceCode deviceCode)
		{
			byte[] transmit = new byte[2];
			transmit[0] = 0x04;
			transmit[1]=(byte)(((int)houseCode << 4)|((int)deviceCode));

			lock (this) return SendData(transmit, 3);
		}

		/// <summary>
		/// The header byte holds the amount shifted left by three above the fixed bits 0x06, so
		/// only amounts from 0 to 31 survive the byte cast: 5 gives 0x2E, while 32 gives 0x06, the
		/// same as no amount. For example, house A with On makes the second byte 0x62.
		/// </summary>
		private bool SendFunction(X10HouseCode houseCode, X10Function function, int dimAmount)
		{
			byte[] transmit = new byte[2];
			transmit[0] = (byte)((dimAmount<<3)|0x06);
			transmit[1] = (byte)(((int)houseCode<<4)|((int)function));

			lock (this) return SendData(transmit, 3);
		}
		#endregion

		#region Interface control
		/// <summary>
		/// Opens the port at 4800 baud with a one-second read timeout, which bounds each Read that
		/// SendData and ReceiveInterfaceData wait on. The receive loop is started as a background
		/// thread. Any failure in these steps is replaced by one generic exception that does not
		/// carry the original as its inner exception.
		/// </summary>
		public void Connect()
		{
			try
			{
				port = new SollanorSerialCom();
				port.BaudRate = 4800;
				port.ComPort = comPort;
				port.ReadTimeout = 1000;
				
				port.Open();

				receiveThread = new Thread(new ThreadStart(ReceiveThread));
				receiveThread.IsBackground = true;
				receiveThread.Start();
			}
			catch
			{ 
				throw new Exception("Could not connect to X10 hardware");
			}
		}

		public void Disconnect()
		{
			// The port is closed and cleared under the lock that the receive loop and each send
			// hold, so none of them is using it meanwhile; the loop then sees null and ends.
			lock (this)
			{
				if(port != null)
				{
					port.Close();
					port = null;
				}
			}

			// Clearing both fields leaves the instance ready for another Connect.
			if(receiveThread != null)
			{
				receiveThread.Abort();
				receiveThread = null;
			}
		}

		/// <summary>
		/// Runs until port is null. Each pass takes the first buffered byte, throws away everything
		/// queued after it, and acts on that one byte. The events it triggers are raised while this
		/// loop holds the lock.
		/// </summary>
		private void ReceiveThread()
		{
			byte data;
			do
			{
				lock (this)
				{
					// Only a byte already buffered is read, under the lock that each send holds, so a
					// send and this loop never read the port at the same time. An empty result means
					// nothing came; the loop then waits with the lock released and polls again.
					byte[] dataBuffer = port != null && port.HasData ? port.Read(1) : new byte[0];
					if (dataBuffer.Length > 0)
					{
					
						// flush buffer to make sure skipped messages don't get sent back
						while(port.HasData)
						{
							port.Read(1);
						}
					
						data = dataBuffer[0];
						// 0x5A leads to an upload request and parse, and 0xA5 leads to a clock
						// reply; any other byte is ignored.
						if (data == 0x5A)
						{
							// Parsing happens only when the whole upload arrived.
							if(ReceiveInterfaceData())
							{
								ParseAndSendMessages();
							}
						}
						else if(data == 0xA5)
						{
							SetInterfaceClock();
						}
					}
					else
					{
						// Waiting releases the lock for up to 100 ms, so sends from other threads
						// can take it between polls.
						Monitor.Wait(this, 100);
					}
				}
			} while(port != null);
		}

		/// <summary>
		/// Bit i of the mask at index 1 marks entry i, stored at index i+2, as a function; a clear
		/// bit marks it as an address. Each parser returns the next entry index. The bound is count
		/// minus 1 because the count includes the mask byte. Example: with count 4 and mask 0x02,
		/// index 2 is an address and index 3 is a function; if that function is On, i becomes 2 and
		/// index 4 is read as an address.
		/// </summary>
		private void ParseAndSendMessages()
		{
			int functionMask = m_interfaceDataBuffer[1];
			int dataLength = m_interfaceDataBuffer[0];
			
			for (int i = 0; i < (dataLength - 1); )
			{
				if ((functionMask & (1 << i)) > 0)
				{
					i = ParseAndSendFunction(i);
				}
				else
				{
					i = ParseAddress(i);
				}
			}
		}
		
		/// <summary>
		/// Splits entry i into its house code and function, raises the matching event with
		/// m_lastRecDevCode, and returns the next entry index.
		/// </summary>
		private int ParseAndSendFunction(int i)
		{
			X10HouseCode houseCode = (X10HouseCode)(m_interfaceDataBuffer[i + 2] >> 4);
			X10Function function = (X10Function)(m_interfaceDataBuffer[i + 2] & 0x0F);
			// The amount follows the function byte, so a function at the end of the upload has none.
			int dimValue = (i + 3 <= m_interfaceDataBuffer[0]) ? (m_interfaceDataBuffer[i + 3] * 100) / 210 : 0;

			// dimValue scales the following byte by 100/210 with integer division: 210 gives 100,
			// 105 gives 50, and 255 gives 121.
			switch(function)
			{
				case X10Function.X10_AllUnitsOff:
					if (AllUnitsOff != null)
					{
						AllUnitsOff();
					}
					// Single-byte functions move on one entry, while Dim and Bright also step over
					// their amount byte.
					i++;
					break;
				case X10Function.X10_AllLightsOn:
					if (AllLightsOn != null)
					{
						AllLightsOn();
					}
					i++;
					break;
				case X10Function.X10_AllLightsOff:
					if (AllLightsOff != null)
					{
						AllLightsOff();
					}
					i++;
					break;
				case X10Function.X10_On:
					if (OnOffEvent != null)
					{
						OnOffEvent(houseCode, m_lastRecDevCode, true);
					}
					i++;
					break;
				case X10Function.X10_Off:
					if (OnOffEvent != null)
					{
						OnOffEvent(houseCode, m_lastRecDevCode, false);
					}
					i++;
					break;
				case X10Function.X10_Dim:
					if (DimEvent != null)
					{
						DimEvent(houseCode, m_lastRecDevCode, dimValue);
					}
					i += 2;
					break;
				case X10Function.X10_Bright:
					if (BrightEvent != null)
					{
						BrightEvent(houseCode, m_lastRecDevCode, dimValue);
					}
					i += 2;
					break;
				// These cases raise nothing and leave i unchanged; the second switch moves them
				// on.
				case X10Function.X10_ExtendedCode: // not used yet
					break;
				case X10Function.X10_HailRequest: // not used
					break;
				case X10Function.X10_HailAcknowledge: // not used
					break;
				case X10Function.X10_PreSetDim1: // not used
					break;
				case X10Function.X10_PreSetDim2: // not used
					break;
				case X10Function.X10_ExtendedDataTransfer: // not used
					break;
				case X10Function.X10_StatusOn: // not used
					break;
				case X10Function.X10_StatusOff: // not used
					break;
			}

			// Every function outside the seven handled above, including nibble 15, which has no
			// member, advances two entries, so the parse loop still makes progress.
			switch(function)
			{
				case X10Function.X10_AllUnitsOff:
					break;
				case X10Function.X10_AllLightsOn:
					break;
				case X10Function.X10_On:
					break;
				case X10Function.X10_Off:
					break;
				case X10Function.X10_Dim:
					break;
				case X10Function.X10_Bright:
					break;
				case X10Function.X10_AllLightsOff:
					break;
				default:
					i += 2;
					break;
			}
			return i;
		}

		/// <summary>
		/// Keeps only the low nibble as the device code; the house nibble of an address entry is
		/// not compared with anything.
		/// </summary>
		private int ParseAddress(int i)
		{
			m_lastRecDevCode = (X10DeviceCode)(m_interfaceDataBuffer[i + 2] & 0x0F);
			return ++i;
		}

		/// <summary>
		/// Byte layout: seconds; minutes plus 60 when the hour is odd; the hour halved; day of year
		/// modulo 256; byte 4 holds the ninth bit of the day in bit 7 and a weekday bit with Sunday
		/// as bit 0. Example: 13:25:10 on day 300, a Wednesday, gives 10, 85, 6, 44, 0x88, 0x61.
		/// </summary>
		private bool SetInterfaceClock()
		{
			byte[] buffer = new byte[6];

			DateTime currentDateTime = DateTime.Now;
			buffer[0] = (byte)currentDateTime.Second;
			buffer[1] = (byte)(currentDateTime.Minute + ((currentDateTime.Hour%2) * 60));
			buffer[2] = (byte)(currentDateTime.Hour/2);
			buffer[3] = (byte)(currentDateTime.DayOfYear%256);
			buffer[4] = (byte)((currentDateTime.DayOfYear/256)<<7); // | day mask

			buffer[4] |= (byte)(1 << ((int)currentDateTime.DayOfWeek));
			buffer[5] = 0x60;
			buffer[5] |= 1; // auto / manual mode (1 for period mode, 0 for normal mode)
			
			// 0x9B and the checksummed frame share one lock, so nothing else is written between
			// them. The receive loop calls this while it already holds the lock, which works
			// because the lock is reentrant on the same thread.
			lock (this)
			{
				WriteByte(0x9B);
				return SendData(buffer, 3);
			}
		}
		#endregion
		
		#region lowlevel functions

		/// <summary>
		/// The checksum is the byte-wrapping sum of all bytes: 0x04 plus 0x66 gives 0x6A, and 0x80
		/// plus 0x90 wraps to 0x10. After the echo matches, 0x00 is written and one more byte is
		/// needed: 0x55, 0xA5 or 0x5A count as success, and any other byte or no byte counts as
		/// failure. Callers hold the lock because this reads replies straight from the port.
		/// </summary>
		private bool SendData(byte[] data, int retries)
		{
			byte checkSum = 0;
			int i;
		
			for (i = 0; i < data.Length; i++)
			{
				checkSum += data[i];
			}
			
			checkSum = (byte)(checkSum & 0xFF);
			
			bool checkSumFound = false;
			byte readCheckSum;
			byte[] readBuffer;
			
			// With retries set to 3, the frame is written at most three times.
			while (retries-- != 0)
			{
				WriteBytes(data);
				
				readBuffer = port.Read(1);
				
				// An empty read or a wrong byte counts as a missed echo, and the frame is written
				// again.
				if (readBuffer.Length == 1)
				{
					readCheckSum = readBuffer[0];

					if (readCheckSum == checkSum)
					{
						checkSumFound = true;
						break;
					}
				}
			}
			
			if (checkSumFound == false)
			{
				return false;
			}
			
			WriteByte(0x00);
			byte receivedByte = 0x00;
			readBuffer = port.Read(1);
			if (readBuffer.Length != 1)
			{
				return false;
			}
			receivedByte = readBuffer[0];

			if (receivedByte == 0x55)
			{
				return true;
			}
			else if ((receivedByte == 0xA5) || (receivedByte == 0x5A))
			{
				return true;
			}
			return false;
		}

		private void WriteByte(byte b)
		{
			byte[] bA = new byte[1];
			bA[0] = b;

			port.Write(bA);
		}

		private void WriteBytes(byte[] data)
		{
			port.Write(data);
		}

		/// <summary>
		/// Indexes the result directly, so a read with no byte throws, and the catch blocks in
		/// ReceiveInterfaceData handle that.
		/// </summary>
		private byte ReadByte()
		{
			byte[] dataBuffer;
			dataBuffer = port.Read(1);

			return dataBuffer[0];
		}

		/// <summary>
		/// Writes 0xC3 and tries up to two bytes for a count, taking the first one that is 9 or
		/// less. It then reads exactly that many bytes into index 1 onward, so a count of 4 fills
		/// indexes 1 to 4. It returns false if no usable count arrives, and a count of 0 returns
		/// true with nothing to parse.
		/// </summary>
		private bool ReceiveInterfaceData()
		{
			WriteByte(0xC3);
			m_interfaceDataBuffer[0] = 0;

			int charRead = 0;
			int numberOfReads = 2;
			bool bCharsRead = false;
			
			while (numberOfReads-- != 0)
			{
				try
				{
					charRead = ReadByte();              

					if (charRead <= 9)
					{
						bCharsRead = true;
						break;
					}
				}
				catch 
				{
				}
			}

			if (bCharsRead == false)
			{
				return false;
			}
			
			m_interfaceDataBuffer[0] = (byte)charRead;
			
			int dataBufferIndex = 1;
			
			try
			{
				while (charRead-- != 0)
				{
					m_interfaceDataBuffer[dataBufferIndex++] = ReadByte();
				}
			}
			catch
			{
				// A read timed out before the whole upload came: it is dropped.
				return false;
			}

			return true;
		}
		#endregion
		#region static Helper functions
		/// <summary>
		/// Returns an empty string for any value that is not one of the sixteen members.
		/// </summary>
		public static string GetHouseCode(X10HouseCode houseCode)
		{
			switch(houseCode)
			{
				case X10HouseCode.X10_A:
					return "A";
				case X10HouseCode.X10_B:
					return "B";
				case X10HouseCode.X10_C:
					return "C";
				case X10HouseCode.X10_D:
					return "D";
				case X10HouseCode.X10_E:
					return "E";
				case X10HouseCode.X10_F:
					return "F";
				case X10HouseCode.X10_G:
					return "G";
				case X10HouseCode.X10_H:
					return "H";
				case X10HouseCode.X10_I:
					return "I";
				case X10HouseCode.X10_J:
					return "J";
				case X10HouseCode.X10_K:
					return "K";
				case X10HouseCode.X10_L:
					return "L";
				case X10HouseCode.X10_M:
					return "M";
				case X10HouseCode.X10_N:
					return "N";
				case X10HouseCode.X10_O:
					return "O";
				case X10HouseCode.X10_P:
					return "P";
			}
			return "";
		}

		/// <summary>
		/// Returns the unit number from 1 to 16, or 0 for any other value. The enum value itself is
		/// the wire nibble, not this number.
		/// </summary>
		public static int GetDeviceCode(X10DeviceCode deviceCode)
		{
			switch(deviceCode)
			{
				case X10DeviceCode.X10_1:
					return 1;
				case X10DeviceCode.X10_2:
					return 2;
				case X10DeviceCode.X10_3:
					return 3;
				case X10DeviceCode.X10_4:
					return 4;
				case X10DeviceCode.X10_5:
					return 5;
				case X10DeviceCode.X10_6:
					return 6;
				case X10DeviceCode.X10_7:
					return 7;
				case X10DeviceCode.X10_8:
					return 8;
				case X10DeviceCode.X10_9:
					return 9;
				case X10DeviceCode.X10_10:
					return 10;
				case X10DeviceCode.X10_11:
					return 11;
				case X10DeviceCode.X10_12:
					return 12;
				case X10DeviceCode.X10_13:
					return 13;
				case X10DeviceCode.X10_14:
					return 14;
				case X10DeviceCode.X10_15:
					return 15;
				case X10DeviceCode.X10_16:
					return 16;
			}
			return 0;
		}

		/// <summary>
		/// Inverse of GetDeviceCode for 1 to 16; it throws for anything else.
		/// </summary>
		public static X10DeviceCode ParseDeviceCode(int deviceCode)
		{
			switch(deviceCode)
			{
				case 1:
					return X10DeviceCode.X10_1;
				case 2:
					return X10DeviceCode.X10_2;
				case 3:
					return X10DeviceCode.X10_3;
				case 4:
					return X10DeviceCode.X10_4;
				case 5:
					return X10DeviceCode.X10_5;
				case 6:
					return X10DeviceCode.X10_6;
				case 7:
					return X10DeviceCode.X10_7;
				case 8:
					return X10DeviceCode.X10_8;
				case 9:
					return X10DeviceCode.X10_9;
				case 10:
					return X10DeviceCode.X10_10;
				case 11:
					return X10DeviceCode.X10_11;
				case 12:
					return X10DeviceCode.X10_12;
				case 13:
					return X10DeviceCode.X10_13;
				case 14:
					return X10DeviceCode.X10_14;
				case 15:
					return X10DeviceCode.X10_15;
				case 16:
					return X10DeviceCode.X10_16;
			}

			throw new Exception("Wrong deviceCode number. It can only be between 1 and 16.");
		}

		/// <summary>
		/// Inverse of GetHouseCode; only an exact single upper-case letter matches, so "a" throws.
		/// </summary>
		public static X10HouseCode ParseHouseCode(string houseCode)
		{
			switch(houseCode)
			{
				case "A":
					return X10HouseCode.X10_A;
				case "B":
					return X10HouseCode.X10_B;
				case "C":
					return X10HouseCode.X10_C;
				case "D":
					return X10HouseCode.X10_D;
				case "E":
					return X10HouseCode.X10_E;
				case "F":
					return X10HouseCode.X10_F;
				case "G":
					return X10HouseCode.X10_G;
				case "H":
					return X10HouseCode.X10_H;
				case "I":
					return X10HouseCode.X10_I;
				case "J":
					return X10HouseCode.X10_J;
				case "K":
					return X10HouseCode.X10_K;
				case "L":
					return X10HouseCode.X10_L;
				case "M":
					return X10HouseCode.X10_M;
				case "N":
					return X10HouseCode.X10_N;
				case "O":
					return X10HouseCode.X10_O;
				case "P":
					return X10HouseCode.X10_P;
			}

			throw new Exception("Wrong houseCode string. It can only be between \"A\" and \"P\".");
		}

		/// <summary>
		/// Probes a port by connecting and running the clock exchange, and returns true only when
		/// that handshake succeeded. Any exception gives false, and the instance is disconnected on
		/// every path.
		/// </summary>
		public static bool CheckComPort(int port)
		{
			X10 x10 = new X10(port);
			try
			{
				x10.Connect();

				if(x10.SetInterfaceClock())
				{
					x10.Disconnect();
					x10 = null;
					return true;
				}
				else
				{
					x10.Disconnect();
					x10 = null;
					return false;
				}
			}
			catch
			{
				x10.Disconnect();
				return false;
			}
		}
		#endregion
	}
}
