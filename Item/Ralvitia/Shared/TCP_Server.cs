using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Item.Ralvitia.Shared
{
    /// <summary>
    /// Provides a high performance expandable TCP server.
    /// </summary>
    public class TCP_Server
    {
        #region Events
        /// <summary>
        /// Triggers on a producer socket received event.
        /// </summary>
        public event EventHandler<TCPReadMessageArgs> OnDataReceived;
        /// <summary>
        /// Triggers on a producer socket sent event.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnDataSent;
        /// <summary>
        /// Triggers on a producer socket connect event.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnClientConnect;
        /// <summary>
        /// Triggers on a producer socket disconnect event.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnClientDisconnect;
        /// <summary>
        /// Triggers with event driven notifications.
        /// </summary>
        public event EventHandler<Logger.LogMessageEventArgs> OnLogMessage;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the local port the server uses for accepting clients.
        /// </summary>
        public int Port
		{
			get { return m_Port; }
			set { m_Port = value; }
		}
		/// <summary>
		/// Gets or sets the maximum connections the server will accept
		/// with the current hardware.
		/// </summary>
		public int MaxConnections
		{
			get { return m_MaxConn; }
			set
			{
				m_MaxConn = value;
				// Values below 1 are clamped to 1, so the server can always take at least one
				// client and Listen never gets a zero or negative backlog.
				if (m_MaxConn < 1)
				{
					m_MaxConn = 1;
				}
			}
		}
		/// <summary>
		/// Gets or sets a value indicating if the server will do
		/// additional processing to accept a client.
		/// </summary>
		public bool AcceptEnabled
		{
			get { return m_AcceptEnabled; }
			set { m_AcceptEnabled = value; }
		}
		/// <summary>
		/// Gets the current connections active on the server.
		/// </summary>
		public int CurrentConnections
		{
			get { return clients.Count;	}
		}
		/// <summary>
		/// Gets or sets the local IP address the server will use to
		/// accept client connections.
		/// </summary>		
    	public IPAddress IPAddress
    	{
    	    get { return m_IPAddress; }
    	    set { m_IPAddress = value; }
    	}
		/// <summary>
		/// Retrieves a bool value indicating if this server's listener is started.
		/// </summary>
		/// <value><c>true</c> if this instance is started; otherwise, <c>false</c>.</value>
		public bool IsStarted
        {
            get
            {
                // True while the listener is bound, and also after StopServer-free shutdown paths
                // leave clients behind with no listener.
                if ((listener == null && CurrentConnections == 0) || (listener != null && !listener.IsBound))
                {
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region Globals
        private int m_Port;
        private Socket listener;
        private IPAddress m_IPAddress = IPAddress.Any;
		/// <summary>
		/// System Maximum Connections defaulted to 100.
		/// </summary>
		private int m_MaxConn = 100;
		/// <summary>
		/// Whether or not to accept new connections.
		/// </summary>
		private bool m_AcceptEnabled = true;
		/// <summary>
		/// Collected clients from the server; accepts, client disconnects and sends reach it from
		/// different threads.
		/// </summary>
		private ConcurrentDictionary<int, TCP_Client> clients = new ConcurrentDictionary<int, TCP_Client>();
        #endregion

        #region Server Main
        public TCP_Server(bool _AcceptEnabled, int _Port)
        {
            m_Port = _Port;
            m_AcceptEnabled = _AcceptEnabled;
        }

		/// <summary>
		/// Starts the server listening with the parameters.
		/// </summary>
		public void StartServer()
        {
            try
            {
                if (m_Port < 1)
				{
					OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Invalid port", EventType = Logger.LogType.Error});
                    throw new Exception("[TCP Server] Invalid port.");
                }

                // The listener is reused if present; calling StartServer twice binds it again,
                // which throws and is rethrown to the caller.
                if (listener == null) { listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); }

                listener.Bind(new IPEndPoint(m_IPAddress, m_Port));
                // MaxConnections doubles as the pending-connection backlog here and as the client
                // limit in BeginAccept.
                listener.Listen(m_MaxConn);

                listener.BeginAccept(new AsyncCallback(BeginAccept), listener);

				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Listening for clients on port: " + m_Port, EventType = Logger.LogType.Success });
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Exception on opening: " + e.Message, Exception = e, EventType = Logger.LogType.Error});
				// Rethrowing with "throw e" resets the stack trace the caller sees to this line.
				throw e;
			}
		}

		/// <summary>
		/// Stops the server listening and disconnects all clients.
		/// </summary>
		public void StopServer()
        {
            try
            {
                if (listener != null)
                {
                    // The listener is nulled before clients are dropped so the pending accept
                    // callback sees null and stops re-arming.
                    listener.Close();
                    listener = null;
                    Disconnect();
                    OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Stopped listening for clients.", EventType = Logger.LogType.Success});
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Exception on stopping: " + e.Message, Exception = e, EventType = Logger.LogType.Warn});
				throw e;
			}
		}

		/// <summary>
		/// Disconnect the client at the specified index.
		/// </summary>
		/// <param name="socket_id">Socket identifier.</param>
		public void Disconnect(int socket_id)
        {
            try
            {
                // IDs are handed out from 0 upward, so an ID at or above MaxConnections is
                // ignored; this check also appears in every per-client method below.
                if (socket_id < m_MaxConn) // Control client processing
                {
                    if (clients.ContainsKey(socket_id) && clients[socket_id].IsConnected)
                    {
                        // Removal from the list happens in TCP_Server_OnDisconnectSocket when the
                        // client raises its disconnect event.
                        clients[socket_id].Disconnect();
                    }
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
		}

		/// <summary>
		/// Disconnects all but the listener connections.
		/// </summary>
		public void Disconnect()
        {
            try
            {
                // A copy is iterated because each Disconnect raises an event that removes the
                // client from the list.
                foreach (TCP_Client c in clients.Values.ToArray())
                {
                    if (c.IsConnected)
                    {
                        c.Disconnect();
                    }
                }

                // Clears any entries whose clients were already not connected and so raised no
                // event.
                clients.Clear();
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
		}

		/// <summary>
		/// Upgrades a client at the specified index to a WebSocket.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		public void UpgradeToWebSocket(int SocketID)
        {
            try
            {
                if (SocketID < m_MaxConn)
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        clients[SocketID].IsWebSocket = true;
                    }
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
		}

		/// <summary>
		/// Downgrades a client at the specified index from a WebSocket to a TCP socket.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		public void DowngradeFromWebSocket(int SocketID)
        {
            try
            {
                if (SocketID < m_MaxConn)
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        clients[SocketID].IsWebSocket = false;
                    }
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
		}

		/// <summary>
		/// Checks if a client at the specified index is running as a WebSocket.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		public bool IsWebSocket(int SocketID)
        {
            try
            {
                if (SocketID < m_MaxConn)
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        return clients[SocketID].IsWebSocket;
                    }
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
			return false;
        }

        /// <summary>
		/// Sends the message to all clients connected as a binary array without the WebSocket header, telnet can be crazy.
		/// </summary>
        public void SendDataToAll(byte[] package)
        {
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected)
                {
                    c.Send(package);
                }
            }
        }

		/// <summary>
		/// Sends the string message to all clients connected without the WebSocket header, telnet can be crazy.
		/// </summary>
		/// <param name="Message">Message.</param>
        public void SendDataToAll(string Message)
        {
            // "\r\n" is appended so line-based clients such as telnet see one line per message.
            var package = Encoding.ASCII.GetBytes(Message + "\r\n");
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected)
                {
                    c.Send(package);
                }
            }
        }

		/// <summary>
		/// Sends messages to all clients connected according to whether or not they are running as a WebSocket or TCP socket.
		/// </summary>
		/// <param name="PlainMessage">Plain message.</param>
		/// <param name="MaskedPackage">Masked package.</param>
        public void SendDataToAll(string PlainMessage, byte[] MaskedPackage)
        {
            var package = Encoding.ASCII.GetBytes(PlainMessage + "\r\n");
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected)
                {
                    // WebSocket clients receive the caller's prebuilt frame as is; no framing is
                    // done here.
                    if (c.IsWebSocket)
                    {
                        c.Send(MaskedPackage);
                    }
                    else
                    {
                        c.Send(package);
                    }
                }
            }
        }

		/// <summary>
		/// Sends the data to a binary array to the client at the specified index without the WebSocket header, telnet can be crazy.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		/// <param name="package">Package.</param>
        public void SendData(int SocketID, byte[] package)
        {
            try
            {
                if (SocketID < m_MaxConn) // Control client processing
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        clients[SocketID].Send(package);
                    }
                }
            }
            catch (Exception e)
            {
                OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error });
            }
        }

		/// <summary>
		/// Sends the string message to the client at the specified index without the WebSocket header, telnet can be crazy.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		/// <param name="Message">Message.</param>
        public void SendData(int SocketID, string Message)
        {
            // Encoded outside the try, so a null Message throws to the caller instead of being
            // logged.
            var package = Encoding.ASCII.GetBytes(Message + "\r\n");
            try
            {
                if (SocketID < m_MaxConn) // Control client processing
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        clients[SocketID].Send(package);
                    }
                }
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
		}

		/// <summary>
		/// Sends the plain message if it is a TCP socket and the masked package if it is a WebSocket to the client at the specified index.
		/// </summary>
		/// <param name="SocketID">Socket identifier.</param>
		/// <param name="PlainMessage">Plain message.</param>
		/// <param name="MaskedPackage">Masked package.</param>
        public void SendData(int SocketID, string PlainMessage, byte[] MaskedPackage)
        {
            var package = Encoding.ASCII.GetBytes(PlainMessage + "\r\n");
            try
            {
                if (SocketID < m_MaxConn) // Control client processing
                {
                    if (clients.ContainsKey(SocketID) && clients[SocketID].IsConnected)
                    {
                        if (clients[SocketID].IsWebSocket)
                        {
                            clients[SocketID].Send(MaskedPackage);
                        }
                        else
                        {
                            clients[SocketID].Send(package);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error });
            }
        }
        #endregion

        #region Socket Helpers
        private void DisconnectSocket(Socket socket)
		{
			try
			{
				// A socket that is not connected is only closed.
				if (socket.Connected == false)
				{
					return;
				}

				socket.Shutdown(SocketShutdown.Both);
				System.Threading.Thread.Sleep(10);
				socket.Close();
			}
			catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
			finally
			{
				socket.Close();
			}
        }
		#endregion

		#region Support Methods
        private void BeginAccept(IAsyncResult ar)
        {
            // Guard for the callback that fires when StopServer closes the listener; the handle is
            // -1 once closed.
            if (listener == null || listener.Handle.ToInt32() == -1)
				return;

			try
            {
                Socket client = listener.EndAccept(ar);

				// Disconnect the first matching address as it may not have been cleaned upon last disconnect.
				foreach (TCP_Client clientc in clients.Values)
				{
					// A client whose peer just closed may be mid-disconnect: Mono then refuses its
					// endpoint, and it is null once cleared. Such a client is stale too, and reading
					// its endpoint must not abort this accept.
					EndPoint old = null;
					try { old = clientc.RemoteEndPoint; } catch (Exception) { }
					if (old == null || (old as IPEndPoint).Address.ToString()
						== (client.RemoteEndPoint as IPEndPoint).Address.ToString())
					{
						clientc.Disconnect();
						break;
					}
				}

				// The full-server check runs after the same-host disconnect, which may already
				// have freed a slot.
				if (clients.Count >= m_MaxConn)
				{
					OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Denied client connect: server full.", EventType = Logger.LogType.Warn});
					DisconnectSocket(client);
					return;
				}
				else if (!m_AcceptEnabled)
				{
					OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] Denied client connect: server does not accept at this time.", EventType = Logger.LogType.Warn});
					DisconnectSocket(client);
					return;
				}
				else
				{
					// Loop through all possible clients to find one that is open.
					for (int p = 0; p < int.MaxValue; ++p)
					{
						if (!clients.ContainsKey(p))
						{
							try
							{
								clients.TryAdd(p, new TCP_Client(client, p));
							}
							catch(Exception e)
							{
								// A failure while the listener is still open goes to the outer
								// catch; after StopServer the socket is closed and the accept ends.
								if (listener != null)
								{
									throw e;
								}
								DisconnectSocket(client);
								return;
							}
							// Receiving starts only once the handlers are attached, so no first
							// data is missed.
							clients[p].OnDataReceived += TCP_Server_OnReadSocket;
							clients[p].OnDataSent += TCP_Server_OnSentSocket;
							clients[p].OnClientDisconnect += TCP_Server_OnDisconnectSocket;
							// The sender is the new TCP_Client, which lets handlers reach its ID
							// and endpoint directly.
							OnClientConnect?.Invoke(clients[p], new TCPEventArgs(null, p, clients[p].RemoteEndPoint));
							clients[p].StartReceiving();
							break;
						}
					}
				}
            }
            catch(Exception e)
			{
				OnLogMessage?.Invoke(this, new Logger.LogMessageEventArgs() { Message = "[TCP Server] " + e.Message, Exception = e, EventType = Logger.LogType.Error});
			}
			finally
            {
                // Re-armed in finally so one failed accept does not stop the server from accepting
                // further clients; after StopServer the listener is closed or null here, and then
                // no accept is re-armed.
                try
                {
                    listener.BeginAccept(new AsyncCallback(BeginAccept), listener);
                }
                catch (Exception) { }
            }
        }

        private void TCP_Server_OnDisconnectSocket(object sender, TCPEventArgs e)
        {
            if (clients.ContainsKey(e.SocketID))
            {
                // Frees the ID so the next accepted client can take it.
                clients.TryRemove(e.SocketID, out TCP_Client gone);
            }

            OnClientDisconnect?.Invoke(sender, e);
        }

        private void TCP_Server_OnReadSocket(object sender, TCPReadMessageArgs e)
        {
            OnDataReceived?.Invoke(sender, e);
        }

        private void TCP_Server_OnSentSocket(object sender, TCPEventArgs e)
        {
            OnDataSent?.Invoke(sender, e);
        }
		#endregion
	}
}
