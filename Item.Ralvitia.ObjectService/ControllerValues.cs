using System;

namespace Item.Ralvitia.ObjectService
{
    // The values the controller reports or accepts in its registers. The device simulator in
    // stubs/ compiles this same file, so the two never disagree.

    /// <summary>
    /// Bits of STATUSWORD (15, k=1).
    /// </summary>
    [Flags]
    public enum StatusWord : uint
    {
        RegelbereitAktiv = 0x0002,
        IstPositionErreicht = 0x0010,
        ReferenceFahrtAktiv = 0x0020,
        ReferenzfahrtAktiv = ReferenceFahrtAktiv,
        ReferenceIsValid = 0x0040,
        ReferenzPositionSet = ReferenceIsValid,
        ReferenceMode = 0x0080,
        ReversierungAktiv = 0x0100,
        EndstufeAktiv = 0x1000,
    }

    /// <summary>
    /// Written to REGLERFREIGABESELECTOR (788), and to REGLERFREIGABE (16) to enable, disable or
    /// abort a reversing or referencing run.
    /// </summary>
    public enum ReglerFreigabeSelector : int
    {
        Disabled = 0,
        OnlyPC = 1,
        AlwaysTrue = 2,
        FieldbusAndPC = 3,
        ProcessReversal = 4,
        ProcessenReferencing = 5,
    }

    public enum ReglerFreigabeType : uint
    {
        PC_Enable = 1,
    }

    /// <summary>
    /// Error numbers the controller answers a KO or SDO request with.
    /// </summary>
    public enum ComError : int
    {
        ComObjectDoesNotExist = 1,
        ComObjectHasNoMinValue = 2,
        ComObjectHasNoMaxValue = 3,
    }

    /// <summary>
    /// Operating modes of BETRIEBSART (564).
    /// </summary>
    public enum BetriebsArt : uint
    {
        ControlledByTorque = 4,
        ControlledByRPM = 5,
        Positioning = 6,
    }

    [Flags]
    public enum BetriebsArtFlags : uint
    {
        CUSTOMUNIT = 0x100,
    }
}

namespace Item.Ralvitia.ComService
{
    /// <summary>
    /// Bits written to SETCONFIGWORD (17, k=1).
    /// </summary>
    public enum ConfigWord : int
    {
        USE_OFFSETREFPOS_TO_SET_REFERENCE_POSITION = 0x20,
    }

    /// <summary>
    /// Commands of SDCARDCOMMAND (1776).
    /// </summary>
    public enum SDCardCommand : int
    {
        SAVE_TO_SD = 1,
        LOAD_FROM_SD = 2,
    }

    /// <summary>
    /// Written to SETDEFAULT (706): DEFAULT resets the values but keeps the communication parameters.
    /// </summary>
    public enum CommParameterType : int
    {
        DEFAULT = 1,
    }

    public enum SpeedSelectionMatrix : int
    {
        Acceleration = 0x221,
    }

    public enum TorqueSelectionMatrix : int
    {
        TorqueNoRamp = 0x12,
    }
}
