// Device stand-in for RALVITIA linear-axis controllers: starts one or more simulated controllers,
// each on its own UDP socket bound to 127.0.0.1 (never 0.0.0.0), optionally one more on a serial
// line (one end of a socat pty pair), and reads SIM: control lines from standard input.
// Tests can also call Program.Start(args, writer) in-process and Dispose the devices it returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalvitiaSim
{
    public sealed class SimOptions
    {
        public IPAddress Bind = IPAddress.Loopback;
        public int Port = 8802, Count = 1, RefMs = 400;
        public uint SerialNumber = 2846;
        public string Name = "SIM-ILMU-01", SerialPath;
        public double Tfc = 100, MinMm = 0, MaxMm = 500;
        public bool Referenced, Verbose;
    }

    public static class Program
    {
        const string Usage = "RalvitiaSim [--bind 127.0.0.1] [--port 8802] [--count 1] [--serial-number 2846] "
            + "[--name SIM-ILMU-01] [--tfc 100] [--min-mm 0] [--max-mm 500] [--ref-ms 400] [--referenced] "
            + "[--serial PATH] [--verbose]\nstdin: SIM:<command> for device 0, SIM@<i>:<command> for device i";

        public static int Main(string[] args) {
            List<SimDevice> devices;
            try {
                devices = Start(args, Console.Out);
            } catch (ArgumentException e) {
                Console.Error.WriteLine(e.Message + "\n" + Usage);
                return 2;
            } catch (Exception e) {
                Console.Error.WriteLine("RalvitiaSim: cannot start: " + e.Message);
                return 1;
            }
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string reply = ControlLine(devices, line.Trim());
                if (reply != null) Console.WriteLine(reply.TrimEnd('\r'));
            }
            Thread.Sleep(Timeout.Infinite);     // stdin closed: keep serving until killed
            return 0;
        }

        /// <summary>Parses the command line, opens every device, then serves and announces each one.</summary>
        public static List<SimDevice> Start(string[] args, TextWriter output) {
            SimOptions o = Parse(args);
            var devices = new List<SimDevice>();
            try {
                for (int i = 0; i < o.Count; i++) {
                    var d = new SimDevice(o, o.Port + i, o.SerialNumber + (uint)i, DeviceName(o.Name, i, o.Count));
                    devices.Add(d);
                    d.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Mono sets SO_REUSEADDR on new sockets; clear it so that a port in use fails here.
                    d.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    d.Socket.Bind(new IPEndPoint(o.Bind, d.Port));
                }
                if (o.SerialPath != null) {     // an extra device with its own store and the next serial number
                    var d = new SimDevice(o, o.Port, o.SerialNumber + (uint)o.Count, DeviceName(o.Name, o.Count, o.Count + 1));
                    devices.Add(d);
                    d.Where = "serial " + o.SerialPath;
                    d.SerialStream = new FileStream(o.SerialPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                }
            } catch {
                foreach (SimDevice d in devices) d.Dispose();
                throw;
            }
            foreach (SimDevice d in devices) {
                bool udp = d.Socket != null;
                var t = new Thread(() => { if (udp) ServeUdp(d); else ServeSerial(d); }) { IsBackground = true, Name = "RalvitiaSim " + d.Where };
                t.Start();
                output.WriteLine("listening on {0} serial {1}", udp ? o.Bind + ":" + d.Port : o.SerialPath, d.SerialNumber);
            }
            return devices;
        }

        static SimOptions Parse(string[] args) {
            var o = new SimOptions();
            for (int i = 0; i < args.Length; i++) {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                CultureInfo c = CultureInfo.InvariantCulture;
                try {
                    switch (a) {
                        case "--referenced": o.Referenced = true; continue;
                        case "--verbose": o.Verbose = true; continue;
                        case "--bind": o.Bind = IPAddress.Parse(v); break;
                        case "--port": o.Port = int.Parse(v, c); break;
                        case "--count": o.Count = int.Parse(v, c); break;
                        case "--serial-number": o.SerialNumber = uint.Parse(v, c); break;
                        case "--name": o.Name = v ?? o.Name; break;
                        case "--tfc": o.Tfc = double.Parse(v, c); break;
                        case "--min-mm": o.MinMm = double.Parse(v, c); break;
                        case "--max-mm": o.MaxMm = double.Parse(v, c); break;
                        case "--ref-ms": o.RefMs = int.Parse(v, c); break;
                        case "--serial": o.SerialPath = v; break;
                        default: throw new ArgumentException("unknown argument " + a);
                    }
                } catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentNullException) {
                    throw new ArgumentException("bad or missing value for " + a);
                }
                if (v == null) throw new ArgumentException("missing value after " + a);
                i++;
            }
            if (!IPAddress.IsLoopback(o.Bind) || o.Bind.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("--bind must be an IPv4 loopback address such as 127.0.0.1");
            if (o.Count < 0 || (o.Count == 0 && o.SerialPath == null) || o.Port < 1 || o.Port + o.Count > 65536 || o.Tfc <= 0)
                throw new ArgumentException("bad --count, --port or --tfc");
            return o;
        }

        /// <summary>Device i of several gets "-01", "-02"... in place of a trailing "-NN".</summary>
        static string DeviceName(string name, int i, int total) {
            if (total <= 1) return name;
            return Regex.Replace(name, @"-\d\d$", "") + "-" + (i + 1).ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>Each reply goes from the device's own socket to the sender's endpoint.</summary>
        static void ServeUdp(SimDevice d) {
            var buf = new byte[65536];
            while (!d.Disposed) {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try {
                    int n = d.Socket.ReceiveFrom(buf, ref remote);
                    string reply = d.Handle(Encoding.ASCII.GetString(buf, 0, n));
                    if (reply != null) d.Socket.SendTo(Encoding.ASCII.GetBytes(reply), remote);
                } catch (SocketException) {     // e.g. ICMP unreachable after an earlier reply
                } catch (ObjectDisposedException) {
                    return;
                }
            }
        }

        /// <summary>Serial line: read bytes up to CR, answer with the same dispatcher.</summary>
        static void ServeSerial(SimDevice d) {
            var buf = new byte[4096];
            var line = new StringBuilder();
            try {
                while (!d.Disposed) {
                    int n = d.SerialStream.Read(buf, 0, buf.Length);
                    if (n <= 0) Thread.Sleep(20);
                    for (int i = 0; i < n; i++) {
                        if (buf[i] != '\r') {
                            if (buf[i] != '\n' || line.Length > 0) line.Append((char)buf[i]);
                            continue;
                        }
                        string reply = d.Handle(line.ToString());
                        line.Clear();
                        if (reply == null) continue;
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        d.SerialStream.Write(bytes, 0, bytes.Length);
                        d.SerialStream.Flush();
                    }
                }
            } catch (Exception e) {
                if (!d.Disposed) Console.Error.WriteLine("RalvitiaSim: serial line closed: " + e.Message);
            }
        }

        /// <summary>"SIM:..." goes to device 0, "SIM@i:..." to device i.</summary>
        static string ControlLine(List<SimDevice> devices, string line) {
            if (line.Length == 0) return null;
            Match m = Regex.Match(line, @"^SIM(?:@(\d{1,5}))?:(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return "ERR: expected SIM:<command> or SIM@<device>:<command>";
            int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            return i < devices.Count ? devices[i].Control(m.Groups[2].Value) : "ERR: no device " + i;
        }
    }
}
