/*
 * Script command SETWP parses a waypoint definition and, on execution, passes all of its values to
 * ScriptEngine.SetPosition. The definition holds an index and a position, then an optional speed,
 * acceleration, positioning mode, two successor indices and end speed. Parse must run before
 * Execute, since Execute only reads the fields that Parse fills. ToString renders the values
 * rounded to whole numbers, with unit labels.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    class ScriptCommand_SETWP : ScriptCommand
    {
        public int WPIndex;
        public double Position;
        public double Speed;
        public double Accel;
        public PositioningMode Mode;
        public int Successor1;
        public int Successor2;
        public double EndSpeed;


        public ScriptCommand_SETWP() : base(ScriptCommandType.SETWP)
        {
            
        }

        public override string ToString()
        {
            return "SETWP " + WPIndex.ToString() + " " +
                   Position.ToString("0.") + " MM " +
                   Speed.ToString("0.") + " MM/S " +
                   Accel.ToString("0.") + " MM/S2 " +
                   Mode.ToString() + " " +
                   "S1: " + Successor1.ToString() +
                   " S2: " + Successor2.ToString() + " EndSpeed: " + EndSpeed.ToString("0.");

        }

        /// <summary>
        /// Each call first resets every field to its default, so values from an earlier line never
        /// carry over. The index and position are required at fixed token positions. The other
        /// values are found by scanning forward: each scan skips tokens that do not fit and
        /// consumes the one that does.
        /// </summary>
        public override string Parse(string line)
        {
            // default values
            WPIndex = 264;
            Position = 0.0;
            Speed = 100;
            Accel = 3000;
            Mode = PositioningMode.PosAppend;
            Successor1 = -1;
            Successor2 = -1;
            EndSpeed = 0.0;

            // split command
            string[] parts = line.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries);
            // With fewer than three tokens, this error returns while WPIndex still holds the
            // default 264. A failed TryParse below instead sets WPIndex or Position to 0.
            if (parts.Length < 3)
                return line + " -> Error: Command missing arguments";

            // get index
            if (!int.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out WPIndex))
                return line + " -> Error: Parsing WPIndex failed";

            // get position
            if (!double.TryParse(parts[2].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Position))
                return line + " -> Error: Parsing Position failed";

            // get speed
            int i = 3;
            // Commas become points, so a decimal comma parses under the invariant culture; "12,5"
            // gives 12.5. The shared index i only moves forward, so each optional value is
            // searched for after the previous one. For example, "SETWP 5 120 MM 200 MM/S 5000
            // MM/S2 REPLACE S1: 7 S2: 8 EndSpeed: 50" skips MM to take speed 200 and skips MM/S to
            // take accel 5000. The later scans work the same way, down to end speed 50.
            while (parts.Length > i)
            {
                // A value is taken only from a token that parses, so when no token parses,
                // Speed keeps the default 100; the same holds for the fields below.
                if (double.TryParse(parts[i].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out double speed))
                {
                    Speed = speed;
                    i++;
                    break;
                }
                i++;
            }

            // get accel
            while (parts.Length > i)
            {
                if (double.TryParse(parts[i].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out double accel))
                {
                    Accel = accel;
                    i++;
                    break;
                }
                i++;
            }

            // get mode
            while (parts.Length > i)
            {
                string s = parts[i];

                // Matching is case-sensitive and by substring, so REPLACE, PosREPLACE or the
                // single letter R all select that mode. If no token matches, this loop consumes
                // every remaining token. In "SETWP 5 120 200 5000 7 8" the 7 and 8 are skipped
                // here, so both successors stay -1.
                if (s.Contains("IGNORE") || s == "I")
                {
                    Mode = PositioningMode.PosIgnore;
                    i++;
                    break;
                }
                if (s.Contains("REPLACE") || s == "R")
                {
                    Mode = PositioningMode.PosReplace;
                    i++;
                    break;
                }
                if (s.Contains("APPEND") || s == "A")
                {
                    Mode = PositioningMode.PosAppend;
                    i++;
                    break;
                }

                i++;
            }


            // get successor 1
            while (parts.Length > i)
            {
                if (int.TryParse(parts[i], NumberStyles.Number, CultureInfo.InvariantCulture, out int successor1))
                {
                    Successor1 = successor1;
                    i++;
                    break;
                }
                i++;
            }

            // get successor 2
            while (parts.Length > i)
            {
                if (int.TryParse(parts[i], NumberStyles.Number, CultureInfo.InvariantCulture, out int successor2))
                {
                    Successor2 = successor2;
                    i++;
                    break;
                }
                i++;
            }

            // get end speed
            while (parts.Length > i)
            {
                if (double.TryParse(parts[i].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out double endSpeed))
                {
                    EndSpeed = endSpeed;
                    i++;
                    break;
                }
                i++;
            }

            return null;
        }


        /// <summary>
        /// Executes this script command
        /// </summary>
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;


            LogErrorCodes retval = ScriptEngine.SetPosition(WPIndex, Mode, Position, Speed, Accel, Successor1, Successor2, EndSpeed);

            IsRunning = false;
            return retval;
        }

    }
}
