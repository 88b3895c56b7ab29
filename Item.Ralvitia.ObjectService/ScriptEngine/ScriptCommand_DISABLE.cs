/*
 * Script command DISABLE takes no arguments. Executing it sets IsRunning, records the UTC start
 * time and returns the code from ScriptEngine.DisableController.
 */
using System;

namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    class ScriptCommand_DISABLE : ScriptCommand
    {

        public ScriptCommand_DISABLE() : base(ScriptCommandType.DISABLE)
        {
        }


        public override string ToString()
        {
            return "DISABLE";
        }

        /// <summary>
        /// Null means the line parsed without error.
        /// </summary>
        public override string Parse(string line)
        {
            return null;
        }


        public override LogErrorCodes Execute()
        {
            IsRunning = true;
            CommandStarted = DateTime.UtcNow;




            LogErrorCodes retval = ScriptEngine.DisableController();


            IsRunning = false;
            return retval;
        }

    }
}
