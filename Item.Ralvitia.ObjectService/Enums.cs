using System;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// State and registration flags of a ComObject. The registration values in AddComObject that
    /// are given as numbers use the same bits; 0x800 (selector) and 0x10000000 have no name.
    /// </summary>
    [Flags]
    public enum ComStatusFlags : int
    {
        NONE = 0,
        CHANGED = 0x1,
        VALUECHANGED = 0x2,
        READONLY = 0x4,
        WRITEONLY = 0x8,
        NOWRITE = 0x10,
        NOREAD = 0x20,
        HASVALUE = 0x40,
        VOLATILE = 0x80,
        VALID = 0x100,
        UNITCHANGED = 0x200,
        PARAMCHANGED = 0x400,
        READ = 0x1000,
        RESTORE = 0x2000,
        MINMAXVALID = 0x4000,
        MINNOTREADABLE = 0x8000,
        MAXNOTREADABLE = 0x10000,
        NOTREADABLE = 0x20000,
        DATASIZEBYTE = 0x40000,
        DATASIZEWORD = 0x80000,
        OBSERVERALLOWED = 0x200000,
        CONTROLLERALLOWED = 0x400000,
        ISARRAY = 0x800000,
        NOTSAVEDTOIMS = 0x20000000,
    }

    /// <summary>
    /// Physical unit of a ComObject; ComObject converts raw values by it.
    /// </summary>
    public enum ComUnitType
    {
        NONE = 0,
        ACCEL,
        CURRENT,
        CURRENTEFF,
        FACTOR,
        FEEDCONSTANT,
        GAIN,
        IPADDRESS,
        PERCENT,
        POS,
        POSH,
        POSL,
        POSMM,
        POWER,
        RESISTANCE,
        ROTORANGLE,
        ROTORANGLE1000,
        SPEED,
        SPEEDMMS,
        SPEEDRPM,
        STRING,
        TEMP,
        TIME,
        TORQUE,
        TORQUECHANGE,
        TORQUECONSTANT,
        TORQUEFEEDFORWARD,
        TORQUESCALE,
        VOLT,
    }

    /// <summary>
    /// Transport to the controller. NONE (the default) means "the way that last worked".
    /// </summary>
    public enum ComDeviceType
    {
        NONE = 0,
        AUTO,
        RS232,
        UDP,
        USB,
        BLE,
    }

    public enum ComStatus : int
    {
        OFFLINE = 0,
        TRYCONNECTION,
        CONNECTED,
    }

    /// <summary>
    /// Where a ComObject lives; the names are written to and read from XML.
    /// </summary>
    public enum RegisterType
    {
        None = 0,
        Controller,
        CAN,
        Profibus,
    }

    public enum XMLCategory
    {
        NOCATEGORY = 0,
        APPLICATIONPARAMETERS,
        CANOPEN,
        COMMPARAMETERS,
        CONTROLLERPARAMETERS,
        DEVICEPARAMETERS,
        ERRORMANAGEMENT,
        IOCONFIGURATION,
        MOTORIDENT,
        POSITIONING,
        PROFIBUS,
        RAMPPARAMETERS,
        REFERENCE,
        SAFETYPARAMETERS,
        SIGNALS,
    }

    /// <summary>
    /// JustWatching_ReadOnly and OnlyMovement_ReadWrite restrict writes; every other mode writes freely.
    /// </summary>
    public enum ObjectServiceMode
    {
        JustWatching_ReadOnly = 0,
        OnlyMovement_ReadWrite,
        Advanced,
        Expert,
    }

    public enum DataSize
    {
        Byte = 1,
        Word = 2,
        DWord = 4,
    }

    /// <summary>
    /// How a positioning command or a waypoint joins the running one; NoChange keeps the record's setting.
    /// </summary>
    public enum PositioningMode
    {
        NoChange = 0,
        PosAppend,
        PosIgnore,
        PosReplace,
        WPAppendAfterSet,
        WPAppendAfterWP,
        WPEndAfterSet,
        WPIgnore,
        WPReplace,
    }

    public enum SuccessorMode
    {
        None = 0,
        Static,
        Dynamic,
    }

    /// <summary>
    /// Bits of POSITIONCONTROLWORD: 0-1 position mode, 2-4 waypoint mode, 6-7 successor mode.
    /// </summary>
    [Flags]
    public enum PositionControlword : int
    {
        StaticSuccessor = 0x40,
        DynamicSuccessor = 0x80,
    }

    /// <summary>
    /// Bits of POSITIONCONTROLWORD2.
    /// </summary>
    [Flags]
    public enum PositionControlword2 : int
    {
    }

    /// <summary>
    /// Receive0..3 are the receive telegram pointers 0..3, Send0..3 the send pointers plus 4.
    /// </summary>
    public enum ProfiBusTelegramType
    {
        Receive0 = 0,
        Receive1 = 1,
        Receive2 = 2,
        Receive3 = 3,
        Send0 = 4,
        Send1 = 5,
        Send2 = 6,
        Send3 = 7,
    }

    /// <summary>
    /// Data slots 0..9 of a Profibus telegram.
    /// </summary>
    public enum ProfiBusDataSlot
    {
    }

    /// <summary>
    /// Profibus parameter numbers; each value is the PNU itself.
    /// </summary>
    public enum ProfiBusPNU : int
    {
        NODEADDRESS = 918,
        BAUDRATE = 963,
        DEVICEID = 964,
        CONTROLWORD1 = 967,
        STATUSWORD1 = 968,
        SAVEDATA = 971,
        POSITIONSET = 1000,
        POSITIONDATA = 1001,
        STARTSET = 1002,
        POSITIONINGPROFILE = 1003,
        OVERRIDEFACTOR = 1004,
        SWPOSITIONLIMITS = 1005,
        ROTARYAXIS = 1006,
        TARGETVELOCITY = 1010,
        VELOCITYCONTROLACCEL = 1011,
        JOGGING = 1040,
        JOGGINGPOSITIVE = 1041,
        JOGGINGNEGATIVE = 1042,
        HOMINGMETHOD = 1050,
        HOMEOFFSET = 1051,
        THREADSPEED = 1060,
        ACTUALPOSITION = 1100,
        ACTUALVELOCITY = 1101,
        ACTUALCURRENT = 1102,
        SAMPLEPOSITIONS = 1110,
        DIGITALINPUT = 1141,
        POSITIONINGPARAMETERS = 1270,
        POSITIONWINDOW = 1271,
        FOLLOWINGERROR = 1272,
        POSITIONINGERROR = 1273,
        OPERATINGMODE = 1500,
        CAMCONTROL = 1510,
        LASTERROR = 1600,
        PKWACCESS = 2000,
        PLACEHOLDER = 2010,
        NULL = 2011,
    }

    /// <summary>
    /// Technology module codes of TYPTECHMODUL1/2.
    /// </summary>
    public enum TechModuleType : int
    {
    }

    /// <summary>
    /// Axis type codes of AXISTYPE.
    /// </summary>
    public enum AxisType : int
    {
    }

    /// <summary>
    /// Bits of IOHCONTROLBITS; 0x4 marks an opening limit switch.
    /// </summary>
    [Flags]
    public enum IOHControlBitsFlag : uint
    {
        DigitalTemperatureType = 0x10,
        AnalogTemperature = 0x40,
        DigitalTemperature = 0x80,
        TempcurveType = 0x10000,
    }

    public enum PositionVariable : uint
    {
        xximu = 1,
    }

    public enum SpeedVariable : uint
    {
        mms = 1,
    }

    public enum AccelerationVariable : uint
    {
        msms = 1,
    }

    public enum CommutationMode : uint
    {
        EndatIncremental_x10 = 3,
    }

    public enum AbsEncoderSetupMode : uint
    {
        HiperfaceAbsolute_x2B = 0x01000091,
    }

    public enum AbsEncoderResolutions : uint
    {
        HiperfaceResolution16 = 16,
    }

    /// <summary>
    /// DHCP message types (option 53).
    /// </summary>
    public enum DHCPMessageType : byte
    {
        DHCPDISCOVER = 1,
        DHCPOFFER = 2,
        DHCPREQUEST = 3,
        DHCPDECLINE = 4,
        DHCPACK = 5,
        DHCPNAK = 6,
        DHCPRELEASE = 7,
        DHCPINFORM = 8,
    }

    /// <summary>
    /// DHCP option tags.
    /// </summary>
    public enum DHCPOptionEnum : byte
    {
        SubnetMask = 1,
        Router = 3,
        DomainNameServer = 6,
        LogServer = 7,
        DomainName = 15,
        NetBIOSoverTCPIPNameServer = 44,
        IPAddressLeaseTime = 51,
        DHCPMessageType = 53,
        ServerIdentifier = 54,
        ParameterRequestList = 55,
        RenewalTimeValue_T1 = 58,
        RebindingTimeValue_T2 = 59,
    }

    public class ItemLogger
    {
        /// <summary>
        /// Log ids of product data events.
        /// </summary>
        public enum LogEvents
        {
            LinearUnitProduct = 1,
            MotorProduct = 2,
        }
    }
}

namespace Item.Ralvitia.ObjectService.ScriptEngine
{
    /// <summary>
    /// Script keywords; a line's first word is matched against these names.
    /// </summary>
    public enum ScriptCommandType
    {
        ENABLE,
        DISABLE,
        REF,
        RESET,
        MOVE,
        MOVEWP,
        SETWP,
        SETDOUT,
        WAITDIN,
        SIGNAL,
        WAITSIGNAL,
        PAUSE,
        GOTO,
        TAG,
    }
}

namespace Item.Ralvitia.Utils
{
}
