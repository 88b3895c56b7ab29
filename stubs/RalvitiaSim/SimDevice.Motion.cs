// Device stand-in for a RALVITIA linear-axis controller: power stage, referencing, positioning
// and jog motion (constant speed, evaluated lazily on each request), error injection and the
// SIM: control lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using Item.Ralvitia.ObjectService;

namespace RalvitiaSim
{
    public sealed partial class SimDevice
    {
        bool enabled, referenced, referencing, moving, lockEnable;
        double pos, moveFrom, moveTo, moveVel, moveT0;   // POS raw, POS raw/s, seconds
        double refUntil, muteUntil, pulseUntil, identUntil;
        readonly HashSet<int> refusedWrites = new HashSet<int>();  // KO numbers whose writes get an error reply

        void Tick() {
            double now = Now;
            if (moving) {
                double dist = Math.Abs(moveTo - moveFrom), done = moveVel * (now - moveT0);
                moving = done < dist;
                pos = moving ? moveFrom + Math.Sign(moveTo - moveFrom) * done : moveTo; // ends exactly on the target
            }
            if (referencing && now >= refUntil) {
                referencing = false;
                referenced = true;
                pos = PairToPos(Get(OFFSETREFPOSH), Get(OFFSETREFPOSH + 1));
            }
            if (pulseUntil > 0 && now >= pulseUntil) {
                pulseUntil = 0;
                enabled = false;
            }
        }

        StatusWord Status() {
            StatusWord s = 0;
            if (enabled || pulseUntil > 0) s |= StatusWord.EndstufeAktiv | StatusWord.RegelbereitAktiv;
            if (referenced) s |= StatusWord.ReferenzPositionSet | StatusWord.ReferenceIsValid | StatusWord.ReferenceMode;
            if (referencing) s |= StatusWord.ReferenceFahrtAktiv | StatusWord.ReferenzfahrtAktiv;
            if (!moving && !referencing) s |= StatusWord.IstPositionErreicht;
            return s;
        }

        /// <summary>SPEED raw = POS raw/s * 15/4, signed by direction.</summary>
        int SpeedRaw() { return moving ? (int)Math.Round(Math.Sign(moveTo - moveFrom) * moveVel * 15.0 / 4.0) : 0; }

        void StopAll() { moving = referencing = false; }  // pos keeps the value of the last Tick

        /// <summary>REGLERFREIGABE (16, k=1) is the command register.</summary>
        void Freigabe(int value) {
            int cmd = value & 0xFF;
            if (cmd == (int)ReglerFreigabeSelector.Disabled) {
                enabled = false;
                StopAll();
                return;
            }
            if (cmd == 0x25 || cmd == (int)ReglerFreigabeSelector.ProcessReversal || cmd == (int)ReglerFreigabeSelector.ProcessenReferencing) {
                StopAll();                      // stop, or abort reversing/referencing; the stage stays on
                return;
            }
            if (lockEnable && !enabled) return; // SIM:LOCKENABLE: the device refuses to enable
            enabled = true;
            switch (cmd) {
                case 0x21:                      // positioning with record value >> 16
                    int rec = (int)((uint)value >> 16);
                    Set(ACTIVEWAYPOINT, rec);
                    double vel = Rec(rec, POSITIONSPEED) * 4.0 / 15.0;
                    MoveTo(PairToPos(Rec(rec, POSITIONENDH), Rec(rec, POSITIONENDH + 1)), vel > 0 ? vel : JogVel(), 0.2);
                    break;
                case 0x22:                      // referencing
                    if (referencing) break;
                    moving = referenced = false;
                    referencing = true;
                    refUntil = Now + opt.RefMs / 1000.0;
                    break;
                case 0x27: MoveTo(PairToPos(Get(SWMAXH), Get(SWMAXH + 1)), JogVel(), 0); break; // jog to the SW limits
                case 0x28: MoveTo(PairToPos(Get(SWMINH), Get(SWMINH + 1)), JogVel(), 0); break;
            }                                   // anything else: enable without changing motion
        }

        /// <summary>Jog speed in POS raw/s: record 0x100's POSITIONSPEED, else 50 mm/s.</summary>
        double JogVel() {
            int v = Rec(JOG_RECORD, POSITIONSPEED);
            return v > 0 ? v * 4.0 / 15.0 : MmToPos(50);
        }

        void MoveTo(double target, double vel, double minSeconds) {
            StopAll();
            double dist = Math.Abs(target - pos);
            if (dist < 0.5 || vel <= 0) return;
            if (minSeconds > 0) vel = Math.Min(vel, dist / minSeconds);
            moveFrom = pos;
            moveTo = target;
            moveVel = vel;
            moveT0 = Now;
            moving = true;
        }

        /// <summary>RESET!, INIT!, end of a firmware download: stage off, unreferenced, silent for 1 s.</summary>
        void Reboot(bool factory) {
            StopAll();
            enabled = referenced = false;
            pulseUntil = identUntil = 0;
            muteUntil = Now + 1.0;
            if (factory) LoadDefaults(true);
        }

        void RaiseError(int main, int sub) {
            int reg = ERRORS_MAIN + (main - 1) / 32;
            Set(reg, Get(reg) | (1 << ((main - 1) % 32)));
            long key = Key(false, 0, SUBERR, main);
            regs[key] = Lookup(key) | (1 << sub);
        }

        /// <summary>CLEARERRORS: zero 604-606 and every sub mask; sticky errors come back.</summary>
        void ClearErrors(bool dropSticky) {
            for (int i = 0; i < 3; i++) Set(ERRORS_MAIN + i, 0);
            for (int main = 1; main <= 96; main++) regs.Remove(Key(false, 0, SUBERR, main));
            if (dropSticky) stickyErrors.Clear();
            foreach (int[] e in stickyErrors) RaiseError(e[0], e[1]);
        }

        // ---------------------------------------------------------------- SIM: control

        const string ControlUsage = "ERROR <main 1..96> <sub 0..9> [OFF] [STICKY] | CLEAR | DIN <hex> | "
            + "LOCKENABLE 0|1 | REFUSE <register> 0|1 | MUTE <ms> | REF 0|1 | POS <mm> | STATE";

        /// <summary>Applies one control line (the text after "SIM:"); the reply ends in CR.</summary>
        public string Control(string line) {
            lock (this) {
                string[] p = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try {
                    Tick();
                    switch (p.Length == 0 ? "" : p[0].ToUpperInvariant()) {
                        case "ERROR":
                            int main = int.Parse(p[1], CultureInfo.InvariantCulture);
                            int sub = p.Length > 2 && char.IsDigit(p[2][0]) ? int.Parse(p[2], CultureInfo.InvariantCulture) : 0;
                            if (main < 1 || main > 96 || sub > 9) throw new FormatException();
                            RaiseError(main, sub);
                            foreach (string flag in p) {
                                if (flag.Equals("OFF", StringComparison.OrdinalIgnoreCase)) enabled = moving = referencing = false;
                                if (flag.Equals("STICKY", StringComparison.OrdinalIgnoreCase)) stickyErrors.Add(new[] { main, sub });
                            }
                            break;
                        case "CLEAR": ClearErrors(true); break;
                        case "DIN": Set(DIGITALINPUTS, Hex(p[1])); break;
                        case "LOCKENABLE": lockEnable = p[1] != "0"; break;
                        case "REFUSE":  // the device answers writes of this register with an error
                            int nr = int.Parse(p[1], CultureInfo.InvariantCulture);
                            if (p[2] != "0") refusedWrites.Add(nr); else refusedWrites.Remove(nr);
                            break;
                        case "MUTE": muteUntil = Now + int.Parse(p[1], CultureInfo.InvariantCulture) / 1000.0; break;
                        case "REF": StopAll(); referenced = p[1] != "0"; break;
                        case "POS": StopAll(); pos = MmToPos(double.Parse(p[1], CultureInfo.InvariantCulture)); break;
                        case "STATE": return State();
                        default: throw new FormatException();
                    }
                    return "OK!\r";
                } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException) {
                    return "ERR:SIM:" + ControlUsage + "\r";
                }
            }
        }

        string State() {
            return string.Format(CultureInfo.InvariantCulture,
                "STATE serial={0} port={1} enabled={2} referenced={3} referencing={4} moving={5} pos={6} posmm={7:0.000} "
                + "speed={8} status={9:X8} din={10:X} errors={11:X8}:{12:X8}:{13:X8} lockenable={14} muted={15}\r",
                SerialNumber, Port, B(enabled), B(referenced), B(referencing), B(moving), (int)Math.Round(pos),
                pos * Tfc() / 65536.0, SpeedRaw(), (uint)Status(), Get(DIGITALINPUTS), Get(ERRORS_MAIN),
                Get(ERRORS_MAIN + 1), Get(ERRORS_MAIN + 2), B(lockEnable), B(Now < muteUntil));
        }

        static int B(bool b) { return b ? 1 : 0; }
    }
}
