// Stands in for USBIOCOMLib, the COM interop library of the USBIO driver through which USBCom.cs
// talks to the controller's bulk pipes; neither the driver nor the library exists here.
//
// It presents the device stand-in (the controller simulator, which speaks the controller
// protocol over UDP) as a USB device, so that USBCom's own code (both brands' index spaces, the
// pipes, the read completion) runs as written:
//   * Where the device is, is a setting of this stand-in: the environment variable
//     USBIO_STANDIN_DEVICE=host:port (e.g. 127.0.0.1:8803), read at each EnumerateDevices. With
//     it set, EnumerateDevices counts one device under the primary-brand interface GUID
//     {5C7A8417-2CAE-449F-839A-93F2E2B98C87}; under every other GUID, or with it unset, none.
//   * An opened device is one UDP socket (ephemeral local port, connected to host:port), shared
//     by every interface object that opened it.
//   * The write pipe carries each WriteData buffer to the device as one datagram.
//   * Each datagram that comes back is cut into packets of at most the read buffer size given
//     to StartReading; each packet completes the read pipe: ReadComplete is raised, and the
//     handler's ReadData hands the packet out.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace USBIOCOMLib
{
    /// <summary>
    /// Raised by a read pipe when a packet has arrived; Obj is the pipe. The handler fetches the
    /// packet with ReadData.
    /// </summary>
    public delegate void ReadCompleteEventHandler(object Obj);

    /// <summary>
    /// One handle on the USB device: used for the device itself, or, once bound to an endpoint,
    /// for one pipe. Every method reports its result in the status argument (0 is success) and
    /// does not throw.
    /// </summary>
    public class USBIOInterface
    {
        public const string DeviceSettingVariable = "USBIO_STANDIN_DEVICE";

        private static readonly Guid PrimaryInterfaceGuid = new Guid("{5C7A8417-2CAE-449F-839A-93F2E2B98C87}");

        // Status values of this stand-in (0 is success).
        private const int STATUS_SUCCESS = 0;
        private const int STATUS_NO_SUCH_DEVICE = unchecked((int)0xE0000101);
        private const int STATUS_DEVICE_NOT_OPEN = unchecked((int)0xE0000102);
        private const int STATUS_ALREADY_BOUND = unchecked((int)0xE0000103);
        private const int STATUS_NOT_BOUND = unchecked((int)0xE0000104);
        private const int STATUS_WRONG_DIRECTION = unchecked((int)0xE0000105);
        private const int STATUS_NOT_STARTED = unchecked((int)0xE0000106);
        private const int STATUS_NO_DATA = unchecked((int)0xE0000107);
        private const int STATUS_TRANSFER_FAILED = unchecked((int)0xE0000108);
        private const int STATUS_INVALID_PARAMETER = unchecked((int)0xE0000109);

        // The device list of the last EnumerateDevices, shared by all handles of the process
        // (the pipes open their device by index without enumerating themselves).
        private static readonly object EnumerationLocker = new object();
        private static List<IPEndPoint> EnumeratedDevices = new List<IPEndPoint>();

        private readonly object Locker = new object();
        private DeviceLink Link;
        private byte Endpoint;
        private bool Bound;
        private bool Writing;

        // Read pipe state
        private Thread ReadThread;
        private volatile bool StopReadRequested;
        private int ReadPacketSize;
        private readonly LinkedList<byte[]> ReceivedPackets = new LinkedList<byte[]>();

        public event ReadCompleteEventHandler ReadComplete;

        public USBIOInterface()
        {
        }

        /// <summary>
        /// Counts the devices with the given interface GUID and makes them the list that
        /// OpenDevice indexes.
        /// </summary>
        public void EnumerateDevices(string GUID, out int NumberOfDevices)
        {
            List<IPEndPoint> found = new List<IPEndPoint>();
            Guid guid;
            if (Guid.TryParse(GUID, out guid) && guid == PrimaryInterfaceGuid)
            {
                IPEndPoint device = GetConfiguredDevice();
                if (device != null)
                    found.Add(device);
            }

            lock (EnumerationLocker)
            {
                EnumeratedDevices = found;
            }
            NumberOfDevices = found.Count;
        }

        /// <summary>
        /// Opens device number DeviceNumber of the last enumeration. A handle that is already
        /// open is closed first.
        /// </summary>
        public void OpenDevice(int DeviceNumber, out int Status)
        {
            CloseDevice();

            IPEndPoint device = null;
            lock (EnumerationLocker)
            {
                if (DeviceNumber >= 0 && DeviceNumber < EnumeratedDevices.Count)
                    device = EnumeratedDevices[DeviceNumber];
            }
            if (device == null)
            {
                Status = STATUS_NO_SUCH_DEVICE;
                return;
            }

            DeviceLink link = DeviceLink.Acquire(device);
            if (link == null)
            {
                Status = STATUS_NO_SUCH_DEVICE;
                return;
            }

            lock (Locker)
            {
                Link = link;
            }
            Status = STATUS_SUCCESS;
        }

        /// <summary>
        /// Closes the handle: stops and unbinds its pipe and releases the device. Does nothing
        /// on a handle that is not open.
        /// </summary>
        public void CloseDevice()
        {
            int status;
            Unbind(out status);

            DeviceLink link;
            lock (Locker)
            {
                link = Link;
                Link = null;
            }
            if (link != null)
                link.Release();
        }

        public void AddInterface(int InterfaceIndex, int AlternateSettingIndex, int MaximumTransferSize, out int Status)
        {
            Status = IsOpen ? STATUS_SUCCESS : STATUS_DEVICE_NOT_OPEN;
        }

        public void DeleteInterfaces()
        {
        }

        public void SetConfiguration(int ConfigurationIndex, out int Status)
        {
            Status = IsOpen ? STATUS_SUCCESS : STATUS_DEVICE_NOT_OPEN;
        }

        public void UnconfigureDevice(out int Status)
        {
            Status = IsOpen ? STATUS_SUCCESS : STATUS_DEVICE_NOT_OPEN;
        }

        /// <summary>
        /// Makes this handle the pipe of EndpointAddress: bit 7 set is a read (IN) pipe, clear a
        /// write (OUT) pipe.
        /// </summary>
        public void Bind(byte EndpointAddress, out int Status)
        {
            lock (Locker)
            {
                if (Link == null)
                    Status = STATUS_DEVICE_NOT_OPEN;
                else if (Bound)
                    Status = STATUS_ALREADY_BOUND;
                else
                {
                    Endpoint = EndpointAddress;
                    Bound = true;
                    Status = STATUS_SUCCESS;
                }
            }
        }

        public void Unbind(out int Status)
        {
            StopReading();
            StopWriting();
            lock (Locker)
            {
                Status = Bound ? STATUS_SUCCESS : STATUS_NOT_BOUND;
                Bound = false;
                Endpoint = 0;
            }
        }

        /// <summary>
        /// Starts the read pipe: from now on every packet from the device raises ReadComplete.
        /// SizeOfBuffer is the largest packet handed out per completion. The packets of one
        /// datagram are completed one after the other, so NumberOfBuffers is not needed.
        /// </summary>
        public void StartReading(int SizeOfBuffer, int NumberOfBuffers, int MaxErrorCount, out int Status)
        {
            lock (Locker)
            {
                if (Link == null)
                {
                    Status = STATUS_DEVICE_NOT_OPEN;
                    return;
                }
                if (!Bound)
                {
                    Status = STATUS_NOT_BOUND;
                    return;
                }
                if ((Endpoint & 0x80) == 0)
                {
                    Status = STATUS_WRONG_DIRECTION;
                    return;
                }
                if (SizeOfBuffer <= 0 || NumberOfBuffers <= 0)
                {
                    Status = STATUS_INVALID_PARAMETER;
                    return;
                }
                if (ReadThread != null)
                {
                    Status = STATUS_SUCCESS;
                    return;
                }

                ReadPacketSize = SizeOfBuffer;
                ReceivedPackets.Clear();
                StopReadRequested = false;
                DeviceLink link = Link;
                ReadThread = new Thread(() => ReadLoop(link));
                ReadThread.Name = "USBIO stand-in read pipe";
                ReadThread.IsBackground = true;
                ReadThread.Start();
                Status = STATUS_SUCCESS;
            }
        }

        public void StopReading()
        {
            Thread thread;
            lock (Locker)
            {
                thread = ReadThread;
                ReadThread = null;
                StopReadRequested = true;
                ReceivedPackets.Clear();
            }
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(1000);
        }

        public void StartWriting(int SizeOfBuffer, int NumberOfBuffers, int MaxErrorCount, int WriteStatus, out int Status)
        {
            lock (Locker)
            {
                if (Link == null)
                    Status = STATUS_DEVICE_NOT_OPEN;
                else if (!Bound)
                    Status = STATUS_NOT_BOUND;
                else if ((Endpoint & 0x80) != 0)
                    Status = STATUS_WRONG_DIRECTION;
                else
                {
                    Writing = true;
                    Status = STATUS_SUCCESS;
                }
            }
        }

        public void StopWriting()
        {
            lock (Locker)
            {
                Writing = false;
            }
        }

        /// <summary>
        /// Sends the bytes of Buffer to the device as one transfer. UserContext is not used.
        /// </summary>
        public void WriteData(ref Array Buffer, int UserContext, out int Status)
        {
            DeviceLink link;
            lock (Locker)
            {
                link = Writing ? Link : null;
            }
            if (link == null)
            {
                Status = STATUS_NOT_STARTED;
                return;
            }

            byte[] data = ToBytes(Buffer);
            if (data == null)
            {
                Status = STATUS_INVALID_PARAMETER;
                return;
            }

            Status = link.Send(data) ? STATUS_SUCCESS : STATUS_TRANSFER_FAILED;
        }

        /// <summary>
        /// Hands out the oldest packet that has arrived on this read pipe. Buffer is replaced by
        /// a new byte array when it cannot hold the packet.
        /// </summary>
        public void ReadData(ref Array Buffer, out int BytesTransferred, out int Status)
        {
            byte[] packet = null;
            lock (Locker)
            {
                if (ReceivedPackets.Count > 0)
                {
                    packet = ReceivedPackets.First.Value;
                    ReceivedPackets.RemoveFirst();
                }
            }

            if (packet == null)
            {
                BytesTransferred = 0;
                Status = STATUS_NO_DATA;
                return;
            }

            byte[] target = Buffer as byte[];
            if (target == null || target.Length < packet.Length)
            {
                target = new byte[packet.Length];
                Buffer = target;
            }
            System.Buffer.BlockCopy(packet, 0, target, 0, packet.Length);
            BytesTransferred = packet.Length;
            Status = STATUS_SUCCESS;
        }

        private bool IsOpen
        {
            get
            {
                lock (Locker)
                {
                    return Link != null;
                }
            }
        }

        /// <summary>
        /// Waits for datagrams from the device and completes one read per packet. A completion
        /// whose packet nobody fetched is dropped, as a buffer that is not read in time would be.
        /// </summary>
        private void ReadLoop(DeviceLink link)
        {
            byte[] datagram = new byte[65536];
            while (!StopReadRequested)
            {
                int count = link.Receive(datagram, 50);
                if (count <= 0)
                    continue;

                lock (Locker)
                {
                    if (StopReadRequested)
                        break;
                    int offset = 0;
                    do
                    {
                        int size = Math.Min(ReadPacketSize, count - offset);
                        byte[] packet = new byte[size];
                        System.Buffer.BlockCopy(datagram, offset, packet, 0, size);
                        ReceivedPackets.AddLast(packet);
                        offset += size;
                    } while (offset < count);

                }

                CompletePendingReads();
            }
        }

        private void CompletePendingReads()
        {
            while (!StopReadRequested)
            {
                int pending;
                lock (Locker)
                {
                    pending = ReceivedPackets.Count;
                }
                if (pending == 0)
                    return;

                ReadCompleteEventHandler handler = ReadComplete;
                if (handler != null)
                {
                    try
                    {
                        handler(this);
                    }
                    catch (Exception)
                    {
                    }
                }

                lock (Locker)
                {
                    if (ReceivedPackets.Count >= pending && ReceivedPackets.Count > 0)
                        ReceivedPackets.RemoveFirst();
                }
            }
        }

        private static byte[] ToBytes(Array buffer)
        {
            if (buffer == null)
                return null;
            byte[] bytes = buffer as byte[];
            if (bytes != null)
                return (byte[])bytes.Clone();
            try
            {
                bytes = new byte[buffer.Length];
                int i = 0;
                foreach (object value in buffer)
                    bytes[i++] = Convert.ToByte(value);
                return bytes;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The device named by USBIO_STANDIN_DEVICE ("host:port"), or null when it is unset or
        /// cannot be understood.
        /// </summary>
        private static IPEndPoint GetConfiguredDevice()
        {
            string setting = Environment.GetEnvironmentVariable(DeviceSettingVariable);
            if (string.IsNullOrWhiteSpace(setting))
                return null;

            setting = setting.Trim();
            int colon = setting.LastIndexOf(':');
            if (colon <= 0 || colon == setting.Length - 1)
                return null;

            int port;
            if (!int.TryParse(setting.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                return null;

            string host = setting.Substring(0, colon);
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                try
                {
                    address = null;
                    foreach (IPAddress candidate in Dns.GetHostAddresses(host))
                    {
                        if (candidate.AddressFamily == AddressFamily.InterNetwork)
                        {
                            address = candidate;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    address = null;
                }
            }
            if (address == null)
                return null;

            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// The connection to one opened device: a UDP socket on an ephemeral local port,
        /// connected to the device so that only its datagrams arrive. It lives while at least
        /// one handle has the device open.
        /// </summary>
        private class DeviceLink
        {
            private static readonly object LinksLocker = new object();
            private static readonly Dictionary<IPEndPoint, DeviceLink> Links = new Dictionary<IPEndPoint, DeviceLink>();

            private readonly IPEndPoint Device;
            private readonly Socket LinkSocket;
            private int Users;

            private DeviceLink(IPEndPoint device, Socket socket)
            {
                Device = device;
                LinkSocket = socket;
            }

            public static DeviceLink Acquire(IPEndPoint device)
            {
                lock (LinksLocker)
                {
                    DeviceLink link;
                    if (!Links.TryGetValue(device, out link))
                    {
                        Socket socket = null;
                        try
                        {
                            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                            socket.Connect(device);
                            socket.Blocking = false;
                        }
                        catch (Exception)
                        {
                            if (socket != null)
                                socket.Close();
                            return null;
                        }
                        link = new DeviceLink(device, socket);
                        Links[device] = link;
                    }
                    link.Users++;
                    return link;
                }
            }

            public void Release()
            {
                lock (LinksLocker)
                {
                    if (Users == 0)
                        return;
                    Users--;
                    if (Users == 0)
                    {
                        Links.Remove(Device);
                        try
                        {
                            LinkSocket.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            public bool Send(byte[] data)
            {
                // A port-unreachable report left by an earlier datagram fails the next send
                // once; the transfer is tried once more.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        return LinkSocket.Send(data) == data.Length;
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode != SocketError.ConnectionRefused && ex.SocketErrorCode != SocketError.ConnectionReset)
                            return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Waits up to TimeoutMS for one datagram; returns its length, or -1 when none came.
            /// </summary>
            public int Receive(byte[] buffer, int TimeoutMS)
            {
                try
                {
                    if (!LinkSocket.Poll(TimeoutMS * 1000, SelectMode.SelectRead))
                        return -1;
                    return LinkSocket.Receive(buffer);
                }
                catch (ObjectDisposedException)
                {
                    // The device was closed under the reader; wait for StopReading.
                    Thread.Sleep(TimeoutMS);
                    return -1;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }
    }
}
