/*
 * Keeps one controller link over serial, UDP, USB or Bluetooth and runs ASCII command/reply
 * exchanges on it. Connect picks the transport, with AUTO falling from USB to RS232 to UDP, and
 * SetComDevice closes every transport but the chosen one. Each command goes out through
 * WriteToSerialPort and back through ReadFromSerialPort, which dispatch on ComDevice, so ComDevice
 * must name the open transport before any exchange. WriteReadLocker is held for whole exchanges
 * and re-entered by nested calls, while DataLocker guards only the settings. Object reads and
 * writes return 0 for no link or reply, 1 for success, 2 for a controller error and 3 for failure.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Item.Logger;


namespace Item.Ralvitia.ObjectService
{
    internal class ParametrierConnection
        {
		/// <summary>
		/// Backing fields for the connection settings; they are read and written only under
		/// DataLocker, through the properties below.
		/// </summary>
		private string _ComPort;
		private ComDeviceType _ComDevice;
		private int _USBIndex;
		private int _BluetoothIndex;
		
		/// <summary>
		/// "AUTO" or a blank value makes Connect scan every port whose name starts with COM; any
		/// other value is the only port Connect tries.
		/// </summary>
		public string ComPort
		{
			get
			{
				lock (DataLocker) {
					return _ComPort;
				}
			}
			set
			{
				lock (DataLocker) {
					_ComPort = value;
				}
			}
		}
		
		/// <summary>
		/// Selects the transport used by WriteToSerialPort and ReadFromSerialPort. With NONE both
		/// return 0 and send nothing, so every exchange reads as "no reply".
		/// </summary>
		public ComDeviceType ComDevice { 
			get
			{
                lock (DataLocker)
                {
                    return _ComDevice;
                }
			} 
			set
			{
				lock (DataLocker) {
					_ComDevice = value;
				}
			}
		}

        /// <summary>
        /// Setting this property alone does not reach the USB transport; SetUSBIndex stores it and
        /// also forwards it.
        /// </summary>
        public int USBIndex
        {
            get
            {
                lock (DataLocker)
                {
                    return _USBIndex;
                }
            }
            set
            {
                lock (DataLocker)
                {
                    _USBIndex = value;
                }
            }
        }

        /// <summary>
        /// As with USBIndex, SetBluetoothIndex is the path that also forwards the value to the
        /// Bluetooth transport.
        /// </summary>
        public int BluetoothIndex
        {
            get
            {
                lock (DataLocker)
                {
                    return _BluetoothIndex;
                }
            }
            set
            {
                lock (DataLocker)
                {
                    _BluetoothIndex = value;
                }
            }
        }


#pragma warning disable 414
#pragma warning disable 169
		/// <summary>
		/// Transport that last answered in Connect. Connect(NONE), used by Reset and Init, retries
		/// exactly this one.
		/// </summary>
		ComDeviceType LastSuccessfulComDevice;
		/// <summary>
		/// Each transport stays null when its constructor threw; the ?. calls in Connect,
		/// SetComDevice and the setters skip a null one.
		/// </summary>
		public SerialCom SerialConnection;
        public UDPCom UDPConnection;
        public USBCom USBConnection;
        public BluetoothCom BluetoothConnection;
        /// <summary>
        /// Error code parsed from the controller's last error reply ('!' for SDO, the 11-character
        /// form for KO, where the call returns 2). Reset to 0 at the start of each object read or
        /// write.
        /// </summary>
        private int ErrorValue;
        /// <summary>
        /// Filled by GetARSType, GetSWVersion and GetHWConfig from the controller's replies;
        /// Disconnect empties all three.
        /// </summary>
        public string ARSType = "";
        public string ARSVersion = "";
        public string HWConfig = "";
        /// <summary>
        /// Used only by the constructor to log transport failures; later errors go through
        /// OnLogMessage instead.
        /// </summary>
        private ObjectService Service;
        /// <summary>
        /// Held for a whole command/reply pair so another thread's command cannot land between
        /// them. Methods nest (Reset calls Connect, SetBaudrate calls GetBoot) and re-enter it,
        /// which a C# lock allows on the same thread.
        /// </summary>
        private object WriteReadLocker = new object();
        /// <summary>
        /// Guards only the four settings fields, so reading ComPort or ComDevice does not wait for
        /// an exchange that holds WriteReadLocker.
        /// </summary>
        private object DataLocker = new object();

        /// <summary>
        /// Raised by LogEvent for protocol and parse errors; with no subscriber these messages are
        /// dropped.
        /// </summary>
        public event Action<object, LogMessageEventArgs> OnLogMessage;

        /// <summary>
        /// Each transport is built in its own try, so one that fails does not stop the others. A
        /// transport that fails in its constructor stays null and is skipped when connecting and
        /// closing. Its error goes to the service's log, as nothing can subscribe to OnLogMessage
        /// before the constructor returns.
        /// </summary>
        public ParametrierConnection(ObjectService _Service)
        {
            Service = _Service;
            try
            {
                SerialConnection = new SerialCom();
                // SerialConnection is assigned before InitSerialPort runs, so if InitSerialPort
                // throws the connector is still non-null.
                SerialConnection.InitSerialPort();
            }
            catch (Exception ex)
            {
                Service.LogEvent("Unable to create a SerialComm connector.", 0, true, LogType.Error, ex);
            }

            try
            {
                UDPConnection = new UDPCom();
            }
            catch (Exception ex)
            {
                Service.LogEvent("Unable to open an UDP socket.", 0, true, LogType.Error, ex);
            }

            try
            {
                USBConnection = new USBCom();
                // As with the serial connector, USBConnection is already assigned when
                // InitUSBDriver runs, so a throw there leaves it non-null.
                USBConnection.InitUSBDriver();
            }
            catch (Exception ex)
            {
                Service.LogEvent("Unable to create an USB connector.", 0, true, LogType.Error, ex);
            }

            try
            {
                BluetoothConnection = new BluetoothCom();
            }
            catch (Exception ex)
            {
                Service.LogEvent("Unable to access Bluetooth", 0, true, LogType.Error, ex);
            }
        }

        /// <summary>
        /// Packs the arguments into LogMessageEventArgs for OnLogMessage subscribers; the ?.Invoke
        /// makes this a no-op when none are attached.
        /// </summary>
        void LogEvent(string _Message, int _ErrorCode, bool _ReportToUser = false, LogType _EventType = LogType.Info, Exception ex = null)
        {
            OnLogMessage?.Invoke(this, new LogMessageEventArgs()
            {
                Message = _Message,
                ErrorCode = _ErrorCode,
                ReportToUser = _ReportToUser,
                EventType = _EventType,
                Exception = ex
            });
        }

        /// <summary>
        /// Connects to the controller
        /// figure out the port - if set to AUTO
        /// </summary>
        /// <param name="_Device"></param>
        /// <returns></returns>
        public ComDeviceType Connect(ComDeviceType _Device = ComDeviceType.NONE)
        {

            // Held across the whole fallback chain so no other exchange runs while ComDevice is
            // being switched between transports.
            lock (WriteReadLocker)
            {
                int status = 0;

                // NONE means "retry the transport that last worked", which lets Reset and Init
                // reconnect after the controller restarts without knowing the transport.
                if (_Device == ComDeviceType.NONE)
                    _Device = LastSuccessfulComDevice;


                // The goto jumps happen only for AUTO, so USB, RS232 or UDP alone tries just that
                // transport. BLE has no case here and ends at NONE. The return value is ComDevice:
                // the working transport, or NONE on failure.
                switch (_Device)
                {
                    case ComDeviceType.USB:
                    case ComDeviceType.AUTO:
                        // ComDevice must be set before CheckStatus, because its status read is
                        // sent through whichever transport ComDevice names.
                        ComDevice = ComDeviceType.USB;
                        USBConnection?.Connect();
                        // The status read must come back as a value for the requested object; any
                        // other outcome (0, 2 or 3) counts as no link.
                        if (CheckStatus(ref status))
                        {
                            // Closes every other transport, so only the one that answered stays
                            // open.
                            SetComDevice(ComDeviceType.USB);
                            LastSuccessfulComDevice = ComDeviceType.USB;
                            return ComDevice;
                        }
                        // if it did not work, drop down to using the RS232 
                        if (_Device != ComDeviceType.AUTO)
                            break;

                        goto case ComDeviceType.RS232;


                    case ComDeviceType.RS232:

						
                        // RS232
                        ComDevice = ComDeviceType.RS232;

                        // The first port that answers is saved through SetComPort, so the next
                        // Connect tries that port directly instead of scanning again.
                        if (ComPort == "AUTO" || string.IsNullOrWhiteSpace(ComPort))
                        {
                            foreach (string port in SerialPort.GetPortNames())
                            {
                                if (port.StartsWith("COM"))
                                {
                                    // TryRS232Port opens the port, probes baud rates until the
                                    // controller answers, then moves both sides to 115200.
                                    if (TryRS232Port(port))
                                    {
                                        SetComDevice(ComDeviceType.RS232);
                                        LastSuccessfulComDevice = ComDeviceType.RS232;
                                        SetComPort(port);
                                        return ComDevice;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An explicitly named port is tried once; its name is already in
                            // ComPort, so nothing is saved.
                            if (TryRS232Port(ComPort))
                            {
                                SetComDevice(ComDeviceType.RS232);
                                LastSuccessfulComDevice = ComDeviceType.RS232;
                                return ComDevice;
                            }
                        }
                        // did not work with serial, disconnect and drop down to UDP
                        SerialConnection?.Close();

                        if (_Device != ComDeviceType.AUTO)
                            break;


                        goto case ComDeviceType.UDP;

                    case ComDeviceType.UDP:

						
						// Ethernet Connect (UDP)
                        ComDevice = ComDeviceType.UDP;
                        // UDPConnection.Connect is followed by the same status read as USB; the
                        // address comes from an earlier SetUDPIPAddress.
                        UDPConnection?.Connect();


                        if (CheckStatus(ref status))
                        {
							SetComDevice(ComDeviceType.UDP);
                            LastSuccessfulComDevice = ComDeviceType.UDP;
                            return ComDevice;
                        }

                        break;
                }

				// Every failing path ends here: all four transports are closed and ComDevice
				// becomes NONE, so later exchanges return 0.
				SetComDevice(ComDeviceType.NONE);

                return ComDevice;
            }
        }

		public void ClearConnection ()
		{
			// Only the serial and UDP transports have a clear step here; USB and BLE fall to
			// default and are left untouched.
			lock (WriteReadLocker) 
			{
                switch (ComDevice)
                {
                    case ComDeviceType.RS232:
                        SerialConnection.ClearConnection();
                        break;

                    case ComDeviceType.UDP:
                        UDPConnection.ClearConnection();
                        break;
                    default:
                        break;
                }
			}
		}

		public void Disconnect()
		{
			// Closes only the selected transport, then drops the identification strings so they
			// cannot outlive the link they were read from.
			lock (WriteReadLocker) 
			{
				switch (ComDevice)
				{
					case ComDeviceType.RS232:
						SerialConnection.Close();
						break;
					case ComDeviceType.UDP:
						UDPConnection.Close();
						break;
					case ComDeviceType.USB:
						USBConnection.Close();
                        break;
                    case ComDeviceType.BLE:
                        BluetoothConnection.Close();
						break;
				}
                // No transport is selected any more, so later calls answer "no connection" (0).
                ComDevice = ComDeviceType.NONE;
                ARSType = "";
                ARSVersion = "";
                HWConfig = "";
			}
		}

        /// <summary>
        /// Reads leading hex digits from ASCII bytes and stops at the first non-hex character, e.g.
        /// "01A:" gives 0x01A = 26. An empty array gives 0, and digits beyond the eighth shift the
        /// high bits out of the 32-bit result.
        /// </summary>
        public static Int32 HexToInt(byte[] InputString)
        {
            try
            {
                Int32 num = 0;

                for (int i = 0; i < InputString.Length; i++)
                {
                    // A byte maps to the char with the same code, so the digit tests below work
                    // directly on ASCII text.
                    Char c = Convert.ToChar(InputString[i]);
                    int digit;

                    // Evaluate the character and set our digit value.
                    if (c >= '0' && c <= '9')
                        digit = c - '0';
                    else if (c >= 'A' && c <= 'F')
                        digit = (c - 'A') + 10;
                    else if (c >= 'a' && c <= 'f')
                        digit = (c - 'a') + 10;
                    else
                        break;

                    // Shift then OR: for "1F", the 1 becomes 0x10, then OR 15 gives 31.
                    num = num << 4;
                    num |= digit;
                }

                return num;
            }
            catch (Exception ex)
            {
                // Callers catch this, log it and return 3 (or -1 in GetFWDError).
                throw new Exception("Invalid number conversion in htoi - Wrong format", ex);
            }
        }

		/// <summary>
		/// Only stores the name; it takes effect at the next Connect that reaches the RS232 case.
		/// </summary>
		public void SetRS232Port (string portname)
		{
			ComPort = portname;
		}

        /// <summary>
        /// Stores the index and pushes it to the USB transport if that transport exists.
        /// </summary>
        public void SetUSBIndex(int _USBIndex)
        {
            USBIndex = _USBIndex;
            USBConnection?.SetUSBIndex(USBIndex);
        }

        public void SetBluetoothIndex(int _BluetoothIndex)
        {
            BluetoothIndex = _BluetoothIndex;
            BluetoothConnection?.SetBluetoothIndex(BluetoothIndex);
        }

        /// <summary>
        /// Not stored here; the address goes straight to the UDP transport for its next Connect.
        /// </summary>
        public void SetUDPIPAddress(string IP, int Port)
        {
            UDPConnection?.SetUDPIPAddress(IP, Port);
        }

        /// <summary>
        /// Only sets SendFWDData on the UDP transport; no data is sent by this call.
        /// </summary>
        public void SetUDPForwardMessageMode(bool IsFwdMode = true)
        {
            UDPConnection.SendFWDData = IsFwdMode;
        }

		/// <summary>
		/// Closes every transport except the chosen one, so at most one stays open; NONE closes all
		/// four.
		/// </summary>
		public void SetComDevice (ComDeviceType _ComDevice)
		{
            lock (WriteReadLocker)
            {
                if (_ComDevice != ComDeviceType.RS232)
                    SerialConnection?.Close();

                if (_ComDevice != ComDeviceType.UDP)
                    UDPConnection?.Close();

                if (_ComDevice != ComDeviceType.USB)
                    USBConnection?.Close();

                if (_ComDevice != ComDeviceType.BLE)
                    BluetoothConnection?.Close();
            }

            // Assigned through the property, which takes DataLocker itself.
            ComDevice = _ComDevice;
		}

        public void SetComPort(string _ComPort)
        {
            ComPort = _ComPort;
        }

		/// <summary>
		/// The controller is told the new rate first, and the local port changes only after it
		/// answers OK!. GetBoot then checks that the link still works at the new rate, and its
		/// answer is the result.
		/// </summary>
		public bool SetBaudrate (int Baudrate)
		{
			lock (WriteReadLocker) 
			{
				if (SendBaudrate (Baudrate)) 
				{
					// Only the local serial port changes rate here, so this step applies to RS232
					// links. ClearConnection then runs before the BOOT? check at the new rate.
					SerialConnection._serialPort.BaudRate = Baudrate;
					ClearConnection ();
					return GetBoot ();
				}

				return false;
			}
		}

		/// <summary>
		/// Sends the rate command without reading a reply and without changing the local port's
		/// rate.
		/// </summary>
		public void SetBootBaudrate ()
		{
			WriteToSerialPort ("B115200\r");
		}

		/// <summary>
		/// Holds the controller error from the last object read or write that returned 2; it is 0
		/// after one that did not hit an error reply.
		/// </summary>
		public int GetErrorValue ()
		{
			return ErrorValue;
		}

		/// <summary>
		/// True only when the reply begins with "APPLICATION\r"; no reply, or any other text, gives
		/// false. Buf is reused as the reply buffer.
		/// </summary>
		public bool GetBoot()
        {
            lock (WriteReadLocker)
            {
                string Buf;

                Buf = "BOOT?\r";
                WriteToSerialPort(Buf);
                ReadFromSerialPort(ref Buf);

                // The length check comes first so a short reply is rejected instead of making
                // Substring throw.
                if (Buf.Length >= 12 && Buf.Substring(0, 12) == "APPLICATION\r")
                {
                    return true;
                }
            }
            return false;
        }

        public bool GetARSType()
        {
            lock (WriteReadLocker)
            {
                string Buf;

                Buf = "TYP?\r";
                WriteToSerialPort(Buf);

                // 9 = "TYP:" (4) + four characters kept as ARSType + one trailing character; any
                // other length fails.
                if (ReadFromSerialPort(ref Buf) == 9 && Buf.StartsWith("TYP:"))
                {
                    ARSType = Buf.Substring(4, 4);
                    return true;
                }
            }
            return false;
        }

        public bool GetHWConfig()
        {
            lock (WriteReadLocker)
            {
                string Buf;

                Buf = "HWCFG?\r";
                WriteToSerialPort(Buf);

                // 15 = "HWCFG:" (6) + eight characters kept as HWConfig + one trailing character.
                if (ReadFromSerialPort(ref Buf) == 15 && Buf.StartsWith("HWCFG:"))
                {
                    HWConfig = Buf.Substring(6, 8);
                    return true;
                }
            }
            return false;
        }

        public bool GetSWVersion()
        {
            lock (WriteReadLocker)
            {
                string Buf;

                Buf = "VERSSOFT?\r";
                WriteToSerialPort(Buf);

                // 19 = "VERSSOFT:" (9) + nine characters kept as ARSVersion + one trailing
                // character; && keeps Substring from running on a shorter reply.
                if (ReadFromSerialPort(ref Buf) == 19 && "VERSSOFT:" == Buf.Substring(0, 9))
                {
                    ARSVersion = Buf.Substring(9, 9);
                    return true;
                }
            }
            return false;
        }

        public bool SendBaudrate(int Baudrate)
        {
            lock (WriteReadLocker)
            {
                string Buf;

                // E.g. 115200 sends "BAUD115200\r". It goes out at the current rate, before the
                // local port changes.
                Buf = String.Format("BAUD{0}\r", Baudrate);
                WriteToSerialPort(Buf);
                ReadFromSerialPort(ref Buf);

                // Only the first three characters are compared; anything after "OK!" is ignored.
                if (Buf.Substring(0, 3) == "OK!")
                    return true;
            }
            return false;
        }

        public bool SaveParams()
        {
            lock (WriteReadLocker)
            {
                string Buf;
                int noTries = 0;

                Buf = "SAVE!\r";
                WriteToSerialPort(Buf);

                // ++noTries < 50 runs the read 49 times; replies that are not 6 characters
                // starting with "DONE." are skipped until one matches or the tries run out.
                while (++noTries < 50)
                {
                    if (ReadFromSerialPort(ref Buf) == 6 && Buf.Substring(0, 5) == "DONE.")
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        public bool Reset()
        {
            lock (WriteReadLocker)
            {
                string Buf;
                Buf = "RESET!\r";
                WriteToSerialPort(Buf);

                // The fixed 3 s wait gives the controller time before reconnecting; then up to 19
                // Connect(NONE) attempts follow 250 ms apart, roughly 7.75 s of sleeping in the
                // worst case plus the Connect time.
                Thread.Sleep(3000);

                int noTries = 0;
                while (++noTries < 20)
                {
                    Thread.Sleep(250);

                    if (Connect(ComDeviceType.NONE) != ComDeviceType.NONE)
                    {
                        // ClearConnection runs once the link is back, before returning true.
                        ClearConnection();
                        return true;
                    }
                }
            }
            return false;

        }

        public bool Init()
        {
            lock (WriteReadLocker)
            {
                string Buf;
                Buf = "INIT!\r";
                WriteToSerialPort(Buf);

                // Same 3 s wait and 19 reconnect attempts as Reset, after the INIT! command
                // instead of RESET!.
                Thread.Sleep(3000);

                int noTries = 0;
                while (++noTries < 20)
                {
                    Thread.Sleep(250);

                    if (Connect(ComDeviceType.NONE) != ComDeviceType.NONE)
                    {
                        ClearConnection();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 without a link; otherwise it returns the SDO or KO result: 1 written, 2
        /// controller error in ErrorValue, 3 failure, 0 no reply.
        /// </summary>
        public int WriteComObjectToController(RegisterType Register, int Nr, int k, int Value, byte DataSize)
        {
            lock (WriteReadLocker)
            {
                if (ComDevice == ComDeviceType.NONE)
                    return 0;

                ErrorValue = 0;

                if (Register == RegisterType.CAN)
                {
                    // Nr and k are narrowed to the 16-bit index and 8-bit sub-index. DataSize 1
                    // sends 2 hex digits, 2 sends 4, and any other value sends 8.
                    return SetSDOValue((UInt16)Nr, (Byte)k, Value, DataSize);
                }
                else
                {
                    return SetKOValue(Nr, k, Value);
                }
            }
        }

        public int ReadComObjectFromController(RegisterType Register, char Specifier, int Nr, int k, ref int Value)
        {
            lock (WriteReadLocker)
            {
                if (ComDevice == ComDeviceType.NONE)
                    return 0;

                ErrorValue = 0;

                if (Register == RegisterType.CAN)
                {
                    int DataType = 0;

                    // CAN reads support only the 'R' specifier; any other value returns 3 without
                    // sending anything.
                    if (Specifier != 'R')
                        return 3;

                    // The value width that GetSDOValue detects goes into a local and is not passed
                    // back to the caller.
                    return GetSDOValue((UInt16)Nr, (Byte)k, ref Value, ref DataType);
                }
                else
                {
                    // Nr and k are cut to short and byte here, then widened back to int in
                    // GetKOValue.
                    return GetKOValue(Specifier, (short)Nr, (byte)k, ref Value);
                }
            }
        }
		//====================================================================
		public int SendS0Record (string S0Record)
		{
			string sBuf;

            lock (WriteReadLocker)
            {
                // The "\r" terminator is added only on RS232; other transports send the record
                // without it.
                sBuf = "FWDS:" + S0Record;
                if (ComDevice == ComDeviceType.RS232)
                    sBuf += "\r";

                WriteToSerialPort(sBuf);
                ReadFromSerialPort(ref sBuf);
                // GetFWDError turns the reply into 0 for OK, the controller's error number, or -1.
                return GetFWDError(sBuf);
            }
		}

		//====================================================================
		public int SendSRecord (string SRecord)
		{
			string Len;
			string sBuf;

            lock (WriteReadLocker)
            {
                // The prefix is the record length as four uppercase hex digits, e.g. a
                // 42-character record sends "FWDT:002A" followed by the record.
                Len = string.Format("{0:X4}", SRecord.Length);
                sBuf = "FWDT:" + Len + SRecord;

                if (ComDevice == ComDeviceType.RS232)
                    sBuf += "\r";

                WriteToSerialPort(sBuf);
                ReadFromSerialPort(ref sBuf);
                return GetFWDError(sBuf);
            }
		}

		//====================================================================
		public int SendForwardEnd ()
		{
			string sBuf;

            lock (WriteReadLocker)
            {
                // Ends the forwarded transfer; the reply is parsed by the same rules as each
                // record.
                sBuf = "FWDE";
                if (ComDevice == ComDeviceType.RS232)
                    sBuf += "\r";

                WriteToSerialPort(sBuf);
                ReadFromSerialPort(ref sBuf);

                return GetFWDError(sBuf);
            }
        }
		//====================================================================
		public int SendForwardCancel ()
		{
			string sBuf;

            lock (WriteReadLocker)
            {
                // Cancels the forwarded transfer, with the same "\r" rule and reply parsing as
                // FWDE.
                sBuf = "FWDC";
                if (ComDevice == ComDeviceType.RS232)
                    sBuf += "\r";

                WriteToSerialPort(sBuf);
                ReadFromSerialPort(ref sBuf);
                return GetFWDError(sBuf);
            }
		}

        #region private methods
        /// <summary>
        /// Sends through the transport named by ComDevice and returns that transport's result; NONE
        /// matches no case, so nothing is sent and 0 is returned.
        /// </summary>
        int WriteToSerialPort(string Buffer)
		{
			lock (WriteReadLocker) 
			{
				int ret = 0;
				switch (ComDevice) 
				{
					case ComDeviceType.RS232:
                        ret = SerialConnection.WriteToSerialPort(Buffer);
                        break;
					case ComDeviceType.UDP:
						ret = UDPConnection.WriteToSerialPort (Buffer);
						break;
					case ComDeviceType.USB:
						ret = USBConnection.WriteToSerialPort (Buffer);
						break;
                    case ComDeviceType.BLE:
                        ret = BluetoothConnection.WriteToSerialPort(Buffer);
                        break;

				}
				return ret;
			}
		}
		//=================================================================
		int ReadFromSerialPort(ref string Buffer)
		{
			lock(WriteReadLocker)
			{
				int ret = 0;
				switch (ComDevice)
				{
					case ComDeviceType.RS232:
                        ret = SerialConnection.ReadFromSerialPort(ref Buffer);
						break;
					case ComDeviceType.UDP:
						ret = UDPConnection.ReadFromSerialPort (ref Buffer);
						break;
					case ComDeviceType.USB:
						ret = USBConnection.ReadFromSerialPort (ref Buffer);
						break;
                    case ComDeviceType.BLE:
                        ret = BluetoothConnection.ReadFromSerialPort(ref Buffer);
                        break;
				}
				return ret;
			}
		}
		//===================================================================
		int SetSDOValue (UInt16 Index, Byte SubIndex, int Value, int DataType)
		{
			string Buf;
			string Dig;
			
			try
			{
				lock (WriteReadLocker)
				{
					//CAN create send telegram
					Buf = String.Format ("={0:X4}{1:X2}:", Index, SubIndex);
					
					if (DataType == 1)
					{
						Dig = String.Format ("{0:X2}\r", Value & 0x00FF);
					}
					else if (DataType == 2)
					{
						Dig = String.Format ("{0:X4}\r", Value & 0xFFFF);
					}
					else Dig = String.Format ("{0:X8}\r", Value);
					
					Buf += Dig;

					//send buffer to controller
					int Len = WriteToSerialPort(Buf);

					//waiting for controller to response....
					int retlen = ReadFromSerialPort(ref Buf);

					// 0 means no reply; it is passed up unchanged so callers can tell silence from
					// a bad reply.
					if (retlen == 0)
						return 0;
					
					//strip the last \r out of the buffer
					if (Buf.EndsWith ("\r"))
					{
						// Drops one trailing "\r" and keeps retlen in step, so the length checks
						// below count only the text.
						Buf = Buf.Substring (0, Buf.Length - 1);
						retlen--;
					}
					
					// did we get what we expected -- correct response is
					// the same as what we sent, less the : at the end
					if (retlen == (Len - 1))
					{
						Byte[] bytes = null;
						if(Buf.Substring (0, 1) ==  "=")
						{
                            // The sub-index digits start at position 5, after "=" and four index
                            // digits; HexToInt reads up to the first non-hex character, and the
                            // result must equal SubIndex for success.
                            bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(5));
                            try
                            {
                                // A mismatched sub-index leaves the if without returning and ends
                                // at return 3.
                                if (HexToInt(bytes) == SubIndex)
                                {
                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogEvent("Invalid number conversion in HexToInt - Wrong format", 20, true, LogType.Warn, ex);
                                return 3;
                            }
                        }
						else if (Buf.Substring (0, 1) == "!")
						{
							//get the error value
                            bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(1));
                            try
                            {
                                ErrorValue = HexToInt(bytes);
                            }
                            catch (Exception ex)
                            {
                                LogEvent("Invalid number conversion in HexToInt - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                                return 3;
                            }
                            return 2;
                        }
						else
						{
							// Thrown only to reach the outer catch, which logs it and returns 3.
							throw new Exception ("SDO write reply had wrong length and was not recognized.");
						}
					}
				}
			}
			catch (Exception ex)
			{
                // Exceptions from the transports also land here, so every failure becomes 3
                // instead of escaping to the caller.
                LogEvent("SDO Write Exception", (int)LogErrorCodes.SDOWriteException, true, LogType.Warn, ex);
			}

			return 3;
		}
		//=====================================================================
		int GetSDOValue (UInt16 Index, Byte SubIndex, ref int Value, ref int DataType)
		{
			string Buf;
			try
			{
				lock (WriteReadLocker)
				{	
					
					//CAN create send telegram
					if (SubIndex == 0)
					{
						Buf = String.Format ("?{0:X4}\r", Index);
					}
					else
					{
						Buf = String.Format ("?{0:X4}{1:X2}\r", Index, SubIndex);
					}
					
					WriteToSerialPort(Buf);
					
					//get the controller's response
					int retlen = ReadFromSerialPort(ref Buf);
					// 0 means no reply, the same as in SetSDOValue.
					if (retlen == 0)
						return 0;
					
					if (Buf.EndsWith("\r"))
					{
						// A reply that was only "\r" becomes empty here; Substring below then
						// throws and the outer catch returns 3.
						Buf = Buf.Substring(0, Buf.Length - 1);
						retlen--;
					}

                    Byte[] bytes = null;
					// An '=' reply has the form "=IIIISS:" plus the value, so the sub-index sits
					// at positions 5–6 and the value starts at position 8.
					if (Buf.Substring (0, 1) == "=")
					{
						// HexToInt reads the two sub-index digits and stops at the ':'.
						bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(5));
                        try
                        {
                            if (HexToInt(bytes) == SubIndex)
                            {
                                // E.g. "=600001:00FF" gives Value 255; a sub-index that does not
                                // match skips this and ends at return 3.
                                bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(8));
                                Value = HexToInt(bytes);
                                DataType = 0;

                                // The stripped length gives the value width: 8 + 2 = 10 is one
                                // byte, 8 + 4 = 12 is two, 8 + 8 = 16 is four, and any other
                                // length gives 0.
                                if (retlen == 10)
                                    DataType = 1;
                                else if (retlen == 12)
                                    DataType = 2;
                                else if (retlen == 16)
                                    DataType = 4;

                                return 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Invalid number conversion - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                            return 3;
                        }
                    }
					else if (Buf.Substring(0, 1) == "!")
					{
                        // Same error form as in SetSDOValue: hex after '!' goes to ErrorValue and
                        // the call returns 2.
                        bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(1));
                        try
                        {
                            ErrorValue = HexToInt(bytes);
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Invalid number conversion in HexToInt - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                            return 3;
                        }
                        return 2;
                    }
					else
						throw new Exception ("SDO read reply had wrong length and was not recognized.");
				}
			}
			catch (Exception ex)
			{
                LogEvent("SDO Read Exception", (int)LogErrorCodes.SDOReadException, true, LogType.Warn, ex);
			}

			return 3;
		}
		//=============================================================
		int SetKOValue (int Nr, int k, int Value)
		{
			string Buf;

			try
			{
				lock (WriteReadLocker)
				{
					//create send telegram
                    if (k == 0)
                    {
                        Buf = String.Format("OW:{0:X4}:{1:X8}\r", Nr, Value);
                    }
                    else
                    {
                        Buf = String.Format("OW:{0:D1}:{1:X4}:{2:X8}\r", k, Nr, Value);
                    }

					WriteToSerialPort (Buf);

					//wait for controller's response
					int retlen = ReadFromSerialPort(ref Buf);
					if (retlen == 0)
						return 0;

					//strip the last \r out of the buffer
					if (Buf.EndsWith ("\r"))
					{
						Buf = Buf.Substring (0, Buf.Length - 1);
						retlen--;
					}

					// "OK!" at the start means the value was written. A stripped reply shorter
					// than three characters makes Substring throw, which ends at 3.
					if (Buf.Substring (0, 3) == "OK!")
						return 1;
					
					else if (retlen == 11 && Buf.Substring (2, 1) == ":")
					{
                        //get the error value
                        Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(3));
                        try
                        {
                            ErrorValue = HexToInt(bytes);
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Invalid number conversion in HexToInt - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                            return 3;
                        }
                        return 2;
					}
					else
						throw new Exception ("KO write reply had wrong length and was not recognized.");
				}
			}
			catch (Exception ex)
			{
                LogEvent("KO Write Exception", (int)LogErrorCodes.KOWriteException, true, LogType.Warn, ex);
			}
			return 3;
		}

		//===============================================================================
		int GetKOValue (char Specifier, int Nr, int k, ref int Value)
		{
			int retlen = 0;
			try
			{
				lock (WriteReadLocker)
				{
					string Buf;
					//create send telegram
                    if (k == 0)
                    {
                        Buf = string.Format("O{0}:{1:X4}\r", Specifier, Nr);
                    }
                    else
                    {
                        Buf = string.Format("O{0}:{1:D1}:{2:X4}\r", Specifier, k, Nr);
                    }

					WriteToSerialPort (Buf);

					//wait for controller's response
					retlen = ReadFromSerialPort (ref Buf);
					if (retlen == 0)
						return 0;
					
					//strip the last \r out of the buffer
					if (Buf.EndsWith ("\r"))
					{
						Buf = Buf.Substring (0, Buf.Length - 1);
						retlen--;
					}

					// if we got a readback value
					if (retlen == 13 && Buf.Substring (4, 1) == ":")
					{
						//get the value from the controller, convert it to int
                        Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Buf);
                        try
                        {
                            // HexToInt on the whole reply stops at the ':', giving the echoed
                            // object number; k is reused to hold it. A number other than Nr skips
                            // the return and ends at 3.
                            k = HexToInt(bytes);
                            if (k == Nr)
                            {
                                // E.g. "000F:00000001" echoes Nr 15 and yields Value 1.
                                bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(5));
                                Value = HexToInt(bytes);
                                return 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Invalid number conversion - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                            return 3;
                        }
                    }
					else if (retlen == 11 && Buf.Substring (2, 1) == ":")
					{
                        //get the error value
                        Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Buf.Substring(3));
                        try
                        {
                            ErrorValue = HexToInt(bytes);
                        }
                        catch (Exception ex)
                        {
                            LogEvent("Invalid number conversion in HexToInt - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                            return 3;
                        }
                        return 2;
					}
					else
					       throw new Exception ("KO returned had wrong length and was not recognized.");
				}
			}
			catch (Exception ex)
			{
                LogEvent("KO Read Exception", (int)LogErrorCodes.KOReadException, true, LogType.Warn, ex);
			}

			return 3;
		}
		//=============================================================
		public int GetTelegramData (ref string ReadTelegram, ref string SendTelegram)
		{
			try
			{
                lock (WriteReadLocker)
                {
                    string Buf = "";

                    //CAN create send telegram
                    string sBuf = "DS:4:01\r";
                    WriteToSerialPort(sBuf);

                    //get the controller's response
                    if (ReadFromSerialPort(ref Buf) <= 10 || Buf.StartsWith(sBuf))
                        return 0;

                    SendTelegram = Buf.Substring(8, Buf.IndexOf("\r") - 8);

                    Buf = "";

                    //CAN create send telegram
                    sBuf = "DR:4:01\r";
                    WriteToSerialPort(sBuf);

                    //get the controller's response
                    if (ReadFromSerialPort(ref Buf) <= 10 || Buf.StartsWith(sBuf))
                        return 0;

                    ReadTelegram = Buf.Substring(8, Buf.IndexOf("\r") - 8);

                    return 1;
                }
            }
            catch(Exception ex)
            {
                LogEvent("Telegram Read Exception", (int)LogErrorCodes.TelegramReadException, true, LogType.Warn, ex);
            }

			return 0;
		}
		//==================================================================
		bool CheckStatus (ref int status)
		{
			// A live link is any reply that parses as the value of object 0x0F, sub-index 1; the
			// value left in status does not affect the result.
			if (GetKOValue ('R', 0x0F, 0x01, ref status) == 1)
			{
				return true;
			}
			else
				return false;
			
		}
		//===============================================================
		bool CheckStatusSerial (ref int status)
		{
			// Tries BOOT? at the port's current rate, then at 115200, 57600, 38400, 28800, 19200
			// and 14400, stopping at the first rate that answers APPLICATION.
			if (! GetBoot ())
			{
				SerialConnection._serialPort.BaudRate = 115200;
				if (! GetBoot ())
				{
					SerialConnection._serialPort.BaudRate = 57600;
					if (! GetBoot ())
					{
						SerialConnection._serialPort.BaudRate = 38400;
						if (! GetBoot ())
						{
							SerialConnection._serialPort.BaudRate = 28800;
							if (! GetBoot ())
							{
								SerialConnection._serialPort.BaudRate = 19200;
								if (! GetBoot ())
								{
									SerialConnection._serialPort.BaudRate = 14400;
									if (! GetBoot ())
									{
										// After 14400 fails, 9600 is set without a BOOT? check;
										// the status read below runs at whichever rate was left
										// set and decides the result.
										SerialConnection._serialPort.BaudRate = 9600;
									}
								}
							}
						}
					}
				}
			}

			if (GetKOValue ('R', 0x0F, 0x01, ref status) == 1)
			{
				return true;
			}
			else
				return false;
		}
		//====================================================
		bool TryRS232Port(string portname)
		{
			lock (WriteReadLocker) 
			{
                int status = 0;

                //open the port
                try
                {
                    // A port that cannot be opened is skipped with false and no log entry, so the
                    // AUTO scan moves on to the next name.
                    SerialConnection.Open(portname);
                }
                catch (Exception)
                {
                    return false;
                }
                // Must be set before probing, because GetBoot and GetKOValue send through the
                // transport that ComDevice names.
                ComDevice = ComDeviceType.RS232;

				if (CheckStatusSerial(ref status) == true)
				{
					// Moves the controller and the local port to 115200; the result of SetBaudrate
					// is not checked, so a port that answered counts as found either way.
					SetBaudrate(115200);
					return true;
				}
				else
					return false;
			}

		}
		//=======================================================================
		int GetFWDError (string buf)
		{
			lock (WriteReadLocker) {

                // One leading '>' is dropped before the reply is matched.
                if (buf[0] == '>')
                    buf = buf.Substring(1);

                // "OK!" needs at least one more character after it to count, and gives 0.
                if (buf.Length >= 4 && buf.Substring(0, 3) == "OK!")
					return 0;
				// "FWDERR:" + five hex digits is 12 characters; e.g. "FWDERR:0001A" returns 26.
				// Any other reply returns -1.
				if (buf.Length >= 12 && buf.Substring(0, 7) == "FWDERR:") {
					Byte[] bytes = null;
					bytes = System.Text.Encoding.ASCII.GetBytes (buf.Substring(7, 5));
						
						
					try
					{
                        return HexToInt(bytes);
                    }
					catch (Exception ex)
					{
                        LogEvent("Invalid number conversion in HexToInt - Wrong format", (int)LogErrorCodes.InvalidHexConversion, true, LogType.Warn, ex);
                        return -1;
					}
				}
				else 
				{
					// wrong string length;
					return -1;
				}
			}
		}
        #endregion
    }
}
