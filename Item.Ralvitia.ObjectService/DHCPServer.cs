/*
 * Runs a small DHCP server over UDP, handing out addresses from a fixed range to clients
 * identified by their hardware address. Each received datagram is parsed, classified by its
 * message-type option and keyed by a colon-separated MAC string. DISCOVER leads to an OFFER,
 * REQUEST to an ACK or NAK, and DECLINE releases the MAC's claim on its address. The other message
 * types are only logged. Offers and leases share one lock-guarded table keyed by address, and log
 * noise is damped by a per-MAC, per-type table of last-seen times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Item.Logger;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Call StartDHCPServer before any reply can be sent, because SendDHCPMessage writes through
    /// the UDP connection that StartDHCPServer creates.
    /// </summary>
    public class DHCPServer
    {
        // Offered or assigned ips
        private Dictionary<string, DHCPOffer> OfferedIPs = new Dictionary<string, DHCPOffer>();
        /// <summary>
        /// Guards every read and write of OfferedIPs, which the receive path and the address scan
        /// both touch.
        /// </summary>
        private object OfferedIPsLocker = new object();

        // Server configuration items
        private static string START_IPADDRESS = "192.168.0.230";
        /// <summary>
        /// Inclusive upper end of the pool. Both ends are turned into numbers and every value
        /// between them is tried in turn.
        /// </summary>
        private static string STOP_IPADDRESS = "192.168.0.255";
        /// <summary>
        /// Placed into every OFFER and ACK, and CreateOptionStruct derives T1 and T2 from it.
        /// </summary>
        private static uint LEASE_TIME = 2000;  // LeaseTime in seconds a dhcp client can request an ip address

        /// <summary>
        /// Keyed by MAC string; each entry remembers when each message type was last seen or sent
        /// for that MAC.
        /// </summary>
        private Dictionary<string, DHCPPackages> ReceivedPackages = new Dictionary<string, DHCPPackages>();
        private object ReceivedPackagesLocker = new object();
        /// <summary>
        /// Seconds within which a second message of the same type and MAC counts as repeated and is
        /// not logged.
        /// </summary>
        private static int REPEATED_PACKAGE_THRESHOLD = 10;

        /// <summary>
        /// Created on the first start and reused afterwards. It stays null until then, and a send
        /// before that ends in the logged exception in SendDHCPMessage.
        /// </summary>
        private UDP_Server UDPClient;

        public event EventHandler<LogMessageEventArgs> LogMessage;

        /// <summary>
        /// Raised with the parsed message and its MAC string before this server replies or logs.
        /// The same applies to RequestReceived and OfferReceived.
        /// </summary>
        public event Action<DHCPMessageStruct, string> DiscoverReceived;

        public event Action<DHCPMessageStruct, string> RequestReceived;

        public event Action<DHCPMessageStruct, string> OfferReceived;

        /// <summary>
        /// A failure to open the socket is reported through LogMessage as a warning and is not
        /// rethrown.
        /// </summary>
        public void StartDHCPServer()
        {
            try
            {
                if (UDPClient == null)
                {
                    // Handlers are attached only when the UDP_Server is first built, so a stop
                    // followed by a start reopens the same object without subscribing twice.
                    UDPClient = new UDP_Server(true, "255.255.255.255", 67, true, "255.255.255.255", 67, 68);
                    UDPClient.OnDataReceived += UDPClient_OnDataReceived;
                    UDPClient.OnLogMessage += UDPClient_OnLogMessage;
                }
                else
                    UDPClient.OpenConnection(true, "255.255.255.255", 67, true, "255.255.255.255", 67, 68);

                LogMessage?.Invoke(this, new LogMessageEventArgs { Message = "DHCP Server started", ReportToUser = true, EventType = LogType.Info });
            }

            catch (Exception e)
            { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = "Starting DHCP Server failed", Exception = e, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// Null-safe, so it can run before any start. Only the connection is closed; the offer
        /// table survives for a later start.
        /// </summary>
        public void StopDHCPServer()
        {
            UDPClient?.CloseConnection();
            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = "DHCP Server stopped", ReportToUser = true, EventType = LogType.Info });
        }

        /// <summary>
        /// The finalizer closes the connection through StopDHCPServer and drops the reference.
        /// </summary>
        ~DHCPServer()
        {
            StopDHCPServer();
            UDPClient = null;
        }

        private void UDPClient_OnLogMessage(object sender, LogMessageEventArgs e)
        { LogMessage?.Invoke(sender, e); }

        /// <summary>
        /// Handles every datagram. An exception from parsing, from a subscriber or from sending a
        /// reply is caught at the end and logged as a warning.
        /// </summary>
        private void UDPClient_OnDataReceived(object sender, UDPReadMessageArgs e)
        {
            try
            {
                DHCPMessageStruct RcvdDHCPMessage = new DHCPMessageStruct(e.Message);

                DHCPMessageType MsgType = GetMessageType(RcvdDHCPMessage);

                // Takes D_hlen bytes of the hardware address as upper-case hex joined by colons,
                // for example bytes 0A 1B giving 0A:1B. This string is the client key in both
                // tables.
                string Mac = ByteToString(RcvdDHCPMessage.dStruct.D_chaddr, RcvdDHCPMessage.dStruct.D_hlen);

                switch (MsgType)
                {
                    // Client -> Broadcast
                    case DHCPMessageType.DHCPDISCOVER:
                        // Subscribers see the DISCOVER before the offer is built. OfferIPAddress
                        // then fills dData on this same message object before sending.
                        DiscoverReceived?.Invoke(RcvdDHCPMessage,Mac);

                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> DISCOVER received from: {Mac}", ReportToUser = true, EventType = LogType.Info });

                        // May send nothing when the pool has no free address.
                        OfferIPAddress(RcvdDHCPMessage,Mac);
                        break;

                    // Server -> Client or Broadcast
                    case DHCPMessageType.DHCPOFFER:
                        
                        OfferReceived?.Invoke(RcvdDHCPMessage, Mac);

                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> OFFER received from: {Mac}", ReportToUser = true, EventType = LogType.Info });

                        break;

                    // Client -> Broadcast
                    case DHCPMessageType.DHCPREQUEST:
                        RequestReceived?.Invoke(RcvdDHCPMessage,Mac);

                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> REQUEST received from: {Mac}", ReportToUser = true, EventType = LogType.Info });

                        // Decides between ACK, NAK and silence, based on the server identifier and
                        // whether this MAC holds an entry.
                        AcknowledgeRequest(RcvdDHCPMessage, Mac);
                        break;

                    // Client -> Broadcast
                    case DHCPMessageType.DHCPDECLINE:
                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> DECLINE received from: {Mac}", ReportToUser = true, EventType = LogType.Info });

                        // The client found its address in use: the address stays taken, but no
                        // longer for this MAC, so its next DISCOVER gets another one.
                        lock (OfferedIPsLocker)
                            foreach (var Offer in OfferedIPs.Values.Where(x => x.RequestingMac == Mac))
                                Offer.RequestingMac = null;
                        break;

                    // Client -> Server
                    case DHCPMessageType.DHCPRELEASE:
                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> RELEASE received from: {Mac}", ReportToUser = true, EventType = LogType.Info });
                        break;

                    // Server -> Client or Broadcast
                    case DHCPMessageType.DHCPNAK:
                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> NO ACK received from: {Mac}", ReportToUser = true, EventType = LogType.Info });
                        break;

                    // Client -> Server
                    case DHCPMessageType.DHCPINFORM:
                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> INFORM received from: {Mac}", ReportToUser = true, EventType = LogType.Info });
                        break;

                    // Server -> Client or Broadcast
                    case DHCPMessageType.DHCPACK:
                        if (!RepeatedPackage(MsgType, Mac))
                            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> ACK received from: {Mac}", ReportToUser = true, EventType = LogType.Info });
                        break;
                }
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = "DHCP Server: OnDataReceived failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// Returns true when the same MAC sent or received this message type within the last
        /// REPEATED_PACKAGE_THRESHOLD seconds. It always records the current time, so every call
        /// also moves the window forward.
        /// </summary>
        private bool RepeatedPackage(DHCPMessageType MsgType, string Mac)
        {
            
            DHCPPackages LastPackages = null;
            DateTime LastPackageFromMac = DateTime.MinValue;
            double Sek;

            lock (ReceivedPackagesLocker)
            {
                if (!ReceivedPackages.ContainsKey(Mac))
                {
                    // Pruning runs only when a new MAC first appears, so the table shrinks only as
                    // new clients arrive. This call is already inside ReceivedPackagesLocker.
                    RemoveExpiredPackages(DateTime.UtcNow);
                    LastPackages = new DHCPPackages();
                    ReceivedPackages[Mac] = LastPackages;
                }
                else
                    LastPackages = ReceivedPackages[Mac];

                if (LastPackages.LastPackageTime.ContainsKey(MsgType))
                    LastPackageFromMac = LastPackages.LastPackageTime[MsgType];

                // Stored even when the message is judged repeated. Messages every 5 seconds
                // therefore stay silent indefinitely, while a 15-second gap gets logged again.
                LastPackages.LastPackageTime[MsgType] = DateTime.UtcNow;


                // A first message of a type compares against DateTime.MinValue, giving a huge Sek
                // and false. A repeat 4 seconds later gives 4, which is at most 10, and true.
                Sek = (DateTime.UtcNow - LastPackageFromMac).TotalSeconds;
            }

            if ((Sek <= REPEATED_PACKAGE_THRESHOLD))
                return true;

            return false;
        }

        // Entries whose packages are all older than the threshold no longer mark anything as repeated
        private void RemoveExpiredPackages(DateTime Now)
        {
            // The caller holds ReceivedPackagesLocker. An entry with no times at all also counts
            // as expired, because All on an empty sequence is true.
            var Expired = ReceivedPackages.Where(x => x.Value.LastPackageTime.Values.All(t => (Now - t).TotalSeconds > REPEATED_PACKAGE_THRESHOLD)).Select(x => x.Key).ToList();
            foreach (var Key in Expired)
                ReceivedPackages.Remove(Key);
        }

        // Client -> Broadcast
        // We have got a request for an ip address
        private void OfferIPAddress(DHCPMessageStruct RcvdDHCPMessage, string Mac)
        {

            // This is null when no address is free; then nothing is offered.
            RcvdDHCPMessage.dData.IPAddr = GetFreeIPAddress(Mac);
            // GetFreeIPAddress has already logged why no address is available, or the exception it
            // caught.
            if (RcvdDHCPMessage.dData.IPAddr == null)
                return;
            RcvdDHCPMessage.dData.SubMask = "255.255.0.0";
            RcvdDHCPMessage.dData.LeaseTime = LEASE_TIME;
            RcvdDHCPMessage.dData.ServerName = "Fabrikam ObjectService";
            RcvdDHCPMessage.dData.MyIP = "0.0.0.0";
            RcvdDHCPMessage.dData.RouterIP = "0.0.0.0";
            RcvdDHCPMessage.dData.LogServerIP = "0.0.0.0";
            RcvdDHCPMessage.dData.DomainIP = "0.0.0.0";

            // The OFFER goes out before the log check, so suppressing repeated log lines never
            // suppresses a reply.
            SendDHCPMessage(DHCPMessageType.DHCPOFFER, RcvdDHCPMessage);
            if (!RepeatedPackage(DHCPMessageType.DHCPOFFER, Mac))
                LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> OFFER sent: {RcvdDHCPMessage.dData.IPAddr} offered for mac { Mac }", ReportToUser = true, EventType = LogType.Info });
        }


        // Client -> Broadcast
        // Client sends a request
        private void AcknowledgeRequest(DHCPMessageStruct RcvdDHCPMessage, string Mac)
        {
            // Besides looking up this MAC's entry, this refreshes its Timestamp. That keeps an
            // unacknowledged offer from being recycled while the client is still negotiating.
            string IP = GetReservedIPAddress(Mac);

            // Our server identifier is MyIP, 0.0.0.0. A request naming another server, or naming
            // none (a renewal) from a MAC without an entry here, is for another server: no answer.
            byte[] ServerID = GetOptionData(DHCPOptionEnum.ServerIdentifier, RcvdDHCPMessage);
            // A non-zero server identifier means another server was chosen, so there is no reply.
            // With no identifier option, only a MAC already holding an entry gets answered. The
            // NAK below is therefore reached only when an all-zero identifier arrives from a MAC
            // without an entry.
            if (ServerID != null ? ServerID.Any(b => b != 0) : string.IsNullOrWhiteSpace(IP))
                return;

            // The empty IPAddr makes SendDHCPMessage write an all-zero yiaddr into the NAK.
            if(string.IsNullOrWhiteSpace(IP))
            {
                RcvdDHCPMessage.dData.IPAddr = "";
                RcvdDHCPMessage.dData.SubMask = "255.255.0.0";
                RcvdDHCPMessage.dData.LeaseTime = LEASE_TIME;
                RcvdDHCPMessage.dData.ServerName = "Fabrikam ObjectService";
                RcvdDHCPMessage.dData.MyIP = "0.0.0.0";
                RcvdDHCPMessage.dData.RouterIP = "0.0.0.0";
                RcvdDHCPMessage.dData.LogServerIP = "0.0.0.0";
                RcvdDHCPMessage.dData.DomainIP = "0.0.0.0";

                SendDHCPMessage(DHCPMessageType.DHCPNAK, RcvdDHCPMessage);

                if (!RepeatedPackage(DHCPMessageType.DHCPNAK, Mac))
                    LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> NAK sent: no IP assigned for mac { Mac }", ReportToUser = true, EventType = LogType.Info });
            }
            else
            {
                // Marks the entry as assigned with the lease time. From then on GetFreeIPAddress
                // skips it until LEASE_TIME seconds pass without a refresh.
                LockReservedIPAddress(IP, Mac, LEASE_TIME);

                RcvdDHCPMessage.dData.IPAddr = IP;
                RcvdDHCPMessage.dData.SubMask = "255.255.0.0";
                RcvdDHCPMessage.dData.LeaseTime = LEASE_TIME;
                RcvdDHCPMessage.dData.ServerName = "Fabrikam ObjectService";
                RcvdDHCPMessage.dData.MyIP = "0.0.0.0";
                RcvdDHCPMessage.dData.RouterIP = "0.0.0.0";
                RcvdDHCPMessage.dData.LogServerIP = "0.0.0.0";
                RcvdDHCPMessage.dData.DomainIP = "0.0.0.0";

                SendDHCPMessage(DHCPMessageType.DHCPACK, RcvdDHCPMessage);

                if (!RepeatedPackage(DHCPMessageType.DHCPACK, Mac))
                    LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP -> ACK sent: { RcvdDHCPMessage.dData.IPAddr} assigned to mac { Mac }", ReportToUser = true, EventType = LogType.Info });
            }

        }

        /// <summary>
        /// Treats any ping reply as the address being in use. Parse errors and ping exceptions
        /// count as not alive, so the caller treats such an address as free.
        /// </summary>
        public bool CheckAlive(string IpAdd)
        {
            using (Ping AnotherPing = new Ping())
            {
                try
                {
                    IPAddress PingAddress = IPAddress.Parse(IpAdd);
                    // The timeout is 150 ms per candidate address, which bounds how long one
                    // unused address delays the scan.
                    PingReply PingReturn = AnotherPing.Send(PingAddress, 150);

                    if (PingReturn.Status == IPStatus.Success)
                    {
                        LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: Ping reply on {IpAdd}:{PingReturn.RoundtripTime}ms", ReportToUser = true, EventType = LogType.Debug });
                        return true;
                    }
                    else
                        LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: No ping reply on {IpAdd}:{PingReturn.Status}", ReportToUser = true, EventType = LogType.Debug });


                    return false;
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke(this, new LogMessageEventArgs { Message = "DHCP Server: CheckAlive failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn });
                    return false;
                }
            }
        }

        // Convert a string in dotted notation to a backwards
        // list ( e.g.  127.0.0.1 -> 1.0.0.127) that is represented
        // as a long value
        private static uint IPAddressToLongBackwards(string IPAddr)
        {
            IPAddress ip = IPAddress.Parse(IPAddr);
            byte[] byteIP = ip.GetAddressBytes();

            // Packs the bytes most significant first, so a.b.c.d becomes a·2^24 + b·2^16 + c·2^8 +
            // d. Consecutive addresses become consecutive numbers, so the pool can be walked with
            // i++. Last bytes 230 to 255 give 26 candidates.
            return (((uint)byteIP[0]) << 24) + ((uint)byteIP[1] << 16) + ((uint)byteIP[2] << 8) + (byteIP[3]);
        }

        /// <summary>
        /// Returns the MAC's existing entry if it has one. Otherwise it takes the first address in
        /// range that has no live entry and gives no ping reply, and records it as an unassigned
        /// offer. Returns null when none is found or an exception occurs.
        /// </summary>
        private string GetFreeIPAddress(string Mac)
        {
            // Gives a client that repeats DISCOVER the same address again, without a new ping.
            var ReservedIP = GetReservedIPAddress(Mac);
            if (!string.IsNullOrWhiteSpace(ReservedIP))
                return ReservedIP;

            try
            {
                // Start with the first available address
                uint FirstIP = IPAddressToLongBackwards(START_IPADDRESS);
                uint LastIP = IPAddressToLongBackwards(STOP_IPADDRESS);

                // Start from the beginning
                for (uint i = FirstIP; i <= LastIP; i++)
                {
                    // Unpacks the number back into bytes in the same most-significant-first order
                    // that IPAddressToLongBackwards used.
                    byte[] byteIP = new byte[4];

                    byteIP[3] = (Byte)i;
                    byteIP[2] = (Byte)(i >> 8);
                    byteIP[1] = (Byte)(i >> 16);
                    byteIP[0] = (Byte)(i >> 24);

                    IPAddress NewAddress = new IPAddress(byteIP);
                    string sIP = NewAddress.ToString();

                    // The lock is held across the ping, so other table users wait up to about 150
                    // ms per candidate that is tried.
                    lock (OfferedIPsLocker)
                    {
                        // Already known, check if we have to recycle it
                        if ((OfferedIPs.ContainsKey(sIP)))
                        {
                            // An unacknowledged offer holds its address for 300 seconds, and an
                            // assigned one for its LeaseTime, both counted from the last Timestamp
                            // refresh. Anything older is removed, and the address is then pinged
                            // like an unknown one.
                            DHCPOffer Offer = OfferedIPs[sIP];

                            if (Offer != null)
                            {
                                // Only offered but no acknowledge until now
                                if ((!Offer.Assigned) && (DateTime.UtcNow - Offer.Timestamp).TotalSeconds < 300)
                                    continue;

                                // Assigned and not expired 
                                if (Offer.Assigned && ((DateTime.UtcNow - Offer.Timestamp).TotalSeconds < Offer.LeaseTime))
                                    continue;

                                // Recycle
                                OfferedIPs.Remove(sIP);
                            }
                        }


                        // Not in use (no ping reply), so it is open and available
                        if (!CheckAlive(NewAddress.ToString()))
                        {
                            // The record is created unassigned. Only a later REQUEST through
                            // LockReservedIPAddress marks it assigned.
                            OfferedIPs[sIP] =  new DHCPOffer() { Timestamp = DateTime.UtcNow, OfferedIP = sIP, RequestingMac = Mac };

                            return NewAddress.ToString();
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: GetIPAdd failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn });
                return null;
            }

            // Reached when every address in range is held or answered the ping.
            LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: No IPs left, can't offer IP", ReportToUser = true, EventType = LogType.Info });

            return null;
        }

        /// <summary>
        /// Returns the first entry whose RequestingMac matches, regardless of Assigned or age, and
        /// refreshes its Timestamp. Entries cleared by a DECLINE have a null MAC and never match.
        /// </summary>
        private string GetReservedIPAddress(string Mac)
        {
            lock (OfferedIPsLocker)
            {
                var Offer = OfferedIPs.Values.Where((x) => { return x.RequestingMac == Mac; }).FirstOrDefault();

                if (Offer != null)
                {
                    Offer.Timestamp = DateTime.UtcNow;
                    return Offer.OfferedIP;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates the entry in place when one exists, otherwise creates an already-assigned entry.
        /// Either way the address is bound to this MAC with a fresh timestamp.
        /// </summary>
        private void LockReservedIPAddress( string IP, string Mac, uint LeaseTime)
        {
            lock (OfferedIPsLocker)
            {
                if (OfferedIPs.ContainsKey(IP))
                {
                    var Offer = OfferedIPs[IP];
                    Offer.Timestamp = DateTime.UtcNow;
                    Offer.Assigned = true;
                    Offer.LeaseTime = LeaseTime;
                    Offer.RequestingMac = Mac;
                }
                else
                {
                    OfferedIPs[IP] = new DHCPOffer() { Timestamp = DateTime.UtcNow, OfferedIP = IP, RequestingMac = Mac, Assigned = true, LeaseTime = LeaseTime };
                }
            }
        }

        /// <summary>
        /// Walks the options as code, length, data triples and returns a copy of the first matching
        /// option's data. It returns null when the code is absent, and also when reading runs past
        /// the array, because that exception is caught and logged.
        /// </summary>
        private byte[] GetOptionData(DHCPOptionEnum DHCPTyp, DHCPMessageStruct DHCPMessage)
        {
            int search = 0;
            byte dLength = 0;

            try
            {
                search = (int)DHCPTyp;

                for (int i = 0; i < DHCPMessage.dStruct.D_options.Length; i++)
                {
                    if (DHCPMessage.dStruct.D_options[i] == search)
                    {
                        dLength = DHCPMessage.dStruct.D_options[i + 1];
                        byte[] oData = new byte[dLength];
                        Array.Copy(DHCPMessage.dStruct.D_options, i + 2, oData, 0, dLength);
                        return oData;
                    }
                    else
                    {
                        // Skips this option's data. For example, code 53 with length 1 at index 0
                        // sets i to 2, and the loop's i++ lands on the next code at index 3.
                        dLength = DHCPMessage.dStruct.D_options[i + 1];
                        i = i + 1 + dLength;	// dLength plus next tag/length
                    }
                }
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: GetOptionData from DHCP message failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
            return null;
        }

        /// <summary>
        /// Writes hLength bytes as two-digit upper-case hex separated by colons, with no trailing
        /// colon. It returns an empty string for a null array or when hLength exceeds the array,
        /// after logging.
        /// </summary>
        public string ByteToString(byte[] dByte, byte hLength)
        {
            string sByte;
            int i;

            try
            {
                sByte = string.Empty;

                if (dByte != null)
                {
                    for (i = 0; i < hLength; i++)
                    {
                        sByte = sByte + dByte[i].ToString("X2");
                        if (i < hLength - 1) sByte = sByte + ":";
                    }
                }
                return sByte;
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: ByteToString failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); return string.Empty; }

            finally { sByte = null; }
        }

        /// <summary>
        /// Returns the first data byte of the message-type option cast to DHCPMessageType, or 0
        /// when that option is missing.
        /// </summary>
        public DHCPMessageType GetMessageType(DHCPMessageStruct DHCPMessage)
        {
            try
            {
                byte[] DHCPMsgType = GetOptionData(DHCPOptionEnum.DHCPMessageType, DHCPMessage);

                if (DHCPMsgType != null)
                    return (DHCPMessageType)DHCPMsgType[0];
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: GetMessageType failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }

            return (DHCPMessageType)0;
        }

        /// <summary>
        /// Rebuilds the options of the outgoing message from scratch. The order is: the message
        /// type, the server identifier from MyIP, then each option the client requested that has a
        /// value here, then lease time, T1, T2 and the end marker.
        /// </summary>
        private void CreateOptionStruct(ref DHCPMessageStruct ddHcps, DHCPMessageType OptionReplyMsg)
        {
            byte[] ParamReq;
            byte[] Data;
            byte[] Element;

            try
            {
                // The client's parameter list is read before D_options is cleared below, because
                // afterwards it would be gone.
                ParamReq = GetOptionData(DHCPOptionEnum.ParameterRequestList, ddHcps);

                ddHcps.dStruct.D_options = null;

                // The first element starts from a null array, which CreateOptionElement turns into
                // a new one.
                CreateOptionElement(DHCPOptionEnum.DHCPMessageType, new byte[] { (byte)OptionReplyMsg }, ref ddHcps.dStruct.D_options);

                // Replace the server ip with our own ip, 
                // don't use the value from the dss
                byte[] tmpIP = IPAddress.Parse(ddHcps.dData.MyIP).GetAddressBytes();
                CreateOptionElement(DHCPOptionEnum.ServerIdentifier, tmpIP, ref ddHcps.dStruct.D_options);

                if (ParamReq != null)
                {
                    foreach (byte ReqOption in ParamReq)
                    {
                        Element = null;

                        // Requested options are answered in the client's order. Codes without a
                        // case here, and NetBIOS name server, are left out.
                        switch ((DHCPOptionEnum)ReqOption)
                        {
                            case DHCPOptionEnum.SubnetMask:
                                Element = IPAddress.Parse(ddHcps.dData.SubMask).GetAddressBytes();
                                break;

                            case DHCPOptionEnum.Router:
                                Element = IPAddress.Parse(ddHcps.dData.RouterIP).GetAddressBytes();
                                break;

                            case DHCPOptionEnum.DomainNameServer:
                                Element = IPAddress.Parse(ddHcps.dData.DomainIP).GetAddressBytes();
                                break;

                            case DHCPOptionEnum.DomainName:
                                Element = Encoding.ASCII.GetBytes(ddHcps.dData.ServerName);
                                break;

                            case DHCPOptionEnum.ServerIdentifier:
                                Element = IPAddress.Parse(ddHcps.dData.MyIP).GetAddressBytes();
                                break;

                            case DHCPOptionEnum.LogServer:
                                Element = IPAddress.Parse(ddHcps.dData.LogServerIP).GetAddressBytes();
                                break;

                            case DHCPOptionEnum.NetBIOSoverTCPIPNameServer:
                                break;
                        } // switch

                        // Element stays null for options this server does not answer, so nothing
                        // is added for them.
                        if (Element != null)
                            CreateOptionElement((DHCPOptionEnum)ReqOption, Element, ref ddHcps.dStruct.D_options);
                    } // foreach
                } // if (ParamReq != null)

                // Handle the standard values
                Data = new byte[4];
                // Big-endian lease time. For example, 2000 seconds gives 00 00 07 D0. T1 (renew)
                // is half of it and T2 (rebind) seven eighths, so the client renews in time.
                Data[3] = (byte)ddHcps.dData.LeaseTime;
                Data[2] = (byte)((ddHcps.dData.LeaseTime) >> 8);
                Data[1] = (byte)((ddHcps.dData.LeaseTime) >> 16);
                Data[0] = (byte)((ddHcps.dData.LeaseTime) >> 24);

                CreateOptionElement(DHCPOptionEnum.IPAddressLeaseTime, Data, ref ddHcps.dStruct.D_options);
                // With a lease of 2000 seconds, T1 is 1000. HostToNetworkOrder followed by
                // BitConverter yields big-endian bytes on any host, which matches the hand-packed
                // lease bytes above.
                CreateOptionElement(DHCPOptionEnum.RenewalTimeValue_T1, BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)(ddHcps.dData.LeaseTime / 2))), ref ddHcps.dStruct.D_options);
                // Dividing first and then multiplying gives 2000 / 8 = 250, and 250 * 7 = 1750
                // seconds. Integer division drops any remainder before the multiplication.
                CreateOptionElement(DHCPOptionEnum.RebindingTimeValue_T2, BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)(ddHcps.dData.LeaseTime / 8 * 7))), ref ddHcps.dStruct.D_options);

                // Add END optioncode
                Array.Resize(ref ddHcps.dStruct.D_options, ddHcps.dStruct.D_options.Length + 1);
                // The end-of-options byte 0xFF is appended last, so it follows every option added
                // above.
                Array.Copy(new byte[] { 0xff }, 0, ddHcps.dStruct.D_options, ddHcps.dStruct.D_options.Length - 1, 1);
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: CreateOptionStruct failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// Works on the received message it is given: it fills yiaddr, replaces the options with a
        /// fresh set, serializes everything and broadcasts it through UDPClient. Failures are
        /// logged, not thrown.
        /// </summary>
        public void SendDHCPMessage(DHCPMessageType msgType, DHCPMessageStruct ddHcpS)
        {
            try
            {
                //------data structure------
                ddHcpS.dStruct.D_op = (byte)DHCPMessageType.DHCPOFFER;

                byte[] tmpMask = IPAddress.Parse(ddHcpS.dData.SubMask).GetAddressBytes();

                // An empty IPAddr, as set for a NAK, becomes four zero bytes.
                if (string.IsNullOrWhiteSpace(ddHcpS.dData.IPAddr)) ddHcpS.dStruct.D_yiaddr = new byte[4];
                else ddHcpS.dStruct.D_yiaddr = IPAddress.Parse(ddHcpS.dData.IPAddr).GetAddressBytes();

                byte[] tmpServerName = Encoding.ASCII.GetBytes(ddHcpS.dData.ServerName);

                // D_options must be rebuilt before serializing, because BuildDataStructure copies
                // the field as it stands.
                CreateOptionStruct(ref ddHcpS, msgType);

                //------assign data------
                byte[] bytMessage = BuildDataStructure(ddHcpS.dStruct);

                //------send data------
                UDPClient.SendData(bytMessage);
            }

            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: SendDHCPMessage failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// Concatenates the fixed header fields in wire order, then the magic cookie, then the
        /// options. The field order is the packet layout, so reordering these calls changes the
        /// bytes sent.
        /// </summary>
        private byte[] BuildDataStructure(DHCPMessageStruct.DHCPstruct ddHcpS)
        {
            try
            {
                byte[] dssIPResult = new byte[0];

                AddOptionElement(new byte[] { ddHcpS.D_op }, ref dssIPResult);
                AddOptionElement(new byte[] { ddHcpS.D_htype }, ref dssIPResult);
                AddOptionElement(new byte[] { ddHcpS.D_hlen }, ref dssIPResult);
                AddOptionElement(new byte[] { ddHcpS.D_hops }, ref dssIPResult);
                AddOptionElement(ddHcpS.D_xid, ref dssIPResult);
                AddOptionElement(ddHcpS.D_secs, ref dssIPResult);
                AddOptionElement(ddHcpS.D_flags, ref dssIPResult);
                AddOptionElement(ddHcpS.D_ciaddr, ref dssIPResult);
                AddOptionElement(ddHcpS.D_yiaddr, ref dssIPResult);
                AddOptionElement(ddHcpS.D_siaddr, ref dssIPResult);
                AddOptionElement(ddHcpS.D_giaddr, ref dssIPResult);
                AddOptionElement(ddHcpS.D_chaddr, ref dssIPResult);
                AddOptionElement(ddHcpS.D_sname, ref dssIPResult);
                AddOptionElement(ddHcpS.D_file, ref dssIPResult);
                AddOptionElement(ddHcpS.M_Cookie, ref dssIPResult);
                AddOptionElement(ddHcpS.D_options, ref dssIPResult);

                return dssIPResult;
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: BuildDataStructure failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn });
                return null;
            }
        }

        /// <summary>
        /// Appends one array to another by growing the target and copying to its end. A null target
        /// becomes a new array of the source's length.
        /// </summary>
        private void AddOptionElement(byte[] FromValue, ref byte[] TargetArray)
        {
            try
            {
                if (TargetArray != null)
                    Array.Resize(ref TargetArray, TargetArray.Length + FromValue.Length);
                else
                    Array.Resize(ref TargetArray, FromValue.Length);

                // Copy the new elements
                Array.Copy(FromValue, 0, TargetArray, TargetArray.Length - FromValue.Length, FromValue.Length);
            }
            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: AddOptionElement failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// Appends one option as a code byte, a length byte and the data to AddtoMe, creating the
        /// array when it is null.
        /// </summary>
        private void CreateOptionElement(DHCPOptionEnum Code, byte[] DataToAdd, ref byte[] AddtoMe)
        {
            try
            {
                //------create option Element value------
                byte[] AddMe = new byte[DataToAdd.Length + 2];
                AddMe[0] = (byte)Code;
                // The length is stored in a single byte, as the option format allows.
                AddMe[1] = (byte)DataToAdd.Length;
                Array.Copy(DataToAdd, 0, AddMe, 2, DataToAdd.Length);

                //------copy optionElement to return value------
                if (AddtoMe == null)
                    Array.Resize(ref AddtoMe, AddMe.Length);
                else
                    Array.Resize(ref AddtoMe, AddtoMe.Length + AddMe.Length);

                Array.Copy(AddMe, 0, AddtoMe, AddtoMe.Length - AddMe.Length, AddMe.Length);
            }

            catch (Exception ex) { LogMessage?.Invoke(this, new LogMessageEventArgs { Message = $"DHCP Server: CreateOptionElement failed", Exception = ex, ReportToUser = true, EventType = LogType.Warn }); }
        }

        /// <summary>
        /// One row of the offer table, keyed in OfferedIPs by its OfferedIP string.
        /// </summary>
        private class DHCPOffer
        {
            /// <summary>
            /// Refreshed on every lookup for the same MAC and on acknowledgement. GetFreeIPAddress
            /// measures both the 300-second offer hold and the lease from this value.
            /// </summary>
            public DateTime Timestamp;
            /// <summary>
            /// Set to null by DECLINE. The row then still blocks the address until its time runs
            /// out, but no MAC can find it.
            /// </summary>
            public string RequestingMac;
            public string OfferedIP;
            public uint LeaseTime;
            public bool Assigned;
        }


        /// <summary>
        /// Holds the last time each message type was seen or sent for one MAC, as used by
        /// RepeatedPackage.
        /// </summary>
        private class DHCPPackages
        {
            public Dictionary<DHCPMessageType, DateTime> LastPackageTime = new Dictionary<DHCPMessageType, DateTime>();
        }

    }
}
