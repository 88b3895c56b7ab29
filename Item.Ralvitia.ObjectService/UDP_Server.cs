/*
 * Runs a UDP endpoint that can receive datagrams, send them, or both, over unicast, multicast or
 * broadcast, using one background thread. OpenConnection opens the sockets and starts SendLoop,
 * which repeatedly polls the receive socket, raises OnDataReceived with a copy of each datagram,
 * and then drains the byte arrays that SendData queued under QueueLock. Socket helpers, the loop
 * and the callers all share the FailedAttempts counter; once it passes MaxFailedAttempts the
 * thread sets PermanentError and stops. When the thread ends, for any reason, it closes both
 * sockets; CloseConnection sets Closing, waits for the thread and closes them again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Item.Logger;

namespace Item.Ralvitia.ObjectService
{
    #region UDP_Server
    public class UDP_Server
    {
        /// <summary>
        /// Connected send socket, so Send needs no address; replaced by OpenSendSocket and set to
        /// null by CloseSendSocket.
        /// </summary>
        Socket SendSocket = null;
        /// <summary>
        /// Pending outgoing packages; filled by SendData and emptied by the network thread, both
        /// only while holding QueueLock.
        /// </summary>
        Queue<byte[]> QueuedCommands = new Queue<byte[]>();
        private readonly object QueueLock = new object();

        Socket ReceiveSocket = null;
        IPEndPoint SendEP = null;
        IPEndPoint ReceiveEP = null;

        /// <summary>
        /// Copied from OpenConnection's arguments and read by the network thread and SendData; they
        /// stay set even when opening the matching socket failed.
        /// </summary>
        bool ReceiveActive = false;
        bool SendActive = false;

        /// <summary>
        /// Set when the loop gives up after too many failures, which makes IsRunning report false
        /// until the next OpenConnection clears it.
        /// </summary>
        bool PermanentError = false;
        private Thread NetworkThread = null;
        /// <summary>
        /// Volatile so the network thread sees a stop request made from another thread.
        /// </summary>
        private volatile bool Closing = false;
        
        /// <summary>
        /// Raised by open, close, send and receive failures and reset to zero by each successful
        /// send or receive; more than MaxFailedAttempts in a row ends the network thread.
        /// </summary>
        private int FailedAttempts = 0;
        private int MaxFailedAttempts = 50;

        //* events
        public event EventHandler<LogMessageEventArgs> OnLogMessage;
        public event EventHandler<UDPReadMessageArgs> OnDataReceived; 
        
        //* constructor
        //************************************
        public UDP_Server(bool Receive, string ReceiveHost, int ReceivePort, bool Send, string SendHost, int SendFromPort, int SendToPort)
        {
            // Opens at once; an exception from OpenConnection leaves the constructor.
            OpenConnection(Receive, ReceiveHost, ReceivePort, Send, SendHost, SendFromPort, SendToPort);
        }
        //************************************
        public UDP_Server()
        {
        }

        //* start communications with Receive and/or Send UDP connections
        //************************************
        public void OpenConnection(bool Receive, string ReceiveHost, int ReceivePort, bool Send, string SendHost, int SendFromPort, int SendToPort)
        {
            try
            {
                // Ask an earlier thread to stop and wait for it to exit, so it neither runs on
                // beside the new one nor closes the new sockets as it ends.
                if (this.NetworkThread != null)
                {
                    this.Closing = true;
                    try { this.NetworkThread.Join(); }
                    catch (Exception) { }
                }

                // The open helpers log and count their own failures instead of throwing, so a bad
                // host or port still lets the thread start.
                if (Receive)
                    OpenReceiveSocket(ReceiveHost, ReceivePort);

                if (Send)
                    OpenSendSocket(SendHost, SendFromPort, SendToPort, 100);

                this.ReceiveActive = Receive;
                this.SendActive = Send;

                if (this.SendActive || this.ReceiveActive)
                {
                    // Closing is cleared only after any old thread has exited, so the stop request
                    // cannot be lost by the new thread or left set for it.
                    this.Closing = false;
                    this.PermanentError = false;
                    this.NetworkThread = new Thread(this.SendLoop);
                    this.NetworkThread.Name = "UDP_Server";
                    this.NetworkThread.Start();
                }
            }
            catch (Exception Ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs()
                    {
                        Message = "[UDP Server] Exception on opening: " + Ex.Message,
                        Exception = Ex,
                        EventType = LogType.Error
                    });
                throw Ex;
            }
        }

        //* stop
        //************************************
        public void CloseConnection()
        {
            this.Closing = true;
            lock (this.QueueLock)
                Monitor.Pulse(this.QueueLock);

            if (this.NetworkThread != null)
            {
                // Wait for the thread to finish before closing the sockets here; a thread still
                // running would see Closing cleared by the next OpenConnection.
                this.NetworkThread.Join();
                this.NetworkThread = null;
            }

            CloseReceiveSocket();
            CloseSendSocket();

        }

        //* queue data for outgoing transmission
        //************************************
        public void SendData(byte[] package)
        {
            // A full queue of 100 packages, or a server not opened for sending, drops the package
            // without any message.
            if (this.SendActive && this.QueuedCommands.Count < 100)
                lock (this.QueueLock)
                {
                    this.QueuedCommands.Enqueue(package);
                }
        }

        //* convenience function for queueing a string for transmission
        //************************************
        public void SendData(string package)
        {
            if (this.SendActive && this.QueuedCommands.Count < 100)
            {
                try
                {
                    // ASCII encoding turns each character outside the ASCII range into a
                    // replacement byte.
                    byte[] cmd = Encoding.ASCII.GetBytes(package);

                    lock (this.QueueLock)
                    {
                        this.QueuedCommands.Enqueue(cmd);
                    }
                }
                catch (Exception Ex)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs() { 
                            Message = "[UDP Server] Exception sending string: '" + package + "'. " + Ex.Message,
                            Exception = Ex, 
                            EventType = LogType.Warn 
                        });
                }
            }
        }

        //* see if queued data is being processed
        //************************************
        public bool IsRunning
        {
            get
            {
                // True only while a socket exists, the network thread is alive and the loop has
                // not given up.
                if (this.SendSocket != null || this.ReceiveSocket != null)
                    if(this.NetworkThread.IsAlive)
                        return !this.PermanentError;

                return false;
            }
        }

        #region Socket Management

        //* prepare to transmit
        //************************************
        void OpenSendSocket(string mcastGroup, int SourcePort, int DestinationPort, int ttl)
        {
            try
            {
                CloseSendSocket();

                this.SendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Address reuse lets other sockets, such as a receiver in the same process, bind
                // the same port.
                this.SendSocket.ExclusiveAddressUse = false;
                this.SendSocket.MulticastLoopback = true;
                this.SendSocket.SendBufferSize = 65000;
                this.SendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                this.SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                IPEndPoint sourceEP = new IPEndPoint(IPAddress.Any, SourcePort);
                this.SendSocket.Bind(sourceEP);
                // The caller passes 100 as the multicast time-to-live.
                this.SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);

                // Only this exact text selects broadcast; other broadcast forms go through the
                // unicast or multicast path below.
                if (mcastGroup == "255.255.255.255") //* broadcast
                {
                    SendSocket.EnableBroadcast = true;
                    SendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    IPEndPoint targetEndPoint = new IPEndPoint(IPAddress.Broadcast, DestinationPort);
                    this.SendSocket.Connect(targetEndPoint);
                }
                else
                {
                    this.SendEP = NetHelper.ParseEndpoint(mcastGroup, DestinationPort);

                    int mcastFirstByte = 0;
                    try { mcastFirstByte = int.Parse(mcastGroup.Substring(0, mcastGroup.IndexOf('.'))); }
                    catch { mcastGroup = "127.0.0.1"; }
                    if (mcastFirstByte >= 224 && mcastFirstByte <= 239)
                    {
                        this.SendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(this.SendEP.Address));
                    }
                    this.SendSocket.Connect(this.SendEP);
                }

                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] sending on: {0} Port: {1} TTL: {2}", mcastGroup, DestinationPort.ToString(), ttl.ToString()) });

            }
            catch (Exception Ex)
            {
                // Failures are counted here, before the thread starts, so they count toward the
                // network thread's limit.
                FailedAttempts++;
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] error sending: {0} Port: {1} - {2}", mcastGroup, DestinationPort.ToString(), Ex.Message), Exception = Ex });
            }
        }

        //* prepare to listen
        //************************************
        void OpenReceiveSocket(string mcastGroup, int mcastPort)
        {
            try
            {
                CloseReceiveSocket();
                // Binds to every local interface on the given port; the group decides only which
                // multicast traffic is joined.
                ReceiveEP = new IPEndPoint(IPAddress.Any, mcastPort);

                this.ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                this.ReceiveSocket.ExclusiveAddressUse = false;
                this.ReceiveSocket.MulticastLoopback = true;
                this.ReceiveSocket.ReceiveBufferSize = 65000;

                this.ReceiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Reuse must be set before Bind to share the port with other sockets.
                this.ReceiveSocket.Bind(this.ReceiveEP);

                if (mcastGroup == "255.255.255.255") //* broadcast
                {
                    ReceiveSocket.EnableBroadcast = true;
                    ReceiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                }
                else
                {
                    int mcastFirstByte = 0;
                    try { mcastFirstByte = int.Parse(mcastGroup.Substring(0, mcastGroup.IndexOf('.'))); }
                    catch { mcastGroup = "127.0.0.1"; }
                    if (mcastFirstByte >= 224 && mcastFirstByte <= 239)
                    {
                        // Joining with IPAddress.Any as the local address lets the operating
                        // system choose the interface.
                        IPAddress mcastIP = NetHelper.ParseEndpoint(mcastGroup).Address;

                        this.ReceiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(mcastIP, IPAddress.Any));
                    }
                }

                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] receiving on: {0} Port: {1}", mcastGroup, mcastPort.ToString()) });
            }
            catch (Exception Ex)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = String.Format("[UDPServer] error receiving: {0} Port: {1} - {2}", mcastGroup, mcastPort.ToString(), Ex.Message), Exception = Ex });
            }
        }

        void CloseSendSocket()
        {
            try
            {
                if (this.SendSocket != null)
                {
                    // Logged before Close so the message is sent even if Close throws.
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] closed UDP sender" });

                    this.SendSocket.Close();
                    this.SendSocket = null;
                }
            }
            catch (Exception Ex)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] Exception on stopping sender: " + Ex.Message, Exception = Ex });
            }
        }

        void CloseReceiveSocket()
        {
            try
            {

                if (this.ReceiveSocket != null)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] closed UDP receiver" });

                    this.ReceiveSocket.Close();
                    this.ReceiveSocket = null;
                }

            }
            catch (Exception Ex)
            {
                FailedAttempts++;
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] Exception on stopping receiver: " + Ex.Message, Exception = Ex });
            }
        }
        #endregion

        #region Thread functions
        //* send and receive data
        //************************************
        private void SendLoop()
        {            
            //* setup UDP-receiving socket
            byte[] receiveBuffer = null;
            byte[] queueBuf = null;
            int readBytes = 0;

            if (this.ReceiveSocket != null)
            {
                // A short timeout keeps a blocking ReceiveFrom from holding up the sending half
                // and the Closing check.
                this.ReceiveSocket.ReceiveTimeout = 100;
                // One buffer is reused for every datagram, sized from the socket's receive buffer
                // size.
                receiveBuffer = new byte[this.ReceiveSocket.ReceiveBufferSize];
            }
            // Filled in by each ReceiveFrom with the sender's address and port; reused across
            // iterations.
            EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            //* repeat until closing
            while (!this.Closing)
            {
                // Checked at the top of each pass; the counter is reset so a later OpenConnection
                // starts from zero.
                if (this.FailedAttempts > MaxFailedAttempts)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs() { Message = "[UDPServer] I have given up after " + MaxFailedAttempts.ToString() + " attempts", EventType = LogType.Warn, ReportToUser = true });

                    this.FailedAttempts = 0;
                    this.PermanentError = true;
                    break;
                }

                try
                {
                    //* do reading
                    if (this.ReceiveActive && this.ReceiveSocket != null)
                    {
                        try
                        {
                            // Reading only when data is waiting keeps the loop from blocking on an
                            // empty socket.
                            if (this.ReceiveSocket.Available > 0)
                            {
                                // Datagrams longer than the buffer raise a SocketException, which
                                // the catch below ignores.
                                readBytes = this.ReceiveSocket.ReceiveFrom(receiveBuffer, ref remoteEP);
                                this.FailedAttempts = 0;
                            }
                        }
                        catch (SocketException) { }
                        catch
                        {
                            this.FailedAttempts++;
                            if (this.FailedAttempts > MaxFailedAttempts)
                                break;
                        }

                        //* report incoming data
                        if (readBytes > 0)
                        {
                            if (this.OnDataReceived != null)
                            {
                                // The copy has the exact datagram length and does not change when
                                // the shared buffer is refilled on the next pass.
                                byte[] package = new byte[readBytes];
                                Buffer.BlockCopy(receiveBuffer, 0, package, 0, readBytes);
                                // Handlers run on the network thread, so a slow handler delays
                                // both receiving and sending.
                                this.OnDataReceived(this, new UDPReadMessageArgs(package, (IPEndPoint)remoteEP));
                            }
                            // Cleared so the same datagram is not reported again on a pass with
                            // nothing to read.
                            readBytes = 0;
                        }
                    }

                    //* do sending
                    if (this.SendActive && this.SendSocket != null)
                    {
                        // The lock is held while the whole queue is sent, so SendData callers wait
                        // until the queue is drained.
                        lock (this.QueueLock)
                        {
                            while (this.QueuedCommands.Count != 0)
                            {
                                // The package leaves the queue before sending, so a failed send
                                // drops it rather than retrying it.
                                queueBuf = this.QueuedCommands.Dequeue();

                                try
                                {
                                    this.SendSocket.Send(queueBuf, queueBuf.Length, SocketFlags.None);
                                    this.FailedAttempts = 0;
                                }
                                catch
                                {
                                    this.FailedAttempts++;
                                    // This break ends only the draining; the rest stays queued and
                                    // the check at the top of the main loop then gives up.
                                    if (this.FailedAttempts > MaxFailedAttempts)
                                        break;
                                }
                            }
                        }
                    }
                }
                catch { this.FailedAttempts++; }
            }

            //* stop sending and receiving
            CloseReceiveSocket();
            // Runs whether the loop ended by Closing or by giving up, so the sockets are always
            // released on the thread's exit.
            CloseSendSocket();
        }
        #endregion
    }
    #endregion


}
