/*
 * Holds the description of one controller found by detection as plain settable properties: where
 * it was reached, what it identifies itself as, and the drive parts attached to it.
 */
namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// What detection reports about a controller found at URL.
    /// </summary>
    public class ConnectionInfo
    {
        public string URL { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string ControllerName { get; set; }
        public string Series { get; set; }
        public string Serial { get; set; }
        public string FSMType { get; set; }
        public string TechModuleType { get; set; }
        public string LastConnection { get; set; }
        public string MotorName { get; set; }
        public string LinearUnitName { get; set; }
        public string LimitSwitchName { get; set; }
        public string GearboxName { get; set; }
        /// <summary>
        /// Only the axis type is typed; every other value is a string.
        /// </summary>
        public AxisType AxisType { get; set; }
    }
}
