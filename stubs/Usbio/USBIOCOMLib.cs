// Stands in for USBIOCOMLib, the COM library of the USBIO driver through which USBCom.cs talks to
// the controller's bulk pipes; neither exists here. The "USB device" is the controller simulator,
// which speaks the controller protocol over UDP:
//   * USBIO_STANDIN_DEVICE=host:port (e.g. 127.0.0.1:8803) says where it is. With it set,
//     EnumerateDevices counts one device under {5C7A8417-2CAE-449F-839A-93F2E2B98C87}; under
//     other GUIDs, or with it unset, none.
//   * The device is one UDP socket connected to host:port. Like the device itself, it is
//     shared by every handle that opens it and stays for the life of the process.
//   * The write pipe sends each WriteData buffer as one datagram. Each datagram that comes back
//     is cut into packets of at most the StartReading buffer size. Each packet raises
//     ReadComplete, and the handler's ReadData hands the packet out.
// Status 0 is success and 1 is failure.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace USBIOCOMLib
{
    /// <summary>
    /// One handle on the device: the device itself, or a pipe once it is bound to an endpoint.
    /// </summary>
    public class USBIOInterface
    {
        private static readonly Dictionary<string, UdpClient> Devices = new Dictionary<string, UdpClient>();

        private UdpClient Device;
        private int PacketSize;
        private byte[] Packet;
        private Thread Reader;
        private volatile bool Reading;

        /// <summary>
        /// Raised on the read thread for each packet; the argument is this pipe.
        /// </summary>
        public event Action<object> ReadComplete;

        private static string Setting
        {
            get { return Environment.GetEnvironmentVariable("USBIO_STANDIN_DEVICE"); }
        }

        public void EnumerateDevices(string GUID, out int NumberOfDevices)
        {
            bool primary = new Guid(GUID) == new Guid("{5C7A8417-2CAE-449F-839A-93F2E2B98C87}");
            NumberOfDevices = primary && !string.IsNullOrEmpty(Setting) ? 1 : 0;
        }

        public void OpenDevice(int DeviceNumber, out int Status)
        {
            string setting = Setting;
            Status = 1;
            if (DeviceNumber != 0 || string.IsNullOrEmpty(setting))
                return;
            lock (Devices)
            {
                if (!Devices.TryGetValue(setting, out Device))
                {
                    int colon = setting.LastIndexOf(':');
                    Device = new UdpClient(setting.Substring(0, colon), int.Parse(setting.Substring(colon + 1)));
                    // Lets the read thread see StopReading.
                    Device.Client.ReceiveTimeout = 100;
                    Devices[setting] = Device;
                }
            }
            Status = 0;
        }

        public void CloseDevice()
        {
            StopReading();
            Device = null;
        }

        private int OpenStatus
        {
            get { return Device != null ? 0 : 1; }
        }

        public void AddInterface(int InterfaceIndex, int AlternateSettingIndex, int MaximumTransferSize, out int Status)
        {
            Status = OpenStatus;
        }

        public void DeleteInterfaces()
        {
        }

        public void SetConfiguration(int ConfigurationIndex, out int Status)
        {
            Status = OpenStatus;
        }

        public void UnconfigureDevice(out int Status)
        {
            Status = OpenStatus;
        }

        /// <summary>
        /// Data goes out by WriteData and comes in by ReadData, so the endpoint is not needed.
        /// </summary>
        public void Bind(byte EndpointAddress, out int Status)
        {
            Status = OpenStatus;
        }

        public void Unbind(out int Status)
        {
            Status = OpenStatus;
        }

        public void StartWriting(int SizeOfBuffer, int NumberOfBuffers, int MaxErrorCount, int WriteStatus, out int Status)
        {
            Status = OpenStatus;
        }

        public void StopWriting()
        {
        }

        public void WriteData(ref Array Buffer, int UserContext, out int Status)
        {
            byte[] data = (byte[])Buffer;
            Status = 1;
            try
            {
                if (Device != null && Device.Send(data, data.Length) == data.Length)
                    Status = 0;
            }
            catch (SocketException)
            {
                // e.g. a port-unreachable report left by an earlier datagram
            }
        }

        /// <summary>
        /// Packets are handed out one at a time, each while its ReadComplete runs.
        /// </summary>
        public void StartReading(int SizeOfBuffer, int NumberOfBuffers, int MaxErrorCount, out int Status)
        {
            Status = OpenStatus;
            if (Status != 0)
                return;
            PacketSize = SizeOfBuffer;
            Reading = true;
            Reader = new Thread(ReadLoop) { IsBackground = true };
            Reader.Start();
        }

        public void StopReading()
        {
            Reading = false;
            if (Reader != null)
                Reader.Join();
            Reader = null;
        }

        public void ReadData(ref Array Buffer, out int BytesTransferred, out int Status)
        {
            byte[] packet = Packet;
            BytesTransferred = packet == null ? 0 : packet.Length;
            Status = packet == null ? 1 : 0;
            if (packet != null)
                Array.Copy(packet, Buffer, packet.Length);
        }

        private void ReadLoop()
        {
            while (Reading)
            {
                byte[] datagram;
                try
                {
                    IPEndPoint from = null;
                    datagram = Device.Receive(ref from);
                }
                catch (SocketException)
                {
                    // The receive timeout, or a port-unreachable report.
                    continue;
                }
                for (int offset = 0; offset < datagram.Length && Reading; offset += PacketSize)
                {
                    Packet = new byte[Math.Min(PacketSize, datagram.Length - offset)];
                    Array.Copy(datagram, offset, Packet, 0, Packet.Length);
                    Action<object> handler = ReadComplete;
                    if (handler != null)
                        handler(this);
                    Packet = null;
                }
            }
        }
    }
}
