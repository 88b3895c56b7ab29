using System;

namespace Item.Ralvitia.ObjectService
{

    /// <summary>
    /// These numbers are fixed explicitly, so renumbering or reordering members changes what every
    /// caller passes in. NotAus is the only negative value and sits outside the 0 to 18 run.
    /// </summary>
    public enum MovementMode
    {
        NotAus = -1,
        NormalStop = 0,
        CalibrateMotor = 1,
        CalibrateExtents = 2,
        MoveBackwards = 3,
        MoveForward = 4,
        MoveTorqueBackwards = 5,
        MoveTorqueForward = 6,
        MoveRPMBackwards = 7,
        MoveRPMForward = 8,
        MoveToWaypoint = 9,
        StartReversingProcess = 10,
        StartReferencingProcess = 11,
        /// <summary>
        /// This member holds the slot for value 12 so that the numbering after it stays continuous.
        /// </summary>
        NotDocumented = 12,
        CalibrateMotorVoltage = 13,
        CalibrateAngleEncoder = 14,
        JogBackwards = 15,
        JogForward = 16,
        NoDriveReferencing = 17,
        MoveToPosition = 18,
    }

    /// <summary>
    /// Statusbit containing vital info on what the MOKRegler is doing/did.
    /// </summary>
    [Flags]
    public enum IdentMOKStatus
    {
        /// <summary>
        /// This is a [Flags] enum with a zero member, so HasFlag(IdleNoError) is always true. Test
        /// for idle by comparing the whole value with zero instead.
        /// </summary>
        IdleNoError = 0,
        IdentRunning = 1,
        IdentSuccess = 2,
        /// <summary>
        /// The two MOKStartedWith bits are separate flags, so both can be set in the same value.
        /// </summary>
        MOKStartedWith0x11 = 4,
        MOKStartedWith0x12 = 8,
        MOKRunning = 16,
        SpeedGovernorOptimizerRunning = 32
    }

    /// <summary>
    /// The values 0 to 9 are implicit in declaration order but written out here, so a new member
    /// must take a new number rather than shift the existing ones.
    /// </summary>
    public enum MovementStatus
    {
        /// <summary>
        /// Controller is idle and no move command was given
        /// </summary>
        IDLE = 0,

        /// <summary>
        /// Controller is actively moving
        /// </summary>
        STARTED = 1,

        /// <summary>
        /// Controller finished the stop regular/normal (?)
        /// </summary>
        NORMALEND = 2,

        /// <summary>
        /// Controller aborted the move command because the target position was (ignorably) missed
        /// </summary>
        STOPPED = 3,

        /// <summary>
        /// Controller has an error and cannot move
        /// </summary>
        ERROR = 4,

        /// <summary>
        /// Controller is offline
        /// </summary>
        OFFLINE = 5,

        /// <summary>
        /// Controller tried to start move command but needed a reference first
        /// </summary>
        NOREFERENCE = 6,

        /// <summary>
        /// Controller has the driver disabled and cannot move
        /// </summary>
        NOENABLE = 7,

        /// <summary>
        /// Controller moved to a reference switch during the move command (?)
        /// </summary>
        NOSWITCH = 8,

        /// <summary>
        /// Controller tried to move outside of the software limits.
        /// </summary>
        EXCEPTION = 9,
    }

    /// <summary>
    /// This enum is not [Flags]. Exactly one method applies at a time; the first five are numbered
    /// 0 to 4, the ones after them carry the homing method numbers written to REFERENZMETHODE.
    /// </summary>
    public enum ReferenceMethod
    {
        /// <summary>
        /// Only fDrive used
        /// </summary>
        NOREFERENCING = 0,

        /// <summary>
        /// Referenced physically against the switch at negative end position first without movement.
        /// </summary>
        ABSCHALTSCHALTER = 1,

        /// <summary>
        /// Motor switched off in the specified position
        /// </summary>
        ABSCHALTEN = 2,

        /// <summary>
        /// Referenced physically against the switch at negative end position first with movement.
        /// </summary>
        MIT_BEWEGUNG_GEGEN_ANSCHLAG = 3,

        /// <summary>
        /// Reference point is set to value specified in parameter. If the zero point offset is programmed, the calculated position will increase or decrease by this instead.
        /// </summary>
        PARAMETER_ZP_SETZEN = 4,

        BlockNegativePos = -17,
        BlockPositivePos = 17,
        EndSwitchPos = 1,
        EndSwitchZeroPulsePos = 2,
        LimitStopPos = 17,
        LimitStopZeroPulsePos = 18,
        RefSwitchPos = 11,
        RefSwitchZeroPulsePos = 7,
        NoDriveReferencing = 34,
    }

    /// <summary>
    /// The values are implicit: CURRENTLY_SET is 0, NORMAL is 1 and REVERSED is 2. Inserting a
    /// member before REVERSED shifts its value. CURRENTLY_SET is 0, so it is also the
    /// default(ReferenceDirection).
    /// </summary>
    public enum ReferenceDirection
    {
        /// <summary>
        /// No change to negep/posep
        /// </summary>
        CURRENTLY_SET,

        /// <summary>
        /// negative = cathode = left = 0
        /// positive = anode = right = 1
        /// </summary>
        NORMAL,

        /// <summary>
        /// negative = anode = right = 1
        /// positive = cathode = left = 0
        /// </summary>
        REVERSED,

        /// <summary>
        /// Drive directions of a referencing run.
        /// </summary>
        POSITIVE,
        NEGATIVE,
        NO_MOVEMENT
    }

    /// <summary>
    /// The analog outputs start at 1001, which keeps them apart from the DigitalOut range of 1 to
    /// 19; Amon0 and Amon1 are the analog monitor channels 0 and 1.
    /// </summary>
    public enum AnalogOut
    {
        ProportionalValve1 = 1001,
        ProportionalValve2 = 1002,
        Aout = 1003,
        /// <summary>
        /// Channel 0
        /// </summary>
        Amon0 = 0,
        /// <summary>
        /// Channel 1
        /// </summary>
        Amon1 = 1,
    }

    /// <summary>
    /// The numbering here starts at 0, with DOut0 = 0. Up to EA88_1_Dout7 (11) the number is the
    /// bit of the same output in DigitalOutputsBits; the second EA88 module (12 to 19) lies at
    /// bits 14 to 21 there.
    /// </summary>
    public enum DigitalOut
    {
        DOut0 = 0,

        /// <summary>
        /// Digitalausgang 1 setzen, wenn kleiner 0, digitalausgang auf false, wenn größer 0, digitalausgang 1 auf true setzen.
        /// </summary>
        Dout1 = 1,

        /// <summary>
        /// Digitalausgang 2 setzen, wenn kleiner 0, digitalausgang auf false, wenn größer 0, digitalausgang 2 auf true setzen.
        /// </summary>
        Dout2 = 2,

        /// <summary>
        /// Digitalausgang 3 setzen, wenn kleiner 0, digitalausgang auf false, wenn größer 0, digitalausgang 3 auf true setzen.
        /// </summary>
        Dout3 = 3,

        /// <summary>
        /// The first EA88 module takes values 4 to 11 for outputs 0 to 7.
        /// </summary>
        EA88_1_Dout0 = 4,
        EA88_1_Dout1 = 5,
        EA88_1_Dout2 = 6,
        EA88_1_Dout3 = 7,
        EA88_1_Dout4 = 8,
        EA88_1_Dout5 = 9,
        EA88_1_Dout6 = 10,
        EA88_1_Dout7 = 11,

        /// <summary>
        /// The second EA88 module follows directly with values 12 to 19.
        /// </summary>
        EA88_2_Dout0 = 12,
        EA88_2_Dout1 = 13,
        EA88_2_Dout2 = 14,
        EA88_2_Dout3 = 15,
        EA88_2_Dout4 = 16,
        EA88_2_Dout5 = 17,
        EA88_2_Dout6 = 18,
        EA88_2_Dout7 = 19,
    }

    /// <summary>
    /// These are single bits in one output word, so several outputs can be combined with |.
    /// </summary>
    [Flags]
    public enum DigitalOutputsBits
    {
        /// <summary>
        /// None is 0, so HasFlag(None) is true for every value.
        /// </summary>
        None = 0,

        /// <summary>
        /// Digitalausgang 0 bit
        /// </summary>
        Dout0 = 0x1,

        /// <summary>
        /// Digitalausgang 1 bit
        /// </summary>
        Dout1 = 0x2,

        /// <summary>
        /// Digitalausgang 2 bit
        /// </summary>
        Dout2 = 0x4,

        /// <summary>
        /// Digitalausgang 3 bit
        /// </summary>
        Dout3 = 0x8,

        /// <summary>
        /// Digitalausgang 0 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout0 = 0x10,

        /// <summary>
        /// Digitalausgang 1 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout1 = 0x20,

        /// <summary>
        /// Digitalausgang 2 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout2 = 0x40,

        /// <summary>
        /// Digitalausgang 3 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout3 = 0x80,

        /// <summary>
        /// Digitalausgang 4 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout4 = 0x100,

        /// <summary>
        /// Digitalausgang 5 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout5 = 0x200,

        /// <summary>
        /// Digitalausgang 6 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout6 = 0x400,

        /// <summary>
        /// Digitalausgang 7 EA88-Modul1 bit
        /// </summary>
        EA88_1_Dout7 = 0x800,

        /// <summary>
        /// CAN-LED bit
        /// </summary>
        CAN_LED = 0x1000,

        /// <summary>
        /// Regler ready bit
        /// </summary>
        READY = 0x2000,
        /// <summary>
        /// Digitalausgang 0 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout0 = 0x4000,
        /// <summary>
        /// Digitalausgang 1 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout1 = 0x8000,
        /// <summary>
        /// Digitalausgang 2 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout2 = 0x10000,
        /// <summary>
        /// Digitalausgang 3 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout3 = 0x20000,
        /// <summary>
        /// Digitalausgang 4 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout4 = 0x40000,
        /// <summary>
        /// Digitalausgang 5 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout5 = 0x80000,
        /// <summary>
        /// Digitalausgang 6 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout6 = 0x100000,
        /// <summary>
        /// Digitalausgang 7 EA88-Modul2 bit
        /// </summary>
        EA88_2_Dout7 = 0x200000,

        /// <summary>
        /// This is bit 22, the highest bit defined. Because CAN_LED (0x1000) and READY (0x2000) sit
        /// between the two EA88 blocks, module 2 starts at 0x4000 and not right after module 1. A
        /// bit cannot be computed as module base plus 8.
        /// </summary>
        BrakeOn = 0x400000,
    }

    /// <summary>
    /// Only bit 0 is defined here. Test it with HasFlag, because other bits of the status word may
    /// also be set.
    /// </summary>
    [Flags]
    public enum MOTID_I_Status
    {
        Running = 0x1
    }

    /// <summary>
    /// Same layout as MOTID_I_Status, with only bit 0 defined.
    /// </summary>
    [Flags]
    public enum MOTID_W_Status
    {
        Running = 0x1
    }

    /// <summary>
    /// Modes combine as bits. For example, Info | Warn is 10. None (0) disables all of them.
    /// </summary>
    [Flags]
    public enum LoggingMode
    {
        None = 0,
        Debug = 1,
        Info = 2,
        Success = 4,
        Warn = 8
    }

    /// <summary>
    /// Codes are numbered explicitly and densely from 0 to 62. Append new codes at the end so that
    /// existing numbers keep their meaning. Despite the enum's name, several members report success
    /// or progress, for example SaveParamsCompleted and ConnectionAttempt. OK (0) alone does not
    /// mark a non-error.
    /// </summary>
    public enum LogErrorCodes
    {
        OK = 0,
        NotConnected = 1,
        NoPowerOrNotEnabled = 2,
        ControllerErrorsPresent = 3,
        NoReferencePosition = 4,
        ControllerNotEnabled = 5,
        IMD_IMS_Write_UnableToWrite = 6,
        IMD_IMS_Write_UnsupportedVersion = 7,
        IMD_IMS_Read_UnsupportedVersion = 8,
        IMD_IMS_Read_BadFormat = 9,
        IMD_IMS_Read_VersionNotDetected = 10,
        MIN_MAX_Write_UnableToWrite = 11,
        MIN_MAX_Read_BadFormat = 12,
        ProductData_Read_BadFormat = 13,
        NoWrite_NoPermission = 14,
        NoWrite_ObjectNotWritable = 15,
        NoWrite_ObjectNotFound = 16,
        NoWrite_ConnectionFailed = 17,
        NoWrite_ErrorReturned = 18,
        NoWrite_UnknownError = 19,
        NoRead_ConnectionFailed = 20,
        NoRead_ErrorReturned = 21,
        NoRead_UnknownError = 22,
        NoRead_ObjectNotReadable = 23,
        NoRead_ObjectNotFound = 24,
        SDOWriteException = 25,
        KOWriteException = 26,
        SDOReadException = 27,
        KOReadException = 28,
        InvalidHexConversion = 29,
        MovementAbortedForException = 30,
        MovementAbortedForError = 31,
        ConfigWriteFail = 32,
        ConfigReadFail = 33,
        SaveParamsCompleted = 34,
        SaveParamsFailed = 35,
        DeviceResetCompleted = 36,
        LoadFromSDCompleted = 37,
        SaveToSDCompleted = 38,
        DeviceToFactorySettingsCompleted = 39,
        ConnectionAttempt = 40,
        ConnectionAttemptFailed = 41,
        ConnectionLastTryFailed = 42,
        MinMaxReadCompleted = 43,
        MinMaxReadFailure = 44,

        ReadCompleted = 45,
        WriteCompleted = 46,
        MovementCommand = 47,
        ControllerCommand = 48,
        EncoderCommand = 49,
        NoEncoderCommandIgnored = 50,
        TelegramReadException = 51,
        TelegramNoSerialDevice = 52,
        MessfahrtTimeout = 53,
        MessfahrtAlreadyStarted = 54,
        MotorParameters_WriteFailed = 55,
        MotorParameters_MotorNotFound = 56,
        CommandTimeout = 57,
        CommandFailed = 58,
        ArithmeticOverflow = 59,
        TotalFeedConstantInvalidatedPositions = 60,
        NoWrite_BackupNoValidSerial = 61,
        MovementFailed_WrongMode = 62,
    }

    /// <summary>
    /// The values are powers of two, but the enum is not marked [Flags]. Combined values will print
    /// as a number, not as member names.
    /// </summary>
    public enum ErrorAction
    {
        NoAction = 0,
        BufferEntry = 1,
        Warning = 4,
        DisableController = 16,
        StopMaximalCurrent = 64,
        DisablePowerStage = 128
    }

    /// <summary>
    /// The numbers 0 to 10 are explicit and continuous.
    /// </summary>
    public enum RalvitiaCmd
    {
        DeviceReset = 0,
        SaveData = 1,
        DeviceSetFactoryValuesAndReset = 2,
        SendAllValuesToController = 3,
        ReadAllValuesFromController = 4,
        RestoreTempObjectsAndDisconnect = 5,
        DeviceSetFactoryValuesWithoutCommParas = 6,
        EnableController = 7,
        DisableController = 8,
        ReadFromSD = 9,
        SaveToSD = 10,
    }

    /// <summary>
    /// This enum is not [Flags], but its values are powers of two, apart from SHUTDOWN_SERIAL,
    /// which is 0. Because the shutdown command is 0, it is also the default(EncoderCommand).
    /// </summary>
    public enum EncoderCommand
    {
        SHUTDOWN_SERIAL = 0,
        LOAD_PARAMETERS_AND_INIT_POS = 1,
        SAVE_PARAMETERS = 2,
        UNKNOWN1 = 4,
        UNKNOWN2 = 8,
        SET_POSITION_OFFSET_AND_SAVE_PARAMETERS = 0x10,
        UNKNOWN3 = 0x20,
        UNKNOWN4 = 0x40,
        UNKNOWN5 = 0x80,
        START_DATA_TRANSFER = 0x100,
        FORMAT_RESOLVER_MEMORY = 0x200,
    }

    /// <summary>
    /// Each member is one bit of a 32-bit status word. The low 16 bits have generic names apart
    /// from VALID, and the named error and warning bits start at bit 16.
    /// </summary>
    [Flags]
    public enum EncoderStatus
    {
        VALID = 0x1,
        Bit1 = 0x2,
        Bit2 = 0x4,
        Bit3 = 0x8,
        Bit4 = 0x10,
        Bit5 = 0x20,
        Bit6 = 0x40,
        Bit7 = 0x80,
        Bit8 = 0x100,
        Bit9 = 0x200,
        Bit10 = 0x400,
        Bit11 = 0x800,
        Bit12 = 0x1000,
        Bit13 = 0x2000,
        Bit14 = 0x4000,
        Bit15 = 0x8000,
        SOME_ERROR = 0x10000,
        SOME_WARNING = 0x20000,
        SERIAL_ERRORS = 0x40000,
        ENCODER_NOT_SUPPORTED = 0x80000,
        NOT_ALL_PARAMETERS_SAVED = 0x100000,
        NO_VALID_CHECKSUM = 0x200000,
        PARAMETERS_INCONSISTENT = 0x400000,
        EEPROM_NOT_WRITABLE = 0x800000,
        EEPROM_TOO_SMALL = 0x1000000,
        INTERNAL_ERROR = 0x2000000,
        PARAMETERS_UNKNOWN_VERSION = 0x4000000,
        RUNTIME_ENCODER_ERROR = 0x8000000,
        NO_PARAMETERS_FOUND = 0x10000000,
        OLD_PARAMETERS_FOUND = 0x20000000,
        ALIEN_PARAMETERS_FOUND = 0x40000000,
        /// <summary>
        /// int.MinValue is 0x80000000, the top bit. The literal 0x80000000 is a uint and does not
        /// fit into the int-based enum, so this member is written as int.MinValue.
        /// </summary>
        Bit31 = int.MinValue
    }
    /// <summary>
    /// These codes live in the second byte, as multiples of 0x100, and are not flags. ServoError is
    /// written in decimal, but 512 is 0x200 and fits the same pattern. The run has gaps: after
    /// 0x2a00 it jumps to 0x3000, and again to 0x4000.
    /// </summary>
    public enum IdentMOKError
    {
        NoError = 0,
        UserCanceled = 0x100,
        ServoError = 512,
        LockBitsSet = 0x300,
        MasterSlaveNotSupported = 0x400,
        DualEncoderNotSupported = 0x500,
        Reserved = 0x600,
        MOTID_IError = 0x700,
        PowerNotEnabled = 0x800,
        AxisMoveTimeout = 0x900,
        MOTID_WError = 0xa00,
        SuddenDrop = 0xb00,
        WrongMoveDirection = 0xc00,
        AxisBlockedBoth = 0xd00,
        AxisBlockedPos = 0xe00,
        AxisBlockedNeg = 0xf00,
        InternalSequenceError = 0x1000,
        NoServoStandstill = 0x1100,
        NoDriveControl = 0x1200,
        DiracNoData = 0x1300,
        DiracCorruptPos = 0x1400,
        DiracCorruptNeg = 0x1500,
        DiracAreaTooBigPos = 0x1600,
        DiracAreaTooBigNeg = 0x1700,
        DiracDriveUnstablePos = 0x1800,
        DiracDriveUnstableNeg = 0x1900,
        NoBetterParaFound = 0x2000,
        NoIntersection = 0x2100,
        TooManyIntersections = 0x2200,
        OvershootTooBig = 0x2300,
        RPMTooHigh = 0x2400,
        RiseTimeTooSmall = 0x2500,
        RiseTimeTooBig = 0x2600,
        SettlingTimeTooBig = 0x2700,
        GainTooManyRetries = 0x2800,
        TimeTooManyRetries = 0x2900,
        NoAxisFound = 0x2a00,
        UZKWasUnloaded = 0x3000,
        PowerWasDisabled = 0x3100,
        ControlWasDisabled = 0x3200,
        InitUZKNotLoaded = 0x4000,
        InitDin4NotSet = 0x4100,
        InitDin5NotSet = 0x4200
    }

    /// <summary>
    /// The values are explicit and sparse. None (0) is also the default.
    /// </summary>
    public enum FsmType
    {
        None = 0,
        STO = 0x4810,
        MOV = 0x4830,
        FBA = 0x48FF
    }

    /// <summary>
    /// None is -1, which keeps it apart from the real types Closer (0) and Opener (1). Because of
    /// this, default(LimitSwitchType) is Closer and not None.
    /// </summary>
    public enum LimitSwitchType
    {
        Closer = 0,
        Opener = 1,
        None = -1
    }

    /// <summary>
    /// The slots are zero-based, and the FSM slot comes after the two modules.
    /// </summary>
    public enum ModuleSlot
    {
        Module1 = 0,
        Module2 = 1,
        FSM = 2
    }

    /// <summary>
    /// The values are implicit and run 0 to 6 in declaration order. Inserting a step renumbers
    /// every step after it. None is 0, so it is also the default.
    /// </summary>
    public enum MessfahrtStep
    {
        None = 0,
        RequestedStart,
        Preparation,
        StartRefPass,
        WaitForRefCompletion,
        StartReturnToNegativeLimit,
        WaitForNegativeLimitAndCleanup
    }

}
