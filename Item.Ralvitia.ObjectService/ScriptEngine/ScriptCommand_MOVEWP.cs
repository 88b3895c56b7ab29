/*
 * Script command MOVEWP parses a waypoint index and, when executed, sends a move-to-waypoint
 * command for that index to the controller through ScriptEngine.
 */
using System;
using System.Globalization;

namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    class ScriptCommand_MOVEWP : ScriptCommand
    {
        public int WPIndex;

        public ScriptCommand_MOVEWP() : base(ScriptCommandType.MOVEWP)
        {

        }

        public override string ToString()
        {
            return "MOVEWP " + WPIndex.ToString();
        }

        public override string Parse(string line)
        {
            // Needs at least two space-separated tokens, so "MOVEWP 3" sets WPIndex to 3 and any
            // further tokens are ignored. When TryParse fails, it leaves WPIndex at 0.
            string[] parts = line.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return line + " -> Error: Command missing arguments";


            if (!int.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out WPIndex))
                return line + " -> Error: Parsing WPIndex failed";

            return null;
        }


        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;



            // For this mode the two doubles are passed as 0.0 and the mode is passed as PosAppend.
            LogErrorCodes retval = ScriptEngine.SendMovementCommandToController(MovementMode.MoveToWaypoint, WPIndex, 0.0, 0.0, PositioningMode.PosAppend);

            IsRunning = false;
            return retval;
        }



    }
}
