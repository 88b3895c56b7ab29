// Device stand-in for a RALVITIA linear-axis controller (an item ILMU axis) speaking its ASCII
// text protocol. It is not the device: it keeps a register store with defaults that make
// connecting write nothing, answers every request with the exact reply length the library's
// parsers (ParametrierConnection) demand, and plays enable, referencing, positioning and jog
// motion at constant speed. Every status bit and command value comes from the library's own
// ControllerValues.cs, which this project compiles in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Item.Ralvitia.ComService;
using Item.Ralvitia.ObjectService;

namespace RalvitiaSim
{
    /// <summary>One simulated controller: register store, request dispatcher and motion.</summary>
    public sealed partial class SimDevice : IDisposable
    {
        // Anchored at the end, so that "OW:0336:..." cannot be read as k=336.
        const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled;
        static readonly Regex KoWrite = new Regex(@"^OW:(?:(\d+):)?([0-9A-F]{4}):([0-9A-F]{8})$", RO);
        static readonly Regex KoRead = new Regex(@"^O([RNX]):(?:(\d+):)?([0-9A-F]{4})$", RO);
        static readonly Regex SdoRead = new Regex(@"^\?([0-9A-F]{4})([0-9A-F]{2})?$", RO);
        static readonly Regex SdoWrite = new Regex(@"^=([0-9A-F]{4})([0-9A-F]{2}):([0-9A-F]+)$", RO);
        static readonly Regex Baud = new Regex(@"^BAUD\d+", RO), BootBaud = new Regex(@"^B\d+", RO);
        static readonly Regex Telegram = new Regex(@"^D([SR]):4:01", RO);
        static readonly Regex FwdRecord = new Regex(@"^FWD(?:[CE]|S:|T:[0-9A-F]{4})", RO);

        // Register numbers (KO k=0 unless noted).
        const int STATUSWORD = 15, REGLERFREIGABE = 16;            // both k=1
        const int POSACTUAL = 427, LAGESOLLWERT = 426, SPEEDACTUAL = 377, SPEEDSOLL = 378, CURRENTACTUAL = 69;
        const int OFFSETREFPOSH = 413, CLEARERRORS = 594, ERRORS_MAIN = 604, SUBERR_INDEX = 628, SUBERR = 629;
        const int BETRIEBSDAUER = 704, SETDEFAULT = 706, AUTOPARAM = 712, SERIALNUMBER = 728, FWVERSION = 732;
        const int UDPIPADDRESS = 810, POSNUMERATOR = 826, POSDIVISOR = 827, DIGITALOUTPUTS = 1080;
        const int DIGITALOUTFUNCTIONS = 1092, DIGITALINPUTS = 1100, SWMAXH = 1328, SWMINH = 1330;
        const int ACTIVEWAYPOINT = 1344, POSITIONPOINTER = 1365, POSITIONENDH = 1428, POSITIONSPEED = 1430;
        const int ILMUNAME = 1511, IDENTCONTROL = 2016, IDENTMOKSTATUS = 2018, JOG_RECORD = 0x100;

        readonly SimOptions opt;
        readonly Dictionary<long, int> regs = new Dictionary<long, int>();
        readonly Dictionary<long, int> sdoWidth = new Dictionary<long, int>();
        readonly List<int[]> stickyErrors = new List<int[]>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        volatile bool disposed;
        internal Socket Socket;                 // set by Program for a UDP device
        internal System.IO.Stream SerialStream; // set by Program for the serial device
        internal string Where;                  // label for --verbose

        public int Port { get; private set; }
        public uint SerialNumber { get; private set; }
        public string Name { get; private set; }
        public bool Disposed { get { return disposed; } }
        double Now { get { return clock.Elapsed.TotalSeconds; } }

        public SimDevice(SimOptions options, int port, uint serialNumber, string name) {
            opt = options;
            Port = port;
            SerialNumber = serialNumber;
            Name = name;
            Where = "udp " + port;
            LoadDefaults(false);
            referenced = opt.Referenced;
        }

        public void Dispose() {
            disposed = true;
            try { if (Socket != null) Socket.Close(); } catch (Exception) { }
            try { if (SerialStream != null) SerialStream.Close(); } catch (Exception) { }
        }

        // ---------------------------------------------------------------- register store

        static long Key(bool sdo, int k, int index, int sel) {
            return ((sdo ? 1L : 0L) << 60) | ((long)(k & 0xFF) << 52) | ((long)(index & 0xFFFF) << 32) | (uint)sel;
        }

        /// <summary>The selector register a KO is keyed by, or -1.</summary>
        static int SelectorOf(int k, int index) {
            if (k == 4) return index >= 17 && index <= 26 ? 896 : index >= 33 && index <= 42 ? 897 : -1;
            if (k != 0) return -1;
            if (index >= 1424 && index <= 1445) return POSITIONPOINTER;
            switch (index) {
                case SUBERR: return SUBERR_INDEX;
                case 625: case 626: case 627: case 630: return 624;
                case 617: return 616;
                case 619: return 618;
                case 196: case 197: return 194;
                case 198: case 199: return 195;
                case 1189: case 1190: return 1188;
                case 905: return 904;
                case 907: return 906;
                case 937: return 936;
                default: return -1;
            }
        }

        long KoKey(int k, int index) {
            int selReg = SelectorOf(k, index);
            return Key(false, k, index, selReg < 0 ? -1 : Get(selReg));
        }

        int Lookup(long key) { int v; return regs.TryGetValue(key, out v) ? v : 0; }
        int Get(int index) { return Lookup(Key(false, 0, index, -1)); }
        void Set(int index, int value) { regs[Key(false, 0, index, -1)] = value; }
        int Rec(int record, int index) { return Lookup(Key(false, 0, index, record)); }

        void SetSdo(int index, int sub, int value, int width) {
            regs[Key(true, sub, index, -1)] = value;
            sdoWidth[Key(true, sub, index, -1)] = width;
        }

        /// <summary>A POSH/POSL pair (index, index+1) as POS raw (value64 >> 16).</summary>
        long PairToPos(int h, int l) { return (((long)h << 32) | (uint)l) >> 16; }

        /// <summary>Feed constant in mm per revolution = POSDIVISOR / POSNUMERATOR.</summary>
        double Tfc() {
            uint num = (uint)Get(POSNUMERATOR), div = (uint)Get(POSDIVISOR);
            return Math.Max(1.0, div) / (num == 0 ? 1.0 : num);
        }

        double MmToPos(double mm) { return Math.Round(mm / Tfc() * 65536.0); }

        void SetMmPair(int index, double mm) {
            long v = (long)Math.Round(mm / Tfc() * 4294967296.0);
            Set(index, (int)(v >> 32));
            Set(index + 1, unchecked((int)(uint)v));
        }

        /// <summary>Defaults chosen so that connecting writes nothing.</summary>
        void LoadDefaults(bool keepComm) {
            int[] kept = { UDPIPADDRESS, UDPIPADDRESS + 1, UDPIPADDRESS + 2, UDPIPADDRESS + 3, FWVERSION, FWVERSION + 1, FWVERSION + 2 };
            var keptValues = new int[kept.Length];
            for (int i = 0; i < kept.Length; i++) keptValues[i] = Get(kept[i]);
            regs.Clear();
            sdoWidth.Clear();
            Set(SERIALNUMBER, (int)SerialNumber);
            regs[Key(false, 1, SERIALNUMBER, -1)] = (int)SerialNumber;
            byte[] name = new byte[12];         // packed big-endian, 4 characters per word
            Encoding.ASCII.GetBytes(Name, 0, Math.Min(12, Name.Length), name, 0);
            for (int w = 0; w < 3; w++)
                Set(ILMUNAME + w, (name[4 * w] << 24) | (name[4 * w + 1] << 16) | (name[4 * w + 2] << 8) | name[4 * w + 3]);
            bool whole = opt.Tfc == Math.Floor(opt.Tfc);  // a fractional --tfc uses a numerator of 1000
            Set(POSNUMERATOR, whole ? 1 : 1000);
            Set(POSDIVISOR, (int)Math.Round(whole ? opt.Tfc : opt.Tfc * 1000));
            Set(831, 60); Set(832, 100); Set(836, 1); Set(837, 100);
            Set(822, 1);                        // MOTIONTYPE
            Set(716, 4096);                     // TORQUECONSTANT 1.0
            Set(548, 0x00080000);               // CONFIGWORD224: no positioning without reference
            Set(492, 9); Set(493, 9);           // save/load masks
            Set(564, (int)BetriebsArt.Positioning);
            SetMmPair(SWMAXH, opt.MaxMm);
            SetMmPair(SWMINH, opt.MinMm);
            double span = opt.MaxMm - opt.MinMm;
            Set(1287, (int)MmToPos(span - 10)); // USABLEDISTANCE
            Set(1281, (int)MmToPos(span + 10)); // TOTALDISTANCE
            Set(1282, (int)MmToPos(10));        // SECURITYDISTANCE
            Set(DIGITALINPUTS, 0x60);           // DIN4 + DIN5
            Set(1148, 400); Set(1149, 480); Set(1150, 448); // 25, 30, 28 degrees C
            Set(963, 48 * 65536);               // DC link 48 V
            Set(74, 3277); Set(75, 3277); Set(297, 3277); Set(298, 3277); // I2T 5 %
            Set(FWVERSION, 1); Set(FWVERSION + 1, 23); Set(FWVERSION + 2, 45);
            Set(UDPIPADDRESS, 0x7F000001);
            Set(UDPIPADDRESS + 1, Port);
            Set(UDPIPADDRESS + 2, unchecked((int)0xFF000000));
            regs[Key(false, 4, 87, -1)] = 1;    // Profibus feed constant
            regs[Key(false, 4, 88, -1)] = 1;
            SetSdo(0x608A, 0, 2, 2); SetSdo(0x608C, 0, 208, 2); SetSdo(0x608E, 0, 224, 2);
            for (int idx = 0x6091; idx <= 0x6097; idx++) { SetSdo(idx, 1, 1, 8); SetSdo(idx, 2, 1, 8); }
            if (keepComm)                       // communication registers and firmware version survive
                for (int i = 0; i < kept.Length; i++) Set(kept[i], keptValues[i]);
        }

        // ---------------------------------------------------------------- dispatch

        /// <summary>Answers one request (with or without its CR); null means no reply.</summary>
        public string Handle(string request) {
            lock (this) {
                string req = request.TrimEnd('\r', '\n', '\0');
                if (req.StartsWith("SIM:", StringComparison.OrdinalIgnoreCase)) return Control(req.Substring(4));
                if (Now < muteUntil) return null;
                Tick();
                string reply = Dispatch(req);
                if (opt.Verbose)
                    Console.Error.WriteLine("[{0}] {1} -> {2}", Where, req, reply == null ? "(none)" : reply.TrimEnd('\r'));
                return reply;
            }
        }

        static bool Starts(string s, string prefix) { return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
        static int Hex(string s) { return unchecked((int)uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture)); }
        static int Dec(Group g) { return g.Success ? int.Parse(g.Value, CultureInfo.InvariantCulture) : 0; }
        static string Error(ComError e) { return "ER:" + ((int)e).ToString("X8") + "\r"; }

        string Dispatch(string req) {
            Match m;
            if (Starts(req, "BOOT?")) return "APPLICATION\r";
            if (Starts(req, "TYP?")) return "TYP:2030\r";
            if (Starts(req, "HWCFG?")) return "HWCFG:00000001\r";
            if (Starts(req, "VERSSOFT?"))
                return string.Format("VERSSOFT:{0:D2}.{1:D2}.{2:D3}\r", Get(FWVERSION) % 100, Get(FWVERSION + 1) % 100, Get(FWVERSION + 2) % 1000);
            if (Starts(req, "SAVE!")) return "DONE.\r";
            if (Starts(req, "RESET!") || Starts(req, "INIT!")) {
                Reboot(Starts(req, "INIT!"));   // no reply: the device restarts
                return null;
            }
            if (Baud.IsMatch(req)) return "OK!\r";
            if (BootBaud.IsMatch(req)) return null;
            if ((m = KoWrite.Match(req)).Success) {
                if (refusedWrites.Contains(Hex(m.Groups[2].Value)))
                    return Error((ComError)4);  // SIM:REFUSE: a code other than ComObjectDoesNotExist
                WriteKo(Dec(m.Groups[1]), Hex(m.Groups[2].Value), Hex(m.Groups[3].Value));
                return "OK!\r";
            }
            if ((m = KoRead.Match(req)).Success) {
                // N and X answer "no min/max", so the library never clamps later writes.
                char spec = char.ToUpperInvariant(m.Groups[1].Value[0]);
                if (spec == 'N') return Error(ComError.ComObjectHasNoMinValue);
                if (spec == 'X') return Error(ComError.ComObjectHasNoMaxValue);
                int nr = Hex(m.Groups[3].Value);
                return nr.ToString("X4") + ":" + ReadKo(Dec(m.Groups[2]), nr).ToString("X8") + "\r";
            }
            if ((m = SdoRead.Match(req)).Success) {
                int idx = Hex(m.Groups[1].Value), sub = m.Groups[2].Success ? Hex(m.Groups[2].Value) : 0, width, v;
                long key = Key(true, sub, idx, -1);
                if (!sdoWidth.TryGetValue(key, out width)) width = 8;
                v = Lookup(key);
                string val = width == 2 ? (v & 0xFF).ToString("X2") : width == 4 ? (v & 0xFFFF).ToString("X4") : v.ToString("X8");
                return "=" + idx.ToString("X4") + sub.ToString("X2") + ":" + val + "\r";
            }
            if ((m = SdoWrite.Match(req)).Success) {
                string digits = m.Groups[3].Value;
                int width = digits.Length == 2 || digits.Length == 4 ? digits.Length : 8;
                SetSdo(Hex(m.Groups[1].Value), Hex(m.Groups[2].Value),
                    Hex(digits.Length > 8 ? digits.Substring(digits.Length - 8) : digits), width);
                return req + "\r";              // the verbatim echo is the accepted reply
            }
            if ((m = Telegram.Match(req)).Success)
                return (char.ToUpperInvariant(m.Groups[1].Value[0]) == 'S' ? "DS:4:01:F0" : "DR:4:01:E0") + new string('0', 16) + "\r";
            if (FwdRecord.IsMatch(req)) {
                if (Starts(req, "FWDE")) {      // "flashed": the firmware revision goes up, then a reboot
                    Set(FWVERSION + 1, Get(FWVERSION + 1) + 1);
                    Reboot(false);
                }
                return "OK!\r";
            }
            if (opt.Verbose) Console.Error.WriteLine("[{0}] unknown request '{1}'", Where, req);
            return null;
        }

        int ReadKo(int k, int nr) {
            if (k == 1 && nr == STATUSWORD) return (int)Status();
            if (k == 0) {
                switch (nr) {
                    case POSACTUAL: return (int)Math.Round(pos);
                    case LAGESOLLWERT: return (int)Math.Round(moving ? moveTo : pos);
                    case SPEEDACTUAL: case SPEEDSOLL: return SpeedRaw();
                    case CURRENTACTUAL: return moving ? (int)(0.2 * 65536) : 0;
                    case BETRIEBSDAUER: return (int)clock.Elapsed.TotalSeconds;
                    case DIGITALOUTPUTS: return DigitalOutputs();
                    case IDENTMOKSTATUS: if (identUntil > 0) return Now < identUntil ? 1 : 2; break;
                }
            }
            long key = KoKey(k, nr);
            if (k == 4 && SelectorOf(k, nr) >= 0 && !regs.ContainsKey(key))
                return 2011 << 16;              // an empty Profibus telegram slot holds PNU NULL (2011)
            return Lookup(key);
        }

        void WriteKo(int k, int nr, int value) {
            regs[KoKey(k, nr)] = value;
            if (k == 1 && nr == REGLERFREIGABE) Freigabe(value);
            if (k != 0) return;
            switch (nr) {
                case CLEARERRORS: ClearErrors(false); break;
                case SETDEFAULT: if (value == (int)CommParameterType.DEFAULT) LoadDefaults(true); break;
                case AUTOPARAM: if (value == 1 || value == 2) pulseUntil = Now + 0.3; break; // stage on 300 ms, then off
                case IDENTCONTROL: if (value == 16) identUntil = Now + 0.5; break;
            }
        }

        /// <summary>Output n is on when its byte in DIGITALOUTFUNCTIONS 1092+n/4 holds function 12.</summary>
        int DigitalOutputs() {
            int bits = 0;
            for (int n = 0; n < 20; n++)
                if (((Get(DIGITALOUTFUNCTIONS + n / 4) >> (8 * (n % 4))) & 0xFF) == 12) bits |= 1 << n;
            return bits;
        }
    }
}
