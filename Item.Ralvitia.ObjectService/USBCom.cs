/*
 * Drives a USB device through the USBIO COM interface, using one handle for the device and one
 * each for a read pipe and a write pipe. The constructor only reads driver details through WMI,
 * and InitUSBDriver must run before Connect or any transfer does anything. Connect opens a device
 * registered under either of two interface GUIDs. A write clears the receive state, the driver's
 * ReadComplete callback fills receiveBuf and signals receiveEvent, and ReadFromSerialPort waits on
 * that event; receiveBuf and receivecnt are shared between the callback and the reading thread.
 */
using System;
using System.Threading;
using System.Text;
using System.Management;


namespace  Item.Ralvitia.ObjectService
{
    public class USBCom
    {
        /// <summary>
        /// These addresses are bound in EnumerateDeviceGUIDAndConnect. By USB addressing, the set
        /// high bit of 0x81 marks an IN endpoint, so reads use endpoint 1 IN and writes use
        /// endpoint 2 OUT.
        /// </summary>
        const byte READ_PIPE_ADDRESS = 0x81;
        const int READ_PIPE_BUF_SIZE = 64;
        const byte WRITE_PIPE_ADDRESS = 0x02;
        const int WRITE_PIPE_BUF_SIZE = 512;

        const int FALSE = 0;
        const int TRUE = 1;
        private int USBIndex;

        private USBIOCOMLib.USBIOInterface sUsbioDevice;
        private static String DriverInfo = "";
        private byte[] receiveBuf = new byte[READ_PIPE_BUF_SIZE];
        public  int FoundItemBranded;
        public  int FoundPelmeliaBranded;
        private static int sUserContext = 0x1234BEBE;
        private USBIOCOMLib.USBIOInterface sUsbioReadPipe;

        private USBIOCOMLib.USBIOInterface sUsbioWritePipe;

        /// <summary>
        /// The event is manual reset, so once Device_ReadComplete sets it, every read returns at
        /// once with the same reply until the next write resets it.
        /// </summary>
        private ManualResetEvent receiveEvent;

        private bool active;
        private bool connected;

        private int receivecnt;



        public bool Connected
        {
            get { return connected; }
        }

        public USBCom()
        {


            GetDriverInfo_Internal();
        }

        /// <summary>
        /// Creates the handles for the device and its two pipes and the receive event, and hooks
        /// the read pipe's completion to Device_ReadComplete. Until this has run the class is
        /// inactive and every transfer returns 0.
        /// </summary>
        public void InitUSBDriver()
        {
            sUsbioDevice = new USBIOCOMLib.USBIOInterface();
            sUsbioReadPipe = new USBIOCOMLib.USBIOInterface();
            sUsbioWritePipe = new USBIOCOMLib.USBIOInterface();

            receiveEvent = new ManualResetEvent(false);

            sUsbioReadPipe.ReadComplete += Device_ReadComplete;

            active = true;
        }

        public void SetUSBIndex(int _USBIndex)
        {
            this.USBIndex = _USBIndex;
        }

        /// <summary>
        /// Closes before each enumeration and after the last, which drops any open connection.
        /// Without InitUSBDriver it enumerates nothing and returns the sum of the counts left by
        /// earlier calls.
        /// </summary>
        public int EnumerateAllConnectableDevices()
        {
            if (this.sUsbioDevice != null)
            {
                this.Close();
                sUsbioDevice.EnumerateDevices("{5C7A8417-2CAE-449F-839A-93F2E2B98C87}", out FoundItemBranded);
                this.Close();
                sUsbioDevice.EnumerateDevices("{6CC88F5A-EA80-4707-845B-D3CF7BDBCA6C}", out FoundPelmeliaBranded);
                this.Close();
            }
            return FoundItemBranded + FoundPelmeliaBranded;
        }

        public bool Connect()
        {

            //
            // Do nothing, if there is no Hardware used
            //
            if (!active)
                return false;

            //
            // Connect to the device
            //
            try
            {
                // USBIndex counts across both GUIDs, with the first GUID's devices first. With 2
                // devices under the first GUID and USBIndex 3, the first attempt finds 2, which is
                // not more than 3, and fails; the second attempt then opens index 3 - 2 = 1 under
                // the second GUID. An exception in either attempt returns false.
                connected = false;

                // Primary-branded hardware
                connected = EnumerateDeviceGUIDAndConnect("{5C7A8417-2CAE-449F-839A-93F2E2B98C87}", this.USBIndex, out FoundItemBranded);

                // Pelmelia-Branded Hardware
                if (!connected)
                    connected = EnumerateDeviceGUIDAndConnect("{6CC88F5A-EA80-4707-845B-D3CF7BDBCA6C}", this.USBIndex - FoundItemBranded, out FoundPelmeliaBranded);

            }
            catch
            {
            }

            return connected;
        }

        /// <summary>
        /// Starts from a closed state and enumerates the devices under GUID. Only when the
        /// zero-based _USBIndex is below that count does it open the device, add interface 0 and
        /// set configuration 0; it then opens, binds and starts the read pipe, and after that the
        /// write pipe. Any nonzero failure code returns false at once, and the handles opened so
        /// far stay open until the next Close.
        /// </summary>
        private bool EnumerateDeviceGUIDAndConnect( string GUID, int _USBIndex, out int NumFound)
        {
            int failure;

            if (this.sUsbioDevice == null)
            {
                NumFound = 0;
                return false;
            }

            //
            // No improvised procedures are allowed, therefore we call CloseDevice
            // in any case within this function, to obtain a clean starting point...
            //
            Close();

            //
            // Is sUsbioDevice connected?
            //
            sUsbioDevice.EnumerateDevices(GUID, out NumFound);

            if (NumFound > _USBIndex)
            {
                // Open device
                sUsbioDevice.OpenDevice(_USBIndex, out failure);
                if (failure != 0)
                {
                    return false;
                }

                // Add Interface
                sUsbioDevice.AddInterface(0, 0, 4096, out failure);
                if (failure != 0)
                {
                    return false;
                }

                // Configure device
                sUsbioDevice.SetConfiguration(0, out failure);
                // Besides 0, this one nonzero code also lets the configuration step pass.
                if ((failure != 0) && (failure != -536866811))
                {
                    return false;
                }

                // Open read-pipe
                sUsbioReadPipe.OpenDevice(_USBIndex, out failure);
                if (failure != 0)
                {
                    return false;
                }

                sUsbioReadPipe.Bind(READ_PIPE_ADDRESS, out failure);
                if (failure != 0)
                {
                    return false;
                }

                sUsbioReadPipe.StartReading(READ_PIPE_BUF_SIZE, 2, 5, out failure);
                if (failure != 0)
                {
                    return false;
                }

                // Open write-pipe
                sUsbioWritePipe.OpenDevice(_USBIndex, out failure);
                if (failure != 0)
                {
                    return false;
                }

                sUsbioWritePipe.Bind(WRITE_PIPE_ADDRESS, out failure);
                if (failure != 0)
                {
                    return false;
                }

                sUsbioWritePipe.StartWriting(WRITE_PIPE_BUF_SIZE, 5, 5, 0, out failure);
                if (failure != 0)
                {
                    return false;
                }

            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tears down in reverse order of opening: write pipe, read pipe, then the device. Each
        /// has its own try, so an exception on a handle never opened (the write pipe when Connect
        /// failed before it) is ignored silently and the handles opened before it still close.
        /// </summary>
        public void Close()
        {
            connected = false;
            int failure;

            try
            {
                // write path
                sUsbioWritePipe.StopWriting();
                sUsbioWritePipe.Unbind(out failure);
                sUsbioWritePipe.CloseDevice();
            }
            catch
            {
            }

            try
            {
                // read path
                sUsbioReadPipe.StopReading();
                sUsbioReadPipe.Unbind(out failure);
                sUsbioReadPipe.CloseDevice();
            }
            catch
            {
            }

            try
            {
                sUsbioDevice.UnconfigureDevice(out failure);
                sUsbioDevice.DeleteInterfaces();
                sUsbioDevice.CloseDevice();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Sends data as ASCII bytes. receivecnt and receiveEvent are reset before the write, so a
        /// following ReadFromSerialPort waits for a reply that completes after this point. It
        /// returns data.Length, which equals the ASCII byte count, on success, and 0 when inactive
        /// or when WriteData reports a failure.
        /// </summary>
        public int WriteToSerialPort(string data)
        {
            if (!active)
                return 0;

            //
            // Write
            //
            {
                // Lets create the array, convert the RC datastring to the array and transmit it
                byte[] _sTransferBuffer = Encoding.ASCII.GetBytes(data);

                this.receivecnt = 0;
                receiveEvent.Reset();

                int failure;
                Array transferArray = _sTransferBuffer;
                sUsbioWritePipe.WriteData(ref transferArray, sUserContext, out failure);
                if (failure == 0)
                {
                    return data.Length;
                }

            }


            return 0;
        }

        /// <summary>
        /// Waits up to ObjectService.TRANSMISSION_TIMEOUT; on timeout it returns 0 and leaves data
        /// as it was. Otherwise it decodes all 64 bytes and cuts at the first NUL: a 3-byte reply
        /// ACK is followed by the 0 written at index 3, giving data ACK and a return of 3. The
        /// return is receivecnt, which exceeds data's length if the reply itself holds a NUL.
        /// </summary>
        public int ReadFromSerialPort( ref string data)
        {

            if (!active)
                return 0;

            if (receiveEvent.WaitOne(ObjectService.TRANSMISSION_TIMEOUT))
            {
                // Convert received array
                data = Encoding.ASCII.GetString(receiveBuf);

                // Crop the trailing 0x00 bytes from the received array
                int i = data.IndexOf('\0');
                if (i >= 0)
                {
                    data = data.Substring(0, i);
                }

                return this.receivecnt;
            }
            return 0;



        }

        /// <summary>
        /// Handler for the read pipe's ReadComplete event. When retValue is 0, it copies the bytes
        /// to the start of receiveBuf, writes a 0 after them when fewer than 64 arrived, stores the
        /// count and signals receiveEvent; otherwise nothing changes. Bytes beyond the terminator
        /// can remain from a longer earlier reply, and ReadFromSerialPort drops them by cutting at
        /// the first NUL.
        /// </summary>
        private void Device_ReadComplete(Object Obj)
        {
            int length = READ_PIPE_BUF_SIZE;
            Array buffer = Array.CreateInstance(typeof(byte), length);
            Int32 retValue;

            sUsbioReadPipe.ReadData(ref buffer, out length, out retValue);

            if ((retValue == 0))
            {
                // Convert received array
                for (int i = 0; i < length; i++)
                {
                    receiveBuf[i] = (byte)buffer.GetValue(i);
                }

                // Crop the trailing 0x00 bytes from the received array
                if (length < receiveBuf.Length)
                    receiveBuf[length] = 0;

                receivecnt = length;

                receiveEvent.Set();
            }

        }

        /// <summary>
        /// Collects the properties of every signed PnP driver whose DeviceName starts with item
        /// into the static DriverInfo, which each new instance overwrites. Records are appended
        /// without a separator. An exception while enumerating stores Driver info fail, and text
        /// that is empty or only whitespace stores Driver not found.
        /// </summary>
        private void GetDriverInfo_Internal()
        {


            ManagementObjectSearcher myWinSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_PnPSignedDriver") { Condition = "DeviceName LIKE 'item%'" });

            String info = "";

            try
            {
                foreach (ManagementObject obj in myWinSearcher.Get())
                {
                    info += "DeviceName: " + obj["DeviceName"];
                    info += "\r\nDriverVersion: " + obj["DriverVersion"];
                    info += "\r\nManufacturer: " + obj["Manufacturer"];
                    info += "\r\nDeviceClass: " + obj["DeviceClass"];
                    info += "\r\nClassGuid: " + obj["ClassGuid"];
                    info += "\r\nDriverDate: " + obj["DriverDate"];
                    info += "\r\nDeviceID: " + obj["DeviceID"];
                    info += "\r\nHardWareID: " + obj["HardWareID"];
                    info += "\r\nLocation: " + obj["Location"];
                }
            }
            catch (Exception)
            {
                DriverInfo = "Driver info fail";
                return;
            }

            if (String.IsNullOrWhiteSpace(info))
            {
                DriverInfo = "Driver not found";
            }
            else
            {
                DriverInfo = info;
            }
        }

        internal static string GetDriverInfo()
        {
            return DriverInfo;
        }

    }
}
