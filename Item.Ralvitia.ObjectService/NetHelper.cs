namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// The shared address helpers plus the one that fills a ConnectionURL.
    /// </summary>
    internal class NetHelper : Item.Ralvitia.Shared.NetHelper
    {
        /// <summary>
        /// Sets IP and Port of result from "ip[:port]".
        /// </summary>
        public static void ParseEndpoint(string endpoint, int defaultPort, ref ConnectionURL result)
        {
            var ep = ParseEndpoint(endpoint, defaultPort);
            result.IP = ep.Address.ToString();
            result.Port = ep.Port;
        }
    }
}
