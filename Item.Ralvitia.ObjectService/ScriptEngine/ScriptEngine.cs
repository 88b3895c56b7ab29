/*
 * Parses a plain-text motion script into a list of command objects and runs them in order on a
 * background thread against an IObjectService. ScriptParser splits the text on CRLF, and
 * ParseScriptCommand upper-cases each line, maps alternative keywords through a translation table,
 * creates the matching ScriptCommand subclass and lets it parse its own arguments; GOTO targets
 * are then resolved to list indexes. StartScript resets Signals and CurrentCommand and starts
 * Heartbeat, which executes the command at CurrentCommand, reports non-OK results through
 * LogMessage and advances. Commands call back into their ScriptEngine for device actions, and
 * signals between engines travel out through the ScriptSignal event and in through
 * SendScriptSignal into the locked Signals dictionary. LoadScript has to run before StartScript,
 * because Script is only assigned there.
 */
using System;
using System.Collections.Generic;

using System.Threading;

using System.Globalization;
using Item.Logger;


namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    /// <summary>
    /// Command with no arguments; Parse ignores any trailing text and never reports an error.
    /// </summary>
    internal class ScriptCommand_ENABLE : ScriptCommand
    {
        public ScriptCommand_ENABLE() : base(ScriptCommandType.ENABLE)
        {
        }
        public override string ToString()
        {
            return "ENABLE";
        }
        public override string Parse(string line)
        {
            return null;
        }
        /// <summary>
        /// IsRunning is true only while the engine call is in progress, and the controller's result
        /// code is handed straight back to Heartbeat, which logs any non-OK value and carries on
        /// with the next command.
        /// </summary>
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var ret_val = ScriptEngine.EnableController();
            IsRunning = false;
            return ret_val;
        }
    }
    /// <summary>
    /// Starts referencing in the direction the device currently has set; it takes no arguments, so
    /// trailing text is ignored.
    /// </summary>
    internal class ScriptCommand_REF : ScriptCommand
    {
        public ScriptCommand_REF() : base(ScriptCommandType.REF)
        {
        }
        public override string ToString()
        {
            return "REF";
        }
        public override string Parse(string line)
        {
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var ret_val = ScriptEngine.StartReferencing();
            IsRunning = false;
            return ret_val;
        }
    }
    internal class ScriptCommand_SETDOUT : ScriptCommand
    {
        public ScriptCommand_SETDOUT() : base(ScriptCommandType.SETDOUT)
        {
        }
        public int DOUT;
        public bool Value;

        public override string ToString()
        {
            return "SETDOUT " + DOUT.ToString() + " " + Value.ToString().ToUpper();
        }
        public override string Parse(string line)
        {
            // Defaults are reset first, so a failed parse leaves DOUT 0 and Value false instead of
            // values from an earlier Parse call.
            DOUT = 0;
            Value = false;
            // Splitting on single spaces keeps empty tokens, so "SETDOUT  1 TRUE" with two spaces
            // yields an empty second token and fails with the DOUT parsing error.
            var linelist = line.Split(' ');
            if (linelist.Length < 3)
            {
                return line + " -> Error: Command missing arguments";
            }
            if (!int.TryParse(linelist[1], out DOUT))
            {
                return line + " -> Error: Parsing DOUT failed";
            }
            // Any third token outside this list gives false: "SETDOUT 3 ON" sets output 3 to
            // false. ENABLE is matched as a substring, so ENABLED counts as true. The line is
            // already upper-case when it comes from ParseScriptCommand, so the ToUpper calls only
            // matter for direct callers.
            if (linelist[2] == "1" | linelist[2].ToUpper() == "TRUE" | linelist[2].ToUpper() == "WAHR" | linelist[2].ToUpper().Contains("ENABLE") | linelist[2].ToUpper() == "YES" | linelist[2].ToUpper() == "ACTIVE")
            {
                Value = true;
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            // SetDOUT casts the number to DigitalOut, so any parsed integer is passed to the
            // service unchanged.
            var ret_val = ScriptEngine.SetDOUT(DOUT, Value);
            IsRunning = false;
            return ret_val;
        }
    }
    /// <summary>
    /// Marker line such as LOOP: that does nothing when executed; its whole upper-cased text, colon
    /// included, is the name that GOTO compares against.
    /// </summary>
    internal class ScriptCommand_TAG : ScriptCommand
    {
        public ScriptCommand_TAG() : base(ScriptCommandType.TAG)
        {
        }
        public string TagName;
        public override string ToString()
        {
            return TagName;
        }
        public override string Parse(string line)
        {
            TagName = line;
            return null;
        }
        public override LogErrorCodes Execute()
        {
            return LogErrorCodes.OK;
        }
    }
    internal class ScriptCommand_GOTO : ScriptCommand
    {
        public ScriptCommand_GOTO() : base(ScriptCommandType.GOTO)
        {
        }
        public string Tag;
        /// <summary>
        /// Index of the target TAG in the command list, filled in by ParseToCommandQueue after
        /// every line is parsed; -1 when no tag matches.
        /// </summary>
        public int TagIndex;
        public override string ToString()
        {
            return "GOTO " + Tag;
        }
        public override string Parse(string line)
        {
            var linelist = line.Split(' ');
            if (linelist.Length < 2)
            {
                return line + " -> Error: Command missing arguments";
            }
            // The colon is appended when missing, so GOTO LOOP and GOTO LOOP: both compare equal
            // to the tag LOOP:.
            Tag = linelist[1];
            if (!Tag.EndsWith(":"))
            {
                Tag = Tag + ":";
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            // Heartbeat adds 1 to CurrentCommand after this returns, so the next command executed
            // is the one after the tag. A TagIndex of -1 becomes 0, which restarts the script from
            // its first command.
            ScriptEngine.GotoLine(TagIndex);
            IsRunning = false;
            return LogErrorCodes.OK;
        }
    }
    /// <summary>
    /// Sends a numbered signal addressed to a unit serial number. The engine stamps its own serial
    /// as Source and raises ScriptSignal, and delivery is left to whatever subscribes to that
    /// event.
    /// </summary>
    internal class ScriptCommand_SIGNAL : ScriptCommand
    {
        public ScriptCommand_SIGNAL() : base(ScriptCommandType.SIGNAL)
        {
        }
        public uint RALVITIASerial;
        public int SignalID;

        public override string ToString()
        {
            return "SIGNAL <" + RALVITIASerial + "> " + SignalID.ToString() + "";
        }
        public override string Parse(string line)
        {
            RALVITIASerial = 0;
            SignalID = 0;
            var linelist = line.Split(' ');
            if (linelist.Length < 3)
            {
                return line + " -> Error: Command missing arguments";
            }
            if (!uint.TryParse(linelist[1], out RALVITIASerial))
            {
                return line + " -> Error: Parsing RALVITIASerial failed";
            }
            if (!int.TryParse(linelist[2], out SignalID))
            {
                return line + " -> Error: Parsing SignalID failed";
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var sig = new ScriptSignal()
            {
                Destination = RALVITIASerial,
                Key = "SIGNAL",
                Value = SignalID
            };
            ScriptEngine.TransmitScriptSignal(sig);
            IsRunning = false;
            return LogErrorCodes.OK;
        }
    }
    internal class ScriptCommand_PAUSE : ScriptCommand
    {
        public ScriptCommand_PAUSE() : base(ScriptCommandType.PAUSE)
        {
        }
        public double DurationMS;
        public override string ToString()
        {
            return "PAUSE " + DurationMS.ToString() + " MS";
        }
        public override string Parse(string line)
        {
            // The 1000 ms default stays in place when the duration text cannot be parsed.
            DurationMS = 1000;
            // Splitting into at most two parts keeps the number and its unit together: "PAUSE 2
            // SEC" passes "2 SEC" to ReadValueWithUnit, which returns 2 and SEC, giving 2000 ms.
            var linelist = line.Split(new Char[] { ' ' }, 2);
            if (linelist.Length < 2)
            {
                return line + " -> Error: Command missing arguments";
            }
            KeyValuePair<double, string> Parameterline = ScriptParser.ReadValueWithUnit(linelist[1]);
            if (double.IsNaN(Parameterline.Key))
            {
                return line + " -> Error: Parsing Duration failed";
            }
            DurationMS = Parameterline.Key;
            if (!string.IsNullOrWhiteSpace(Parameterline.Value))
            {
                // Units other than SEC and MIN, including MS, M or no unit at all, leave the
                // number as milliseconds. PAUSE 1.5 MIN gives 1.5 × 60000 = 90000 ms.
                switch (Parameterline.Value)
                {
                    case "SEC":
                        DurationMS *= 1000;
                        break;
                    case "MIN":
                        DurationMS *= 1000 * 60;
                        break;
                }
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            // The wait polls the clock without sleeping and keeps the engine thread for the whole
            // duration. ScriptRunning is not checked here, so a stop request takes effect only
            // after the pause ends or after the thread is aborted.
            while ((DateTime.UtcNow - CommandStarted).TotalMilliseconds < DurationMS)
            {
            };
            IsRunning = false;
            return LogErrorCodes.OK;
        }
    }
    internal class ScriptCommand_WAITDIN : ScriptCommand
    {
        public ScriptCommand_WAITDIN() : base(ScriptCommandType.WAITDIN)
        {
        }
        public int DIN;
        /// <summary>
        /// Timeout in milliseconds. A value of 0 or less makes the wait unlimited.
        /// </summary>
        public double HowLongMS;
        public override string ToString()
        {
            return "WAITDIN " + DIN.ToString() + (HowLongMS > 0 ? " " + HowLongMS.ToString() + " MS" : "");
        }
        public override string Parse(string line)
        {
            DIN = 0;
            HowLongMS = 0;
            // At most three parts, so a timeout written with its unit, such as "5 SEC", stays in
            // one token.
            var linelist = line.Split(new Char[] { ' ' }, 3);
            if (linelist.Length < 2)
            {
                return line + " -> Error: Command missing arguments";
            }
            if (!int.TryParse(linelist[1], out DIN))
            {
                return line + " -> Error: Parsing DIN failed";
            }
            if (linelist.Length > 2)
            {
                KeyValuePair<double, string> Parameterline = ScriptParser.ReadValueWithUnit(linelist[2]);
                if (double.IsNaN(Parameterline.Key))
                {
                    return line + " -> Error: Parsing HowLongMS failed";
                }
                HowLongMS = Parameterline.Key;
                if (!string.IsNullOrWhiteSpace(Parameterline.Value))
                {
                    switch (Parameterline.Value)
                    {
                        case "SEC":
                            HowLongMS *= 1000;
                            break;
                        case "MIN":
                            HowLongMS *= 1000 * 60;
                            break;
                    }
                }
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var foundSignal = false;
            // With a non-positive timeout the condition is always true, so the loop ends only when
            // the input reads true. WAITDIN 2 5 SEC polls input 2 for up to 5000 ms and then
            // returns CommandTimeout, which Heartbeat logs as a warning before moving on to the
            // next command.
            while ((HowLongMS <= 0) || (DateTime.UtcNow - CommandStarted).TotalMilliseconds < HowLongMS)
            {
                if (ScriptEngine.GetDigitalIn(DIN))
                {
                    foundSignal = true;
                    break;
                }
            };
            IsRunning = false;
            if (foundSignal)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }
    }
    internal class ScriptCommand_WAITSIGNAL : ScriptCommand
    {
        public ScriptCommand_WAITSIGNAL() : base(ScriptCommandType.WAITSIGNAL)
        {
        }
        /// <summary>
        /// Signal ID compared against the keys that SendScriptSignal writes into Signals.
        /// </summary>
        public int SignalID;
        public double HowLongMS;
        public override string ToString()
        {
            return "WAITSIGNAL " + SignalID.ToString() + (HowLongMS > 0 ? " " + HowLongMS.ToString() + " MS" : "");
        }
        public override string Parse(string line)
        {
            SignalID = 0;
            HowLongMS = 0;
            var linelist = line.Split(new Char[] { ' ' }, 3);
            if (linelist.Length < 2)
            {
                return line + " -> Error: Command missing arguments";
            }
            if (!int.TryParse(linelist[1], out SignalID))
            {
                return line + " -> Error: Parsing SignalID failed";
            }
            if (linelist.Length > 2)
            {
                KeyValuePair<double, string> Parameterline = ScriptParser.ReadValueWithUnit(linelist[2]);
                if (double.IsNaN(Parameterline.Key))
                {
                    return line + " -> Error: Parsing HowLongMS failed";
                }
                HowLongMS = Parameterline.Key;
                if (!string.IsNullOrWhiteSpace(Parameterline.Value))
                {
                    switch (Parameterline.Value)
                    {
                        case "SEC":
                            HowLongMS *= 1000;
                            break;
                        case "MIN":
                            HowLongMS *= 1000 * 60;
                            break;
                    }
                }
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var foundSignal = false;
            // The timeout follows the same rules as WAITDIN: 0 or less waits until the signal
            // arrives.
            while ((HowLongMS <= 0) || (DateTime.UtcNow - CommandStarted).TotalMilliseconds < HowLongMS)
            {
                // Signals are set from other threads, so the check and the clearing run under the
                // same lock as those writes.
                lock (ScriptEngine.Signals)
                {
                    if (ScriptEngine.Signals.ContainsKey(SignalID))
                    {
                        if (ScriptEngine.Signals[SignalID])
                        {
                            // Clearing the flag consumes the signal, so one received signal
                            // releases one wait. A signal that arrived before the wait began is
                            // still set and is taken at once, because Signals is cleared only by
                            // StartScript and StopScript.
                            ScriptEngine.Signals[SignalID] = false;
                            foundSignal = true;
                            break;
                        }
                    }
                }
                // The pause keeps the wait from spinning a core between checks.
                Thread.Sleep(1);
            };
            IsRunning = false;
            if (foundSignal)
            {
                return LogErrorCodes.OK;
            }
            else
            {
                return LogErrorCodes.CommandTimeout;
            }
        }
    }
    internal class ScriptCommand_MOVE : ScriptCommand
    {
        public ScriptCommand_MOVE() : base(ScriptCommandType.MOVE)
        {
        }
        public double Position;
        public double Speed;
        public double Accel;
        /// <summary>
        /// How the controller treats this move relative to one already queued; Parse sets it from
        /// an IGNORE, REPLACE or APPEND word or the letters I, R or A.
        /// </summary>
        public PositioningMode Mode;
        public override string ToString()
        {
            return "MOVE " + Position.ToString("0.") + " MM " + Speed.ToString("0.") + " MM/S " + Accel.ToString("0.") + " MM/S2 " + Mode.ToString();
        }
        public override string Parse(string line)
        {
            // Defaults used for any value the line leaves out: speed 100, acceleration 3000,
            // append mode.
            Position = 0;
            Speed = 100;
            Accel = 3000;
            Mode = PositioningMode.PosAppend;
            // Empty entries are removed, so unlike SETDOUT, repeated spaces between tokens are
            // tolerated.
            var linelist = line.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (linelist.Length < 2)
            {
                return line + " -> Error: Command missing arguments";
            }
            // Commas are turned into dots before an invariant-culture parse, so "10,5" reads as
            // 10.5. A thousands-style value such as "1,000" becomes "1.000" and reads as 1.
            if (!double.TryParse(linelist[1].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Position))
            {
                return line + " -> Error: Parsing Position failed";
            }
            var iLine = 2;
            while (linelist.Length > iLine)
            {
                // Non-numeric tokens such as unit words are skipped; the first number becomes
                // speed and the next one acceleration. A value is taken only from a token that
                // parses, so "MOVE 10 MM" keeps the default speed.
                if (double.TryParse(linelist[iLine].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var speed))
                {
                    Speed = speed;
                    iLine++;
                    break;
                }
                iLine++;
            }
            // Trace of "MOVE 250 MM 50 MM/S 1000 MM/S2 R": Position 250, the speed loop skips MM
            // and takes 50, this loop skips MM/S and takes 1000, and the mode loop skips MM/S2 and
            // maps R to PosReplace.
            while (linelist.Length > iLine)
            {
                if (double.TryParse(linelist[iLine].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var accel))
                {
                    Accel = accel;
                    iLine++;
                    break;
                }
                iLine++;
            }
            while (linelist.Length > iLine)
            {
                // Substring matching lets the text that ToString prints, such as PosReplace
                // (upper-cased to POSREPLACE), parse back to the same mode. Tokens that match no
                // mode are skipped, and the mode stays append when none match.
                if (linelist[iLine].Contains("IGNORE") | linelist[iLine] == "I")
                {
                    Mode = PositioningMode.PosIgnore;
                    iLine++;
                    break;
                }
                else if (linelist[iLine].Contains("REPLACE") | linelist[iLine] == "R")
                {
                    Mode = PositioningMode.PosReplace;
                    iLine++;
                    break;
                }
                else if (linelist[iLine].Contains("APPEND") | linelist[iLine] == "A")
                {
                    Mode = PositioningMode.PosAppend;
                    iLine++;
                    break;
                }
                iLine++;
            }
            return null;
        }
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;
            var ret_val = ScriptEngine.SendMovementCommandToController(MovementMode.MoveToPosition, Position, Speed, Accel, Mode);
            IsRunning = false;
            return ret_val;
        }
    }
    /// <summary>
    /// Base for all script commands: Parse fills the command's fields from one upper-cased line,
    /// and Execute performs the command on the engine thread.
    /// </summary>
    internal abstract class ScriptCommand
    {
        /// <summary>
        /// Type value that lets the engine find TAG and GOTO entries by comparison, without type
        /// checks.
        /// </summary>
        public ScriptCommandType Command;
        public DateTime CommandStarted;
        public bool IsRunning;
        /// <summary>
        /// Engine that the command calls for device actions. ParseScriptCommand assigns it after
        /// Parse, so it is still null while Parse runs.
        /// </summary>
        public ScriptEngine ScriptEngine;

        public ScriptCommand(ScriptCommandType _Command)
        {
            Command = _Command;
        }
        /// <summary>
        /// Returns null on success, or the line followed by a "-&gt; Error:" message; on failure
        /// the fields keep defaults or partly parsed values.
        /// </summary>
        public abstract string Parse(string line);
        /// <summary>
        /// Blocks the engine thread until the command finishes. A non-OK result is logged by
        /// Heartbeat and does not stop the script.
        /// </summary>
        public abstract LogErrorCodes Execute();

        public static ScriptCommand ParseScriptCommand(ScriptEngine engine, string line, out string LineError)
        {
            ScriptCommand ret_val = null;
            LineError = null;
            // A blank line yields no command and no error.
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            // Upper-casing makes keywords, units and tag names case-insensitive, and it is why
            // every subclass compares against upper-case words.
            line = line.ToUpper();
            // Only a single word ending in a colon is a tag. "LOOP: MOVE 10" contains a space, so
            // it goes to the keyword lookup, where "LOOP:" matches no command, and the line is
            // dropped without an error.
            if (line.Contains(" ") == false && line.EndsWith(":"))
            {
                ret_val = new ScriptCommand_TAG();
                if (ret_val != null)
                {
                    LineError = ret_val.Parse(line); ret_val.ScriptEngine = engine;
                }
                return ret_val;
            }
            // Only the first word is translated, e.g. GEHE becomes MOVE and WARTE becomes
            // WAITSIGNAL; a word missing from the table is kept unchanged.
            var keyword = ScriptParser.Translate(line.Split(' ')[0]);
            var commandNames = Enum.GetNames(typeof(ScriptCommandType));
            // Keywords that match no ScriptCommandType name, or that match a name the switch does
            // not handle, leave ret_val null, so the line produces neither a command nor an error.
            for (var i = 0; i < commandNames.Length; i++)
            {
                if (keyword == commandNames[i])
                {
                    // GetNames and GetValues list the members in the same order, so index i gives
                    // the value of the matched name.
                    switch ((ScriptCommandType)Enum.GetValues(typeof(ScriptCommandType)).GetValue(i))
                    {
                        case ScriptCommandType.MOVE:
                            ret_val = new ScriptCommand_MOVE();
                            break;
                        case ScriptCommandType.WAITSIGNAL:
                            ret_val = new ScriptCommand_WAITSIGNAL();
                            break;
                        case ScriptCommandType.PAUSE:
                            ret_val = new ScriptCommand_PAUSE();
                            break;
                        case ScriptCommandType.SIGNAL:
                            ret_val = new ScriptCommand_SIGNAL();
                            break;
                        case ScriptCommandType.GOTO:
                            ret_val = new ScriptCommand_GOTO();
                            break;
                        case ScriptCommandType.TAG:
                            ret_val = new ScriptCommand_TAG();
                            break;
                        case ScriptCommandType.ENABLE:
                            ret_val = new ScriptCommand_ENABLE();
                            break;
                        case ScriptCommandType.DISABLE:
                            ret_val = new ScriptCommand_DISABLE();
                            break;
                        case ScriptCommandType.RESET:
                            ret_val = new ScriptCommand_RESET();
                            break;
                        case ScriptCommandType.REF:
                            ret_val = new ScriptCommand_REF();
                            break;
                        case ScriptCommandType.WAITDIN:
                            ret_val = new ScriptCommand_WAITDIN();
                            break;
                        case ScriptCommandType.SETDOUT:
                            ret_val = new ScriptCommand_SETDOUT();
                            break;
                        case ScriptCommandType.SETWP:
                            ret_val = new ScriptCommand_SETWP();
                            break;
                        case ScriptCommandType.MOVEWP:
                            ret_val = new ScriptCommand_MOVEWP();
                            break;


                    }
                }
            }
            if (ret_val != null)
            {
                // Parse runs before ScriptEngine is assigned.
                LineError = ret_val.Parse(line); ret_val.ScriptEngine = engine;
            }
            return ret_val;
        }
    }
    /// <summary>
    /// Holds one loaded script and runs it on its own thread, passing device actions from the
    /// commands to the IObjectService.
    /// </summary>
    internal class ScriptEngine
    {
        /// <summary>
        /// Text from the last LoadScript call, stored as given.
        /// </summary>
        internal string RawScript;
        internal List<ScriptCommand> Script;
        /// <summary>
        /// Index in Script of the next command to execute. Heartbeat and GotoLine write it on the
        /// engine thread, and StartScript resets it to 0.
        /// </summary>
        internal int CurrentCommand;
        internal DateTime ScriptStarted;
        /// <summary>
        /// Heartbeat polls this flag on the engine thread while StartScript and StopScript write
        /// it; volatile keeps the loop reading the current value.
        /// </summary>
        internal volatile bool ScriptRunning;
        internal IObjectService Service;
        internal Thread ScriptEngineThread;
        /// <summary>
        /// Maps signal ID to a pending flag. SendScriptSignal sets it, WAITSIGNAL consumes it, and
        /// StartScript and StopScript clear it; each of these locks the dictionary itself.
        /// </summary>
        internal Dictionary<int, bool> Signals = new Dictionary<int, bool>();
        /// <summary>
        /// Reports DISCONNECTED as Fatal, COMPLETED as Success and failed commands as Warn, each
        /// with ReportToUser set.
        /// </summary>
        public event Action<ScriptEngine, LogMessageEventArgs> LogMessage;
        /// <summary>
        /// Raised by TransmitScriptSignal with Source filled in; nothing in this class subscribes
        /// to it.
        /// </summary>
        public event Action<ScriptEngine, ScriptSignal> ScriptSignal;
        internal ScriptEngine(IObjectService _Service)
        {
            Service = _Service;
        }

        /// <summary>
        /// A new thread is created only when there is none or the old one has stopped or aborted. A
        /// thread in any other state, such as Running or WaitSleepJoin, is kept and simply
        /// continues its loop from the reset CurrentCommand.
        /// </summary>
        private void ReStartScriptingThread()
        {
            // The flag is set before the state check, so a thread that is still looping does not
            // leave its loop.
            ScriptRunning = true;
            if (ScriptEngineThread != null)
            {
                switch (ScriptEngineThread.ThreadState)
                {
                    case ThreadState.Stopped:
                    case ThreadState.Aborted:
                    case ThreadState.AbortRequested:
                    case ThreadState.StopRequested:
                        ScriptEngineThread = new Thread(new ThreadStart(Heartbeat)); ScriptEngineThread.Name = "ScriptingEngine"; ScriptEngineThread.Start();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                ScriptEngineThread = new Thread(new ThreadStart(Heartbeat)); ScriptEngineThread.Name = "ScriptingEngine"; ScriptEngineThread.Start();
            }
        }
        /// <summary>
        /// Each pass sleeps 1 ms, checks the connection, then executes exactly one command; the
        /// loop ends on disconnect, at the end of the script, or when ScriptRunning is cleared.
        /// </summary>
        internal void Heartbeat()
        {
            while (ScriptRunning)
            {
                Thread.Sleep(1);
                // The connection is checked before every command. Losing it ends the script with a
                // Fatal DISCONNECTED message.
                if (Service.IsConnected == false)
                {
                    ScriptRunning = false;
                    LogMessage?.Invoke(this, new LogMessageEventArgs() { EventType = LogType.Fatal, ReportToUser = true, Message = "DISCONNECTED" });
                    break;
                }
                else if (Script.Count > this.CurrentCommand)
                {
                    var cmd = Script[this.CurrentCommand];
                    var returnval = cmd.Execute();
                    if (returnval != LogErrorCodes.OK)
                    {
                        // The number in the message is the command index, not the source line,
                        // because blank and unknown lines are not in Script.
                        LogMessage?.Invoke(this, new LogMessageEventArgs()
                        {
                            ErrorCode = (int)returnval,
                            EventType = LogType.Warn,
                            ReportToUser = true,
                            Message = "Script Error Line " + this.CurrentCommand.ToString() + ": '" + cmd.ToString() + "' returned: " + returnval.ToString()
                        });
                    }
                    // The index advances even after a failed command, so errors never halt the
                    // script, and a GOTO jump lands on the command after its tag.
                    this.CurrentCommand = this.CurrentCommand + 1;
                }
                else
                {
                    ScriptRunning = false;
                    LogMessage?.Invoke(this, new LogMessageEventArgs() { EventType = LogType.Success, ReportToUser = true, Message = "COMPLETED" });
                }
            }
        }
        /// <summary>
        /// Replaces the loaded script and returns the parse errors keyed by line.
        /// </summary>
        internal Dictionary<int, string> LoadScript(string rawScript)
        {
            // Any running script is stopped first, so Heartbeat never reads Script while it is
            // being replaced.
            StopScript();
            RawScript = rawScript;
            var ScriptErrors = new Dictionary<int, string>();
            // Error keys are raw line indexes after empty lines are removed; they do not match
            // command indexes, because lines without a known keyword are dropped.
            Script = ScriptParser.ParseToCommandQueue(this, rawScript, ref ScriptErrors);
            return ScriptErrors;
        }
        /// <summary>
        /// Lists the loaded commands between STARTSCRIPT and ENDSCRIPT, one per CRLF line, each
        /// prefixed by its index. A single default MOVE to 10 prints as "0 MOVE 10 MM 100 MM/S 3000
        /// MM/S2 PosAppend".
        /// </summary>
        public string GetScript()
        {
            var retVal = "STARTSCRIPT\r\n";
            for (var i = 0; i < Script.Count; i++)
            {
                retVal = retVal + i.ToString() + " " + Script[i].ToString() + "\r\n";
            }
            retVal = retVal + "ENDSCRIPT\r\n";
            return retVal;
        }
        /// <summary>
        /// Returns false and starts nothing when no commands are loaded.
        /// </summary>
        internal bool StartScript()
        {
            if (Script.Count <= 0)
            {
                return false;
            }
            // Clearing Signals keeps signals from an earlier run from releasing waits in this one.
            lock (Signals)
            {
                Signals.Clear();
            }
            this.ScriptStarted = DateTime.UtcNow;
            this.CurrentCommand = 0;
            ReStartScriptingThread();
            return true;
        }
        /// <summary>
        /// Clears the run flag and the signals, then gives the thread 250 ms to finish before it is
        /// aborted.
        /// </summary>
        internal void StopScript()
        {
            ScriptRunning = false;
            this.ScriptStarted = DateTime.MinValue;
            lock (Signals)
            {
                this.Signals.Clear();
            }
            if (ScriptEngineThread != null)
            {
                // Heartbeat notices the flag only between commands, so a running PAUSE or a wait
                // without a timeout keeps the thread busy beyond the 250 ms and leads to Abort.
                if (!ScriptEngineThread.Join(250))
                {
                    ScriptEngineThread.Abort();
                }
                ScriptEngineThread = null;
            }
        }
        /// <summary>
        /// Takes an incoming signal and marks its ID as pending in Signals.
        /// </summary>
        internal void SendScriptSignal(ScriptSignal signal)
        {
            try
            {
                // Only the SIGNAL key is handled; signals with any other key are ignored.
                if (signal.Key == "SIGNAL")
                {
                    // The unboxing cast requires Value to be a boxed int, which is what SIGNAL
                    // commands send. A null signal or a Value of another type throws, the catch
                    // swallows the exception, and Signals stays unchanged.
                    var signalID = (int)signal.Value;
                    lock (Signals)
                    {
                        Signals[signalID] = true;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the index of the first TAG whose name matches, so with duplicate tags a GOTO
        /// goes to the first one. Returns -1 when Script is null or nothing matches.
        /// </summary>
        internal int GetTagIndex(string tag)
        {
            if (Script == null)
            {
                return -1;
            }
            else
            {
                if (!tag.EndsWith(":"))
                {
                    tag = tag + ":";
                }
                for (var i = 0; i < Script.Count; i++)
                {
                    var cmd = Script[i];
                    if (cmd.Command == ScriptCommandType.TAG && ((ScriptCommand_TAG)cmd).TagName == tag)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }
        /// <summary>
        /// Same search over a given list; ParseToCommandQueue uses it before the list is stored in
        /// Script.
        /// </summary>
        internal static int GetTagIndex(List<ScriptCommand> Script, string tag)
        {
            if (Script == null)
            {
                return -1;
            }
            else
            {
                if (!tag.EndsWith(":"))
                {
                    tag = tag + ":";
                }
                for (var i = 0; i < Script.Count; i++)
                {
                    var cmd = Script[i];
                    if (cmd.Command == ScriptCommandType.TAG && ((ScriptCommand_TAG)cmd).TagName == tag)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }
        /// <summary>
        /// No range check is done here: Heartbeat adds 1 before the next use, and an index past the
        /// end finishes the script.
        /// </summary>
        internal void GotoLine(int tagIndex)
        {
            this.CurrentCommand = tagIndex;
        }
        /// <summary>
        /// The signal object is changed in place: Source is set to this unit's serial before
        /// subscribers see it. With no subscribers the signal goes nowhere.
        /// </summary>
        internal void TransmitScriptSignal(ScriptSignal signal)
        {
            signal.Source = Service.SerialNumber;
            ScriptSignal?.Invoke(this, signal);
        }

        internal LogErrorCodes SendMovementCommandToController(MovementMode MoveAction, double Position, double Speed, double Accel, PositioningMode Mode)
        {
            return Service.SendMovementCommandToController(MoveAction, Position, Speed, Accel, Mode, true);
        }
        internal LogErrorCodes SetPosition(int PositionIndex, PositioningMode Modus, double Ziel, double Speed, double Accel, int Successor1, int Successor2, double EndSpeed)
        {
            // The fixed 5 is passed as Ruck, the jerk parameter between Accel and
            // Successor1.
            return Service.SetPosition(PositionIndex, Modus, Ziel, Speed, Accel, 5, Successor1, Successor2, EndSpeed);
        }
        internal LogErrorCodes StartReferencing()
        {
            return Service.StartReferencing(ReferenceDirection.CURRENTLY_SET, true);
        }

        internal LogErrorCodes EnableController()
        {
            return Service.SendDeviceCommandToController(RalvitiaCmd.EnableController);
        }
        internal LogErrorCodes DisableController()
        {
            return Service.SendDeviceCommandToController(RalvitiaCmd.DisableController);
        }
        internal LogErrorCodes ClearWarningsAndErrors()
        {
            return Service.ClearWarningsAndErrors();
        }
        /// <summary>
        /// WAITDIN polls this in a loop with no sleep between calls.
        /// </summary>
        internal bool GetDigitalIn(int DIN)
        {
            return Service.IsDinEnabled(DIN);
        }
        /// <summary>
        /// The integer is cast to DigitalOut without a range check.
        /// </summary>
        internal LogErrorCodes SetDOUT(int DOUT, bool Value)
        {
            return Service.SetDigitalOutput((DigitalOut)DOUT, Value);
        }
    }
    /// <summary>
    /// Turns script text into commands, using static tables that are filled on the first parse.
    /// </summary>
    public static class ScriptParser
    {
        /// <summary>
        /// Maps alternative words, including German ones, to the keyword and unit names the
        /// commands compare against.
        /// </summary>
        private static Dictionary<string, string> ScriptTranslations = new Dictionary<string, string>();
        private static List<string> ScriptCommands = new List<string>();

        internal static List<ScriptCommand> ParseToCommandQueue(ScriptEngine engine, string input, ref Dictionary<int, string> ScriptErrors)
        {
            // The table is filled lazily on the first parse; a non-empty table means it has
            // already been filled.
            if (ScriptParser.ScriptTranslations.Count <= 0)
            {
                LoadTranslationTables();
            }
            var retVal = new List<ScriptCommand>();

            // Only CRLF separates lines, so text that uses bare LF arrives as one line. Empty
            // lines are removed before numbering, which shifts the error indexes.
            var lines = input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < lines.Length; i++)
            {
                var ret = ScriptCommand.ParseScriptCommand(engine, lines[i], out var error);
                if (ret != null)
                {
                    retVal.Add(ret);
                }
                // The error is recorded even when a command object was also added, so a line with
                // bad arguments still runs with its defaults.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    ScriptErrors[i] = error;
                }
            }
            // A second pass is needed because a GOTO may point to a tag that appears later in the
            // script.
            foreach (var cmd in retVal)
            {
                if (cmd.Command == ScriptCommandType.GOTO)
                {
                    var goto_cmd = cmd as ScriptCommand_GOTO;
                    goto_cmd.TagIndex = ScriptEngine.GetTagIndex(retVal, goto_cmd.Tag);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Exact, case-sensitive lookup; callers pass upper-case text, and a word that is not in
        /// the table comes back unchanged.
        /// </summary>
        public static string Translate(string word)
        {
            if (ScriptParser.ScriptTranslations.ContainsKey(word))
            {
                return ScriptParser.ScriptTranslations[word];
            }
            return word;
        }

        /// <summary>
        /// Splits text into a number and a unit by character class: digits and punctuation go to
        /// the number, letters go to the unit, and anything else, such as spaces, is dropped. "2,5
        /// SEKUNDEN" gives 2.5 and SEC.
        /// </summary>
        public static KeyValuePair<double, string> ReadValueWithUnit(string value)
        {
            var numberStr = "";
            var unitStr = "";
            var numberVal = double.NaN;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                // Punctuation anywhere in the text joins the number, so "1 MM/S" collects "1/",
                // which fails to parse and returns NaN.
                if (char.IsDigit(ch) || char.IsPunctuation(ch))
                {
                    numberStr += ch;
                }
                else if (char.IsLetter(ch))
                {
                    unitStr += ch;
                }
            }
            if (numberStr.Length > 0)
            {
                try
                {
                    // A failed parse leaves NaN, which the callers report as a parse error.
                    numberVal = double.Parse(numberStr.Replace(',', '.'), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {

                }
            }
            if (unitStr.Length > 0)
            {
                // Translating the unit lets SEKUNDEN or SECONDS reach the SEC case in the
                // commands' unit switches.
                unitStr = Translate(unitStr);
            }
            return new KeyValuePair<double, string>(numberVal, unitStr);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this may run only once; ParseToCommandQueue
        /// calls it only while the table is empty.
        /// </summary>
        private static void LoadTranslationTables()
        {
            ScriptCommands.Add("STARTSCRIPT");
            ScriptCommands.Add("ENDSCRIPT");
            ScriptCommands.Add("WAITSIGNAL");
            ScriptCommands.Add("MOVE");
            ScriptCommands.Add("SIGNAL");
            ScriptCommands.Add("PAUSE");
            ScriptCommands.Add("MS");
            ScriptCommands.Add("SEC");
            ScriptCommands.Add("MIN");
            ScriptCommands.Add("M");
            ScriptCommands.Add("MM");
            ScriptCommands.Add("CM");

            ScriptTranslations.Add("WAIT", "WAITSIGNAL");
            ScriptTranslations.Add("WART", "WAITSIGNAL");
            ScriptTranslations.Add("WARTE", "WAITSIGNAL");
            ScriptTranslations.Add("WARTEN", "WAITSIGNAL");
            ScriptTranslations.Add("WAITFOR", "WAITSIGNAL");
            ScriptTranslations.Add("WARTEAUF", "WAITSIGNAL");

            ScriptTranslations.Add("BEWEG", "MOVE");
            ScriptTranslations.Add("BEWEGE", "MOVE");
            ScriptTranslations.Add("BEWEGEN", "MOVE");
            ScriptTranslations.Add("GEH", "MOVE");
            ScriptTranslations.Add("GEHE", "MOVE");
            ScriptTranslations.Add("GEHEN", "MOVE");
            ScriptTranslations.Add("GO", "MOVE");

            ScriptTranslations.Add("MILLISECONDS", "MS");
            ScriptTranslations.Add("MILISECONDS", "MS");
            ScriptTranslations.Add("MILLISECOND", "MS");
            ScriptTranslations.Add("MILISECOND", "MS");
            ScriptTranslations.Add("MILLISEKUNDE", "MS");
            ScriptTranslations.Add("MILISEKUNDE", "MS");
            ScriptTranslations.Add("MILLISEKUNDEN", "MS");
            ScriptTranslations.Add("MILISEKUNDEN", "MS");
            ScriptTranslations.Add("MSECS", "MS");
            ScriptTranslations.Add("MSEC", "MS");

            ScriptTranslations.Add("SECONDS", "SEC");
            ScriptTranslations.Add("SECOND", "SEC");
            ScriptTranslations.Add("SECS", "SEC");
            ScriptTranslations.Add("SEKUNDE", "SEC");
            ScriptTranslations.Add("SEKUNDEN", "SEC");
            // A lone S means seconds, so "PAUSE 3 S" waits 3000 ms.
            ScriptTranslations.Add("S", "SEC");

            ScriptTranslations.Add("MINUTEN", "MIN");
            ScriptTranslations.Add("MINS", "MIN");
            ScriptTranslations.Add("MINUTE", "MIN");
            ScriptTranslations.Add("MINUTES", "MIN");

            ScriptTranslations.Add("METER", "M");
            ScriptTranslations.Add("METERS", "M");
            ScriptTranslations.Add("MTR", "M");
            ScriptTranslations.Add("MTRS", "M");

            ScriptTranslations.Add("CENTIMETER", "CM");
            ScriptTranslations.Add("CENTIMETERS", "CM");
            ScriptTranslations.Add("ZENTIMETER", "CM");
            ScriptTranslations.Add("ZENTIMETERS", "CM");
            ScriptTranslations.Add("CMTR", "CM");
            ScriptTranslations.Add("CMTRS", "CM");

            ScriptTranslations.Add("MILIMETER", "MM");
            ScriptTranslations.Add("MILLIMETER", "MM");
            ScriptTranslations.Add("MILIMETERS", "MM");
            ScriptTranslations.Add("MILLIMETERS", "MM");
            ScriptTranslations.Add("MMTR", "MM");
            ScriptTranslations.Add("MMTRS", "MM");

            ScriptTranslations.Add("SIGNALISIERE", "SIGNAL");
            ScriptTranslations.Add("SIGNALISIER", "SIGNAL");

            ScriptTranslations.Add("PAUSIERE", "PAUSE");
            ScriptTranslations.Add("PAUSIER", "PAUSE");
        }
    }
    /// <summary>
    /// Message passed between engines. SIGNAL commands set Key to "SIGNAL" and Value to a boxed
    /// int, which is the form SendScriptSignal accepts.
    /// </summary>
    public class ScriptSignal
    {
        public uint Source;
        public uint Destination;
        public string Key;
        public object Value;
    }
}
