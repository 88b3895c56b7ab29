/*
 * Holds a status snapshot as plain settable properties with no logic or checks, so each value is
 * exactly what the raising code assigned, and any handler can overwrite it.
 */
namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// The controller state raised by StatusChanged.
    /// </summary>
    public class RALVITIAStatusEventArgs
    {
        public int RalvitiaErrorCount { get; set; }
        public BetriebsArt BetriebsArt { get; set; }
        public double MinPosition { get; set; }
        public double MaxPosition { get; set; }
        public double CurrentPosition { get; set; }
        public IdentMOKStatus IdentMOKStatus { get; set; }
        public IdentMOKError IdentMOKError { get; set; }
        public StatusWord StatusWord { get; set; }
        public MovementStatus MovementStatus { get; set; }
        public MovementMode MovementMode { get; set; }
    }
}
