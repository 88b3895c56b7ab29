using System;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Talks to the controller over Ethernet: every request is one UDP datagram and every reply
    /// is one datagram. The socket is bound to an ephemeral local port and connected to the
    /// controller, so datagrams from anywhere else never arrive. No method throws; a failure
    /// shows as a count of 0.
    /// </summary>
    public class UDPCom
    {
        /// <summary>
        /// Guards the target and the socket. Write/read pairs are already serialised by the
        /// caller's WriteReadLocker; SetUDPIPAddress, SendFWDData and Close may arrive from other
        /// threads at any time.
        /// </summary>
        private readonly object Locker = new object();

        // No target until SetUDPIPAddress gives one.
        private string TargetIP;
        private int TargetPort;

        private Socket UdpSocket;
        private IPEndPoint ConnectedEndPoint;

        private byte[] receiveBuf = new byte[65536];
        private byte[] drainBuf = new byte[65536];

        private volatile bool sendFWDData;

        /// <summary>
        /// Firmware-forward mode, switched on while firmware records are sent. The records go
        /// out as they are given, so the wire format and the timing do not change with it.
        /// </summary>
        public bool SendFWDData
        {
            get { return sendFWDData; }
            set { sendFWDData = value; }
        }

        /// <summary>
        /// No I/O: the socket is made by Connect.
        /// </summary>
        public UDPCom()
        {
        }

        /// <summary>
        /// Stores the controller's address. It takes effect at the next Connect, so an exchange
        /// that is running keeps its socket.
        /// </summary>
        public void SetUDPIPAddress(string IP, int Port)
        {
            lock (Locker)
            {
                TargetIP = IP;
                TargetPort = Port;
            }
        }

        /// <summary>
        /// Makes sure a socket to the stored address exists. A socket already connected to that
        /// address is kept, so repeated calls are cheap; a changed address gets a new socket.
        /// There is no handshake: true only means the socket exists. The caller checks the link
        /// with a real request.
        /// </summary>
        public bool Connect()
        {
            lock (Locker)
            {
                IPEndPoint target;
                try
                {
                    target = NetHelper.GetIPEndPointFromHostName(TargetIP, TargetPort);
                }
                catch (Exception)
                {
                    CloseSocket();
                    return false;
                }

                if (UdpSocket != null && target.Equals(ConnectedEndPoint))
                    return true;

                CloseSocket();

                Socket socket = null;
                try
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    socket.Connect(target);
                    // Waiting is done with Poll; a receive with nothing pending returns at once.
                    socket.Blocking = false;
                }
                catch (Exception)
                {
                    if (socket != null)
                        socket.Close();
                    return false;
                }

                UdpSocket = socket;
                ConnectedEndPoint = target;
                return true;
            }
        }

        /// <summary>
        /// Closes the socket; afterwards Write and Read return 0 until the next Connect. Safe to
        /// call any number of times.
        /// </summary>
        public void Close()
        {
            lock (Locker)
            {
                CloseSocket();
            }
        }

        /// <summary>
        /// Discards every datagram that has arrived and not been read, without waiting.
        /// </summary>
        public void ClearConnection()
        {
            Socket socket = CurrentSocket();
            if (socket != null)
                Drain(socket);
        }

        /// <summary>
        /// Sends data as one datagram, after discarding stale ones so that a late reply to an
        /// earlier request cannot be taken as the answer to this one. Returns the character count
        /// sent, or 0 when there is no socket or the send fails.
        /// </summary>
        public int WriteToSerialPort(string data)
        {
            Socket socket = CurrentSocket();
            if (socket == null || data == null)
                return 0;

            try
            {
                Drain(socket);

                byte[] transferBuffer = Encoding.ASCII.GetBytes(data);
                socket.Send(transferBuffer);
                return data.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Waits up to the transmission timeout for one datagram and returns it in data, cropped
        /// at the first 0x00. Returns its character count, including the trailing CR. On timeout
        /// or error returns 0 and leaves data unchanged.
        /// </summary>
        public int ReadFromSerialPort(ref string data)
        {
            Socket socket = CurrentSocket();
            if (socket == null)
                return 0;

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ObjectService.TRANSMISSION_TIMEOUT);
            try
            {
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                        return 0;

                    if (!socket.Poll(remaining * 1000, SelectMode.SelectRead))
                        return 0;

                    int count;
                    try
                    {
                        count = socket.Receive(receiveBuf);
                    }
                    catch (SocketException)
                    {
                        // Nothing there after all, or the report of an earlier datagram that found
                        // no listener (port unreachable). Either way keep waiting for the reply.
                        continue;
                    }

                    string reply = Encoding.ASCII.GetString(receiveBuf, 0, count);

                    // Crop the trailing 0x00 bytes from the received datagram
                    int i = reply.IndexOf('\0');
                    if (i >= 0)
                        reply = reply.Substring(0, i);

                    // An empty datagram is no reply.
                    if (reply.Length == 0)
                        continue;

                    data = reply;
                    return reply.Length;
                }
            }
            catch (Exception)
            {
                // The socket was closed meanwhile.
                return 0;
            }
        }

        private Socket CurrentSocket()
        {
            lock (Locker)
            {
                return UdpSocket;
            }
        }

        private void CloseSocket()
        {
            if (UdpSocket != null)
            {
                try
                {
                    UdpSocket.Close();
                }
                catch (Exception)
                {
                }
            }
            UdpSocket = null;
            ConnectedEndPoint = null;
        }

        /// <summary>
        /// Reads and drops whatever is pending. The socket does not block, so this ends as soon as
        /// nothing is left; a pending port-unreachable report is consumed as well.
        /// </summary>
        private void Drain(Socket socket)
        {
            try
            {
                for (int n = 0; n < 1000; n++)
                {
                    if (!socket.Poll(0, SelectMode.SelectRead))
                        return;
                    try
                    {
                        socket.Receive(drainBuf);
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode == SocketError.WouldBlock)
                            return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
