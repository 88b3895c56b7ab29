/*
 * Script command RESET takes no arguments. When executed, it returns the code from
 * ScriptEngine.ClearWarningsAndErrors, keeps IsRunning set while the call runs and records the UTC
 * start time.
 */
using System;

namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    class ScriptCommand_RESET : ScriptCommand
    {
        public ScriptCommand_RESET() : base(ScriptCommandType.RESET)
        {

        }

        public override string ToString()
        {
            return "RESET";
        }

        public override string Parse(string line)
        {
            return null;
        }


        /// <summary>
        /// Executes this script command
        /// </summary>
        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;




            LogErrorCodes retval = ScriptEngine.ClearWarningsAndErrors();

            IsRunning = false;
            return retval;
        }



    }
}
