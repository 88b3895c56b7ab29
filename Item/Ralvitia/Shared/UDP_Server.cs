/*
 * Wraps up to two IPv4 UDP sockets and runs them on one background thread: one socket is bound to
 * a fixed port for receiving, and the other is bound to an OS-chosen port for sending to a
 * unicast, multicast or broadcast target. OpenConnection opens the requested sockets and starts
 * SendLoop. SendLoop polls both sockets, raises OnDataReceived with a copy of each datagram, and
 * drains the queue that the address-less SendData overloads fill. The overloads that take an
 * address skip the queue and send at once on the caller's thread through the receive socket. A
 * shared FailedAttempts counter goes up on errors and is reset by successes; past
 * MaxFailedAttempts the loop sets PermanentError and stops. CloseConnection signals the loop
 * through Closing, waits briefly and closes both sockets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Item.Logger;

namespace Item.Ralvitia.Shared
{
    /// <summary>
    /// Only the send queue is locked; the socket fields and flags are written on the caller's
    /// thread by OpenConnection and CloseConnection and read by the network thread.
    /// </summary>
    public class UDP_Server
    {
        #region Attributes

        /// <summary>
        /// Connected to the target so the loop can call Send without an address; it is also read
        /// for datagrams that arrive on its own port.
        /// </summary>
        private Socket SendSocket;
        /// <summary>
        /// The addressed SendData overloads also send through this socket, so their datagrams leave
        /// from the listen port.
        /// </summary>
        private Socket ReceiveSocket;

        private IPEndPoint SendEP;
        private IPEndPoint ReceiveEP;

        /// <summary>
        /// Set from OpenConnection's arguments even when opening the socket failed, which is why
        /// the loop also checks each socket for null.
        /// </summary>
        private bool ReceiveActive;
        private bool SendActive;

        /// <summary>
        /// SendLoop keeps running only while this field refers to its own thread, which lets a
        /// reopen retire an older loop.
        /// </summary>
        private Thread NetworkThread;
        /// <summary>
        /// Volatile so the loop thread sees a value set on another thread without caching it.
        /// </summary>
        private volatile bool Closing;

        // counts network failures before giving up
        private int FailedAttempts;
        /// <summary>
        /// The loop gives up once FailedAttempts exceeds this, on the 51st failure with no success
        /// in between, because each success resets the count to 0.
        /// </summary>
        private int MaxFailedAttempts = 50;
        /// <summary>
        /// Makes IsRunning false; only OpenConnection clears it, when it starts a new thread.
        /// </summary>
        private bool PermanentError;

        // send queue
        private Queue<byte[]> QueuedCommands = new Queue<byte[]>();
        /// <summary>
        /// The loop holds this lock while it drains the whole queue.
        /// </summary>
        private object QueueLock = new object();
        #endregion Attributes

        #region Events

        /// <summary>
        /// Raised synchronously on whichever thread triggers it: the caller's thread for open,
        /// close and addressed sends, the network thread inside the loop.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> OnLogMessage;
        /// <summary>
        /// Raised on the network thread, and the loop waits for every handler to return, so a slow
        /// handler delays both receiving and queued sends.
        /// </summary>
        public event EventHandler<UDPReadMessageArgs> OnDataReceived;

        #endregion Events

        #region Properties

        /// <summary>
        /// Exceptions that OpenConnection logs and rethrows propagate out of this constructor.
        /// </summary>
        public UDP_Server(bool Receive, string ReceiveHost, int ReceivePort, bool Send, string SendHost, int SendPort)
        {
            OpenConnection(Receive, ReceiveHost, ReceivePort, Send, SendHost, SendPort);
        }

        /// <summary>
        /// Everything stays closed until OpenConnection is called.
        /// </summary>
        public UDP_Server()
        {
            
        }

        /// <summary>
        /// Can be called again to reopen: the Open helpers close and recreate the sockets, and a
        /// new thread replaces the old loop. Socket open failures are only logged and counted, so
        /// the thread still starts if either flag is set.
        /// </summary>
        public void OpenConnection(bool Receive, string ReceiveHost, int ReceivePort, bool Send, string SendHost, int SendPort)
        {
            try
            {
                if (NetworkThread != null)
                {
                    // Join waits at most 100 ms; an old thread still running afterwards ends at
                    // its next pass, because NetworkThread no longer names it, and leaves the
                    // sockets opened below to the new thread.
                    Closing = true;
                    try
                    {
                        NetworkThread.Join(100); // wait up to 100 ms to quit
                    }
                    catch (System.Exception) 
                    {}
                    NetworkThread = null;
                }

                if (Receive)
                {
                    OpenReceiveSocket(ReceiveHost, ReceivePort);
                }
                if (Send)
                {
                    // The TTL of 100 limits router hops for multicast only.
                    OpenSendSocket(SendHost, SendPort, 100);
                }
                ReceiveActive = Receive;
                SendActive = Send;

                if (SendActive || ReceiveActive)
                {
                    // Start send/receive thread
                    Closing = false;
                    // Clearing this is what lets IsRunning report true again after the loop has
                    // given up.
                    PermanentError = false;
                    NetworkThread = new Thread(new ThreadStart(SendLoop)); 
                    NetworkThread.Name = "UDP_Server";
                    NetworkThread.Start();
                }
            }
            catch (Exception ERR)
            {
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDP Server] Exception on opening: " + ERR.Message, Exception = ERR, EventType = LogType.Error });
                }
                // Rethrown after logging, so the caller sees the failure.
                throw ERR;
            }
        }

        /// <summary>
        /// If nothing was ever opened, the Close helpers skip the null sockets and only Closing
        /// changes.
        /// </summary>
        public void CloseConnection()
        {
            Closing = true;
            lock (QueueLock)
            {
                Monitor.Pulse(QueueLock); // don't wait on new commands to send, so stop now!              
            }
            if (NetworkThread != null)
            {
                // After up to 1000 ms the reference is dropped whether or not the thread has
                // ended, and the sockets are closed underneath it; a loop that ended within the
                // wait has closed them itself.
                NetworkThread.Join(1000); // wait up to 1000 ms to quit
                NetworkThread = null;
            }
            CloseReceiveSocket();
            CloseSendSocket();
        }

        /// <summary>
        /// Queued rather than sent: the loop sends it on a later pass, in order. It is ignored when
        /// sending is inactive, and dropped without a log once 100 items are waiting.
        /// </summary>
        public void SendData(byte[] package)
        {
            if (SendActive)
            {
                if (QueuedCommands.Count < 100)
                {
                    lock (QueueLock)
                    {
                        QueuedCommands.Enqueue(package);
                    }
                }                
            }
        }

        /// <summary>
        /// Encoding.ASCII turns each non-ASCII character into '?'. A null string makes GetBytes
        /// throw, and that is logged as a warning instead of propagating.
        /// </summary>
        public void SendData(string data)
        {
            if (SendActive && QueuedCommands.Count < 100)
            {
                try
                {
                    byte[] cmd = Encoding.ASCII.GetBytes(data);
                    lock (QueueLock)
                    {
                        QueuedCommands.Enqueue(cmd);
                    }
                }
                catch (Exception e)
                {
                    if (OnLogMessage != null)
                    {
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDP Server] Exception sending string: '" + data + "'. " + e.Message, Exception = e, EventType = LogType.Warn });
                    }
                }
            }
        }

        /// <summary>
        /// Sends at once on the caller's thread through ReceiveSocket, so it does not depend on
        /// SendActive. NetHelper resolves the host name on every call.
        /// </summary>
        public void SendData(string data, string ip, int port)
        {
            byte[] cmd = Encoding.ASCII.GetBytes(data);
            // This check comes after encoding, so a null data string throws before it.
            if (String.IsNullOrWhiteSpace(ip))
            {
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDP Server] Exception while sending, receiver IP empty.", EventType = LogType.Error });
                }
                return;
            }
            ReceiveSocket.SendTo(cmd, NetHelper.GetIPEndPointFromHostName(ip, port)); 
        }

        /// <summary>
        /// Same immediate path as the string overload, without encoding; an empty or whitespace ip
        /// is logged and nothing is sent.
        /// </summary>
        public void SendData(byte[] package, string ip, int port)
        {
            if (String.IsNullOrWhiteSpace(ip))
            {
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDP Server] Exception while sending, receiver IP empty.", EventType = LogType.Error });
                }
                return;
            }
            ReceiveSocket.SendTo(package, NetHelper.GetIPEndPointFromHostName(ip, port)); 
        }

        /// <summary>
        /// Takes an endpoint that is already known, such as the Endpoint of a received
        /// UDPReadMessageArgs, so a handler can reply to the sender.
        /// </summary>
        public void SendData(byte[] package, IPEndPoint to)
        {
            ReceiveSocket.SendTo(package, to); 
        }

        public void SendData(string data, IPEndPoint to)
        {
            byte[] cmd = Encoding.ASCII.GetBytes(data);
            ReceiveSocket.SendTo(cmd, to); 
        }

        /// <summary>
        /// True only while a socket exists, the loop thread is alive and the loop has not given up.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (SendSocket != null || ReceiveSocket != null)
                {
                    // NetworkThread is null when no thread was started or after CloseConnection.
                    if (NetworkThread?.IsAlive == true)
                    {
                        return !PermanentError;
                    }
                }             
                return false;
            }
        }

        #endregion Properties

        #region Private

        private void OpenSendSocket(string mcastGroup, int port, int ttl)
        {
            try
            {
                CloseSendSocket();

                // mcastGroup may be a unicast address, a multicast group or the broadcast literal;
                // Connect fixes the destination so the loop's Send needs none.
                SendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                SendSocket.ExclusiveAddressUse = false;
                SendSocket.MulticastLoopback = true;
                SendSocket.SendBufferSize = 65000;
                
                // ReuseAddress together with ExclusiveAddressUse off lets other sockets share the
                // address.
                SendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                // bind on random port
                byte[] mac;
                IPAddress localIP;
                NetHelper.GetMacAddressAndIP(out mac, out localIP);

                // Port 0 makes the OS pick a free ephemeral port on the local address NetHelper
                // returns.
                IPEndPoint LocalEP = new IPEndPoint(localIP, 0);
                SendSocket.Bind(LocalEP);
                SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);

                // Only this exact string selects broadcast, and broadcast must be enabled before
                // the OS accepts sends to it. A null or whitespace group matches neither branch,
                // and the socket stays bound but not connected.
                if (mcastGroup == "255.255.255.255")
                {
                    SendSocket.EnableBroadcast = true;
                    SendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    IPEndPoint broadcastEP = new IPEndPoint(IPAddress.Broadcast, port);
                    SendSocket.Connect(broadcastEP);
                }
                else if(!String.IsNullOrWhiteSpace(mcastGroup))
                {
                    SendEP = NetHelper.ParseEndpoint(mcastGroup, port);                  
                    int firstOctet = 0;
                    try
                    {
                        firstOctet = Int32.Parse(mcastGroup.Substring(0, mcastGroup.IndexOf('.')));
                    }
                    catch
                    {
                        // This only changes the text of the log below; firstOctet stays 0, so no
                        // group is joined.
                        mcastGroup = "127.0.0.1";
                    }

                    if (firstOctet >= 224 && firstOctet <= 239)
                    {
                        SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(SendEP.Address));
                    }                   
                    SendSocket.Connect(SendEP);
                }

                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] sending on: {0} Port: {1} TTL: {2}", mcastGroup, port.ToString(), ttl.ToString()), EventType = LogType.Success });
                }
            }
            catch (Exception ERR)
            {
                // Failures are logged and counted, not thrown, so OpenConnection carries on with
                // SendSocket possibly null.
                FailedAttempts++;
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] error sending: {0} Port: {1} - {2}", mcastGroup, port.ToString(), ERR.Message), Exception = ERR, EventType = LogType.Error });
                }
            }
        }
      
        /// <summary>
        /// Every string other than the broadcast literal goes through the octet check, so a null or
        /// empty group falls into the catch below and is logged as 127.0.0.1.
        /// </summary>
        private void OpenReceiveSocket(string mcastGroup, int mcastPort)
        {
            try
            {
                CloseReceiveSocket();

                // Bind to mcast port
                ReceiveEP = new IPEndPoint(IPAddress.Any, mcastPort);
                
                ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                ReceiveSocket.ExclusiveAddressUse = false;
                ReceiveSocket.MulticastLoopback = true;
                ReceiveSocket.ReceiveBufferSize = 65000;
                // ReuseAddress is set before Bind so several sockets, in this process or others,
                // can listen on the same port.
                ReceiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ReceiveSocket.Bind(ReceiveEP);

                if (mcastGroup == "255.255.255.255")
                {
                    ReceiveSocket.EnableBroadcast = true;
                    ReceiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                }
                else
                {
                    int firstOctet = 0;
                    try
                    {
                        firstOctet = Int32.Parse(mcastGroup.Substring(0, mcastGroup.IndexOf('.')));
                    }
                    catch
                    {
                        mcastGroup = "127.0.0.1";
                    }

                    // Outside 224–239 no group is joined, but the socket still receives unicast on
                    // the bound port on all interfaces.
                    if (firstOctet >= 224 && firstOctet <= 239)
                    {
                        // Passing IPAddress.Any to MulticastOption leaves the choice of interface
                        // to the OS.
                        IPAddress ip = NetHelper.ParseEndpoint(mcastGroup).Address;
                        // Join multicast group -> signals interest to the router
                        ReceiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ip, IPAddress.Any));
                    }
                }

                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] receiving on: {0} Port: {1}", mcastGroup, mcastPort.ToString()), EventType = LogType.Success });
                }
            }
            catch (Exception ERR)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] error receiving: {0} Port: {1} - {2}", mcastGroup, mcastPort.ToString(), ERR.Message), Exception = ERR, EventType = LogType.Error });
                }
            }
        }

        /// <summary>
        /// SendLoop's exit also calls this, so the log event can fire on the network thread.
        /// </summary>
        private void CloseSendSocket()
        {
            try
            {
                if (SendSocket != null)
                {
                    if (OnLogMessage != null)
                    {
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] closed UDP sender", EventType = LogType.Success });
                    }
                    SendSocket.Close();
                    // Nulling the field is what makes IsRunning and the loop's null checks treat
                    // the socket as gone.
                    SendSocket = null;
                }
            }
            catch (Exception e)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] Exception on stopping sender: " + e.Message, Exception = e, EventType = LogType.Warn });
                }
            }
        }

        private void CloseReceiveSocket()
        {
            try
            {
                if (ReceiveSocket != null)
                {
                    if (OnLogMessage != null)
                    {
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] closed UDP receiver", EventType = LogType.Success });

                    }
                    ReceiveSocket.Close();
                    ReceiveSocket = null;
                }
            }
            catch (Exception e)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                {
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] Exception on stopping receiver: " + e.Message, Exception = e, EventType = LogType.Warn });
                }
            }
        }

        /// <summary>
        /// Each pass sleeps 1 ms and reads at most one datagram from each active socket; when
        /// sending is active, it then sends every queued item.
        /// </summary>
        private void SendLoop()
        {
            byte[] buf = null;
            byte[] queueBuf = null;

            int bytesReceived = 0;
            // buf is sized once from the sockets' receive buffer sizes and reused for every
            // datagram, which is why each delivered packet is copied out.
            if (ReceiveSocket != null && SendSocket != null)
            {
                // The timeouts bound a blocking ReceiveFrom, but reads happen only when Available
                // is above 0.
                ReceiveSocket.ReceiveTimeout = 100;
                SendSocket.ReceiveTimeout = 100;
                buf = new byte[Math.Max(ReceiveSocket.ReceiveBufferSize, SendSocket.ReceiveBufferSize)];
            }
            else if(ReceiveSocket != null)
            {
                ReceiveSocket.ReceiveTimeout = 100;
                buf = new byte[ReceiveSocket.ReceiveBufferSize];
            }
            else if(SendSocket != null)
            {
                SendSocket.ReceiveTimeout = 100;
                buf = new byte[SendSocket.ReceiveBufferSize];
            }

            // Each ReceiveFrom overwrites ep with the sender's address; the cast to IPEndPoint
            // below holds because both sockets are IPv4.
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            // The loop also ends as soon as a reopen points NetworkThread at a newer thread.
            while (!Closing && NetworkThread == Thread.CurrentThread)
            {
                // send and/or receive messages
                Thread.Sleep(1);
                // Failures from opening, closing, receiving and sending all feed the same counter.
                // Once past the limit, the counter resets and PermanentError stays set until the
                // next OpenConnection.
                if (FailedAttempts > MaxFailedAttempts)
                {
                    if (OnLogMessage != null)
                    {
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] I have given up after " + MaxFailedAttempts.ToString() + " attempts", EventType = LogType.Error, ReportToUser = true });
                    }
                    FailedAttempts = 0;
                    PermanentError = true;
                    // Leaving the loop falls through to the socket cleanup at the end.
                    break;
                }
                try
                {
                    // try receive
                    if (ReceiveActive && ReceiveSocket != null)
                    {
                        // A SocketException is ignored without counting; only other exceptions add
                        // to FailedAttempts.
                        try
                        {
                            // Checking Available first keeps ReceiveFrom from holding up the send
                            // half of the pass.
                            if (ReceiveSocket.Available > 0)
                            {
                                bytesReceived = ReceiveSocket.ReceiveFrom(buf, ref ep);
                                FailedAttempts = 0;
                            }
                        }
                        catch (SocketException)
                        { }
                        catch
                        {
                            FailedAttempts++;
                            if (FailedAttempts > MaxFailedAttempts)
                            {
                                // This break leaves the outer while loop, not just the receive
                                // step.
                                break;
                            }
                        }  

                        // bytesReceived is shared by both halves and reset after each dispatch, so
                        // each datagram is delivered once.
                        if (bytesReceived > 0)
                        {
                            if (OnDataReceived != null)
                            {
                                // copy the received part of the buffer to a new BUF
                                byte[] PacketBuf = new byte[bytesReceived];
                                Buffer.BlockCopy(buf, 0, PacketBuf, 0, bytesReceived);
                                OnDataReceived(this, new UDPReadMessageArgs(PacketBuf, (IPEndPoint)ep));
                            }
                            bytesReceived = 0;
                        }
                    }

                    // try send
                    if (SendActive && SendSocket != null)
                    {
                        try
                        {
                            // Replies sent to the send socket's ephemeral port arrive here, as may
                            // multicast packets looped back by MulticastLoopback.
                            if (SendSocket.Available > 0)
                            {
                                bytesReceived = SendSocket.ReceiveFrom(buf, ref ep);
                                FailedAttempts = 0;
                            }
                        }
                        catch (SocketException)
                        { }
                        catch
                        {
                            FailedAttempts++;
                            if (FailedAttempts > MaxFailedAttempts)
                            {
                                break;
                            }
                        }

                        if (bytesReceived > 0)
                        {
                            if (OnDataReceived != null)
                            {
                                // copy the received part of the buffer to a new BUF
                                byte[] PacketBuf = new byte[bytesReceived];
                                Buffer.BlockCopy(buf, 0, PacketBuf, 0, bytesReceived);
                                OnDataReceived(this, new UDPReadMessageArgs(PacketBuf, (IPEndPoint)ep));
                            }
                            bytesReceived = 0;
                        }

                        // try to send queued items
                        lock (QueueLock)
                        {
                            while (QueuedCommands.Count > 0)
                            {
                                // The item is dequeued before sending, so a failed send drops it
                                // and it is not retried.
                                queueBuf = QueuedCommands.Dequeue();
                                try
                                {
                                    SendSocket.Send(queueBuf, queueBuf.Length, SocketFlags.None);
                                    FailedAttempts = 0;
                                }
                                catch
                                {
                                    FailedAttempts++;
                                    if (FailedAttempts > MaxFailedAttempts)
                                    {
                                        // This break only ends the drain; items still queued wait
                                        // for a later pass, and the check at the top of the outer
                                        // loop stops it.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Exceptions thrown by an OnDataReceived handler land here and count as one
                    // failure, so a handler that keeps throwing can make the loop give up.
                    FailedAttempts++;
                }
            }

            // Sockets that a later OpenConnection opened for a newer thread are left to it.
            if (NetworkThread == Thread.CurrentThread)
            {
                CloseReceiveSocket();
                CloseSendSocket();
            }
        }
        #endregion Private
    }

    /// <summary>
    /// Carries one datagram's bytes, already copied out of the loop's shared buffer, and the
    /// sender's address.
    /// </summary>
    public class UDPReadMessageArgs : EventArgs
    {
        private byte[] m_Data;
        private IPEndPoint m_EndPoint;

        public UDPReadMessageArgs(byte[] message_data, IPEndPoint endpoint)
        {
            m_Data = message_data;
            m_EndPoint = endpoint;
        }

        /// <summary>
        /// Its length equals the received datagram's size, not the loop buffer's size.
        /// </summary>
        public byte[] Message
        {
            get
            {
                return m_Data;
            }
        }

        public IPEndPoint Endpoint
        {
            get
            {
                return m_EndPoint;
            }
        }
    }
}
