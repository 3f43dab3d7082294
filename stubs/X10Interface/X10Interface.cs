// Stand-in for the serial powerline interface that Sollanor.Hardware.Drivers/X10.cs talks to (a
// device). Run at the far end of a pseudo-terminal pair, it speaks the protocol X10.cs writes and
// reads, prints what it is asked to send, and turns each line typed on its standard input into
// powerline traffic:
// "A1 On", "A1 Off", "A1 Dim 105", "A1 Bright 105" (amount 0-210), "A AllUnitsOff",
// "A AllLightsOn", "A AllLightsOff", or "clock" to ask for the time as after a power loss.
//   socat pty,link=COM1,raw,echo=0 pty,link=X10,raw,echo=0 &
//   mono X10Interface.exe X10
using System;
using System.Collections;
using System.Threading;

class X10Interface
{
	// House letters and unit numbers by their 4-bit wire code.
	static readonly string houses = "MECKOGAINFDLPHBJ";
	static readonly int[] units = { 13, 5, 3, 11, 15, 7, 1, 9, 14, 6, 4, 12, 16, 8, 2, 10 };
	static readonly string[] functions = { "AllUnitsOff", "AllLightsOn", "On", "Off", "Dim", "Bright", "AllLightsOff" };

	static CommPort port = new CommPort();
	// Uploads waiting for the host, and whether the host is to be asked for the time.
	static Queue uploads = new Queue();
	static bool clockWanted = false;

	static void Main(string[] args)
	{
		port.PortName = args.Length > 0 ? args[0] : "X10";
		port.BaudRate = 4800;
		// A quarter of a second without a byte from the host is also the pace of the polls.
		port.ReadTimeout = 250;
		port.Open();
		Thread input = new Thread(new ThreadStart(ReadInput));
		input.IsBackground = true;
		input.Start();
		Console.WriteLine("X10 interface on " + port.PortName);

		while (true)
		{
			byte[] received = port.Read(1);
			if (received.Length > 0)
			{
				Handle(received[0]);
				continue;
			}
			lock (uploads)
			{
				// 0xA5 asks for the clock, 0x5A for an upload; both repeat until the host answers.
				if (clockWanted)
					port.Write(new byte[] { 0xA5 });
				else if (uploads.Count > 0)
					port.Write(new byte[] { 0x5A });
			}
		}
	}

	/// <summary>
	/// 0xC3 takes an upload; 0x9B and six bytes set the clock; any other byte begins a two-byte
	/// frame. A frame or clock is answered with the 8-bit sum of its bytes and carried out on the
	/// host's 0x00, answered with 0x55; another byte there begins a new frame (or, for the clock,
	/// the six bytes again).
	/// </summary>
	static void Handle(byte first)
	{
		if (first == 0xC3)
		{
			lock (uploads)
			{
				if (uploads.Count > 0)
					port.Write((byte[])uploads.Dequeue());
			}
			return;
		}
		bool clock = first == 0x9B;
		byte[] frame = clock ? ReadBytes(6, null) : ReadBytes(1, first);
		while (frame != null)
		{
			byte sum = 0;
			foreach (byte b in frame)
				sum += b;
			port.Write(new byte[] { sum });

			byte[] answer = port.Read(1);
			if (answer.Length == 0)
				return;
			if (answer[0] != 0x00)
			{
				if (!clock)
				{
					Handle(answer[0]);
					return;
				}
				frame = ReadBytes(5, answer[0]);
				continue;
			}
			if (clock)
			{
				lock (uploads)
					clockWanted = false;
			}
			Console.WriteLine(clock ? Clock(frame) : Decode(frame));
			port.Write(new byte[] { 0x55 });
			return;
		}
	}

	// Reads n more bytes after the first one given (if any); null when the host stops sending.
	static byte[] ReadBytes(int n, byte? first)
	{
		byte[] result = new byte[n + (first.HasValue ? 1 : 0)];
		int count = 0;
		if (first.HasValue)
			result[count++] = first.Value;
		while (count < result.Length)
		{
			byte[] part = port.Read(result.Length - count);
			if (part.Length == 0)
				return null;
			part.CopyTo(result, count);
			count += part.Length;
		}
		return result;
	}

	// An address frame (header 0x04) names house and unit; a function frame (header bit 1 set)
	// names house and function, with the amount in the header's upper five bits.
	static string Decode(byte[] frame)
	{
		string house = houses[frame[1] >> 4].ToString();
		int code = frame[1] & 0x0F;
		if ((frame[0] & 0x02) == 0)
			return house + units[code];
		string text = house + " " + (code < functions.Length ? functions[code] : "Function" + code);
		if (code == 4 || code == 5)
			text += " " + (frame[0] >> 3);
		return text;
	}

	// Seconds, minutes within a two-hour period, hours / 2, day of year (bit 8 in the top bit of
	// the next byte, beside the weekday mask) and the mode byte.
	static string Clock(byte[] time)
	{
		int day = time[3] | ((time[4] & 0x80) << 1);
		int weekday = 0;
		while (weekday < 7 && (time[4] & (1 << weekday)) == 0)
			weekday++;
		return string.Format("Clock set to day {0} ({1}) {2:00}:{3:00}:{4:00}", day, (DayOfWeek)weekday,
			time[2] * 2 + time[1] / 60, time[1] % 60, time[0]);
	}

	static void ReadInput()
	{
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (line.Trim() == "clock")
			{
				lock (uploads)
					clockWanted = true;
				continue;
			}
			byte[] upload = Traffic(line.Trim());
			if (upload == null)
			{
				Console.WriteLine("Cannot read [" + line + "], ignored");
				continue;
			}
			lock (uploads)
				uploads.Enqueue(upload);
		}
	}

	/// <summary>
	/// The upload for one line: its length, the function mask (bit i set: byte i is a function),
	/// the address byte for a unit command, the function byte and, for Dim and Bright, the amount.
	/// </summary>
	static byte[] Traffic(string line)
	{
		string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length < 2 || words[0].Length == 0)
			return null;
		int house = houses.IndexOf(words[0][0]);
		int function = Array.IndexOf(functions, words[1]);
		int unit = -1;
		int amount = 0;
		if (words[0].Length > 1 && !int.TryParse(words[0].Substring(1), out unit))
			return null;
		bool unitCommand = function >= 2 && function <= 5;
		bool hasAmount = function == 4 || function == 5;
		if (house < 0 || function < 0 || unitCommand != (unit >= 0) || words.Length != (hasAmount ? 3 : 2)
			|| (hasAmount && (!int.TryParse(words[2], out amount) || amount < 0 || amount > 210)))
			return null;

		byte functionByte = (byte)((house << 4) | function);
		if (!unitCommand)
			return new byte[] { 2, 0x01, functionByte };
		int unitCode = Array.IndexOf(units, unit);
		if (unitCode < 0)
			return null;
		byte addressByte = (byte)((house << 4) | unitCode);
		if (hasAmount)
			return new byte[] { 4, 0x02, addressByte, functionByte, (byte)amount };
		return new byte[] { 3, 0x02, addressByte, functionByte };
	}
}
