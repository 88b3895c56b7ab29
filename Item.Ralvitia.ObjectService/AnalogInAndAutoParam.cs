/*
 * Declares two int-backed enums: three analog input channels numbered 0 to 2, and AutoParam2C8,
 * whose 0 value is STOP_AUTO_PARAM and whose 1 and 2 are the MOTOR_ID entries.
 */
using System.Timers;

using System.IO.Ports;

using Item.Logger;


namespace Item.Ralvitia.ObjectService
{
    public enum AnalogIn : int
    {
        /// <summary>
        /// Channel 0
        /// </summary>
        Ain0 = 0,
        /// <summary>
        /// Channel 1
        /// </summary>
        Ain1 = 1,
        /// <summary>
        /// Channel 2
        /// </summary>
        Ain2 = 2,
    }
    public enum AutoParam2C8 : int
    {
        STOP_AUTO_PARAM = 0,
        MOTOR_ID_I = 1,
        MOTOR_ID_W = 2,
    }
}
