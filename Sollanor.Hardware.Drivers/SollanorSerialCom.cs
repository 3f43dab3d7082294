/*
 * Buffers bytes from a serial port in the background. Open starts a thread that reads one byte at
 * a time into a synchronized queue, and Read hands those bytes out to callers. Changing the port
 * number, baud rate or read timeout reopens the port only when it is already open, and Close stops
 * the reader thread.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace Sollanor.Hardware.Drivers
{
    public class SollanorSerialCom
    {
        private CommPort port = new CommPort();
        /// <summary>
        /// Synchronized because the reader thread enqueues while callers dequeue.
        /// </summary>
        private Queue buffer = Queue.Synchronized(new Queue());
        private Thread thread = null;

        ~SollanorSerialCom()
        {
            Close();
        }

        private void ReOpen()
        {
            if (port.Opened)
            {
                Close();
                Open();
            }
        }

        public void Open()
        {
            if (port.Opened)
            {
                Close();
            }
            port.Open(); thread = new Thread(new ThreadStart(this.ReceiveThread));
            // A background thread does not keep the program (or a stopped service) running.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Close()
        {
            port.Close();
            if (thread != null)
            {
                // Abort is what ends the reader loop, which has no exit of its own.
                thread.Abort();
                thread = null;
            }
        }

        public int ComPort
        {
            get
            {
                return port.PortNum;
            }
            set
            {
                port.PortNum = value;
                ReOpen();
            }
        }

        public void ReceiveThread()
        {
            while (true)
            {
                byte[] data;
                // An empty result means nothing arrived, and the loop waits 10 ms before polling
                // again.
                data = port.Read(1);

                if (data.Length > 0)
                {
                    buffer.Enqueue(data[0]);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }

        public bool HasData
        {
            get
            {
                return (buffer.Count > 0);
            }
        }

        public int Count
        {
            get
            {
                return buffer.Count;
            }
        }

        /// <summary>
        /// Each byte is also echoed to the console as a decimal number, with no separators.
        /// </summary>
        public void Write(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                Console.Write((int)data[i]);
            port.Write(data);
        }

        /// <summary>
        /// Waits up to about a second (101 sleeps of 10 ms) for len bytes, then returns what is
        /// buffered up to len: asking for 5 with 3 buffered after the wait returns 3 bytes.
        /// </summary>
        public byte[] Read(int len)
        {
            int timeOut = 100;
            while (buffer.Count < len)
            {
                Thread.Sleep(10);
                if (timeOut-- == 0) break;
            }

            int n = buffer.Count;
            if (n < len) len = n;
            byte[] result = new byte[len];
            for (int i = 0; i < len; i++)
                result[i] = (byte)buffer.Dequeue();
            return result;
        }

        public int BaudRate
        {
            get
            {
                return port.BaudRate;
            }
            set
            {
                port.BaudRate = value;
                ReOpen();
            }
        }

        public int ReadTimeout
        {
            get
            {
                return port.ReadTimeout;
            }
            set
            {
                port.ReadTimeout = value;
                ReOpen();
            }
        }

    }
}
