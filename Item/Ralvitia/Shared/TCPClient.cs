using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Item.Ralvitia.Shared
{
	/// <summary>
	/// This class is used by TCP_Client to provide information about a transmission
	/// about to take place, a reception, or a closing on the TCP_Client.
	/// </summary>
	public class TCPEventArgs : EventArgs
    {
        int m_Socket;
        private string m_Data = "";
        private EndPoint m_EndPoint;

        public TCPEventArgs(string message_data, int socket_id, EndPoint endpoint)
        {
            m_Data = message_data;
            m_Socket = socket_id;
            m_EndPoint = endpoint;
        }

        public string Message { get { return m_Data; } }
        public int SocketID { get { return m_Socket; } }
        public EndPoint Endpoint { get { return m_EndPoint; } }
    }

    /// <summary>
    /// This class is used by TCP_Client to provide information about an incoming
    /// transmission on the TCP_Client.
    /// </summary>
    public class TCPReadMessageArgs : EventArgs
    {
        int m_Socket;
        private byte[] m_Data;
        private EndPoint m_EndPoint;

        public TCPReadMessageArgs(byte[] message_data, int socket_id, EndPoint endpoint)
        {
            m_Data = message_data;
            m_Socket = socket_id;
            m_EndPoint = endpoint;
        }

        public byte[] Message { get { return m_Data; } }
        public int SocketID { get { return m_Socket; } }
        public EndPoint Endpoint { get { return m_EndPoint; } }
    }

    /// <summary>
    /// The TCP_Client class provides methods for connecting and transmitting or 
    /// receiving data over a TCP socket.
    /// </summary>
    public class TCP_Client
    {
		/// <summary>
		/// Retrieves a boolean value for the state of the connection to the TCP socket.
		/// Do not use this to check for a disconnection.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if (m_SockClient == null) { return false; }
				else { return m_SockClient.Connected; }
			}
		}

		/// <summary>
		/// Retrieves the remote endpoint on this socket connection.
		/// </summary>
		/// <value>The remote endpoint.</value>
		public EndPoint RemoteEndPoint
		{
			get
			{
				if (m_SockClient != null)
				{
					return m_SockClient.RemoteEndPoint;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Determines if this client socket is a WebSocket upgraded from <see cref="TCP_Server.UpgradeToWebSocket(int)"/>
		/// </summary>
		public bool IsWebSocket { get; set; }

		/// <summary>
		/// Occurs when socket data is received.
		/// </summary>
		public event EventHandler<TCPReadMessageArgs> OnDataReceived;

		/// <summary>
		/// Occurs when socket data is sent.
		/// </summary>
		public event EventHandler<TCPEventArgs> OnDataSent;

		/// <summary>
		/// Occurs on disconnection.
		/// </summary>
		public event EventHandler<TCPEventArgs> OnClientDisconnect;

        /// <summary>
        /// Occurs with event driven notifications.
        /// </summary>
        public event EventHandler<Logger.LogMessageEventArgs> OnLogMessage;

        /// <summary>
        /// The ID of the current TCP_Client instance.
        /// </summary>
        public int ID { get { return m_ID; } }

        private int m_ID;
        private byte[] m_Buffer;
        private Socket m_SockClient;
        private IAsyncResult m_LastSend;
        private object SocketLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TCP_Client"/> class.
        /// </summary>
        /// <param name="client">Client.</param>
        /// <param name="id">Identifier.</param>
        public TCP_Client(Socket client, int id)
        {
            m_ID = id;
            // The receive buffer matches the accepted socket's own receive buffer size, so one
            // read never exceeds what the socket holds at once.
            m_Buffer = new byte[client.ReceiveBufferSize];
            lock (SocketLock)
            {
                m_SockClient = client;
                m_SockClient.NoDelay = true;
            }
        }

        /// <summary>
        /// Starts receiving on an accepted socket; called once the handlers are attached, so no
        /// data that arrives first is missed.
        /// </summary>
        public void StartReceiving()
        {
            lock (SocketLock)
            {
                m_SockClient.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(BeginReceive), m_SockClient);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TCP_Client"/> class.
        /// </summary>
        /// <param name="id">Identifier.</param>
        public TCP_Client(int id)
        {
            m_SockClient = null;
            m_ID = id;
            // No socket exists yet; Connect replaces this buffer with one sized to the new socket.
            m_Buffer = new byte[65535];
        }

        /// <summary>
        /// Connect the TCP_Client to the specified ip and port. If the client is
        /// already connected it will attempt to disconnect and reconnect.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="ip">IP.</param>
        /// <param name="port">Port.</param>
        public void Connect(int id, string ip, int port)
        {
            m_ID = id;
            Connect(ip, port);
        }

        /// <summary>
        /// Connect the TCP_Client to the specified ip and port. If the client is
        /// already connected it will attempt to disconnect and reconnect.
        /// </summary>
        /// <param name="ip">Ip.</param>
        /// <param name="port">Port.</param>
        public void Connect(string ip, int port)
        {
            lock (SocketLock)
            {
                // Silent so that reconnecting does not raise OnClientDisconnect for the socket
                // being replaced.
                if (m_SockClient != null) { Disconnect(true); }
                m_SockClient = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                m_Buffer = new byte[m_SockClient.ReceiveBufferSize];

                try
                {
                    // Connect blocks while the lock is held, so Send, Disconnect and receive
                    // callbacks wait until it succeeds or fails; a failure is only logged, and
                    // m_SockClient keeps the unconnected socket.
                    m_SockClient.Connect(ip, port);
                    // The socket is passed as state so the callback ends the receive on that
                    // socket even if m_SockClient has since been replaced.
                    m_SockClient.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(BeginReceive), m_SockClient);
                    OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs()
                    {
                        Message = "[TCP Client] Connected to server [" + m_ID + "]: " + ip + ":" + port,
                        EventType = Logger.LogType.Success
                    });
                }
                catch (Exception e)
                {
                    OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs()
                    {
                        Message = "[TCP Client] Could not connect to server [" + m_ID + "]: " + e.Message,
                        Exception = e,
                        EventType = Logger.LogType.Error
                    });
                }
            }
        }

        /// <summary>
        /// Disconnect the TCP_Client from the remote client and raise the
        /// disconnect event.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(false);
        }

		/// <summary>
		/// Disconnect the TCP_Client from the remote client.
		/// </summary>
		/// <param name="silent">If set to <c>true</c> the discocnnect will not
		/// raise an event.</param>
		public void Disconnect(bool silent)
        {
            lock (SocketLock)
            {
                if (m_SockClient == null)
                {
                    return;
                }

                // The endpoint is read before Close, because RemoteEndPoint can no longer be read
                // once the socket is closed; Mono also refuses it once the peer is gone, and the
                // event then carries no endpoint.
                EndPoint remoteEP = null;
                try { remoteEP = m_SockClient.Connected ? m_SockClient.RemoteEndPoint : null; } catch (Exception) { }
                TCPEventArgs arg = new TCPEventArgs(null, m_ID, remoteEP);

                try
                {
                    if (m_SockClient.Connected)
                    {
                        // A send begun just before, such as the answer to a peer that sent its
                        // request and then closed its side, is let out before Shutdown cuts it off.
                        m_LastSend?.AsyncWaitHandle.WaitOne(1000);
                        m_SockClient.Shutdown(SocketShutdown.Both);
                        // Short pause after Shutdown to give pending outgoing data a chance to
                        // leave before Close.
                        Thread.Sleep(10);
                        m_SockClient.Close();
                        OnLogMessage?.Invoke(this, 
                            new Logger.LogMessageEventArgs() { Message = "[TCP Client] Disconnected from server [" + m_ID + "]" });
                    }
                }
                catch (Exception) { }

                // Closed and cleared even when the socket was already disconnected or Shutdown
                // threw, so no handle is left open and a second call returns early and never
                // raises the event twice.
                m_SockClient.Close();
                m_SockClient = null;
                // Raised while still holding the lock; a handler that calls back into this client
                // runs on the same thread and re-enters the lock.
                if (!silent) { OnClientDisconnect?.Invoke(this, arg); }
            }
        }

		/// <summary>
		/// Send the specified buffer over the connected TCP socket.
		/// </summary>
		/// <param name="value">Value.</param>
		public void Send(byte[] value)
        {
            lock (SocketLock)
            {
                try
                {
                    if (m_SockClient != null && m_SockClient.Connected)
                    {
						// Only the start of the send is guarded; its completion arrives in
						// SendData, where failures also disconnect.
						m_LastSend = m_SockClient.BeginSend(value, 0, value.Length, SocketFlags.None, new AsyncCallback(SendData), m_SockClient);
                    }
				}
				catch (SocketException)
				{
					Disconnect();
				}
				catch (Exception e)
				{
					OnLogMessage?.Invoke(this, 
						new Logger.LogMessageEventArgs() { Message = "[TCP Client] Send failed on [" + m_ID + "]: " + e.Message, Exception = e, EventType = Logger.LogType.Error });
					Disconnect();
				}
			}
		}

		/// <summary>
		/// Sends the string over the connected TCP socket.
		/// </summary>
		/// <param name="message">Message.</param>
		public void Send(string message)
        {
            lock (SocketLock)
            {
                try
                {
                    if (m_SockClient != null && m_SockClient.Connected)
                    {
                        // ASCII encoding turns every character above 127 into '?', so non-ASCII
                        // text is not sent as written.
                        byte[] buffer = Encoding.ASCII.GetBytes(message);
                        m_LastSend = m_SockClient.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendData), m_SockClient);
                    }
                }
                catch (SocketException)
                {
                    Disconnect();
                }
                catch (Exception e)
                {
                    OnLogMessage?.Invoke(this, 
                        new Logger.LogMessageEventArgs() { Message = "[TCP Client] Send failed on [" + m_ID + "]: " + e.Message, Exception = e, EventType = Logger.LogType.Error });
                    Disconnect();
                }
            }
        }

        private void SendData(IAsyncResult iar)
        {
            lock (SocketLock)
            {
                try
                {
                    Socket remote = (Socket)iar.AsyncState;
                    int sent = remote.EndSend(iar);

                    // The message is a human-readable byte count, not the data itself.
                    OnDataSent?.Invoke(this, new TCPEventArgs("Sent: " + sent.ToString() + " bytes", m_ID, remote.RemoteEndPoint));
                }
                catch
                {
                    if (iar.AsyncState == m_SockClient) { Disconnect(); }
                }
            }
        }

        private void BeginReceive(IAsyncResult ar)
        {
            lock (SocketLock)
            {
                Socket remote = (Socket)ar.AsyncState;

                try
                {
                    // A return of 0 means the peer closed, which disconnects.
                    int recv = remote.EndReceive(ar);
                    if (recv == 0)
                    {
                        if (remote == m_SockClient) { Disconnect(); }
                        return;
                    }
                    if (recv > 0 && OnDataReceived != null)
                    {
                        // The shared buffer is reused by the next receive, so handlers get a copy
                        // sized to exactly the bytes read, for example 12 bytes from a 65535-byte
                        // buffer.
                        byte[] data = new byte[recv];
                        Buffer.BlockCopy(m_Buffer, 0, data, 0, recv);
                        OnDataReceived(this, new TCPReadMessageArgs(data, m_ID, remote.RemoteEndPoint));
                    }

                    // The next receive is queued only after handlers return, so a slow handler
                    // holds up all further reads on this client.
                    remote.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(BeginReceive), remote);
                }
                catch (Exception)
                {
                    // Any failure, including ending a receive on a socket that Disconnect already
                    // closed, lands here; Disconnect returns early if m_SockClient is already
                    // null, and a socket that Connect has since replaced leaves the new one alone.
                    if (remote == m_SockClient) { Disconnect(); }
                }
            }
        }
    }
}
