/*
 * Connects a program to an EIB bus through the Falcon COM library and decodes the bytes of group
 * telegrams. Falcon opens a link-layer connection on a chosen serial port and registers itself as
 * the sink for group-data events. It passes each incoming group write to TelegramReceived
 * subscribers as a GroupAddress and raw bytes, and Transmit sends bytes the other way.
 * GroupAddress converts between the packed integer the library uses and the "main/middle/sub" text
 * form, EISValue turns raw bytes into typed values by EIS type, and OnOffDevice follows one
 * address as a boolean. Open must succeed before Transmit is called, and Close undoes the event
 * registration that Open makes.
 */
using System;
using System.Runtime.CompilerServices;
using FalconInterfacesLib;
using EibaClassCreatorLib;
using FalconLib;
using System.Runtime.InteropServices;

namespace Sollanor.Hardware.Drivers.EIB
{
    /// <summary>
    /// Follows the state of one on/off group address: each telegram for that address sets the state
    /// and raises OnOffEvent.
    /// </summary>
    public class OnOffDevice
    {
        public delegate void OnOffEventHandler(bool bOn);
        public event OnOffEventHandler OnOffEvent;


        private GroupAddress groupAddress;
        private Falcon falcon;
        private bool bOn;

        /// <summary>
        /// Subscribing here means the device receives telegrams at once and stays referenced by the
        /// driver's handler list; nothing here unsubscribes it.
        /// </summary>
        public OnOffDevice(Falcon driver, GroupAddress addr)
        {
            falcon = driver;
            groupAddress = addr;
            bOn = false;
            falcon.TelegramReceived += new EIBTelegramEventHandler(TelegramEventHandler);
        }

        private void TelegramEventHandler(GroupAddress addr, byte[] data)
        {
            // Every subscriber gets every telegram on the bus, so telegrams for other addresses
            // are dropped here.
            if (addr.Equals(groupAddress))
            {
                // A switching telegram carries exactly one byte; any other length throws, and the
                // exception propagates out of the driver callback that invoked the handler.
                if (data.Length != 1) throw new Exception("Wrong EIB data for OnOffDevice. Make sure group address " + groupAddress + " is an on/off type device.");
                // Any nonzero byte counts as on, so 0x01 and 0xFF both give true.
                On = (data[0] == 0 ? false : true); 
            }
        }

        private bool On
        {
            get
            {
                return bOn;
            }
            set
            {
                bOn = value;
                // The event fires on every matching telegram, including repeats of the current
                // state.
                if (OnOffEvent != null) OnOffEvent(bOn);
            }
        }


    }

    /// <summary>
    /// Manual test: opens the driver, sends a single zero byte to 1/1/121 and prints the values
    /// received for two addresses until Enter is pressed.
    /// </summary>
    class TestOfFalcon
    {
        static void Main2(string[] args)
        {
            Falcon falcon = new Falcon();
            falcon.Open();
            falcon.TelegramReceived += new EIBTelegramEventHandler(Test);
            Console.WriteLine("Ready...");
            
            byte[] data = new byte[1];
            data[0]= 0;
 
            // A bit count of 1 makes Transmit take its branch for widths below 7.
            falcon.Transmit(new GroupAddress("1/1/121"), data, 1);
            System.Console.ReadLine();
        }

        public static void Test(GroupAddress addr, byte[] data)
        {
            // The string argument selects Equals(string), which parses "5/2/1" into a GroupAddress
            // before comparing.
            if (addr.Equals("5/2/1"))
            {
                System.Console.WriteLine(EISValue.ToSingle(data, EISType.EIS5_16BitFloat));
            }
            if (addr.Equals("5/2/0"))
            {
                System.Console.WriteLine("*" + (EISValue.ToSingle(data, EISType.EIS5_16BitFloat)));
            }

        }
    }

    /// <summary>
    /// Three-level EIB group address, packed into an integer as main in bits 11-14, middle in bits
    /// 8-10 and sub in bits 0-7; Parse yields Main 0-15, Middle 0-7 and Sub 0-255.
    /// </summary>
    public class GroupAddress
    {
        public int Sub = 0;
        public int Middle = 0;
        public int Main = 0;

        //Constructor for GroupAddress  objects using integers 
        public GroupAddress(int groupAddr)
        {
            Parse(groupAddr);
        }


        //Constructor for GroupAddress  objects using Strings like "0/2/1"
        public GroupAddress(string groupAddress)
        {
            // "1/1/121" splits into three parts; "1/1" or "1/1/1/1" is rejected, and a non-numeric
            // part makes int.Parse throw.
            string[] addr = groupAddress.Split('/');
            if (addr.Length != 3) throw new Exception("Invalid group address [" + groupAddress + "]");
            Main = int.Parse(addr[0]);
            Middle = int.Parse(addr[1]);
            Sub = int.Parse(addr[2]);
        }

        /// <summary>
        /// These operators call Equals on the left operand, so it must be non-null.
        /// </summary>
        public static bool operator==(GroupAddress addr1, string addr2)
        {
            return addr1.Equals(addr2);
        }

        public static bool operator !=(GroupAddress addr1, string addr2)
        {
            return !addr1.Equals(addr2);
        }


        public static bool operator ==(GroupAddress addr1, GroupAddress addr2)
        {
            return addr1.Equals(addr2);
        }

        public static bool operator !=(GroupAddress addr1, GroupAddress addr2)
        {
            return !addr1.Equals(addr2);
        }

        /// <summary>
        /// Equal addresses share the same Main, so hashing on Main alone keeps hash codes
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Main;
        }

        public override bool Equals(object addr)
        {
            // The argument must be a GroupAddress; the cast throws for any other type.
            GroupAddress g1 = (GroupAddress)addr;
            if (Main == g1.Main && Middle == g1.Middle && Sub == g1.Sub)
                return true;
            return false;
        }


        //Method to compare groupaddress and strings
        public bool Equals(string groupAddress)
        {
            return Equals(new GroupAddress(groupAddress));
        }

        /// <summary>
        /// Unpacks the integer used on the bus. Example: 2425 gives Sub 2425 &amp; 0xFF = 121, the
        /// shift leaves 9 so Middle is 1, the next shift leaves 1 so Main is 1, giving "1/1/121".
        /// </summary>
        public void Parse(int groupAddr)
        {
            this.Sub = groupAddr & 0xFF;
            groupAddr >>= 8;
            this.Middle = groupAddr & 0x07; // Group addresses need only maximum of 3 bits
            groupAddr >>= 3;
            this.Main = groupAddr & 0x0F; // Group addresses need only maximum of 4 (main addresses)
        }

        /// <summary>
        /// Inverse of Parse for parts within their ranges: 1/1/121 gives 2048 + 256 + 121 = 2425.
        /// Parts are not masked here, so larger values overlap neighbouring fields.
        /// </summary>
        public int ToInt32()
        {
            return (Main << 11) | (Middle << 8) | Sub;
        }

        public override string ToString()
        {
            return Main + "/" + Middle + "/" + Sub;
        }
    }

    /// <summary>
    /// Decodes raw telegram bytes into a typed value by EIS type; Value holds the result,
    /// recomputed whenever Type or Data is assigned.
    /// </summary>
    public class EISValue
    {
        public EISValue()
        {
        }

        public EISValue(byte[] data, EISType type)
        {
            // The field is written directly so that only the Type assignment runs Update, once,
            // with both fields set.
            this.data = data;
            Type = type;
        }

        public EISType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
                // Update reads the current data, so data must be set before Type is assigned.
                Update();
            }
        }

        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                Update();
            }
        }


        private object val;
        private EISType type = EISType.EIS1_Switching;
        private byte[] data = null;

        public static EISValue Parse(byte[] data, EISType type)
        {
            // data must be stored before Type is assigned, as in the constructor.
            EISValue val = new EISValue();
            val.data = data;
            val.Type = type;
            return val;
        }

        /// <summary>
        /// The boxed result is int for EIS10, uint for EIS11, byte for EIS14, bool for EIS1 and
        /// float for EIS5 and EIS9; each case reads only the bytes it needs from the start of data.
        /// </summary>
        private void Update()
        {
            switch (type)
            {
                case EISType.EIS10_16BitCounter:
                    // Big-endian: {0x01, 0x02} gives 258.
                    val = (data[0] << 8 | data[1]);
                    break;
                case EISType.EIS11_32BitCounter:
                    // Big-endian over four bytes; the uint cast keeps values with the top bit set
                    // positive, so {0x80, 0, 0, 0} gives 2147483648.
                    val = (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
                    break;
                case EISType.EIS14_8BitCounter:
                    val = data[0];
                    break;
                case EISType.EIS1_Switching:
                    // Only the lowest bit of the first byte counts, so 0x02 reads as false.
                    val = ((data[0] & 1) == 1) ? true : false;
                    break;
                case EISType.EIS5_16BitFloat:
                    {
                        // Bits 6-3 are the exponent; bit 7, the low 3 bits and data[1] a 12-bit
                        // two's complement mantissa, giving 0.01 * m * 2^e. Example: {0x0C, 0x1A}
                        // has e=1 and m=1050, giving 21.0; {0x8B, 0xE6} has m=-1050, giving -21.0.
                        int sgn = ((data[0] & 0x80) == 0x80) ? -1 : 1;
                        int val1 = (data[0] & 0x7) << 8 | data[1];
                        if (sgn == -1) val1 -= 0x800; // The sign bit weighs -2048
                        // Four exponent bits allow scaling by up to 2^15, so results run from
                        // -2048 * 32768 * 0.01 = -671088.64 to 2047 * 32768 * 0.01 = 670760.96.
                        int n = (data[0] & 0x78) >> 3;
                        val = 0.01f * (val1 * (1 << n));
                    }
                    break;
                case EISType.EIS9_32BitFloat:
                    // BitConverter reads the four bytes in the machine's byte order, unlike the
                    // big-endian counters above.
                    val = BitConverter.ToSingle(data, 0);
                    break;
            }
        }

        public override string ToString()
        {
            return val.ToString();
        }

        public object Value
        {
            get
            {
                return val;
            }
        }

        /// <summary>
        /// Width of the current type in bits; any type without a case here throws.
        /// </summary>
        public int NumberOfBits
        {
            get
            {
                switch (this.Type)
                {
                    case EISType.EIS5_16BitFloat:
                    case EISType.EIS10_16BitCounter:
                        return 16;
                    case EISType.EIS14_8BitCounter:
                        return 8;
                    case EISType.EIS9_32BitFloat:
                    case EISType.EIS11_32BitCounter:
                        return 32;
                    case EISType.EIS1_Switching:
                        return 1;
                }
                throw new Exception("Internal error: New EISType not handled by the NumberOfBits property found");
            }
        }

        public static int ToInt32(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            return (int)val.Value;
        }

        public static float ToSingle(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            return (float)val.Value;
        }

        public static double ToDouble(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            return (float)val.Value;
        }

        public static UInt32 ToUInt32(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            return (UInt32)val.Value;
        }

        public static Int16 ToInt16(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            int tmp = (int)val.Value;
            // The 16-bit counter spans 0-65535, so values above 32767 wrap negative: 0xFFFF gives
            // -1.
            return (Int16)tmp;
        }

        public static UInt16 ToUInt16(byte[] data, EISType type)
        {
            EISValue val = new EISValue(data, type);
            int tmp = (int)val.Value;
            return (UInt16)tmp;
        }
    }


    /// <summary> Wrapper around the ICustomClientGroupDataEvent event EIB interface </summary>
    public class Falcon : MarshalByRefObject, ICustomClientGroupDataEvent
    {
        /// <summary>Event invocation handler. To get notifified on when telegrams are sent on the bus, create a new EIBTelegramEventHandler-interface and add it to the TelegramReceived []-vector.</summary>
        private EIBTelegramEventHandler m_handler;

        /// <summary>
        /// 1-based serial port number, read only by the next Open.
        /// </summary>
        private int m_comPort=1;
        private string m_licenseKey = "";


        /// <summary>Does the subscribing against the envent interface of the ICustomClientGroupDataEvent</summary>
        private int m_cookie;

        /// <summary>The event object</summary>
        private IGroupDataTransfer m_groupDataTransfer = null;

        /// <summary>
        /// Removes the event registration if the object is collected while still connected.
        /// </summary>
        ~Falcon()
        {
            Close();
        }

        public event EIBTelegramEventHandler TelegramReceived
        {
            // Synchronized locks the Falcon instance, so adds and removes from different threads
            // are serialized on m_handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_handler+=value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_handler-=value;
            }
        }

        /// <summary>Open the EIB-driver and start listening for EIB-messages. You need to add one or more to the TelegramReceived
        /// event </summary>
        /// <see cref="EIBTelegramEventHandler">EIBTelegramEventHandler</see>
        public void Open()
        {
            EdiManager ediManager=new EdiManager();
            // Maps the 1-based port number to the library's port values by index.
            PortNumber[] ports=new PortNumber[]{PortNumber.PORT1,PortNumber.PORT2,PortNumber.PORT3,PortNumber.PORT4,PortNumber.PORT5,PortNumber.PORT6,PortNumber.PORT7,PortNumber.PORT8};
            try
            {
                // m_comPort is 1-based: 1 selects PORT1, and the ComPort setter keeps it within 1-8.
                string guid = ediManager.GetStandardEdiGuid(ports[m_comPort-1],EdiType.SERIAL);
                _GUID deviceGuid = Parse(guid);

                // Reopening removes the previous event registration before a new one is made.
                if (m_groupDataTransfer != null)
                {
                    Close();
                }
                ClassCreator creator = new ClassCreator();

                // Creates the connection object in a separate local server process, passing the
                // key from LicenseKey.
                object classObject = creator.CreateInstanceLic("Falcon.ConnectionObject.1", tagCLSCTX.CLSCTX_LOCAL_SERVER, "", m_licenseKey);

                //Instead of using the dialog for getting the configuration all the time, we set the connection mode to LINKLAYER
                //meaning that we supply the connection object with the COM-port we prefer
                IConnectionCustom con=(IConnectionCustom)classObject;
                con.Mode=ConnectionMode.LINKLAYER;
                DeviceOpenError res = con.Open(deviceGuid);
                if (res != DeviceOpenError.SUCCESS)
                {
                    throw new Exception("Open error [" + res + "]");
                }

                // create a new group data object
                m_groupDataTransfer = new GroupData();
                m_groupDataTransfer.set_Connection((IConnection)con);

                //connect
                UCOMIConnectionPointContainer iCPC = (UCOMIConnectionPointContainer)m_groupDataTransfer;
                UCOMIConnectionPoint iCP;
                // Interface id of the event interface this class implements; Close looks up the
                // same connection point to unregister.
                Guid myGUID = new Guid("0826ffc4-ff34-11d3-b34b-009027434ffa");
                iCPC.FindConnectionPoint(ref myGUID,out iCP);
                
                // Registers this object as the event sink, after which the library calls
                // GroupDataIndicationWrite and the other callbacks; the cookie is kept for
                // Unadvise in Close.
                iCP.Advise(this, out m_cookie);
                if (m_cookie == 0)
                {
                    throw new Exception("Advice returned no cookie");
                }
            }
            catch (Exception e)
            {
                // Leaves the object in the closed state, so a later Close skips unregistering.
                m_groupDataTransfer = null;
                throw e;
            }
        }

        /// <summary>Close the driver.</summary>
        public void Close()
        {
            // Has no effect when not open, so calling Close twice or after a failed Open does
            // nothing.
            if (m_groupDataTransfer != null)
            {
                UCOMIConnectionPointContainer iCPC = (UCOMIConnectionPointContainer)m_groupDataTransfer;
                UCOMIConnectionPoint iCP;
                Guid myGUID = new Guid("0826ffc4-ff34-11d3-b34b-009027434ffa");
                iCPC.FindConnectionPoint(ref myGUID, out iCP);

                // The cookie from Advise identifies the registration to remove; clearing the field
                // afterwards marks the driver closed.
                iCP.Unadvise(m_cookie);
                m_groupDataTransfer = null;
            }
        }

        /// <summary>Transmit data to the EIB-bus</summary>
        /// <param name="addr">16-bit group address</param> 
        /// <param name="data">EIB-telegram </param>
        /// <see cref="EIBTelegramEventHandler">EIBTelegramEventHandler</see>
        public void Transmit(GroupAddress addr, byte[] data,int noOfBits)
        {
            // Needs a successful Open, since m_groupDataTransfer is null otherwise. Widths of 7
            // bits or more pass false as the fourth Write argument, smaller widths such as 1 pass
            // true; priority and the value 6 are fixed.
            if (noOfBits >= 7)
            {
                m_groupDataTransfer.Write(addr.ToInt32(), Priority.HIGH, 6, false, data);
            }
            else
            {
                m_groupDataTransfer.Write(addr.ToInt32(), Priority.HIGH, 6, true, data);
            }
        }

        /// <summary>
        /// Converts the library's GUID string into the COM _GUID structure by fixed offsets, which
        /// assume the braced form "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}": offset 1 skips the
        /// brace, and the hyphens at 9, 14, 19 and 24 are skipped.
        /// </summary>
        private _GUID Parse(String guid)
        {
            _GUID res;
            res = new _GUID();
            res.Data1 = UInt32.Parse(guid.Substring(1, 8), System.Globalization.NumberStyles.AllowHexSpecifier);
            res.Data2 = UInt16.Parse(guid.Substring(10, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            res.Data3 = UInt16.Parse(guid.Substring(15, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            res.Data4 = new Byte[8];
            res.Data4[0] = Byte.Parse(guid.Substring(20, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            res.Data4[1] = Byte.Parse(guid.Substring(22, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            for (int i = 2; i < 8; i++)
            {
                // For i from 2 to 7 this reads offsets 25, 27 and so on up to 35, the last group
                // after the fourth hyphen.
                res.Data4[i] = Byte.Parse(guid.Substring(21 + 2 * i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return res;
        }

        public int ComPort
        {
            get { return m_comPort; }
            set
            {
                // Keeps the index into the port table in Open within bounds.
                if (value < 1 || value > 8)
                {
                    throw new Exception("Invalid com port number [1-8]");
                }
                m_comPort=value;
            }
        }

        public string LicenseKey
        {
            get { return m_licenseKey; }
            set { m_licenseKey = value; }
        }

        /// <summary>
        /// Sink callbacks raised by the library; only group write indications are handled here, the
        /// rest are left empty.
        /// </summary>
        public void GroupDataConfirmationWrite(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data)
        {
        }

        public void GroupDataIndicationWrite(int GroupAddress, int RoutingCnt, Priority Prio, object Data)
        {
            if (m_handler != null)
            {
                // The packed integer address is unpacked into a GroupAddress, and Data is passed
                // on as a byte array.
                m_handler(new GroupAddress(GroupAddress), (byte[]) Data);
            }

            byte[] messages = (byte[])Data;

            // Each telegram is also echoed to the console: two-byte payloads are printed both as a
            // 16-bit counter and as an EIS5 float, others as their length and first byte.
            if (messages.Length == 2)
            {
                UInt32 val = EISValue.ToUInt16(messages, EISType.EIS10_16BitCounter);
                Console.WriteLine(new GroupAddress(GroupAddress) + "=> " + val);

                float fVal = EISValue.ToSingle(messages, EISType.EIS5_16BitFloat);
                Console.WriteLine(new GroupAddress(GroupAddress) + "(temp) => " + fVal);

            }
            else
            {
                Console.WriteLine(new GroupAddress(GroupAddress) + ": " + messages.Length + ", " + messages[0]);
                
            }
        }

        public void GroupDataIndicationResponse(int GroupAddress, int RoutingCnt, Priority Prio, object Data)
        {
        }

        public void GroupDataConfirmationResponse(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data)
        {
        }

        public void GroupDataIndicationRead(int GroupAddress, int RoutingCnt, Priority Prio, object Data)
        {
        }

        public void GroupDataConfirmationRead(int GroupAddress, int RoutingCnt, Priority Prio, bool Error, object Data)
        {
        }

        public void Status(InternalMessageType MsgType, int Data)
        {
        } 
    }
}
