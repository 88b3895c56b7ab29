/*
 * Describes one device connection and converts it to and from a scheme-prefixed string, with
 * equality that depends on the connection method. ToString writes a string from ConnectMethod and
 * the fields that method uses, and Parse reads such a string back by testing each prefix in turn.
 * The equality operators, Equals and GetHashCode compare or hash only the fields that matter for
 * the current ConnectMethod, so two UDP settings with different COM ports still count as equal.
 */
using System;

namespace Item.Ralvitia.ObjectService {
    /// <summary>
    /// 连接URL的参数类
    /// </summary>
    public class ConnectionURL : IEquatable<ConnectionURL> {
        /// <summary>
        /// 开灌连接方式
        /// </summary>
        public ComDeviceType ConnectMethod { get; set; }

        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; } = "192.168.0.82";

        /// <summary>
        /// TCP端口
        /// </summary>
        public int Port { get; set; } = 8802;

        /// <summary>
        /// COM端口
        /// </summary>
        public string COMPort { get; set; } = "COM1";

        /// <summary>
        /// USB序号
        /// </summary>
        public int USBIndex { get; set; }

        public override string ToString() {
            switch (this.ConnectMethod) {
            case ComDeviceType.RS232:
                return "serial://" + COMPort;
            case ComDeviceType.UDP:
                return "udp://" + IP + ":" + Port;
            case ComDeviceType.USB:
                return "usb://" + USBIndex.ToString();
            case ComDeviceType.NONE:
                return "none://";
            case ComDeviceType.AUTO:
            default:
                return "auto://" + IP + ":" + Port + "|" + COMPort + "|" + USBIndex.ToString();
            }
        }

        /// <summary>
        /// 转换连接URL到参数
        /// </summary>
        /// <param name="url">连接URL</param>
        /// <returns>URL参数</returns>
        public static ConnectionURL Parse(string url) {
            ConnectionURL result = new ConnectionURL();
            // Prefixes are matched case-insensitively through ToLower, and the text after the
            // six-character prefix goes to ParseEndpoint with 8802 as the fallback port.
            if (url.ToLower().StartsWith("udp://")) {
                try {
                    result.ConnectMethod = ComDeviceType.UDP;
                    NetHelper.ParseEndpoint(url.Substring(6), 8802, ref result);
                    return result;
                }
                catch (Exception e) {
                    // On failure ConnectMethod stays UDP and only the endpoint is reset, so the
                    // result is a UDP connection with the initial values. Later prefix checks
                    // cannot match, so control reaches the final return.
                    result.IP = "192.168.0.82";
                    result.Port = 8802;
                }
            }

            if (url.ToLower().StartsWith("serial://")) {
                try {
                    result.ConnectMethod = ComDeviceType.RS232;
                    result.COMPort = url.Substring(9);
                    return result;
                }
                catch (Exception e) {
                    result.COMPort = "AUTO";
                }
            }

            if (url.ToLower().StartsWith("usb://")) {
                try {
                    result.ConnectMethod = ComDeviceType.USB;
                    result.USBIndex = int.Parse(url.Substring(6));
                    return result;
                }
                catch (Exception e) {
                    result.USBIndex = 0;
                }
            }

            if (url.ToLower().StartsWith("auto://")) {
                try {
                    result.ConnectMethod = ComDeviceType.AUTO;
                    // Defaults are set before splitting, so any segment that is missing keeps its
                    // default. With "|COM2" the endpoint is parsed from an empty segment and
                    // COMPort becomes "COM2".
                    result.IP = "192.168.0.82";
                    result.Port = 8802;
                    result.USBIndex = 0;
                    result.COMPort = "AUTO";
                    // The three segments are the endpoint, the COM port and the USB index, in that
                    // order, matching the output of ToString for AUTO.
                    string[] urlElements = url.Substring(7).Split('|');
                    if (urlElements.Length >= 1)
                        NetHelper.ParseEndpoint(urlElements[0], 8802, ref result);
                    if (urlElements.Length >= 2)
                        result.COMPort = urlElements[1];
                    if (urlElements.Length >= 3)
                        result.USBIndex = int.Parse(urlElements[2]);
                }
                catch (Exception e) {
                }
            }

            // An exception inside the AUTO branch is swallowed, so fields parsed before the
            // failure are kept and the later ones keep their defaults.
            return result;
        }


        public static bool operator ==(ConnectionURL obj1, ConnectionURL obj2) {
            // Casts to object force reference comparison; using == on the ConnectionURL type here
            // would call this operator again.
            if ((object)obj1 == (object)obj2)
                return true;

            if ((object)obj1 == null)
                return false;

            if ((object)obj2 == null)
                return false;

            // Values of different methods are never equal, even when their fields match.
            if (obj1.ConnectMethod == obj2.ConnectMethod) {
                switch (obj1.ConnectMethod) {
                case ComDeviceType.NONE:
                    return true;

                case ComDeviceType.UDP:
                    if (obj1.IP == obj2.IP && obj1.Port == obj2.Port)
                        return true;
                    return false;

                case ComDeviceType.RS232:
                    if (obj1.COMPort == obj2.COMPort)
                        return true;
                    return false;

                case ComDeviceType.USB:
                    if (obj1.USBIndex == obj2.USBIndex)
                        return true;
                    return false;

                case ComDeviceType.AUTO:
                    if (obj1.IP == obj2.IP && obj1.Port == obj2.Port &&
                        obj1.USBIndex == obj2.USBIndex && obj1.COMPort == obj2.COMPort)
                        return true;
                    return false;

                // Method values outside the listed cases compare unequal, even to themselves
                // through this path.
                default:
                    return false;
                }
            }

            return false;
        }

        public static bool operator !=(ConnectionURL obj1, ConnectionURL obj2) {
            // Negation keeps both operators consistent, null handling included.
            return !(obj1 == obj2);
        }

        public bool Equals(ConnectionURL other) {
            if ((object)this == (object)other)
                return true;

            if ((object)other == null)
                return false;

            // Mirrors the rules of operator == case by case, so the operator and this method agree
            // on every listed method.
            if (this.ConnectMethod.Equals(other.ConnectMethod)) {
                switch (ConnectMethod) {
                case ComDeviceType.NONE:
                    return true;

                case ComDeviceType.UDP:
                    if (this.IP.Equals(other.IP) && this.Port.Equals(other.Port))
                        return true;
                    return false;

                case ComDeviceType.RS232:
                    if (this.COMPort.Equals(other.COMPort))
                        return true;
                    return false;

                case ComDeviceType.USB:
                    if (this.USBIndex.Equals(other.USBIndex))
                        return true;
                    return false;

                case ComDeviceType.AUTO:
                    if (this.IP.Equals(other.IP) && this.Port.Equals(other.Port)
                        && this.USBIndex.Equals(other.USBIndex) && this.COMPort.Equals(other.COMPort))
                        return true;
                    return false;

                default:
                    return false;
                }
            }

            return false;
        }

        public override bool Equals(object obj) {
            if ((object)this == obj)
                return true;

            if (obj == null)
                return false;

            // The exact runtime type must match, so an instance of a derived type is never equal
            // to a base instance.
            return (obj.GetType() == GetType()) && Equals((ConnectionURL)obj);
        }

        public override int GetHashCode() {
            // Each case mixes in only the fields that Equals compares for that method, so values
            // that Equals treats as equal also get equal hashes.
            int hash = ConnectMethod.GetHashCode();
            switch (ConnectMethod) {
            case ComDeviceType.NONE:
                return hash;

            case ComDeviceType.UDP:
                // Each step multiplies by 397 and XORs in the next field, so field order affects
                // the result. The product can overflow and wrap in the default unchecked context.
                hash = (hash * 397) ^ IP.GetHashCode();
                hash = (hash * 397) ^ Port.GetHashCode();
                return hash;

            case ComDeviceType.RS232:
                hash = (hash * 397) ^ COMPort.GetHashCode();
                return hash;

            case ComDeviceType.USB:
                hash = (hash * 397) ^ USBIndex.GetHashCode();
                return hash;

            case ComDeviceType.AUTO:
            default:
                // AUTO and unlisted methods share this branch and hash all four fields; unlisted
                // values never compare equal, so their hashes need no match.
                hash = (hash * 397) ^ IP.GetHashCode();
                hash = (hash * 397) ^ Port.GetHashCode();
                hash = (hash * 397) ^ COMPort.GetHashCode();
                hash = (hash * 397) ^ USBIndex.GetHashCode();
                return hash;
            }
        }
    }
}
