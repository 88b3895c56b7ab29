using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Item.Ralvitia.Shared
{
    /// <summary>
    /// Address helpers shared by the UDP servers and the connection URLs.
    /// </summary>
    public class NetHelper
    {
        /// <summary>
        /// Parses "host[:port]"; the host is an IPv4 address or a name that DNS resolves.
        /// </summary>
        public static IPEndPoint ParseEndpoint(string endpoint, int defaultPort)
        {
            string host = endpoint.Trim();
            int port = defaultPort;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(host.Substring(colon + 1));
                host = host.Substring(0, colon);
            }
            return GetIPEndPointFromHostName(host, port);
        }

        public static IPEndPoint ParseEndpoint(string endpoint)
        {
            return ParseEndpoint(endpoint, 0);
        }

        public static IPEndPoint GetIPEndPointFromHostName(string hostName, int port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(hostName, out address))
                address = Dns.GetHostAddresses(hostName).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// The MAC and IPv4 address of the first running non-loopback interface; the loopback
        /// address and an empty MAC when there is none.
        /// </summary>
        public static void GetMacAddressAndIP(out byte[] mac, out IPAddress ip)
        {
            mac = new byte[0];
            ip = IPAddress.Loopback;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var address = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    continue;
                mac = nic.GetPhysicalAddress().GetAddressBytes();
                ip = address.Address;
                return;
            }
        }
    }
}
