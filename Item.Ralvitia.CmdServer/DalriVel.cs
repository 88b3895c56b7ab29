/*
 * Runs a line-based text command server over TCP, optionally upgraded to WebSocket, that drives
 * motion controllers through IObjectService instances. Received bytes are unwrapped from WebSocket
 * frames where needed and upper-cased. They are collected per socket until CRLF, and each line
 * then passes the login gate and goes to ExecuteScriptCommand, which parses the arguments and
 * calls a Command_ method. The Command_ methods look controllers up by serial in ObjectServices
 * under ObjectServiceLocker; many are async void, so their results arrive later as lines prefixed
 * with !!. Controller events are pushed to every client, with register changes throttled through
 * the shared Subscriptions list, and ConnectionURL keeps each connected serial's URL so RECONNECT
 * can rebuild a service later.
 */
using Item.Ralvitia.ObjectService;
using Item.Ralvitia.ObjectService.ScriptEngine;
using Item.Ralvitia.Shared;
using Item.Logger;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Item.Ralvitia.CmdServer
{
    /// <summary>
    /// The RALVITIA Command server offers a ASCII based remote control over TCP/IP as well as Websocket. Allows moving and controlling multiple ILMUs.
    /// </summary>
    public class DalriVel : IDisposable
    {
        #region Helpers

        /// <summary>
        /// Subscription record kept in Subscriptions, one per controller serial and com object.
        /// ObjectService_RegisterChanged matches incoming values against it and uses LastUpdated to
        /// throttle broadcasts.
        /// </summary>
        public class SubscriptionRequestEx : SubscriptionRequest
        {
            /// <summary>
            /// UTC time of the last broadcast for this subscription. It starts at
            /// DateTime.MinValue, so the first change after subscribing is always forwarded.
            /// </summary>
            public DateTime LastUpdated;
            /// <summary>
            /// Controller serial the record belongs to. Together with ComObject it forms the lookup
            /// key, so a second SUBSCRIBE for the same pair only changes the interval.
            /// </summary>
            public UInt32 RalvitiaSerial;
        }

        /// <summary>
        /// Decoded header fields and text payload of one client-to-server WebSocket frame, filled
        /// by DecodeWebSocketMessage.
        /// </summary>
        public class WebSocketFrame
        {
            public bool FinFlag;
            public bool RSV1Flag;
            public bool RSV2Flag;
            public bool RSV3Flag;
            /// <summary>
            /// Low four bits of the first byte; 9 is a ping, which the receive handler answers
            /// directly instead of treating it as text.
            /// </summary>
            public int OpCode;
            public bool Masked;
            /// <summary>
            /// Payload length in bytes, after the 16-bit or 64-bit extended length forms have been
            /// resolved.
            /// </summary>
            public int Length;
            /// <summary>
            /// Unmasked payload read as ASCII with CRLF appended, so each frame counts as one
            /// finished command line for the line assembler.
            /// </summary>
            public string Message;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Loaded from DalriVel.config in the constructor. It supplies the listening port, the
        /// default controller address and the login list; a non-empty login list turns the LOGIN
        /// gate on.
        /// </summary>
        private DalriVelConfig Config = null;
        private TCP_Server CommandServer = null;
        /// <summary>
        /// Every controller service created by CONNECT or RECONNECT, whether currently connected or
        /// not. The bulk commands copy it under the lock before awaiting, because C# does not allow
        /// await inside a lock.
        /// </summary>
        private List<IObjectService> ObjectServices = new List<IObjectService>();
       
        /// <summary>
        /// Per-socket state keyed by socket id: the partial line buffer, script entry mode, the
        /// collected script text and the script target serial. Entries are added on connect and
        /// removed on disconnect.
        /// </summary>
        private ConcurrentDictionary<int, SocketInfo> Connections = new ConcurrentDictionary<int, SocketInfo>();
        /// <summary>
        /// UTC time of the last successful LOGIN for each remote endpoint. The receive handler
        /// treats entries older than eight hours as expired.
        /// </summary>
        private Dictionary<EndPoint, DateTime> AccessGranted = new Dictionary<EndPoint, DateTime>();
        /// <summary>
        /// Shared by all clients rather than kept per socket. One subscriber's interval applies to
        /// everyone, and updates go to every connected client.
        /// </summary>
        private List<SubscriptionRequestEx> Subscriptions = new List<SubscriptionRequestEx>();
        /// <summary>
        /// Maps a serial to its connection URL string. ObjectService_Connected writes it, and
        /// RECONNECT reads it to rebuild a controller whose service is gone.
        /// </summary>
        private Dictionary<uint, string> ConnectionURL = new Dictionary<uint, string>();

        /// <summary>
        /// Names reported by VARS. GET and SUBSCRIBE do not check against this list: they accept
        /// any name that parses as ComObjectType, with NAME, ERRORS and MOVEMENTSTATUS handled by
        /// name first.
        /// </summary>
        private List<string> VariableList = new List<string> { "ERRORS", "STATUSWORD", "BETRIEBSART", "MOVEMENTSTATUS", "POSACTUAL", "SPEEDACTUAL", "TORQUEACTUAL", "CURRENTACTUAL", "WIRKLEISTUNGACTUAL", "BLINDSTROMACTUAL", "AXISTYPE", "NAME", "DIGITALINPUTS", "DIGITALOUTPUTS", "TEMPMOTOR", "TEMPLEISTUNG", "TEMPKONDENSATOR", "PRODNOMOTOR", "PRODNOLINEARUNIT", "PRODNOGEARBOX", "PRODNOLIMITSWITCH", "I2TENDSTUFE", "I2TMOTOR", "I2TPFC", "I2TBREMSCHOPPER" };

        /// <summary>
        /// Guards ObjectServices. It is held only for lookups, copies and non-awaiting loops, never
        /// across an await.
        /// </summary>
        private object ObjectServiceLocker = new object();
        /// <summary>
        /// Protects ConnectionURL, which is written from controller event callbacks and read by the
        /// reconnect commands.
        /// </summary>
        private object ConnectionURLLocker = new object();

        /// <summary>
        /// Codes ending in CRLF put the explanation that callers append on a line of its own.
        /// SUCCESS and FAILED have no line end, so callers can append colon-separated fields to
        /// them.
        /// </summary>
        private const string BADREQUEST = "400 BAD REQUEST\r\n";
        private const string SUCCESS = "200 OK";
        private const string NOPERMISSION = "403 NO PERMISSION\r\n";
        private const string FAILED = "503 FAILED";
        private const string GONE = "410 GONE\r\n";
        /// <summary>
        /// Prefix for replies that arrive after an asynchronous controller call or are pushed by
        /// events, so clients can tell them from immediate replies.
        /// </summary>
        private const string ASYNC = "!!";
        /// <summary>
        /// Text sent after HELP, after an empty line and after an unknown command.
        /// </summary>
        private const string COMMANDS = "Commands: HELP LOGIN CONNECT RECONNECT DISCONNECT LIST ENABLE DISABLE REF LIMITS HASERROR ERRORS RESET MOVETO MOVETOMM MOVETOWP MOVEFWD MOVEBACK STOP SUBSCRIBE UNSUBSCRIBE GET VARS SEARCH GETWP SETWP STARTSCRIPT ENDSCRIPT EXECUTE SIGNAL";

        #endregion

        #region Properties

        /// <summary>
        /// Tracks whether StartServer or StopServer was called last. It says nothing about
        /// controller connections.
        /// </summary>
        public bool IsConnected { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Logging is set up first so that errors while reading the config or starting the server
        /// can be logged. The config is opened by a relative name, so it is resolved against the
        /// process working directory. The handlers are attached before StartServer so that no early
        /// client event is missed.
        /// </summary>
        public DalriVel()
        {
            //Init Logging
            Log.Initialize();

            //Get all controllers we are allowed to access, their Logins as well as IP and COM ports where they should be accessable from
            Config = DalriVelConfig.DeserializeFromXML("DalriVel.config");

            //create the basic TCP Server ...
            CommandServer = new TCP_Server(true, Config.CommandServerPort);
            CommandServer.OnClientConnect += CommandServer_OnClientConnect;
            CommandServer.OnClientDisconnect += CommandServer_OnClientDisconnect;
            CommandServer.OnDataReceived += CommandServer_OnDataReceived;
            CommandServer.OnDataSent += CommandServer_OnDataSent;
            CommandServer.OnLogMessage += CommandServer_OnLogMessage;

            StartServer();
        }

        #endregion

        #region ITEM Cleanup

        /// <summary>
        /// Stops the listener first so no new commands arrive while the controllers are shut down.
        /// Each controller is then disabled and disconnected, and the list is emptied.
        /// </summary>
        public void Destroy()
        {
            StopServer();
            lock (ObjectServiceLocker)
            {
                foreach (var n in ObjectServices)
                {
                    // The disable command is started but not awaited before Disconnect is called
                    // on the same service.
                    n.SendDeviceCommandToControllerAsync(RalvitiaCmd.DisableController);
                    n.Disconnect();
                }
                ObjectServices.Clear();
            }
            // Nulled only now: the disconnects above still broadcast through the stopped server.
            CommandServer = null;
            // Marks the instance as disposed, so a later Dispose does not run Destroy a second
            // time.
            disposedValue = true;
        }

        #endregion

        #region Item Start/Stop Commands

        /// <summary>
        /// Always returns true. The null check lets it run after Destroy has cleared CommandServer;
        /// in that case only the flag changes.
        /// </summary>
        public bool StartServer()
        {
            IsConnected = true;
            CommandServer?.StartServer();
            return true;
        }

        /// <summary>
        /// Clears IsConnected and stops the listener. The controller services stay connected.
        /// </summary>
        public void StopServer()
        {
            IsConnected = false;
            CommandServer?.StopServer();
        }

        /// <summary>
        /// Only sleeps 10 ms on the calling thread; all command work happens in the server's event
        /// handlers.
        /// </summary>
        public void Heartbeat()
        {
            System.Threading.Thread.Sleep(10);
        }

        #endregion

        #region Dispose Pattern

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Runs Destroy at most once. A direct Destroy call also sets disposedValue, so a Dispose
        /// that follows it does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposedValue)
            {
                Destroy();
            }
        }

        #endregion
        #endregion
        
        #region Public Commands

        /// <summary>
        /// Move time from rest: accelerate at Accel to Velocity, cruise, and brake to rest. With
        /// CurrentVelocity 0, as its only caller passes, it reduces to Velocity/Accel +
        /// Distance/Velocity. For Velocity 100, Accel 3000 and Distance 300 that is 0.0333 + 3 =
        /// 3.0333. The formula assumes the move is long enough to reach Velocity (300 &gt;=
        /// 100²/3000), and Velocity and Accel must be nonzero.
        /// </summary>
        private static double GetEstimatedTimeToMove(double Velocity, double CurrentVelocity, double Accel, double Distance)
        {
            return
                2.0 * ((Velocity - CurrentVelocity) / Accel)
                + Distance / Velocity - ((Velocity * Velocity) - (CurrentVelocity * CurrentVelocity)) / (Velocity * Accel);
        }

        /// <summary>
        /// Inverse of GetEstimatedTimeToMove for a start velocity of 0. It solves TimeToSpent =
        /// V/Accel + Distance/V for V and takes the smaller root; the sign factor is +1 for a
        /// positive Accel. With Accel 3000 and TimeToSpent 3.0333: Distance 300 gives (9100 -
        /// 8900)/2 = 100, Distance 150 gives about 49.7, and Distance 0 gives 0. Distance must not
        /// exceed Accel·TimeToSpent²/4, otherwise Math.Sqrt yields NaN.
        /// </summary>
        private static double GetNeededVelocity(double TimeToSpent, double CurrentVelocity, double Accel, double Distance)
        {

            return
                CurrentVelocity
                + 0.5 * Accel * TimeToSpent
                - (Math.Abs(Accel) / Accel) * Math.Sqrt(Math.Pow(0.5 * Accel * TimeToSpent + CurrentVelocity, 2.0) - CurrentVelocity * CurrentVelocity - Distance * Accel);
        }

        /// <summary>
        /// Maps the log levels of the server and the controllers onto Log. Success is written as
        /// Info, and any level not listed is dropped.
        /// </summary>
        private void LogEvent(string _Message, LogType _EventType = LogType.Info, Exception ex = null)
        {
            switch (_EventType)
            {
                case LogType.Debug: Log.Debug(_Message, ex); break;
                case LogType.Info: Log.Info(_Message, ex); break;
                case LogType.Success: Log.Info(_Message, ex); break;
                case LogType.Warn: Log.Warn(_Message, ex); break;
                case LogType.Error: Log.Error(_Message, ex); break;
                case LogType.Fatal: Log.Fatal(_Message, ex); break;
            }
        }

        /// <summary>
        /// Counts the services whose IsConnected is true at the moment of the call, under
        /// ObjectServiceLocker.
        /// </summary>
        private int GetNumberofConnectedILMUs()
        {
            int result = 0;
            lock (ObjectServiceLocker)
            {
                ObjectServices.Where(x => x.IsConnected == true).ToList().ForEach(x => result++);
            }
            return result;
        }

        /// <summary>
        /// Returns the first service with this serial, or null. The lock covers only the lookup;
        /// callers use the returned service without holding it.
        /// </summary>
        private IObjectService GetObjectServiceBySerial(uint RalvitiaSerial)
        {
            lock (ObjectServiceLocker)
            {
                return ObjectServices.Where(x => x.SerialNumber == RalvitiaSerial).FirstOrDefault();
            }
        }

        /// <summary>
        /// Finds a service already created for the same connection target, so CONNECT can reuse it
        /// instead of adding a duplicate. The match uses the == operator of ConnectionURL.
        /// </summary>
        private IObjectService GetObjectServiceByConnectInfo(ObjectService.ConnectionURL ConnectInfo)
        {
            lock (ObjectServiceLocker)
            {
                return ObjectServices.Where(x => x.ConnectInfo == ConnectInfo).FirstOrDefault();
            }
        }

        #endregion

        #region Command Helpers

        /// <summary>
        /// Drops the per-socket buffer and script state. Login grants in AccessGranted are keyed by
        /// endpoint and are not removed here.
        /// </summary>
        private void CommandServer_OnClientDisconnect(object sender, TCPEventArgs e)
        {
            Connections.TryRemove(e.SocketID, out _);
        }

        /// <summary>
        /// Creates the empty per-socket state. The receive handler indexes this state without a
        /// check, so data for a socket must follow its connect event.
        /// </summary>
        private void CommandServer_OnClientConnect(object sender, TCPEventArgs e)
        {
            Connections.TryAdd(e.SocketID, new SocketInfo() { SocketID = e.SocketID });
        }

        private void CommandServer_OnLogMessage(object sender, LogMessageEventArgs e)
        {
            LogEvent(e.Message, e.EventType, e.Exception);
        }

        private void CommandServer_OnDataSent(object sender, TCPEventArgs e)
        {

        }

        /// <summary>
        /// Turns received bytes into command lines for one socket. On a WebSocket, frames are
        /// unwrapped first: pings are answered and frames that cannot be decoded are dropped. Plain
        /// TCP data is first checked for an upgrade request. The text is then upper-cased and
        /// appended to the socket's buffer, and each complete CRLF-terminated line is either
        /// collected as script text or dispatched. An unfinished tail stays buffered for the next
        /// packet.
        /// </summary>
        private void CommandServer_OnDataReceived(object sender, TCPReadMessageArgs e)
        {
            string SerialText = Encoding.ASCII.GetString(e.Message);
            string msgtext = "";
            if (CommandServer.IsWebSocket(e.SocketID))
            {
                var msg = DecodeWebSocketMessage(e.Message);
                // A null frame is dropped without a reply, and nothing from it is kept for a later
                // read.
                if (msg == null)
                    return;
                // Opcode 9 is a ping. The received frame is sent back with the low nibble of its
                // first byte set to 10 (pong), keeping the FIN and reserved bits.
                if (msg.OpCode == 9)
                {
                    e.Message[0] = (byte)((e.Message[0] & 0xF0) + 10);
                    CommandServer.SendData(e.SocketID, e.Message);
                    return;
                }
                SerialText = msg.Message;
                msgtext = SerialText.ToUpper();
            }
            else
            {
                SerialText = Encoding.ASCII.GetString(e.Message);
                msgtext = SerialText.ToUpper();
                // The check uses the upper-cased copy, so header case does not matter. The
                // handshake gets the original text, because the key value is case-sensitive
                // Base64.
                if (msgtext.Contains("UPGRADE: WEBSOCKET") && msgtext.Contains("SEC-WEBSOCKET-KEY: "))
                {
                    bool result = Command_WebSocket_Handshake(e.SocketID, SerialText);
                    if (result)
                    {
                        // After the reply, later data on this socket is handled as WebSocket
                        // frames.
                        CommandServer.UpgradeToWebSocket(e.SocketID);
                    }
                    // The handshake request itself is never processed as commands.
                    return;
                }
            }

            // The upper-cased text is appended here, so commands, arguments and script text are
            // all upper case from this point on. TCP may split or join lines at any point, so a
            // partial line waits here for the rest.
            SocketInfo Info = Connections[e.SocketID];
            Info.CommandBuild += msgtext;
            // idx is the position of the first CRLF. The loop runs once per complete line, and
            // anything after the last CRLF stays buffered.
            int idx = Info.CommandBuild.IndexOf("\r\n");
            while (idx >= 0)
            {

                // An idx of 0 means an empty line, which the else branch below answers with the
                // command list.
                if (idx > 0)
                {
                    // Arguments are split on single spaces. Two spaces in a row produce an empty
                    // token, and a leading space makes the first token empty, which counts as
                    // HELP.
                    string[] SerialTextRow = Info.CommandBuild.Substring(0, idx).Split(' ');
                    // The line and its CRLF are cut off the buffer, and the next CRLF is searched
                    // before dispatch, so a continue or the next loop pass picks up the following
                    // line. Example: the buffer LIST\r\nGET gives idx 4, the row LIST and the
                    // buffer GET, with idx -1 until more data arrives.
                    if (Info.CommandBuild.Length > 2)
                        Info.CommandBuild = Info.CommandBuild.Substring(idx + 2);
                    else
                        Info.CommandBuild = "";
                    idx = Info.CommandBuild.IndexOf("\r\n");

                    // In script mode every line up to ENDSCRIPT is stored as script text instead
                    // of being run. These lines bypass the login check and the dispatcher.
                    if (Info.ScriptEntryMode)
                    {
                        if (!SerialTextRow[0].ToUpper().StartsWith("ENDSCRIPT"))
                        {
                            // Tokens are rejoined with single spaces and ended with CRLF, so the
                            // stored script is the upper-cased input, line by line.
                            Info.ScriptCode += string.Join(" ", SerialTextRow) + "\r\n";
                        }
                        else
                        {
                            Info.ScriptEntryMode = false;

                            //add endscript string
                            Info.ScriptCode += "ENDSCRIPT\r\n";
                            // Uses the serial stored when STARTSCRIPT was parsed. Anything
                            // received after ENDSCRIPT in the same batch is then discarded, and
                            // setting idx to -1 ends the loop.
                            Command_StartScript(e.SocketID, Info.ScriptRALVITIASerial, Info.ScriptCode);

                            //Flush input ...
                            Info.CommandBuild = "";
                            idx = -1;
                        }
                    }
                    else if (SerialTextRow.Length > 0)
                    {
                        // StartsWith matches any first token that begins with HELP.
                        if (string.IsNullOrWhiteSpace(SerialTextRow[0]) || SerialTextRow[0].StartsWith("HELP"))
                        {
                            SendData(e.SocketID, SUCCESS + "\r\n" + COMMANDS);
                        }
                        else
                        {
                            // The gate is active only when the config lists logins. If this
                            // endpoint has no grant, or its grant is more than eight hours old,
                            // only LOGIN is accepted.
                            if (Config.Logins.Count > 0)
                            {
                                if (!AccessGranted.ContainsKey(e.Endpoint) || (DateTime.UtcNow - AccessGranted[e.Endpoint]).TotalHours > 8.0)
                                {
                                    if (SerialTextRow[0] != "LOGIN")
                                    {
                                        SendData(e.SocketID, NOPERMISSION + "Please use the LOGIN command.");
                                        // The rejected line is skipped; idx already points at the
                                        // next line, so the loop carries on with it.
                                        continue;
                                    }
                                }
                            }

                            // False means the first token is not a known command. Every recognised
                            // command returns true even when its arguments are bad, because it has
                            // already sent its own usage text. An unknown command clears the whole
                            // buffer, so any further lines in the same packet are dropped.
                            if (ExecuteScriptCommand(e.SocketID, SerialTextRow, e.Endpoint) == false)
                            {
                                SendData(e.SocketID, BADREQUEST + COMMANDS);
                                Info.CommandBuild = "";
                                return;
                            }

                            //Flush input
                            if (Info.DeleteQueue)
                            {
                                // Set by STARTSCRIPT when the serial is unknown. The lines that
                                // follow in the buffer are discarded so they are not run as
                                // commands; lines arriving in later packets are still treated as
                                // commands.
                                Info.DeleteQueue = false;
                                Info.CommandBuild = "";
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // An empty line: the CRLF at position 0 is removed and the command list is
                    // sent, the same answer HELP gets.
                    if (Info.CommandBuild.Length > 2)
                        Info.CommandBuild = Info.CommandBuild.Substring(idx + 2);
                    else
                        Info.CommandBuild = "";
                    idx = Info.CommandBuild.IndexOf("\r\n");
                    SendData(e.SocketID, SUCCESS + "\r\n" + COMMANDS);
                }
            }
        }

        /// <summary>
        /// Decodes one masked client frame from the start of the buffer and unmasks its payload in
        /// place. It returns null in four cases: the buffer is shorter than two bytes, the frame is
        /// not masked, the declared payload is longer than the received bytes, or the 64-bit length
        /// is too large for an int. Only the first frame is read; any bytes after it are ignored.
        /// </summary>
        private WebSocketFrame DecodeWebSocketMessage(byte[] message)
        {
            WebSocketFrame wsf = new WebSocketFrame();
            int len = 0;
            int bytesOffset = 0;

            if (message == null || message.Length < 2)
                return null;

            wsf.FinFlag = (message[0] & 0x80) != 0;
            wsf.RSV1Flag = (message[0] & 0x40) != 0;
            wsf.RSV2Flag = (message[0] & 0x20) != 0;
            wsf.RSV3Flag = (message[0] & 0x10) != 0;
            wsf.OpCode = (message[0] & 0x0F);

            wsf.Masked = (message[1] & 0x80) != 0;
            // With the mask bit set, subtracting 0x80 leaves the 7-bit length; for example 0x85
            // gives 5. The values 126 and 127 mean that a 16-bit or 64-bit length follows.
            wsf.Length = message[1] - 0x80;

            // Client frames must be masked. An unmasked frame is rejected before its length is
            // used.
            if (!wsf.Masked)
                return null;

            // len is the total frame size: 2 header bytes, 4 mask bytes and the payload. For a
            // 5-byte payload that is 5 + 6 = 11.
            if (wsf.Length <= 125)
            {
                bytesOffset = 2;
                len = wsf.Length + 6;
            }
            else if (wsf.Length == 126)
            {
                if (message.Length < 4)
                    return null;
                // Extended 16-bit length in network byte order. The bytes are swapped so
                // BitConverter can read them on a little-endian host. The header grows to 4 bytes,
                // so len is length + 8.
                wsf.Length = BitConverter.ToUInt16(new byte[] { message[3], message[2] }, 0);
                bytesOffset = 4;
                len = wsf.Length + 8;
            }
            else if (wsf.Length == 127)
            {
                if (message.Length < 10)
                    return null;
                // 64-bit big-endian length, reversed for BitConverter. The limit keeps length + 14
                // within int range, so len cannot overflow.
                ulong longLength = BitConverter.ToUInt64(new byte[] { message[9], message[8], message[7], message[6], message[5], message[4], message[3], message[2] }, 0);
                if (longLength > (ulong)(int.MaxValue - 14))
                    return null;
                wsf.Length = (int)longLength;
                bytesOffset = 10;
                len = wsf.Length + 14;
            }

            // A frame split across reads is rejected as a whole rather than buffered.
            if (message.Length < len)
                return null;

            // The four mask bytes follow directly after the length field.
            byte[] mask = new byte[] { message[bytesOffset], message[bytesOffset + 1], message[bytesOffset + 2], message[bytesOffset + 3] };

            int j = 0;
            // Each payload byte is XORed with mask byte j mod 4, counting from the first payload
            // byte. This writes into the caller's buffer.
            for (int i = bytesOffset + 4; i < len; i++)
            {
                message[i] = (byte)(message[i] ^ mask[j % 4]);
                j++;
            }

            // Bytes above 127 are not valid ASCII, and Encoding.ASCII turns them into '?'.
            wsf.Message = Encoding.ASCII.GetString(message, bytesOffset + 4, wsf.Length) + "\r\n";
            return wsf;
        }

        /// <summary>
        /// Builds one unmasked, final text frame (first byte 0x81) for a message from server to
        /// client. The length is the string's char count and each char is written as its low byte,
        /// which matches the byte count for ASCII text. Example: 300 chars need the 16-bit form, so
        /// the header is 0x81, 126, 0x01, 0x2C and the payload starts at offset 4.
        /// </summary>
        private byte[] EncodeWebSocketMessage(string message)
        {
            int len = 0;
            int lenOffset = 0;
            byte[] resultData;
            if (message.Length <= 125)
            {
                lenOffset = 2;
                len = message.Length + 2;
                resultData = new byte[len];
                resultData[0] = 0x81;
                resultData[1] = (byte)message.Length;
            }
            else if (message.Length <= 65535)
            {
                lenOffset = 4;
                len = message.Length + 4;
                resultData = new byte[len];
                resultData[0] = 0x81;
                resultData[1] = 126;
                resultData[2] = (byte)((message.Length & 0xFF00) >> 8);
                resultData[3] = (byte)((message.Length & 0xFF));
            }
            else
            {
                // Above 65535 chars the 64-bit length form is used. The upper four length bytes
                // stay 0 because an int length fits in the lower four.
                lenOffset = 10;
                len = message.Length + 10;
                resultData = new byte[len];
                resultData[0] = 0x81;
                resultData[1] = 127;
                resultData[2] = 0;
                resultData[3] = 0;
                resultData[4] = 0;
                resultData[5] = 0;
                resultData[6] = (byte)((message.Length & 0xFF000000) >> 24);
                resultData[7] = (byte)((message.Length & 0xFF0000) >> 16);
                resultData[8] = (byte)((message.Length & 0xFF00) >> 8);
                resultData[9] = (byte)((message.Length & 0xFF));
            }

            // The payload starts right after the header, at offset 2, 4 or 10.
            int j = 0;
            for (int i = lenOffset; i < len; i++)
            {
                resultData[i] = (byte)message[j];
                j++;
            }

            return resultData;
        }

        /// <summary>
        /// Hands the server both the text and its WebSocket frame for the given socket.
        /// </summary>
        public void SendData(int SocketID, string message)
        {
            CommandServer.SendData(SocketID, message, EncodeWebSocketMessage(message));
        }

        /// <summary>
        /// Broadcast counterpart of SendData. It carries every pushed !! line, such as variable
        /// values, errors and connect events.
        /// </summary>
        public void SendDataToAll(string message)
        {
            CommandServer.SendDataToAll(message, EncodeWebSocketMessage(message));
        }

        /// <summary>
        /// Dispatches one tokenised, upper-cased line on its first token. Each case parses its own
        /// arguments and throws a generic exception when one is missing or malformed; its catch
        /// turns that into a 400 BAD REQUEST with usage text. Exceptions that a called Command_
        /// method throws before its first await land in the same catch, but failures after an await
        /// do not. Returns false only for unknown commands.
        /// </summary>
        private bool ExecuteScriptCommand(int SourceID, string[] CommandInfo, EndPoint endpoint)
        {
            switch (CommandInfo[0])
            {
                case "EXECUTE":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        // Parsed into the same per-connection field that STARTSCRIPT uses,
                        // overwriting any serial already stored there.
                        if (!UInt32.TryParse(CommandInfo[1], out Connections[SourceID].ScriptRALVITIASerial)) throw new Exception("Format Exception");
                        Command_ExecuteScript(SourceID, Connections[SourceID].ScriptRALVITIASerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Execute Script currently loaded into RALVITIA.\r\n" +
                            "Syntax: EXECUTE ILMUSERIAL\r\nExamples: EXECUTE 2846");
                    }
                    return true;

                case "STARTSCRIPT":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        // Stored on the connection so the receive handler can pass the same serial
                        // to Command_StartScript when ENDSCRIPT arrives.
                        if (!UInt32.TryParse(CommandInfo[1], out Connections[SourceID].ScriptRALVITIASerial)) throw new Exception("Format Exception");
                        Command_EnterScriptStart(SourceID, Connections[SourceID].ScriptRALVITIASerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Start Script input mode. Everything you send after this command goes into a script string, send ENDSCRIPT to stop input mode.\r\n" +
                            "Syntax: STARTSCRIPT ILMUSERIAL\r\nExamples: STARTSCRIPT 2846");
                    }
                    return true;

                case "VARS":                        
                    Command_ListVars(SourceID);
                    return true;

                case "SEARCH":
                    if (CommandInfo.Length < 2)
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Search for controllers\r\n" +
                            "Syntax: SEARCH [ALL] [USB] [SERIAL] [UDP IP] [UDP PORT]\r\nExamples: SEARCH ALL | SEARCH USB | SEARCH SERIAL | SEARCH USB SERIAL | SEARCH 192.168.0.0 | SEARCH 192.168.0.0 8802");
                        return true;
                    }
                    else
                    {
                        // The full token array, command word included, goes to
                        // Command_SearchILMUs, which interprets the options.
                        Command_SearchILMUs(SourceID, CommandInfo);
                    }
                    return true;

                case "CONNECT":
                    if (CommandInfo.Length < 2)
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Connect with a controller\r\n" +
                            "Syntax: CONNECT USB|UDP|SERIAL|AUTO [USB INDEX|UDP IP|COM PORT]\r\nExamples: CONNECT AUTO | CONNECT USB 0 | CONNECT UDP 192.168.0.1 | CONNECT SERIAL COM0");
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // The connection method and its arguments are checked inside
                        // Command_ConnectToRALVITIA, which sends its own usage text on errors.
                        Command_ConnectToRALVITIA(SourceID, CommandInfo);
                    }
                    return true;

                case "RECONNECT":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        // The line was upper-cased before dispatch, so ALL matches however the
                        // client typed it.
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_ReconnectAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            // Returns a Task that is not awaited, so only parse errors reach the
                            // catch below.
                            Command_ReconnectWithRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Connect with a controller\r\n" +
                            "Syntax: RECONNECT ILMUSERIAL | ALL\r\nExamples: RECONNECT 2846 | RECONNECT ALL");
                    }
                    return true;

                case "DISCONNECT":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_DisconnectAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            Command_DisconnectFromRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Disconnect from controller\r\n" +
                            "Syntax: DISCONNECT ILMUSERIAL | ALL\r\nExamples: DISCONNECT 2846 | DISCONNECT ALL");
                    }
                    return true;

                case "ENABLE":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_EnableAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            Command_EnableRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Enable a controller\r\n" +
                            "Syntax: ENABLE ILMUSERIAL | ALL\r\nExamples: ENABLE 2846 | ENABLE ALL");
                    }
                    return true;

                case "DISABLE":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_DisableAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            Command_DisableRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Disable a controller\r\n" +
                            "Syntax: DISABLE ILMUSERIAL | ALL\r\nExamples: DISABLE 2846 | DISABLE ALL");
                    }
                    return true;

                case "REF":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_ReferenceRALVITIAAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            Command_ReferenceRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Reference an RALVITIA prior moving\r\n" +
                            "Syntax: REF ILMUSERIAL | ALL\r\nExamples: REF 2846 | REF ALL");
                    }
                    return true;

                case "LIMITS":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                        Command_LimitsRALVITIA(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Get the upper and lower limits for moving\r\n" +
                            "Syntax: LIMITS ILMUSERIAL\r\nExamples: LIMITS 2846");
                    }
                    return true;

                case "ERRORS":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                        Command_ErrorsRALVITIA(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Get the current errors of the RALVITIA\r\n" +
                            "Syntax: ERRORS ILMUSERIAL\r\nExamples: ERRORS 2846");
                    }
                    return true;

                case "HASERROR":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                        Command_HasErrorRALVITIA(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Get info if the RALVITIA has an error\r\n" +
                            "Syntax: HASERROR ILMUSERIAL\r\nExamples: HASERROR 2846");
                    }
                    return true;

                case "RESET":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");
                        if (CommandInfo[1] == "ALL")
                        {
                            Command_ResetRALVITIAAll(SourceID);
                        }
                        else
                        {
                            UInt32 RalvitiaSerial = 0;
                            if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");
                            Command_ResetRALVITIA(SourceID, RalvitiaSerial);
                        }
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Clear warnings and error of controller\r\n" +
                            "Syntax: RESET ILMUSERIAL | ALL\r\nExamples: RESET 2846 | RESET ALL");
                    }
                    return true;

                case "LIST":
                    Command_ListRALVITIA(SourceID);
                    return true;

                case "MOVETO":
                    try
                    {
                        // Serial and position are required. Speed, accel and mode are optional and
                        // default to 100, 3000 and append.
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        double Position = 0;
                        double Speed = 100;
                        double Accel = 3000;
                        PositioningMode mode = PositioningMode.PosAppend;

                        // Commas are turned into dots and the value is parsed with the invariant
                        // culture, so 0,5 and 0.5 both give 0.5 whatever the host culture is.
                        if (!double.TryParse(CommandInfo[2].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Position)) throw new Exception("Format Exception");
                        if (CommandInfo.Length > 3)
                            double.TryParse(CommandInfo[3].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Speed);
                        if (CommandInfo.Length > 4)
                            double.TryParse(CommandInfo[4].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Accel);
                        if (CommandInfo.Length > 5)
                            if (CommandInfo[5] == "I")
                                mode = PositioningMode.PosIgnore;
                            else if (CommandInfo[5] == "R")
                                mode = PositioningMode.PosReplace;

                        // Command_MoveTo returns a Task that is not awaited here; its outcome
                        // arrives later as a !!MOVETO line.
                        Command_MoveTo(SourceID, RalvitiaSerial, Position, Speed, Accel, mode);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move to a specified percentage of RALVITIA length, value between 0 and 1. Mode: A = Append (default), R = Replace, I = Ignore.\r\n" +
                            "Syntax: MOVETO ILMUSERIAL PERCENTAGE [SPEED] [ACCEL] [A|R|I]\r\nExamples: MOVETO 2846 0.5 100 3000 A");
                    }
                    return true;

                case "MOVEPORTAL":
                    try
                    {
                        // Speed, accel, mode and at least one serial/position pair are required.
                        // Unlike MOVETO, speed, accel and mode come first and are not optional.
                        if (CommandInfo.Length < 6) throw new Exception("Format Exception");
                        Dictionary<uint, double> Positions = new Dictionary<uint, double>();

                        double Speed = 100;
                        double Accel = 3000;
                        PositioningMode mode = PositioningMode.PosAppend;

                        double.TryParse(CommandInfo[1].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Speed);
                        double.TryParse(CommandInfo[2].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Accel);
                        if (CommandInfo[3] == "I")
                            mode = PositioningMode.PosIgnore;
                        else if (CommandInfo[3] == "R")
                            mode = PositioningMode.PosReplace;

                        try
                        {
                            // Pairs start at token 4, and the loop condition stops before a lone
                            // trailing token. A pair that does not parse is skipped, and a
                            // repeated serial keeps its last position.
                            for (int i = 4; CommandInfo.Length > i + 1; i += 2)
                            {
                                uint RalvitiaSerial = 0;
                                double Position = 0;
                                if (UInt32.TryParse(CommandInfo[i], out RalvitiaSerial) && double.TryParse(CommandInfo[i + 1].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Position))
                                {
                                    Positions[RalvitiaSerial] = Position;
                                }
                            }
                        }
                        catch
                        {
                            //ignored ...
                        }                        

                        // An empty dictionary is passed on as well; then nothing moves and no
                        // reply is sent.
                        Command_MovePortal(SourceID, Positions, Speed, Accel, mode);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move multiple axis to a specified percentage of RALVITIA length, value between 0 and 1. Mode: A = Append (default), R = Replace, I = Ignore.\r\n" +
                            "Syntax: MOVEPORTAL SPEED ACCEL A|R|I ILMUSERIAL1 PERCENTAGE1 [ILMUSERIAL2 PERCENTAGE2] ... [ILMUSERIALX PERCENTAGEX]\r\nExamples: MOVEPORTAL 100 3000 R 2846 0.5 2847 0.75 2848 1.0");
                    }
                    return true;

                case "MOVETOMM":
                    try
                    {
                        // Same argument layout as MOVETO, but the position is an absolute
                        // controller position rather than a fraction of the range.
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        double Position = 0;
                        double Speed = 100;
                        double Accel = 3000;
                        PositioningMode mode = PositioningMode.PosAppend;

                        if (!double.TryParse(CommandInfo[2].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Position)) throw new Exception("Format Exception");
                        if (CommandInfo.Length > 3)
                            double.TryParse(CommandInfo[3].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Speed);
                        if (CommandInfo.Length > 4)
                            double.TryParse(CommandInfo[4].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Accel);
                        if (CommandInfo.Length > 5)
                            if (CommandInfo[5] == "I")
                                mode = PositioningMode.PosIgnore;
                            else if (CommandInfo[5] == "R")
                                mode = PositioningMode.PosReplace;

                        Command_MoveToMM(SourceID, RalvitiaSerial, Position, Speed, Accel, mode);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move to a specified position in mm, observe the limits. Mode: A = Append (default), R = Replace, I = Ignore.\r\n" +
                            "Syntax: MOVETOMM ILMUSERIAL POSITION [SPEED] [ACCEL] [A|R|I]\r\nExamples: MOVETO 2846 200 100 3000 R");
                    }
                    return true;

                case "MOVETOWP":
                    try
                    {
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        int WP = 0;
                        // The waypoint index is only limited later, in Command_MoveToWaypoint, not
                        // here.
                        if (!Int32.TryParse(CommandInfo[2], out WP)) throw new Exception("Format Exception");

                        Command_MoveToWaypoint(SourceID, RalvitiaSerial, WP);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move to a specified waypoint\r\n" +
                            "Syntax: MOVETOWP ILMUSERIAL WPINDEX\r\nExamples: MOVETOWP 2846 1");
                    }
                    return true;

                case "MOVEBACK":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        Command_MoveBack(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move backwards\r\n" +
                           "Syntax: MOVEBACK ILMUSERIAL\r\nExamples: MOVEBACK 2846");
                    }
                    return true;

                case "MOVEFWD":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        Command_MoveFwd(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Move forward\r\n" +
                               "Syntax: MOVEFWD ILMUSERIAL\r\nExamples: MOVEFWD 2846");
                    }
                    return true;

                case "STOP":
                    try
                    {
                        if (CommandInfo.Length < 2) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        Command_StopMovement(SourceID, RalvitiaSerial);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Stop movement\r\n" +
                               "Syntax: STOP ILMUSERIAL\r\nExamples: STOP 2846");
                    }
                    return true;

                case "SUBSCRIBE":
                    try
                    {
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        // The interval defaults to 50 ms. The variable name is passed on as typed
                        // and checked by Command_SubscribeToVariable.
                        int Interval = 50;

                        if (CommandInfo.Length > 3)
                            Int32.TryParse(CommandInfo[3], out Interval);

                        Command_SubscribeToVariable(SourceID, RalvitiaSerial, CommandInfo[2], Interval);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Subscribe to data variables.\r\n" +
                               "Syntax: SUBSCRIBE ILMUSERIAL VARNAME [INTERVAL IN MS]\r\nExamples: SUBSCRIBE 2846 POSACTUAL 50");
                    }
                    return true;

                case "UNSUBSCRIBE":
                    try
                    {
                        // Unknown variable names are ignored by Command_UnsubscribeFromVariable
                        // without a reply.
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        Command_UnsubscribeFromVariable(SourceID, RalvitiaSerial, CommandInfo[2]);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Unsubscribe from data variable.\r\n" +
                            "Syntax: UNSUBSCRIBE ILMUSERIAL VARNAME\r\nExamples: UNSUBSCRIBE 2846 POSACTUAL");
                    }
                    return true;

                case "LOGIN":
                    if (CommandInfo.Length < 3)
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Get permission to access hardware.\r\n" +
                            "Syntax: LOGIN USER PASSWORD\r\nExamples: LOGIN root password");
                        return true;
                    }
                    // Both config values are upper-cased because the received line already is, so
                    // user and password compare without regard to case. A password containing a
                    // space cannot match, because the line is split on spaces.
                    if (Config.Logins.Where(x => x.User.ToUpper() == CommandInfo[1] && x.Pass.ToUpper() == CommandInfo[2]).FirstOrDefault() != null)
                    {
                        // The grant is stored for this endpoint with the current UTC time; logging
                        // in again restarts the eight-hour window.
                        AccessGranted[endpoint] = DateTime.UtcNow;
                        SendData(SourceID, SUCCESS);
                    }
                    else
                    {
                        // A failed login leaves any earlier grant for this endpoint untouched.
                        SendData(SourceID, NOPERMISSION + "Please use the LOGIN command.");
                    }
                    return true;

                case "GET":
                    try
                    {
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        Command_GetVariable(SourceID, RalvitiaSerial, CommandInfo[2]);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Read data variable.\r\n" +
                            "Syntax: GET ILMUSERIAL VARNAME\r\nExamples: GET 2846 TEMPMOTOR");
                    }
                    return true;

                case "SETWP":
                    try
                    {
                        // SETWP needs seven tokens, up to and including the mode. The successors
                        // are optional and stay -1 when absent.
                        if (CommandInfo.Length < 7) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        int WPIndex = 0;
                        if (!int.TryParse(CommandInfo[2], out WPIndex)) throw new Exception("Format Exception");

                        // Waypoint indexes are limited to 0..255; outside that range the usage
                        // text is sent.
                        if (WPIndex > 255 || WPIndex < 0) throw new Exception("Format Exception");

                        double Position = 0.0;
                        double Speed = 100;
                        double Accel = 3000;
                        PositioningMode mode = PositioningMode.PosAppend;
                        int Successor1 = -1;
                        int Successor2 = -1;

                        double.TryParse(CommandInfo[3].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Position);
                        double.TryParse(CommandInfo[4].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Speed);
                        double.TryParse(CommandInfo[5].Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out Accel);
                        if (CommandInfo[6] == "I")
                            mode = PositioningMode.PosIgnore;
                        else if (CommandInfo[6] == "R")
                            mode = PositioningMode.PosReplace;
                        if (CommandInfo.Length > 7)
                            Int32.TryParse(CommandInfo[7], out Successor1);
                        if (CommandInfo.Length > 8)
                            Int32.TryParse(CommandInfo[8], out Successor2);

                        Command_SetPos(SourceID, RalvitiaSerial, WPIndex, Position, Speed, Accel, mode, Successor1, Successor2);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Set a waypoint to specific values. Mode: A = Append (default), R = Replace, I = Ignore.\r\n" +
                            "Syntax: SETWP ILMUSERIAL WPINDEX POSITION SPEED ACCEL A|R|I [SUCCESSOR1] [SUCCESSOR2]\r\nExamples: SETWP 2846 0 200 100 3000 A 1 0");
                    }
                    return true;

                case "GETWP":
                    try
                    {
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        int WPIndex = 0;
                        if (!int.TryParse(CommandInfo[2], out WPIndex)) throw new Exception("Format Exception");

                        if (WPIndex > 255 || WPIndex < 0) throw new Exception("Format Exception");

                        Command_GetPos(SourceID, RalvitiaSerial, WPIndex);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Get the values of a waypoint. Mode: A = Append (default), R = Replace, I = Ignore.\r\n" +
                            "Syntax: GETWP ILMUSERIAL WPINDEX\r\nExamples: GETWP 2846 0");
                    }
                    return true;

                case "SIGNAL":
                    try
                    {
                        if (CommandInfo.Length < 3) throw new Exception("Format Exception");

                        UInt32 RalvitiaSerial = 0;
                        if (!UInt32.TryParse(CommandInfo[1], out RalvitiaSerial)) throw new Exception("Format Exception");

                        int SigID = 0;
                        if (!int.TryParse(CommandInfo[2], out SigID)) throw new Exception("Format Exception");

                        Command_SignalRALVITIA(SourceID, RalvitiaSerial, SigID);
                    }
                    catch
                    {
                        SendData(SourceID, BADREQUEST + "Purpose: Set a signal for a running script.\r\n" +
                            "Syntax: SIGNAL ILMUSERIAL SIGNALID\r\nExamples: SIGNAL 2846 106");
                    }
                    return true;
            }
            // Reached only when no case matched the first token.
            return false;
        }

        /// <summary>
        /// Starts script entry for this socket if the serial is known. The stored script begins
        /// with STARTSCRIPT, and ENDSCRIPT is appended later, so the loaded text is framed by both
        /// keywords. For an unknown serial, DeleteQueue tells the receive handler to drop the rest
        /// of the buffer.
        /// </summary>
        private void Command_EnterScriptStart(int SocketID, UInt32 RalvitiaSerial)
        {
            var ralvitia = GetObjectServiceBySerial(RalvitiaSerial);
            if (ralvitia != null)
            {
                Connections[SocketID].ScriptEntryMode = true;
                Connections[SocketID].ScriptCode = "STARTSCRIPT\r\n";
                SendData(SocketID, SUCCESS + " entered script mode");
            }
            else
            {
                Connections[SocketID].DeleteQueue = true;
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid - can't accept script");
            }
        }

        /// <summary>
        /// Builds the RFC 6455 accept value. The client key, trimmed of the trailing CR that the
        /// regex captures, is joined with the fixed protocol GUID, hashed with SHA-1 and
        /// Base64-encoded. The reply goes out before the caller upgrades the socket, and the method
        /// returns true in every case.
        /// </summary>
        private bool Command_WebSocket_Handshake(int SocketID, string Message)
        {
            string key = Regex.Match(Message, "Sec-WebSocket-Key: (.*)").Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            byte[] data = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            string hash = Convert.ToBase64String(data);
            string message = "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + hash + "\r\n";
            SendData(SocketID, message);
            return true;
        }

        /// <summary>
        /// Replies with the 200 OK line followed by VariableList joined with spaces.
        /// </summary>
        private void Command_ListVars(int SocketID)
        {
            string vars = SUCCESS + "\r\n" + string.Join(" ", VariableList);
            SendData(SocketID, vars);
        }

        /// <summary>
        /// Reads one variable and broadcasts it to all clients as !!V:serial:name:value, not only
        /// to the requester. ERRORS is answered from the cached error list, and NAME and
        /// MOVEMENTSTATUS come from service properties without a controller read. Any other name
        /// that parses as ComObjectType is read asynchronously. An unknown name gets no reply; an
        /// unknown serial gets 410 sent to the requester only.
        /// </summary>
        private async void Command_GetVariable(int SocketID, UInt32 RalvitiaSerial, string Variable)
        {
            if (Variable == "ERRORS")
            {
                Command_ErrorsRALVITIA(SocketID, RalvitiaSerial);
                return;
            }
            ComObjectType ComObject;
            // Enum.TryParse also accepts numeric strings, which select the member with that
            // numeric value.
            if (Enum.TryParse(Variable, out ComObject) || Variable == "NAME")
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null && (Variable == "NAME" || Variable == "MOVEMENTSTATUS"))
                {
                    SendDataToAll(ASYNC + "V:" + RalvitiaSerial + ":" + Variable + ":" + (Variable == "NAME" ? ios.Name : ios.MovementStatus.ToString()));
                }
                else if (ios != null)
                {
                    ComObjectValue result = await ios.GetComObjectAsync(ComObject);
                    // Enum-valued objects are cast from their numeric value and sent as member
                    // names; AXISTYPE is read as signed, the others as unsigned. All other objects
                    // use the service's own string form.
                    switch (result.ID)
                    {
                        case ComObjectType.ERRORS:
                            var statusword = (StatusWord)result.GetValue<UInt32>();
                            SendDataToAll(ASYNC + "V:" + RalvitiaSerial + ":" + result.Name + ":" + statusword.ToString());
                            break;
                        case ComObjectType.BETRIEBSART:
                            var mode = (BetriebsArt)result.GetValue<UInt32>();
                            SendDataToAll(ASYNC + "V:" + RalvitiaSerial + ":" + result.Name + ":" + mode.ToString());
                            break;
                        case ComObjectType.AXISTYPE:
                            var axistype = (AxisType)result.GetValue<Int32>();
                            SendDataToAll(ASYNC + "V:" + RalvitiaSerial + ":" + result.Name + ":" + axistype.ToString());
                            break;
                        default:
                            SendDataToAll(ASYNC + "V:" + RalvitiaSerial + ":" + result.Name + ":" + result.GetValue_String());
                            break;
                    }
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
            }
        }

        /// <summary>
        /// Registers interest in a variable for one controller. MOVEMENTSTATUS and ERRORS are
        /// pushed through service events. Other com objects get a shared subscription record whose
        /// interval throttles ObjectService_RegisterChanged. NAME and AXISTYPE cannot be
        /// subscribed, and an unknown name gets no reply.
        /// </summary>
        private void Command_SubscribeToVariable(int SocketID, UInt32 RalvitiaSerial, string Variable, int Interval)
        {
            if (Variable == "NAME" || Variable == "AXISTYPE")
            {
                SendData(SocketID, BADREQUEST + Variable + " can not be subscribed to, only GET works");
                return;
            }

            if (Variable == "MOVEMENTSTATUS")
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    // Removing the handler first keeps it attached only once, even after repeated
                    // SUBSCRIBE calls. Removing a handler that is not attached has no effect.
                    ios.MovementStatusChanged -= ObjectService_MovementStatusChanged;
                    ios.MovementStatusChanged += ObjectService_MovementStatusChanged;
                    SendData(SocketID, ASYNC + "SUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
                return;
            }

            if (Variable == "ERRORS")
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    // ErrorsReported is already attached when the service is created, so this
                    // mainly restores it after UNSUBSCRIBE ERRORS.
                    ios.ErrorsReported -= ObjectService_ErrorStatusChanged;
                    ios.ErrorsReported += ObjectService_ErrorStatusChanged;
                    SendData(SocketID, ASYNC + "SUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
                return;
            }

            ComObjectType ComObject;
            if (Enum.TryParse(Variable, out ComObject))
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    // One record per com object and serial. A repeated subscription only updates
                    // the interval, and because records are shared, the latest interval from any
                    // client applies.
                    var existingSubscription = Subscriptions.Where(x => x.ComObject == ComObject && x.RalvitiaSerial == RalvitiaSerial).FirstOrDefault();
                    if (existingSubscription == null)
                    {
                        existingSubscription = new SubscriptionRequestEx()
                        {
                            ComObject = ComObject,
                            SendHistory = false,
                            IntervalInMS = Interval,
                            RalvitiaSerial = RalvitiaSerial
                        };
                        Subscriptions.Add(existingSubscription);
                    }
                    else
                    {
                        existingSubscription.IntervalInMS = Interval;
                    }

                    //for STATUSWORD, POSACTUAL and MOVEMENTSTATUS the ObjectService does it's own optimizations
                    if (ComObject != ComObjectType.STATUSWORD && ComObject != ComObjectType.POSACTUAL && ComObject != ComObjectType.MOVEMENTSTATUS)
                    {
                        ios.Subscribe(existingSubscription);
                    }
                    else //if it's any of these values, set the interval higher (faster) to be always actual                 
                    {
                        // For these objects AlwaysReadInterval only ever decreases here, so the
                        // fastest interval requested stays in effect. The record above still
                        // throttles what is forwarded to clients.
                        if (Interval < ios.AlwaysReadInterval)
                        {
                            ios.AlwaysReadInterval = Interval;
                        }
                    }

                    SendData(SocketID, ASYNC + "SUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
            }
        }

        /// <summary>
        /// Undoes SUBSCRIBE. NAME and AXISTYPE return without a reply, and MOVEMENTSTATUS and
        /// ERRORS detach their event handler. For ERRORS this stops error pushes from that
        /// controller until it is subscribed again. For com objects the shared record is removed
        /// even when the serial is unknown, so the change affects every client.
        /// </summary>
        private void Command_UnsubscribeFromVariable(int SocketID, UInt32 RalvitiaSerial, string Variable)
        {
            if (Variable == "NAME" || Variable == "AXISTYPE")
            {
                return;
            }

            if (Variable == "MOVEMENTSTATUS")
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    ios.MovementStatusChanged -= ObjectService_MovementStatusChanged;
                    SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
                return;
            }

            if (Variable == "ERRORS")
            {
                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    ios.ErrorsReported -= ObjectService_ErrorStatusChanged;
                    SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
                return;
            }

            ComObjectType ComObject;
            if (Enum.TryParse(Variable, out ComObject))
            {
                var existingSubscription = Subscriptions.Where(x => x.ComObject == ComObject && x.RalvitiaSerial == RalvitiaSerial).FirstOrDefault();
                if (existingSubscription != null)
                {
                    Subscriptions.Remove(existingSubscription);
                }

                var ios = GetObjectServiceBySerial(RalvitiaSerial);
                if (ios != null)
                {
                    ios.Unsubscribe(ComObject);
                    SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + RalvitiaSerial + ":" + Variable);
                }
                else
                {
                    SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                }
            }
        }

        /// <summary>
        /// Tokens select what to look for: USB, SERIAL and ALL set flags, a token containing a dot
        /// becomes the UDP address, and any other token is read as the UDP port. The flags only
        /// decide whether detection runs; the detection call receives just the address and port. A
        /// separate service instance in Expert mode is created for the search and is not added to
        /// ObjectServices.
        /// </summary>
        private async void Command_SearchILMUs(int SocketID, string[] commandInfo)
        {
            var search_usb = false;
            var search_serial = false;
            var search_udp = false;
            var search_udp_ip = Config.DefaultControllerAddress;
            int search_udp_port = 8802;

            foreach (var ci in commandInfo)
            {
                if (ci == "USB")
                {
                    search_usb = true;
                }
                else if (ci == "SERIAL")
                {
                    search_usb = true;
                }
                else if (ci == "ALL")
                {
                    search_usb = true;
                    search_serial = true;
                    search_udp = true;
                }
                else if (ci == "SEARCH")
                {
                    // The command word itself is part of the array and is skipped.
                    continue;
                }
                else
                {
                    if (ci.Contains("."))
                    {
                        search_udp_ip = ci;
                        search_udp = true;
                    }
                    else
                    {
                        // int.TryParse sets the port to 0 when the token is not a number.
                        Int32.TryParse(ci, out search_udp_port);
                        search_udp = true;
                    }
                }
            }

            if (search_usb || search_serial || search_udp)
            {
                IObjectService objectService = new ObjectService.ObjectService(ObjectServiceMode.Expert, LoggingMode.Info | LoggingMode.Success | LoggingMode.Warn | LoggingMode.Debug, false);
                var detectRALVITIAResult = await objectService.DetectRALVITIAHardwareAsync(new List<string>() { search_udp_ip }, new List<int>() { search_udp_port });
                if (detectRALVITIAResult.Count > 0)
                {
                    foreach (var ralvitia in detectRALVITIAResult.Values)
                    {
                        // One line per detected device, carrying its URL, serial and name.
                        SendData(SocketID, ASYNC + "HW:" + ralvitia.URL + ":" + ralvitia.Serial + ":" + ralvitia.Name);
                    }
                }
                else
                {
                    SendData(SocketID, ASYNC + "HW NOT FOUND");
                }
            }
        }

        /// <summary>
        /// Parses CONNECT USB|UDP|SERIAL|AUTO and starts a connection. Success is reported later by
        /// ObjectService_Connected to all clients; a failure is reported by
        /// CreateNewObjectServiceConnection to this socket only. Argument errors land in the catch,
        /// which sends the usage text.
        /// </summary>
        private void Command_ConnectToRALVITIA(int SocketID, string[] commandInfo)
        {
            try
            {
                switch (commandInfo[1])
                {
                    case "AUTO":
                        // AUTO reuses the first known service instead of creating a new one. It
                        // answers 200 OK at once if any controller is already connected.
                        if (ObjectServices.Count > 0)
                        {
                            if (GetNumberofConnectedILMUs() > 0)
                            {
                                SendData(SocketID, SUCCESS);
                                return;
                            }
                            // Connect is called synchronously, and 200 OK is sent once it returns.
                            ObjectServices[0].Connect(ComDeviceType.AUTO, Config.DefaultControllerAddress, 8802, "AUTO", 0);
                            SendData(SocketID, SUCCESS);
                            return;
                        }
                        CreateNewObjectServiceConnection(SocketID, ComDeviceType.AUTO, Config.DefaultControllerAddress, 8802, "AUTO", 0);
                        break;
                    case "USB":
                        // USB requires exactly one index token, parsed as an int.
                        if (commandInfo.Length != 3) throw new Exception("Format Exception");
                        int USBIndex = 0;
                        if (int.TryParse(commandInfo[2], out USBIndex))
                        {
                            CreateNewObjectServiceConnection(SocketID, ComDeviceType.USB, "", 0, "", USBIndex);
                        }
                        else
                        {
                            throw new Exception("Format Exception");
                        }
                        break;
                    case "UDP":
                        if (commandInfo.Length < 3) throw new Exception("Format Exception");
                        int UDPPort = 8802;
                        // The port token is optional; without it 8802 is used.
                        if (commandInfo.Length >= 4)
                            int.TryParse(commandInfo[3], out UDPPort);
                        CreateNewObjectServiceConnection(SocketID, ComDeviceType.UDP, commandInfo[2], UDPPort, "AUTO", 0);
                        break;
                    case "SERIAL":
                        if (commandInfo.Length != 3) throw new Exception("Format Exception");
                        CreateNewObjectServiceConnection(SocketID, ComDeviceType.RS232, "", 0, commandInfo[2], 0);
                        break;
                    default:
                        throw new Exception("Format Exception");
                }
                return;
            }
            catch
            {
                SendData(SocketID, BADREQUEST + "Syntax: CONNECT USB|UDP|SERIAL|AUTO [USB INDEX|UDPIP UDPPORT|COM PORT] - Examples: CONNECT AUTO | CONNECT USB 0 | CONNECT UDP 192.168.0.1 8802 | CONNECT SERIAL COM0");
            }
        }

        /// <summary>
        /// Reconnects one controller by serial. When a new service is needed, it is rebuilt from
        /// the URL remembered at its last connect; an existing service that is disconnected
        /// reconnects with its own connect info. Nothing is sent if the controller is already
        /// connected, and a success shows up as a CONNECT event.
        /// </summary>
        private async Task Command_ReconnectWithRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            // A closed link (connect method NONE) can still show its serial while its cache is
            // cleared; it is reconnected through the stored URL like a missing one.
            if (ios == null || ios.ConnectInfo.ConnectMethod == ComDeviceType.NONE)
            {
                string url = "";
                lock (ConnectionURLLocker)
                {
                    if (ConnectionURL.ContainsKey(RalvitiaSerial))
                    {
                        url = ConnectionURL[RalvitiaSerial];
                    }
                    else
                    {
                        // A serial that has never connected has no stored URL.
                        SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                        return;
                    }
                }
                // The URL overload adds a new service without looking for an existing one with the
                // same target.
                CreateNewObjectServiceConnection(SocketID, url);
            }
            else
            {
                if (!ios.IsConnected)
                {
                    var cConnected = await ios.ConnectAsync(ios.ConnectInfo.ToString());
                    if (cConnected != LogErrorCodes.OK)
                        SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + ios.ConnectInfo.ToString());
                }
            }
        }

        /// <summary>
        /// The keys are copied under the lock so the dictionary can change during the awaits.
        /// Controllers are reconnected one after another.
        /// </summary>
        private async void Command_ReconnectAll(int SocketID)
        {
            UInt32[] serials;
            lock (ConnectionURLLocker)
            {
                serials = ConnectionURL.Keys.ToArray();
            }
            foreach (var serial in serials)
            {
                await Command_ReconnectWithRALVITIA(SocketID, serial);
            }
        }

        /// <summary>
        /// Disables and disconnects the controller, then removes its service, so later commands
        /// with this serial get 410 until RECONNECT rebuilds it from ConnectionURL. No direct reply
        /// is sent here.
        /// </summary>
        private async void Command_DisconnectFromRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios == null)
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
                return;
            }
            // The disable is awaited before disconnecting, so it is sent while the link is still
            // open.
            await ios.SendDeviceCommandToControllerAsync(RalvitiaCmd.DisableController);
            await ios.DisconnectAsync();
            lock (ObjectServiceLocker)
            {
                ObjectServices.Remove(ios);
            }
        }

        /// <summary>
        /// The list is emptied under the lock before the first await, so new commands no longer
        /// find these services while they are being disabled and disconnected.
        /// </summary>
        private async void Command_DisconnectAll(int SocketID)
        {
            IObjectService[] services;
            lock (ObjectServiceLocker)
            {
                services = ObjectServices.ToArray();
                ObjectServices.Clear();
            }
            foreach (var n in services)
            {
                await n.SendDeviceCommandToControllerAsync(RalvitiaCmd.DisableController);
                await n.DisconnectAsync();
            }
        }

        /// <summary>
        /// Replies !!ENABLE:serial:200 OK, or 503 FAILED with the DINs hint when the enable command
        /// does not return OK.
        /// </summary>
        private async void Command_EnableRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                if (await ios.SendDeviceCommandToControllerAsync(RalvitiaCmd.EnableController) == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "ENABLE:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "ENABLE:" + RalvitiaSerial + ":" + FAILED + ":Check DINs allow enabling");
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Works on a copy of the list because await is not allowed inside the lock. Controllers
        /// are enabled in turn, and each one gets its own !!ENABLE line.
        /// </summary>
        private async void Command_EnableAll(int SocketID)
        {
            IObjectService[] services;
            lock (ObjectServiceLocker)
            {
                services = ObjectServices.ToArray();
            }
            foreach (var ios in services)
            {
                if (await ios.SendDeviceCommandToControllerAsync(RalvitiaCmd.EnableController) == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "ENABLE:" + ios.SerialNumber + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "ENABLE:" + ios.SerialNumber + ":" + FAILED + ":Check DINs allow enabling");
                }
            }
        }

        /// <summary>
        /// On failure the reply carries the name of the error code returned by the controller call.
        /// </summary>
        private async void Command_DisableRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SendDeviceCommandToControllerAsync(RalvitiaCmd.DisableController);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "DISABLE:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "DISABLE:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Same pattern as Command_EnableAll, with the error code added on failure.
        /// </summary>
        private async void Command_DisableAll(int SocketID)
        {
            IObjectService[] services;
            lock (ObjectServiceLocker)
            {
                services = ObjectServices.ToArray();
            }
            foreach (var ios in services)
            {
                var ecode = await ios.SendDeviceCommandToControllerAsync(RalvitiaCmd.DisableController);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "DISABLE:" + ios.SerialNumber + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "DISABLE:" + ios.SerialNumber + ":" + FAILED + ":" + ecode.ToString());
                }
            }
        }

        /// <summary>
        /// Clears warnings and errors on one controller and reports !!RESET with either success or
        /// the error code.
        /// </summary>
        private async void Command_ResetRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.ClearWarningsAndErrorsAsync();
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "RESET:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "RESET:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        private async void Command_ResetRALVITIAAll(int SocketID)
        {
            IObjectService[] services;
            lock (ObjectServiceLocker)
            {
                services = ObjectServices.ToArray();
            }
            foreach (var ios in services)
            {
                var ecode = await ios.ClearWarningsAndErrorsAsync();
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "RESET:" + ios.SerialNumber + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "RESET:" + ios.SerialNumber + ":" + FAILED + ":" + ecode.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the soft end-switch limits and reports them narrowed by 1 on each side, the same
        /// usable range the move commands use. Example: limits 0 and 500 give
        /// !!LIMITS:serial:1.0:499.0.
        /// </summary>
        private async void Command_LimitsRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var swstartmin = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMINIMUMH) + 1;
                var swendmax = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMAXIMUMH) - 1;
                SendData(SocketID, ASYNC + "LIMITS:" + RalvitiaSerial + ":" + swstartmin.ToString("0.0") + ":" + swendmax.ToString("0.0"));
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Uses the service's cached error list without a controller read; several errors are
        /// joined with |.
        /// </summary>
        private void Command_ErrorsRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var errors = ios.CurrentErrorCodes;
                if (errors.Count > 0)
                {
                    SendData(SocketID, ASYNC + "ERROR:" + RalvitiaSerial + ":" + string.Join("|", errors));
                }
                else
                {
                    SendData(SocketID, ASYNC + "NOERROR:" + RalvitiaSerial);
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Answers from the service's HasError flag. The NOERROR line has the same format as the
        /// one ERRORS sends.
        /// </summary>
        private void Command_HasErrorRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                if (ios.HasError)
                {
                    SendData(SocketID, ASYNC + "HASERROR:" + RalvitiaSerial);
                }
                else
                {
                    SendData(SocketID, ASYNC + "NOERROR:" + RalvitiaSerial);
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Starts referencing in the negative direction, with the second argument set to true in
        /// both REF variants.
        /// </summary>
        private async void Command_ReferenceRALVITIA(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.StartReferencingAsync(ReferenceDirection.NEGATIVE, true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "REF:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "REF:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        private async void Command_ReferenceRALVITIAAll(int SocketID)
        {
            IObjectService[] services;
            lock (ObjectServiceLocker)
            {
                services = ObjectServices.ToArray();
            }
            foreach (var ios in services)
            {
                var ecode = await ios.StartReferencingAsync(ReferenceDirection.NEGATIVE, true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "REF:" + ios.SerialNumber + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "REF:" + ios.SerialNumber + ":" + FAILED + ":" + ecode.ToString());
                }
            }
        }

        /// <summary>
        /// Lists only the serials of connected services, each followed by a space, after the 200 OK
        /// line. With none connected, just the status line is sent.
        /// </summary>
        private void Command_ListRALVITIA(int SocketID)
        {
            string message = SUCCESS + "\r\n";
            lock (ObjectServiceLocker)
            {
                foreach (IObjectService n in ObjectServices.Where(x => x.IsConnected == true))
                {
                    message += n.SerialNumber + " ";
                }
            }
            SendData(SocketID, message);
        }

        /// <summary>
        /// Maps a fraction of the usable range to a controller position. The fraction is clamped to
        /// 0..1 and scaled between the soft limits narrowed by 1. Example: limits 0 and 500 give
        /// 1..499, so 0.5 moves to 250 and 1.5 moves to 499. A clamped request still moves, but it
        /// is reported as FAILED with a clamp note.
        /// </summary>
        private async Task Command_MoveTo(int SocketID, UInt32 RalvitiaSerial, double Position, double Speed, double Accel, PositioningMode mode)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                // The limits are read fresh for every move rather than cached.
                var minpos = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMINIMUMH) + 1;
                var maxpos = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMAXIMUMH) - 1;
                double posmm =
                    Math.Min(1, Math.Max(0, Position)) * (maxpos - minpos) + minpos;
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.MoveToPosition, posmm, Speed, Accel, mode,true);
                if (ecode == LogErrorCodes.OK)
                {
                    // The status is judged on the requested fraction, so exactly 0 and 1 count as
                    // in range.
                    if (Position < 0.0 || Position > 1.0)
                    {
                        SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + FAILED + ":Clamped to hardware limits");
                    }
                    else
                    {
                        SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + SUCCESS);
                    }
                }
                else
                {
                    SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Clamps an absolute position into the narrowed soft limits. With 1..499, a request of 600
        /// moves to 499 and is reported as clamped. The replies reuse the MOVETO tag.
        /// </summary>
        private async void Command_MoveToMM(int SocketID, UInt32 RalvitiaSerial, double Position, double Speed, double Accel, PositioningMode mode)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var minpos = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMINIMUMH) + 1;
                var maxpos = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMAXIMUMH) - 1;
                double endpos =
                    Math.Min(maxpos, Math.Max(minpos, Position));
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.MoveToPosition, endpos, Speed, Accel, mode,true);
                if (ecode == LogErrorCodes.OK)
                {
                    // An exact comparison is enough here, because endpos equals Position unless
                    // Math.Min or Math.Max replaced it.
                    if (endpos != Position)
                    {
                        SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + FAILED + ":Clamped to hardware limits");
                    }
                    else
                    {
                        SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + SUCCESS);
                    }
                }
                else
                {
                    SendData(SocketID, ASYNC + "MOVETO:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// The waypoint index, limited to 0..255, is passed in the position argument. Speed and
        /// accel are 0, as in the stop and jog calls.
        /// </summary>
        private async void Command_MoveToWaypoint(int SocketID, UInt32 RalvitiaSerial, int WP)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.MoveToWaypoint, Math.Min(255, Math.Max(0, WP)), 0, 0, default(PositioningMode), true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "MOVETOWP:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "MOVETOWP:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Issues a normal stop with zero arguments and reports the result as !!STOP.
        /// </summary>
        private async void Command_StopMovement(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.NormalStop, 0, 0, 0, default(PositioningMode), true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "STOP:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "STOP:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Starts jogging backwards. The reply is tagged JOGBACK, not MOVEBACK.
        /// </summary>
        private async void Command_MoveBack(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.JogBackwards, 0, 0, 0, default(PositioningMode), true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "JOGBACK:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "JOGBACK:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Starts jogging forward. The reply is tagged JOGFWD, not MOVEFWD.
        /// </summary>
        private async void Command_MoveFwd(int SocketID, UInt32 RalvitiaSerial)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SendMovementCommandToControllerAsync(MovementMode.JogForward, 0, 0, 0, default(PositioningMode), true);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "JOGFWD:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "JOGFWD:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Moves several axes so that they arrive together. The first pass reads each connected
        /// axis's actual position and limits, computes its target and distance, and finds the
        /// longest estimated time at the requested speed. The second pass gives each axis the
        /// velocity that makes its move last that long and starts it through Command_MoveTo, which
        /// sends its own !!MOVETO reply. Axes that are unknown or disconnected in the first pass
        /// are left out.
        /// </summary>
        private async void Command_MovePortal(int socketID, Dictionary<uint, double> positions, double speed, double accel, PositioningMode mode)
        {

            double LongestTime = 0;
            var posactual = 0.0;
            var EstimatedTime = 0.0;
            var OptimizedVelocity = 0.0;
            var swstartmin = 0.0;
            var swendmax = 0.0;
            double posmm = 0.0;
            double MoveDistance = 0.0;
            Dictionary<uint, double> Distance = new Dictionary<uint, double>();

            foreach (var Pos in positions)
            {
                IObjectService ios;
                ios = GetObjectServiceBySerial(Pos.Key);
                if ((ios != null) && (ios.IsConnected))
                {
                    posactual = await ios.GetComObjectValueAsync<double>(ComObjectType.POSACTUAL);
                    swstartmin = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMINIMUMH) + 1;
                    swendmax = await ios.GetComObjectValueAsync<double>(ComObjectType.SWENDSWITCHMAXIMUMH) - 1;
                    // Same fraction-to-position mapping as Command_MoveTo, used here only to
                    // measure the distance.
                    posmm = Math.Min(1, Math.Max(0, Pos.Value)) * (swendmax - swstartmin) + swstartmin;
                    MoveDistance = Math.Abs(posactual - posmm);
                    Distance[Pos.Key] = MoveDistance;
                    // Each axis is estimated from rest at the full requested speed, and the
                    // slowest one sets LongestTime. Example: speed 100, accel 3000 and distances
                    // 300 and 150 give 3.0333 s and 1.5333 s, so LongestTime is 3.0333.
                    EstimatedTime = GetEstimatedTimeToMove(speed, 0, accel, MoveDistance);
                    if (EstimatedTime > LongestTime)
                        LongestTime = EstimatedTime;
                }
            }

            foreach (var Pos in positions)
            {
                IObjectService ios;
                ios = GetObjectServiceBySerial(Pos.Key);
                if ((ios != null) && (Distance.ContainsKey(Pos.Key)))
                {
                    MoveDistance = Distance[Pos.Key];
                    // With the numbers above, the axis moving 300 keeps 100 and the axis moving
                    // 150 gets about 49.7.
                    OptimizedVelocity = GetNeededVelocity(LongestTime, 0, accel, MoveDistance);
                    // Not awaited, so the axes are started one after another without waiting for
                    // each reply. Pos.Value is the original fraction, not the computed position,
                    // and Command_MoveTo reads the limits again.
                    Command_MoveTo(socketID, Pos.Key, Pos.Value, OptimizedVelocity, accel, mode);
                }
            }
        }

        /// <summary>
        /// Writes one waypoint entry with the given position, speed, accel, mode and successors,
        /// and reports !!SETWP with either success or the error code.
        /// </summary>
        private async Task Command_SetPos(int SocketID, UInt32 RalvitiaSerial, int WPIndex, double Position, double Speed, double Accel, PositioningMode mode,
            int Successor1, int Successor2)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var ecode = await ios.SetPositionAsync(WPIndex, mode, Position, Speed, Accel, 5.0, Successor1, Successor2, 0);
                if (ecode == LogErrorCodes.OK)
                {
                    SendData(SocketID, ASYNC + "SETWP:" + RalvitiaSerial + ":" + SUCCESS);
                }
                else
                {
                    SendData(SocketID, ASYNC + "SETWP:" + RalvitiaSerial + ":" + FAILED + ":" + ecode.ToString());
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        private async Task Command_GetPos(int SocketID, UInt32 RalvitiaSerial, int WPIndex)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                var WP = await ios.ReadPositionAsync(WPIndex);
                string mode = "A";
                if (WP.PosMode == PositioningMode.PosIgnore)
                    mode = "I";
                else if (WP.PosMode == PositioningMode.PosReplace)
                    mode = "R";
                SendData(SocketID, ASYNC + "GETWP:" + WP.Index + ":" + WP.Endpos.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                    WP.Speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ":" + WP.Accel.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ":" + mode + ":" + WP.Successor1 + ":" + WP.Successor2);
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Loads the collected script into the controller; LoadScript returns compile errors keyed
        /// by line number. If there are errors, each is listed as Line n: text between a failure
        /// header and an end marker, and nothing is started. Otherwise the script is echoed back
        /// between markers and then started.
        /// </summary>
        private void Command_StartScript(int SocketID, UInt32 RalvitiaSerial, string script)
        {
            var ios = GetObjectServiceBySerial(RalvitiaSerial);
            if (ios != null)
            {
                Dictionary<int, string> compileErrors = ios.LoadScript(script);
                if (compileErrors.Count > 0)
                {
                    string errors = "";
                    foreach (KeyValuePair<int, string> kvp in compileErrors)
                    {
                        errors += "Line " + kvp.Key + ": " + kvp.Value + "\r\n";
                    }
                    SendData(SocketID, FAILED + ":SCRIPT ERRORS\r\n" + errors + "----- SCRIPT ERRORS END -----");
                }
                else
                {
                    // The echoed text comes from GetScript, not from the collected input.
                    var mscript = ios.GetScript();
                    SendData(SocketID, SUCCESS + " uploaded to RALVITIA: " + RalvitiaSerial + "\r\n----- SCRIPT START -----\r\n" + mscript + "----- SCRIPT END -----");
                    ios.StartScript();
                }
            }
            else
            {
                SendData(SocketID, GONE + "RALVITIA SERIAL not valid");
            }
        }

        /// <summary>
        /// Sends the signal key SIGNAL with the given value and source 0 to the controller's
        /// script. No reply is sent, and an unknown serial is ignored.
        /// </summary>
        private void Command_SignalRALVITIA(int SocketID, uint RALVITIASerial, int SignalID)
        {
            var ios = GetObjectServiceBySerial(RALVITIASerial);
            if (ios != null)
            {
                ios.SendScriptSignal(new ScriptSignal() { Destination = RALVITIASerial, Source = 0, Key = "SIGNAL", Value = SignalID });
            }
        }

        /// <summary>
        /// Starts the script the controller already holds. Nothing is sent, either on success or
        /// for an unknown serial.
        /// </summary>
        private void Command_ExecuteScript(int SocketID, uint RALVITIASerial)
        {
            var ios = GetObjectServiceBySerial(RALVITIASerial);
            if (ios != null)
            {
                ios.StartScript();
            }
        }

        /// <summary>
        /// Reuses a service created earlier for the same target and reconnects it. Otherwise it
        /// creates a service, wires all event handlers and adds it to the list before connecting,
        /// so the service stays listed even if this attempt fails. Only a failure is reported here,
        /// as !!CONNECT:0000:503 FAILED:url; success comes from the Connected event.
        /// </summary>
        private async void CreateNewObjectServiceConnection(int SocketID, ComDeviceType ConnectMethod = ComDeviceType.AUTO, string UDP_IPAddress = "192.168.0.82",
            int UDP_Port = 8802, string COMPort = "AUTO", int USBIndex = 0)
        {
            // The string form of this URL is what ConnectAsync receives and what failure replies
            // show.
            ObjectService.ConnectionURL cURL = new ObjectService.ConnectionURL() { ConnectMethod = ConnectMethod, IP = UDP_IPAddress, Port = UDP_Port, COMPort = COMPort, USBIndex = USBIndex };
            var ios = GetObjectServiceByConnectInfo(cURL);
            if (ios != null)
            {
                var cConnected = await ios.ConnectAsync(cURL.ToString());
                if (cConnected != LogErrorCodes.OK)
                    SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + cURL.ToString());
                return;
            }

            IObjectService axisController = new ObjectService.ObjectService(ObjectServiceMode.Advanced, LoggingMode.Info | LoggingMode.Success | LoggingMode.Warn | LoggingMode.Debug, false);

            // MovementStatusChanged is not wired here; only SUBSCRIBE MOVEMENTSTATUS attaches it.
            axisController.Connected += ObjectService_Connected;
            axisController.Disconnected += ObjectService_Disconnected;
            axisController.LogMessage += ObjectService_LogMessage;
            axisController.RegisterChanged += ObjectService_RegisterChanged;
            // ErrorsReported is attached from the start, so error changes are pushed to clients
            // without a SUBSCRIBE.
            axisController.ErrorsReported += ObjectService_ErrorStatusChanged;
            axisController.ScriptSignal += ObjectService_ScriptSignal;
            axisController.LogScriptOutput += ObjectService_LogScriptOutput;

            lock (ObjectServiceLocker)
            {
                ObjectServices.Add(axisController);
            }

            var ecode = await axisController.ConnectAsync(cURL.ToString());
            if (ecode != LogErrorCodes.OK)
                SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + cURL.ToString());
            return;
        }

        /// <summary>
        /// Variant used by RECONNECT. It builds a new service from a stored URL string, wired the
        /// same way, without checking for an existing one.
        /// </summary>
        private async void CreateNewObjectServiceConnection(int SocketID, string ConnectURL)
        {
            IObjectService axisController = new ObjectService.ObjectService(ObjectServiceMode.Advanced, LoggingMode.Info | LoggingMode.Success | LoggingMode.Warn | LoggingMode.Debug, false);

            axisController.Connected += ObjectService_Connected;
            axisController.Disconnected += ObjectService_Disconnected;
            axisController.LogMessage += ObjectService_LogMessage;
            axisController.RegisterChanged += ObjectService_RegisterChanged;
            axisController.ErrorsReported += ObjectService_ErrorStatusChanged;
            axisController.ScriptSignal += ObjectService_ScriptSignal;
            axisController.LogScriptOutput += ObjectService_LogScriptOutput;

            lock (ObjectServiceLocker)
            {
                ObjectServices.Add(axisController);
            }

            var ecode = await axisController.ConnectAsync(ConnectURL);
            if (ecode != LogErrorCodes.OK)
                SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + ConnectURL);
            return;
        }

        private void ObjectService_LogMessage(ObjectService.ObjectService sender, LogMessageEventArgs e)
        {
            LogEvent(e.Message, e.EventType, e.Exception);
        }

        /// <summary>
        /// Broadcasts the disconnect to all clients with the sender's serial number.
        /// </summary>
        private void ObjectService_Disconnected(ObjectService.ObjectService sender)
        {
            SendDataToAll(ASYNC + "DISCONNECTED:" + sender.SerialNumber + ":" + SUCCESS);
        }

        /// <summary>
        /// Announces the connection to all clients and stores the connect URL under the serial,
        /// replacing any older one, for RECONNECT.
        /// </summary>
        private void ObjectService_Connected(ObjectService.ObjectService sender)
        {
            var serial = sender.SerialNumber;
            SendDataToAll(ASYNC + "CONNECT:" + serial + ":" + SUCCESS);
            lock (ConnectionURLLocker)
            {
                ConnectionURL[serial] = sender.ConnectInfo.ToString();
            }
        }

        /// <summary>
        /// Forwards a changed register only if a subscription exists for it on this controller, and
        /// at most once per interval. Example with 50 ms: changes at 0, 30 and 60 ms are sent at 0
        /// and 60. Values go to all clients, formatted the same way as GET replies.
        /// </summary>
        private void ObjectService_RegisterChanged(ObjectService.ObjectService sender, ComObjectValue e)
        {
            var existingSubscription = Subscriptions.Where(x => x.ComObject == e.ID && x.RalvitiaSerial == sender.SerialNumber).FirstOrDefault();
            if (existingSubscription != null)
            {
                if ((DateTime.UtcNow - existingSubscription.LastUpdated).TotalMilliseconds > existingSubscription.IntervalInMS)
                {
                    existingSubscription.LastUpdated = DateTime.UtcNow;
                    switch (e.ID)
                    {
                        case ComObjectType.ERRORS:
                            var statusword = (StatusWord)e.GetValue<UInt32>();
                            SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + statusword.ToString());
                            break;
                        case ComObjectType.BETRIEBSART:
                            var mode = (BetriebsArt)e.GetValue<UInt32>();
                            SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + mode.ToString());
                            break;
                        case ComObjectType.AXISTYPE:
                            var axistype = (AxisType)e.GetValue<Int32>();
                            SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + axistype.ToString());
                            break;
                        default:
                            SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + e.GetValue_String());
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the current movement status; it is attached only while MOVEMENTSTATUS is
        /// subscribed.
        /// </summary>
        private void ObjectService_MovementStatusChanged(ObjectService.ObjectService sender)
        {
            SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":MOVEMENTSTATUS:" + sender.MovementStatus.ToString());
        }

        /// <summary>
        /// An empty error list is pushed as NOERROR, so clients also see errors clearing.
        /// </summary>
        private void ObjectService_ErrorStatusChanged(ObjectService.ObjectService sender, List<string> errors)
        {
            if (errors.Count > 0)
            {
                SendDataToAll(ASYNC + "ERROR:" + sender.SerialNumber + ":" + string.Join("|", errors));
            }
            else
            {
                SendDataToAll(ASYNC + "NOERROR:" + sender.SerialNumber);
            }
        }

        /// <summary>
        /// Relays script output lines to all clients, tagged with the controller serial.
        /// </summary>
        private void ObjectService_LogScriptOutput(ObjectService.ObjectService sender, LogMessageEventArgs e)
        {
            SendDataToAll(ASYNC + "SCRIPT:" + sender.SerialNumber + ":" + e.Message);
            return;
        }

        /// <summary>
        /// Reports a script signal to socket -1, then relays it. A destination of zero or below
        /// goes to every service, the sender included; any other destination goes only to the
        /// service with that serial, and an unknown destination is dropped.
        /// </summary>
        private void ObjectService_ScriptSignal(ObjectService.ObjectService sender, ScriptSignal e)
        {
            SendData(-1, ASYNC + "SCRIPT:" + sender.SerialNumber + ":" + e.Destination + ":" + e.Key + ":" + ((e.Value == null) ? "NULL" : e.Value.ToString()));
            if (e.Destination <= 0)
            {
                lock (ObjectServiceLocker)
                {
                    foreach (var ios in ObjectServices)
                    {
                        ios.SendScriptSignal(e);
                    }
                }
            }
            else
            {
                var ios = GetObjectServiceBySerial(e.Destination);
                if (ios != null)
                {
                    ios.SendScriptSignal(e);
                }
            }
        }

        #endregion
    }
}
