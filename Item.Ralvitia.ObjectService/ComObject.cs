/*
 * Holds one controller parameter as raw 32-bit controller words and converts those words to and
 * from engineering values, text and XML. Values come in through the SetValue overloads, which
 * check the type and scale by unit, or through SetValueFromController, which takes raw words. They
 * go out through GetValue, ToString and GetValueForController. The static pair
 * ConvertDoubleToControllerINT and ConvertControllerINTToDoubleValue does the scaling in both
 * directions with the service's feed and torque constants. A 64-bit position spans two objects
 * with adjacent IDs, POSH at one and POSL at the next, and writes are mirrored into both. Low-word
 * and string writes that change the value raise CHANGED and VALUECHANGED, and a RESTORE flag
 * guards a single backup for temporary writes.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;

using Item.Logger;

using System.Xml;
using item.Translation;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Wraps one parameter identified by ID. DataLocker guards the value words and the string, and
    /// MinMaxValueLocker guards the limits; both are public, so code outside the class can lock
    /// them too.
    /// </summary>
    class ComObject : IXmlSerializable
    {
        #region Member Variable

        /// <summary>
        /// Lock taken inside the IntValueH, IntValue, DoubleValue and StringValue accessors.
        /// </summary>
        public object DataLocker = new Object();
        /// <summary>
        /// Lock for _iMinValue and _iMaxValue; SetMinMax writes both of them under one acquisition
        /// of it.
        /// </summary>
        public object MinMaxValueLocker = new Object();

        /// <summary>
        /// Owning service. It supplies TotalFeedConstant and TorqueConstant, partner objects looked
        /// up by ID, and the other objects' values used by the analog-output scaling.
        /// </summary>
        private ObjectService Service;

        /// <summary>
        /// Limits are stored as controller words, not engineering values. The constructor narrows
        /// them for uint, UInt16 and Byte input types, and SetMinMax replaces them.
        /// </summary>
        private int _iMinValue = Int32.MinValue;
        private int _iMaxValue = Int32.MaxValue;

        /// <summary>
        /// Snapshot taken by StoreBackup and written back by RestoreBackup.
        /// </summary>
        private int _IntValueH_Backup;
        private int _IntValueL_Backup;
        private string _StringValue_Backup = "";

        /// <summary>
        /// _IntValueH is read only by the POSH/POSL position paths; every other unit keeps its
        /// controller word in _IntValueL.
        /// </summary>
        private int _IntValueH;
        private int _IntValueL;
        private string _StringValue;

        #endregion

        #region Events

        /// <summary>
        /// Raised by LogEvent; GetValue_Double logs through Service.LogEvent instead.
        /// </summary>
        public event Action<object, LogMessageEventArgs> OnLogMessage;

        #endregion

        #region Properties

        /// <summary>
        /// Engineering minimum derived from the controller-word limit, and non-double objects
        /// return the raw limit. A POSH/POSL pair stores its 64-bit limit split across both
        /// objects. For POSL the partner at ID-1 supplies the high word and this object the low
        /// word; for POSH this object supplies the high word and the partner at ID+1 the low word.
        /// Example: high limit 1 and low limit 0x80000000 give 1.5 times TotalFeedConstant.
        /// </summary>
        public double MinValue
        {
            get
            {
                if (OutVariableType != typeof(double))
                    return iMinValue;

                if (this.OutUnitType == ComUnitType.POSL)
                {
                    ComObject Obj = Service.Get(ID - 1);
                    return ConvertControllerINTToDoubleValue(ComUnitType.POSL, Obj.iMinValue, (uint)iMinValue, Service.TotalFeedConstant, Service.TorqueConstant);
                }

                if (this.OutUnitType == ComUnitType.POSH)
                {
                    ComObject Obj = Service.Get(ID + 1);
                    return ConvertControllerINTToDoubleValue(ComUnitType.POSH, iMinValue, (uint)Obj.iMinValue, Service.TotalFeedConstant, Service.TorqueConstant);
                }

                return ConvertControllerINTToDoubleValue(OutUnitType, iMinValue, 0, Service.TotalFeedConstant, Service.TorqueConstant);
            }
        }

        /// <summary>
        /// Uses the same pairing as MinValue. When the input type is uint, the word is also read as
        /// unsigned, so the constructor's -1 limit counts as 4294967295.
        /// </summary>
        public double MaxValue
        {
            get
            {
                if (OutVariableType != typeof(double))
                    return iMaxValue;

                if (OutUnitType == ComUnitType.POSL)
                {
                    ComObject Obj = Service.Get(ID - 1);

                    if (InVariableType == typeof(uint))
                    {
                        return ConvertControllerINTToDoubleValue(ComUnitType.POSL, (uint)Obj.iMaxValue, (uint)iMaxValue, Service.TotalFeedConstant, Service.TorqueConstant);
                    }

                    return ConvertControllerINTToDoubleValue(ComUnitType.POSL, Obj.iMaxValue, (uint)iMaxValue, Service.TotalFeedConstant, Service.TorqueConstant);
                }

                if (OutUnitType == ComUnitType.POSH)
                {
                    ComObject Obj = Service.Get(ID + 1);
                    if (InVariableType == typeof(uint))
                    {
                        return ConvertControllerINTToDoubleValue(ComUnitType.POSH, (uint)iMaxValue, (uint)Obj.iMaxValue, Service.TotalFeedConstant, Service.TorqueConstant);
                    }
                    return ConvertControllerINTToDoubleValue(ComUnitType.POSH, iMaxValue, (uint)Obj.iMaxValue, Service.TotalFeedConstant, Service.TorqueConstant);
                }

                // Example: a uint TIME object with limit -1 yields 4294967295 / 10000 =
                // 429496.7295 here, where a signed read would give -0.0001.
                if (InVariableType == typeof(uint))
                {
                    return ConvertControllerINTToDoubleValue(OutUnitType, (uint)iMaxValue, 0, Service.TotalFeedConstant, Service.TorqueConstant);
                }

                return ConvertControllerINTToDoubleValue(OutUnitType, iMaxValue, 0, Service.TotalFeedConstant, Service.TorqueConstant);
            }
        }

        /// <summary>
        /// Raw controller-word limit, read under MinMaxValueLocker; CheckBounds compares int and
        /// uint inputs against it directly.
        /// </summary>
        public int iMinValue
        {
            get
            {
                lock (MinMaxValueLocker)
                {
                    return this._iMinValue;
                }
            }
        }

        public int iMaxValue
        {
            get
            {
                lock (MinMaxValueLocker)
                {
                    return this._iMaxValue;
                }
            }
        }


        /// <summary>
        /// ID also fixes the position partner: POSH pairs with ID+1 and POSL with ID-1. ReadXml can
        /// overwrite it.
        /// </summary>
        public ComObjectType ID { get; private set; }

        public RegisterType RegisterType { get; private set; }

        public Type InVariableType { get; private set; }

        public Type OutVariableType { get; private set; }

        public ComUnitType OutUnitType { get; private set; }


        public Int16 Index { get; private set; }

        public Byte SubIndex { get; private set; }

        public XMLCategory Category { get; private set; }

        public ComObjectType PointerID { get; private set; }


        /// <summary>
        /// Bit set tested through HasFlag. It is changed by the value setters, SetFlag, ClearFlag,
        /// StoreBackup, RestoreBackup, SetAnalogUnitType and ReadXml.
        /// </summary>
        private ComStatusFlags Flags { get; set; }

        /// <summary>
        /// High word of a position pair. Unlike IntValue, its setter raises no flags, so the 64-bit
        /// writers follow every high-word write with low-word writes.
        /// </summary>
        private Int32 IntValueH
        {
            get
            {
                lock (DataLocker)
                {
                    return _IntValueH;
                }
            }
            set
            {
                lock (DataLocker)
                {
                    this._IntValueH = value;
                }
            }
        }

        /// <summary>
        /// The change flags are raised on the first write even when the value equals the default 0,
        /// because HASVALUE is still clear. Nothing here clears HASVALUE, so later writes of an
        /// unchanged value raise no flags.
        /// </summary>
        private Int32 IntValue
        {
            get
            {
                lock (DataLocker)
                {
                    return this._IntValueL;
                }
            }
            set
            {
                lock (DataLocker)
                {
                    if (this._IntValueL != value || !this.Flags.HasFlag(ComStatusFlags.HASVALUE))
                        this.Flags |= ComStatusFlags.CHANGED | ComStatusFlags.VALUECHANGED | ComStatusFlags.HASVALUE;
                    this._IntValueL = value;
                }
            }
        }

        /// <summary>
        /// Routes through GetValue_Double and SetValue(double) while holding DataLocker, so the
        /// conversion and the write happen under one lock acquisition.
        /// </summary>
        private Double DoubleValue
        {
            get
            {
                lock (DataLocker)
                {
                    return GetValue_Double();
                }
            }
            set
            {
                lock (DataLocker)
                {
                    // Monitor locks are reentrant, so the IntValue setter that SetValue reaches
                    // can take DataLocker again while this setter already holds it.
                    SetValue(value);
                }
            }
        }

        /// <summary>
        /// Raises CHANGED and VALUECHANGED only when the text actually differs; unlike IntValue, it
        /// never sets HASVALUE.
        /// </summary>
        private String StringValue
        {
            get
            {
                lock (DataLocker)
                {
                    return _StringValue;
                }
            }
            set
            {
                lock (DataLocker)
                {
                    if (_StringValue != value)
                    {
                        _StringValue = value;
                        this.Flags |= ComStatusFlags.CHANGED | ComStatusFlags.VALUECHANGED;
                    }
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Flags is assigned before IntValue, so the first value write sees the caller's flags.
        /// Unless HASVALUE is among them, that write marks the object CHANGED, VALUECHANGED and
        /// HASVALUE.
        /// </summary>
        public ComObject(ObjectService _Service, Int32 _ComObjectType, RegisterType _RegisterType, Type _InVariableType, Type _OutVariableType, ComUnitType _OutUnitType = ComUnitType.NONE, ComStatusFlags _Flags = ComStatusFlags.NONE, Int16 _Index = 0, Byte _SubIndex = 0, Int32 _Value = 0, XMLCategory _Category = XMLCategory.NOCATEGORY, ComObjectType _PointerID = ComObjectType.NONE)
        {
            Service = _Service;

            ID = (ComObjectType)_ComObjectType;
            RegisterType = _RegisterType;
            InVariableType = _InVariableType;
            OutVariableType = _OutVariableType;

            Index = _Index;
            OutUnitType = _OutUnitType;
            Flags = _Flags;

            SubIndex = _SubIndex;
            Category = _Category;
            IntValue = _Value;

            PointerID = _PointerID;

            // Narrows the limits to the input type's range. For uint the maximum is stored as -1,
            // the int bit pattern of uint.MaxValue, and the uint-aware paths in MaxValue and
            // CheckBounds cast it back to 4294967295. Any other input type keeps the full Int32
            // range.
            if (InVariableType == typeof(uint))
            {
                _iMinValue = 0;
                _iMaxValue = -1;
            }
            else if (InVariableType == typeof(UInt16))
            {
                _iMinValue = 0;
                _iMaxValue = 65535;
            }
            else if (InVariableType == typeof(Byte))
            {
                _iMinValue = 0;
                _iMaxValue = 255;
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Looks up a resource key through the global translation engine; GetUnit uses it for every
        /// unit whose label depends on the language.
        /// </summary>
        private static string Translate(string text)
        {
            return TranslationEngine.Engine.TranslateString(text);
        }

        /// <summary>
        /// Raises OnLogMessage with the given details; if nothing is subscribed, the message is
        /// dropped.
        /// </summary>
        private void LogEvent(String _Message, int _ErrorCode, bool _ReportToUser = false, LogType _EventType = LogType.Info, Exception ex = null)
        {
            if (OnLogMessage != null)
            {
                OnLogMessage(this, new LogMessageEventArgs
                {
                      Message = _Message
                    , ErrorCode = _ErrorCode
                    , ReportToUser = _ReportToUser
                    , EventType = _EventType
                    , Exception = ex
                });
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Delegates to ComObjectValue.Create, passing this object and its service.
        /// </summary>
        public ComObjectValue Clone()
        {
            return ComObjectValue.Create(this, Service);
        }

        /// <summary>
        /// Uses the enum name of ID as the XML tag; an ID with no named member yields its number as
        /// text.
        /// </summary>
        public string GetXMLTag()
        {
            return ID.ToString();
        }

        /// <summary>
        /// Returns the display label for a unit, or null for units that are not listed, such as
        /// NONE, GAIN, FACTOR, STRING and IPADDRESS; GetValue_Text then prints the value bare.
        /// MotionIsTranslatorisch switches POS, POSL, POSH, SPEED and ACCEL between linear and
        /// rotary labels. The SPEEDRPM, SPEEDMMS and ROTORANGLE1000 labels ignore it.
        /// </summary>
        public static String GetUnit(ComUnitType Type, bool MotionIsTranslatorisch = true)
        {
            switch (Type)
            {
                case ComUnitType.TIME: return Translate("Unit_Milliseconds");
                case ComUnitType.SPEEDRPM: return Translate("Unit_RevolutionsPerMinute");
                case ComUnitType.SPEEDMMS: return Translate("Unit_MillimetersPerSecond");
                case ComUnitType.POS:
                case ComUnitType.POSL:
                case ComUnitType.POSH: return !MotionIsTranslatorisch ? Translate("Unit_Revolutions") : Translate("Unit_Millimeters");
                case ComUnitType.SPEED: return !MotionIsTranslatorisch ? Translate("Unit_RevolutionsPerMinute") : Translate("Unit_MillimetersPerSecond");
                case ComUnitType.ACCEL: return !MotionIsTranslatorisch ? Translate("Unit_RevolutionsPerMinuteSeconds") : Translate("Unit_MillimetersPerSecondSquared");
                case ComUnitType.ROTORANGLE: return "°";
                case ComUnitType.ROTORANGLE1000: return Translate("Unit_Millimeters");
                case ComUnitType.VOLT: return "V";
                case ComUnitType.CURRENT: return "A";
                case ComUnitType.CURRENTEFF: return "A";
                case ComUnitType.TORQUE: return "Nm";
                case ComUnitType.TORQUEFEEDFORWARD: return Translate("Unit_TorqueFeedForward");
                case ComUnitType.TORQUESCALE: return Translate("Unit_NewtonMetersPerVolt");
                case ComUnitType.POWER: return "W";
                case ComUnitType.RESISTANCE: return "Ohm";
                case ComUnitType.TEMP: return "°C";
                case ComUnitType.FEEDCONSTANT: return Translate("Unit_MillimetersPerRevolution");
                case ComUnitType.TORQUECONSTANT: return Translate("Unit_NewtonMetersPerAmpere");
                case ComUnitType.TORQUECHANGE: return Translate("Unit_NewtonMetersPerSecond");
                case ComUnitType.PERCENT: return "%";
                default: return null;
            }
        }

        /// <summary>
        /// True when any bit of the mask is set, not only when all are: HasFlag(CHANGED |
        /// VALUECHANGED) is true if either flag is set.
        /// </summary>
        public bool HasFlag(ComStatusFlags Flag)
        {
            return (Flags & Flag) != 0;
        }

        /// <summary>
        /// Chooses the reader by the requested type, not by OutVariableType, so GetValue&lt;int&gt;
        /// on a double object returns the raw controller word. For bool the result is true only
        /// when that word equals exactly 1, and any other T yields default(T). Decimals matters
        /// only for string.
        /// </summary>
        public T GetValue<T>(int Decimals = -1)
        {
            if (typeof(T) == typeof(Double))
                return (T)(dynamic)GetValue_Double();

            if (typeof(T) == typeof(int))
                return (T)(dynamic)GetValue_Int();

            if (typeof(T) == typeof(uint))
                return (T)(dynamic)GetValue_UInt();

            if (typeof(T) == typeof(string))
                return (T)(dynamic)GetValue_String(Decimals);

            if (typeof(T) == typeof(bool))
                return (T)(dynamic)(GetValue_Int() == 1);

            return default(T);
        }

        /// <summary>
        /// Chooses the reader by OutVariableType and falls back to the double conversion for any
        /// other type; WriteXml serializes this result.
        /// </summary>
        public object GetValue()
        {
            if (OutVariableType == typeof(Double))
                return GetValue_Double();

            if (OutVariableType == typeof(int))
                return GetValue_Int();

            if (OutVariableType == typeof(uint))
                return GetValue_UInt();

            if (OutVariableType == typeof(string))
                return GetValue_String();

            return GetValue_Double();
        }

        /// <summary>
        /// Gives the formatted value, a space and the unit label. For example, a TIME word of 25000
        /// prints as 2.5 followed by the translated millisecond label.
        /// </summary>
        public override string ToString()
        {
            return GetValue_Text();
        }

        /// <summary>
        /// Scales a raw controller word to engineering units by a fixed divisor per unit.
        /// Feed-based units are also multiplied by TotalFeedConstant and torque units by
        /// TorqueConstant. Examples: TIME 25000 gives 2.5, TEMP 400 gives 25, PERCENT 65536 gives
        /// 100, and SPEED 245760 with feed constant 5 gives 5. NONE and unlisted units divide by
        /// 10000.
        /// </summary>
        public static double ConvertControllerINTToDoubleValue(ComUnitType From, long Value, uint ValueLow = 0, double TotalFeedConstant = 1, double TorqueConstant = 1)
        {
            try
            {
                double Returns;
                switch (From)
                {
                    case ComUnitType.TIME:
                        // TIME reads the word as unsigned, so -1 gives 429496.7295 rather than a
                        // negative time.
                        Returns = ((uint)Value) / 10000.0;
                        break;
                    case ComUnitType.SPEED:
                        Returns = ((Value * TotalFeedConstant) / 245760.0);
                        break;
                    case ComUnitType.SPEEDRPM:
                        Returns = ((Value) / 4096.0);
                        break;
                    case ComUnitType.SPEEDMMS:
                        Returns = ((Value * TotalFeedConstant) / 245760.0);
                        break;
                    case ComUnitType.ACCEL:
                        Returns = ((Value * TotalFeedConstant) / (15360.0));
                        break;
                    case ComUnitType.POS:
                        Returns = (Value * TotalFeedConstant) / 65536.0;
                        break;
                    case ComUnitType.POSL:
                    case ComUnitType.POSH:
                        // Value is the high word and ValueLow the low word; together they form a
                        // 64-bit fixed-point number with 32 fraction bits. Example: Value 1 and
                        // ValueLow 0x80000000 give 1.5 times TotalFeedConstant. Passing ValueLow
                        // as uint keeps the low word from sign-extending into the high one.
                        Returns = ((((Int64)ValueLow | (Value << 32)) / 4294967296.0) * TotalFeedConstant);
                        break;
                    case ComUnitType.ROTORANGLE:
                        // Example: Value 1073741824, which is 2^30, gives 2^30 / 2^31 * 180 = 90
                        // degrees.
                        Returns = (Value / 65536.0 / 32768.0 * 180);
                        break;
                    case ComUnitType.ROTORANGLE1000:
                        Returns = (Value * TotalFeedConstant) / 1000.0;
                        break;
                    case ComUnitType.GAIN:
                        Returns = (Value / 65536.0);
                        break;
                    case ComUnitType.VOLT:
                        Returns = (Value / 65536.0);
                        break;
                    case ComUnitType.CURRENT:
                        Returns = (Value / 65536.0);
                        break;
                    case ComUnitType.CURRENTEFF:
                        Returns = (Value / 92681.9024896);
                        break;
                    case ComUnitType.TORQUE:
                        Returns = (Value * TorqueConstant) / 92681.9024896;
                        break;
                    case ComUnitType.TORQUESCALE:
                        Returns = (Value * TorqueConstant) / 92681.9024896;
                        break;
                    case ComUnitType.TORQUECHANGE:
                        Returns = (Value * TorqueConstant) / 362.0386816;
                        break;
                    case ComUnitType.POWER:
                    case ComUnitType.RESISTANCE:
                        Returns = (Value / 256.0);
                        break;
                    case ComUnitType.TEMP:
                        Returns = (Value / 16.0);
                        break;
                    case ComUnitType.TORQUECONSTANT:
                        Returns = (Value / 4096.0);
                        break;
                    case ComUnitType.PERCENT:
                        Returns = (Value / 655.36);
                        break;
                    case ComUnitType.FEEDCONSTANT:
                    case ComUnitType.FACTOR:
                        Returns = (Value / 65536.0);
                        break;
                    case ComUnitType.TORQUEFEEDFORWARD:
                        Returns = (Value / 16777216.0);
                        break;
                    default:
                    case ComUnitType.NONE:
                        Returns = Value / 10000.0;
                        break;
                }

                return Returns;
            }
            catch (Exception ex)
            {
                string Message = "ConvertControllerINTToDoubleValue(): Conversion failed with FEEDCONSTANT: " + TotalFeedConstant.ToString("0.0") + " and TorqueConstant: " + TorqueConstant.ToString("0.0");
                // If an exception occurs, the input is returned unscaled.
                return Value;
            }
        }

        /// <summary>
        /// Inverse of ConvertControllerINTToDoubleValue: it multiplies where that method divides.
        /// Most cases truncate toward zero through an (int) cast; for example, PERCENT 50 gives
        /// 32768 and TEMP 25.06 gives 400. POSH and POSL each return only their own word of the
        /// 64-bit position.
        /// </summary>
        public static int ConvertDoubleToControllerINT(ComUnitType From, double Value, double TotalFeedConstant = 1, double TorqueConstant = 1)
        {
            try
            {

                double Temp;
                Int32 Returns = 0;
                switch (From)
                {
                    case ComUnitType.TIME:
                        Temp = Value * 10000.0;
                        // Times at or above the uint range saturate to -1, the bit pattern of
                        // uint.MaxValue. Smaller times pass through uint, so large ones wrap into
                        // negative ints: 250000 gives -1794967296, which the unsigned TIME read
                        // turns back into 250000.
                        if (Temp >= uint.MaxValue)
                            Returns = -1;
                        else Returns = (int)((uint)Temp);
                        break;
                    case ComUnitType.SPEED:
                        Temp = (Value / TotalFeedConstant) * 245760.0;
                        // Speeds are capped from above only, at 2048000000.
                        if (Temp > 2048000000) Temp = 2048000000;
                        Returns = (int)Temp;
                        break;
                    case ComUnitType.SPEEDRPM:
                        Returns = (int)(Value * 4096.0);
                        break;
                    case ComUnitType.SPEEDMMS:
                        Temp = (Value / TotalFeedConstant) * 245760.0;
                        if (Temp > 2048000000) Temp = 2048000000;
                        Returns = (int)Temp;
                        break;
                    case ComUnitType.ACCEL:
                        Returns = (int)((Value / TotalFeedConstant) * (15360.0));
                        break;
                    case ComUnitType.POS:
                        Returns = (int)((Value * 65536.0) / TotalFeedConstant);
                        break;
                    case ComUnitType.ROTORANGLE:
                        Returns = (int)(Value * 65536.0 * 32768.0 / 180);
                        break;
                    case ComUnitType.ROTORANGLE1000:
                        Returns = (int)((Value * 1000.0) / TotalFeedConstant);
                        break;
                    case ComUnitType.GAIN:
                        Returns = (int)(Value * 65536.0);
                        break;
                    case ComUnitType.VOLT:
                        Returns = (int)(Value * 65536.0);
                        break;
                    case ComUnitType.CURRENT:
                        Returns = (int)(Value * 65536.0);
                        break;
                    case ComUnitType.CURRENTEFF:
                        Returns = (int)(Value * 92681.9024896);
                        break;
                    case ComUnitType.TORQUE:
                        Returns = (int)((Value * 92681.9024896) / TorqueConstant);
                        break;
                    case ComUnitType.TORQUEFEEDFORWARD:
                        Returns = (int)(Value * 16777216.0);
                        break;
                    case ComUnitType.TORQUESCALE:
                        Returns = (int)((Value * 92681.9024896) / TorqueConstant);
                        break;
                    case ComUnitType.POWER:
                    case ComUnitType.RESISTANCE:
                        Returns = (int)(Value * 256.0);
                        break;
                    case ComUnitType.TEMP:
                        Returns = (int)(Value * 16.0);
                        break;
                    case ComUnitType.TORQUECONSTANT:
                        Returns = (int)(Value * 4096.0);
                        break;
                    case ComUnitType.TORQUECHANGE:
                        Returns = (int)((Value * 362.0386816) / TorqueConstant);
                        break;
                    case ComUnitType.PERCENT:
                        Temp = (Value * 655.36);
                        Returns = (int)Temp;
                        break;
                    case ComUnitType.FEEDCONSTANT:
                    case ComUnitType.FACTOR:
                        Returns = (int)(Value * 65536.0);
                        break;
                    case ComUnitType.POSH:
                        // Scales to 32 fraction bits and keeps the upper 32 bits: 1.5 with feed
                        // constant 1 gives 6442450944, whose high word is 1.
                        Returns = (int)(Convert.ToInt64((Value / TotalFeedConstant) * 4294967296) >> 32);
                        break;
                    case ComUnitType.POSL:
                        // Keeps the lower 32 bits of the same number: 6442450944 leaves
                        // 0x80000000, which as an int is -2147483648. Convert.ToInt64 rounds to
                        // the nearest integer and throws on overflow, which lands in the catch.
                        Returns = (int)(Convert.ToInt64((Value / TotalFeedConstant) * 4294967296));
                        break;
                    default:
                    case ComUnitType.NONE:
                        // NONE and unlisted units round instead of truncating, because
                        // Convert.ToInt32 rounds to the nearest integer with ties to even. Results
                        // beyond the Int32 range throw and end up in the catch.
                        Returns = Convert.ToInt32(Value * 10000.0);
                        break;
                }

                return Returns;
            }
            catch (Exception ex)
            {
                string Message = "ConvertDoubleToControllerINT(): Conversion failed with FEEDCONSTANT: " + TotalFeedConstant.ToString("0.0") + " and TorqueConstant: " + TorqueConstant.ToString("0.0");
                // If an exception occurs, the input is truncated to int without scaling.
                return (int)Value;
            }
        }

        /// <summary>
        /// Zeroes the value by the path matching its type. Position pairs clear both words in this
        /// object and its partner through SetValue64, STRING objects get an empty string, and every
        /// other object goes through SetValue(int), whose type and unit checks still apply.
        /// </summary>
        internal void ClearValue()
        {
            if (OutUnitType == ComUnitType.POSH || OutUnitType == ComUnitType.POSL)
                SetValue64(0);
            else if (OutUnitType == ComUnitType.STRING)
                SetValue("");
            else
                SetValue(0);
        }

        /// <summary>
        /// Per-unit multiplier used by the SCALEAOUT0/1 formulas in SetValue(double) and
        /// GetValue_Double. SPEED and POS divide by the service's current TotalFeedConstant, so a
        /// feed constant of 0 gives infinity. Units that are not listed return 1.
        /// </summary>
        public double GetUnitFactor()
        {
            switch (OutUnitType)
            {
                case ComUnitType.CURRENT:
                    return 65536;
                case ComUnitType.CURRENTEFF:
                    return 92681.9024896;
                case ComUnitType.ACCEL:
                    return 153.6;
                case ComUnitType.SPEED:
                    return 245760 / Service.TotalFeedConstant;
                case ComUnitType.POS:
                    return 65536 / Service.TotalFeedConstant;
                case ComUnitType.POSH:
                    return 1;
                case ComUnitType.POSL:
                    return 4294967295;
                case ComUnitType.TORQUE:
                    return 4096;
                case ComUnitType.VOLT:
                    return 65536;
                case ComUnitType.POWER:
                    return 256;
                case ComUnitType.GAIN:
                    return 65536;
                case ComUnitType.TIME:
                    return 10000;
                case ComUnitType.TEMP:
                    return 16;
                case ComUnitType.FACTOR:
                    return 65536;
                case ComUnitType.PERCENT:
                    return 65536;
                case ComUnitType.RESISTANCE:
                    return 4096;
                case ComUnitType.ROTORANGLE:
                    return 32768.0 * 65536 / 180;
                case ComUnitType.TORQUECHANGE:
                    return 256.0;
                default:
                    return 1;
            }
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Stores raw controller-word limits; MinValue and MaxValue convert them again on every
        /// read.
        /// </summary>
        internal void SetMinMax(int Min, int Max)
        {
            lock (MinMaxValueLocker)
            {
                _iMinValue = Min;
                _iMaxValue = Max;
            }
        }

        /// <summary>
        /// Converts engineering limits with this object's current unit and the service's current
        /// constants; the stored words do not follow a later unit change. Example: TIME limits 0
        /// and 10 become 0 and 100000. For POSH or POSL, only that object's own word of the
        /// position is stored.
        /// </summary>
        internal void SetMinMax(double Min, double Max)
        {
            var MinControllerValue = ConvertDoubleToControllerINT(OutUnitType, Min, Service.TotalFeedConstant, Service.TorqueConstant);
            var MaxControllerValue = ConvertDoubleToControllerINT(OutUnitType, Max, Service.TotalFeedConstant, Service.TorqueConstant);

            SetMinMax(MinControllerValue, MaxControllerValue);
        }

        /// <summary>
        /// Clamps a boxed value to the limits and returns it; int inputs stay int and uint inputs
        /// stay uint. A value of any other boxed type, or one that does not match the branch for
        /// this object's type, comes back unchanged. Value must not be null, since GetType is
        /// called on it.
        /// </summary>
        internal Object CheckBounds(Object Value)
        {
            if (OutVariableType == typeof(double))
            {
                if (Value.GetType() == typeof(Double))
                {
                    // MinValue and MaxValue are recomputed on every comparison, including the
                    // partner lookups for position pairs.
                    if ((Double)Value < MinValue)
                    {
                        Value = MinValue;
                    }
                    else if ((Double)Value > MaxValue)
                    {
                        Value = MaxValue;
                    }
                }
            }
            else if (OutVariableType == typeof(int))
            {
                if (Value.GetType() == typeof(int))
                {
                    if ((Int32)Value < iMinValue)
                    {
                        Value = iMinValue;
                    }
                    else if ((Int32)Value > iMaxValue)
                    {
                        Value = iMaxValue;
                    }
                }
                else if (Value.GetType() == typeof(UInt32))
                {
                    // A uint input on an int object is compared against limits floored at 0. With
                    // limits -100 and 500, 700u becomes 500u, and every uint passes the lower
                    // check.
                    if ((UInt32)Value < (uint)Math.Max(0, iMinValue))
                    {
                        Value = (uint)Math.Max(0, iMinValue);
                    }
                    else if ((UInt32)Value > (uint)Math.Max(0, iMaxValue))
                    {
                        Value = (uint)Math.Max(0, iMaxValue);
                    }
                }
            }
            else if (OutVariableType == typeof(uint))
            {
                if (Value.GetType() == typeof(uint))
                {
                    // Compares as unsigned, so the uint default maximum of -1 acts as 4294967295.
                    if ((UInt32)Value < (UInt32)iMinValue)
                    {
                        Value = (UInt32)iMinValue;
                    }
                    else if ((UInt32)Value > (UInt32)iMaxValue)
                    {
                        Value = (UInt32)iMaxValue;
                    }
                }
                else if (Value.GetType() == typeof(int))
                {
                    // The int is reinterpreted as unsigned before comparing. So -1 counts as
                    // 4294967295: it passes a maximum of -1 but is clamped to a maximum of 1000,
                    // which comes back as the int 1000.
                    if ((UInt32)(int)Value < (uint)iMinValue)
                    {
                        Value = iMinValue;
                    }
                    else if ((UInt32)(int)Value > (uint)iMaxValue)
                    {
                        Value = iMaxValue;
                    }
                }
            }
            return Value;
        }

        /// <summary>
        /// SetFlag adds every bit in the mask, and ClearFlag removes every bit in the mask.
        /// </summary>
        public void SetFlag(ComStatusFlags Flag)
        {
            Flags |= Flag;
        }

        public void ClearFlag(ComStatusFlags Flag)
        {
            Flags = Flags & ~Flag;
        }

        /// <summary>
        /// Picks the unit of an analog-output object from a function code: 1-2 speed, 3-7 effective
        /// current, 8 and 9 rotor angle, 11-12 position, 13 voltage, and no unit for 0, 10 or
        /// anything above 13. The value words stay as they are, so the same stored word reads back
        /// scaled by the new unit.
        /// </summary>
        internal void SetAnalogUnitType(UInt32 Function)
        {
            if (Function >= 1 && Function <= 2)
                OutUnitType = ComUnitType.SPEED;
            else if (Function >= 3 && Function <= 7)
                OutUnitType = ComUnitType.CURRENTEFF;
            else if (Function == 8)
                OutUnitType = ComUnitType.ROTORANGLE;
            else if (Function == 9)
                OutUnitType = ComUnitType.ROTORANGLE;
            else if (Function >= 0x0B && Function <= 0x0C)
                OutUnitType = ComUnitType.POS;
            else if (Function == 13)
                OutUnitType = ComUnitType.VOLT;
            else
                OutUnitType = ComUnitType.NONE;

            // Ends with both CHANGED and UNITCHANGED set, whatever their state was before.
            this.Flags &= ~ComStatusFlags.UNITCHANGED;
            this.Flags |= ComStatusFlags.CHANGED;
            this.Flags |= ComStatusFlags.UNITCHANGED;
        }

        /// <summary>
        /// Replaces the unit without touching any flag, unlike SetAnalogUnitType.
        /// </summary>
        internal void SetUnitType(ComUnitType UnitType)
        {
            this.OutUnitType = UnitType;
        }

        /// <summary>
        /// Dispatches on the runtime type. Enums are unboxed as int, which requires an int-based
        /// enum. Any other type, such as long or float, returns false, and a null value throws.
        /// </summary>
        public bool SetValue(object value, bool SetTemporary = false)
        {
            if (value.GetType() == typeof(double))
                return SetValue((double)value);

            if (value.GetType() == typeof(int) || value.GetType().IsEnum)
                return SetValue((int)value);

            if (value.GetType() == typeof(uint))
                return SetValue((uint)value);

            if (value.GetType() == typeof(string))
                return SetValue((string)value);

            return false;
        }

        /// <summary>
        /// Accepted only by double objects. A temporary write backs up the current words once;
        /// while RESTORE is set, further temporary writes keep that first backup, so RestoreBackup
        /// returns to the value from before the first of them.
        /// </summary>
        internal bool SetValue(double value, bool SetTemporary = false)
        {
            try
            {
                if (OutVariableType != typeof(double))
                    return false;

                if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                    StoreBackup();

                // Analog-output scale objects store range / (value * unit factor * resolution) *
                // 4294967295, reading range and resolution from the AOUTRANGE and AOUTRESOLUTION
                // objects. Example: range 10, resolution 1, VOLT factor 65536 and value 1 store
                // 655359. A value of 0 divides to infinity and is capped at Int32.MaxValue.
                if (RegisterType == RegisterType.Controller && (ID == ComObjectType.SCALEAOUT0 || ID == ComObjectType.SCALEAOUT1))
                {
                    double Factor1 = this.GetUnitFactor();
                    double Factor2 = Service.GetComObjectValue<double>(ComObjectType.AOUTRANGE);
                    double Factor3 = Service.GetComObjectValue<double>(ComObjectType.AOUTRESOLUTION);

                    value = (Factor2 / (value * Factor1 * Factor3)) * 4294967295.0;
                    if (value > Int32.MaxValue) value = Int32.MaxValue;

                    IntValue = (int)value;

                    return true;
                }

                // Position units go through SetValue64, since they split into two words and also
                // update the partner.
                if (OutUnitType == ComUnitType.POSL || OutUnitType == ComUnitType.POSH)
                    return SetValue64(value, SetTemporary);

                this.IntValue = ConvertDoubleToControllerINT(OutUnitType, value, Service.TotalFeedConstant, Service.TorqueConstant);

                // For this ID, the converted word is capped at 65535 after conversion.
                if (ID == ComObjectType.EINRICHTDREHZAHL)
                    this.IntValue = Math.Min(this.IntValue, 65535);
            }
            catch (Exception ex)
            {
                // Any exception during lookup or conversion makes this overload return false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Non-negative ints on uint objects and all ints on double objects are forwarded to those
        /// overloads; the double overload scales by unit, so 5 on a TIME object stores 50000.
        /// Otherwise the raw int is stored only for the NONE and IPADDRESS units or the
        /// SCALEAOUT0/1 IDs, and other units return false. A negative int on a uint object with
        /// unit NONE is stored as its bit pattern, so -1 reads back as 4294967295.
        /// </summary>
        internal bool SetValue(int value, bool SetTemporary = false)
        {
            if (OutVariableType == typeof(uint) && value >= 0)
                return SetValue((uint)value);

            if (OutVariableType == typeof(double))
                return SetValue((double)value);

            if (OutUnitType != ComUnitType.NONE && OutUnitType != ComUnitType.IPADDRESS && ID != ComObjectType.SCALEAOUT0 && ID != ComObjectType.SCALEAOUT1)
                return false;

            if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                StoreBackup();

            if (OutUnitType == ComUnitType.POSH)
                this.IntValueH = value;
            else
                this.IntValue = value;

            return true;
        }

        /// <summary>
        /// Stores the bit pattern of the uint: 4294967295 becomes -1 and reads back unchanged
        /// through GetValue_UInt.
        /// </summary>
        internal bool SetValue(uint value, bool SetTemporary = false)
        {
            if (OutVariableType != typeof(uint))
                return false;

            if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                StoreBackup();

            this.IntValue = (Int32)value;

            return true;
        }

        /// <summary>
        /// For non-string objects, the text is parsed and forwarded to the typed overload. Parse
        /// failures throw FormatException or OverflowException to the caller, and any other object
        /// type returns false.
        /// </summary>
        internal bool SetValue(string value, bool SetTemporary = false)
        {
            if (OutVariableType != typeof(string))
            {
                if (OutVariableType == typeof(int))
                {
                    // Any text containing 0x is parsed as hexadecimal; Convert.ToInt32 with base
                    // 16 accepts the 0x prefix, so 0x1F gives 31.
                    if (value.Contains("0x"))
                        return SetValue(Convert.ToInt32(value, 16));
                    return SetValue(Convert.ToInt32(value));
                }

                if (OutVariableType == typeof(uint))
                {
                    if (value.Contains("0x"))
                        return SetValue(Convert.ToUInt32(value, 16));
                    return SetValue(Convert.ToUInt32(value));
                }

                if (OutVariableType == typeof(double))
                {
                    // Normalizes commas before the invariant parse: 1.234,5 becomes 1234.5, 2,5
                    // becomes 2.5, and 1.5 passes unchanged. A lone comma is always taken as the
                    // decimal point, so 1,234 parses as 1.234.
                    if (value.Contains(",") && value.Contains("."))
                    {
                        value = value.Replace(".", "").Replace(",", ".");
                    }
                    else if (value.Contains(","))
                    {
                        value = value.Replace(",", ".");
                    }
                    return SetValue(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                }
                return false;
            }

            if (SetTemporary && !HasFlag(ComStatusFlags.RESTORE))
                this.StoreBackup();

            if (this.OutUnitType == ComUnitType.IPADDRESS && !string.IsNullOrWhiteSpace(value))
            {
                // convert to controller value
                String[] IPBytes = value.Split(new char[] { '.' }, 4);
                if (IPBytes.Length >= 4)
                {
                    byte Byte1 = (byte)Convert.ToInt32(IPBytes[0]);
                    byte Byte2 = (byte)Convert.ToInt32(IPBytes[1]);
                    byte Byte3 = (byte)Convert.ToInt32(IPBytes[2]);
                    byte Byte4 = (byte)Convert.ToInt32(IPBytes[3]);

                    this.IntValue = (Byte1 << 24) | (Byte2 << 16) | (Byte3 << 8) | (Byte4);
                }
                else
                {
                    // Text with fewer than four dotted parts is read as a plain integer; if that
                    // parse fails, a fixed default address word is stored.
                    try
                    {
                        this.IntValue = Int32.Parse(value);
                    }
                    catch (Exception)
                    {
                        this.IntValue = unchecked((int)0xC0A80052);
                    }
                }
                return true;
            }

            // Every other string object stores the text as given; only a text that differs raises
            // the change flags.
            this.StringValue = value;
            return true;
        }

        /// <summary>
        /// Splits the engineering position into high and low words (32 fractional bits) and writes
        /// both into this object and its partner, so the pair stays consistent. If the feed
        /// constant is NaN or zero, both words become 0. Returns false if the conversion throws.
        /// </summary>
        internal bool SetValue64(double value, bool SetTemporary = false)
        {
            if (OutVariableType != typeof(double))
                return false;

            if (OutUnitType != ComUnitType.POSH && OutUnitType != ComUnitType.POSL)
                return false;

            if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                StoreBackup();

            try
            {
                Int32 HighValue = 0;
                Int32 LowValue = 0;
                if (!Double.IsNaN(Service.TotalFeedConstant) && Service.TotalFeedConstant != 0)
                {
                    // Example: 1.5 with feed constant 1 gives 6442450944, which splits into high
                    // word 1 and low word 0x80000000.
                    Int64 Int64Value = Convert.ToInt64((value / Service.TotalFeedConstant) * 4294967296.0);
                    HighValue = (Int32)(Int64Value >> 32);
                    LowValue = (Int32)Int64Value;
                }

                // The partner follows the ID layout used by MinValue: POSH at one ID and POSL at
                // the next.
                ComObject MyPartner = null;
                if (OutUnitType == ComUnitType.POSH)
                {
                    MyPartner = Service.Get(this.ID + 1);
                }
                else
                {
                    MyPartner = Service.Get(this.ID - 1);
                }

                if (MyPartner != null)
                {
                    // Writing LowValue + 1 first guarantees that one of the two low-word writes
                    // differs from the stored word. So the IntValue setter raises the change flags
                    // whenever the high word moved, even though the high-word setter raises none.
                    if (MyPartner.IntValueH != HighValue)
                    {
                        MyPartner.IntValueH = HighValue;
                        MyPartner.IntValue = LowValue + 1;
                    }
                    MyPartner.IntValue = LowValue;
                }

                // The same sequence then updates this object, after its partner.
                if (IntValueH != HighValue)
                {
                    IntValueH = HighValue;
                    IntValue = LowValue + 1;
                }
                IntValue = LowValue;
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes already-split controller words into this object and its partner with the same
        /// flag-forcing sequence, skipping the conversion. It has no try block, so any exception
        /// from the partner lookup reaches the caller.
        /// </summary>
        internal bool SetValue64(Int32 High, Int32 Low, bool SetTemporary = false)
        {
            if (OutVariableType != typeof(double))
                return false;

            if (OutUnitType != ComUnitType.POSH && OutUnitType != ComUnitType.POSL)
                return false;

            if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                StoreBackup();

            ComObject MyPartner = null;
            if (OutUnitType == ComUnitType.POSH)
            {
                MyPartner = Service.Get(this.ID + 1);
            }
            else
            {
                MyPartner = Service.Get(this.ID - 1);
            }

            if (MyPartner != null)
            {
                if (MyPartner.IntValueH != High)
                {
                    MyPartner.IntValueH = High;
                    MyPartner.IntValue = Low + 1;
                }
                MyPartner.IntValue = Low;
            }

            if (IntValueH != High)
            {
                IntValueH = High;
                IntValue = Low + 1;
            }
            IntValue = Low;

            return true;
        }

        /// <summary>
        /// Stores a raw word read from the controller, with no scaling or bounds check. A POSH word
        /// goes into the high word of both this object and its ID+1 partner, and a POSL word into
        /// the low word of both. Once both words have arrived, each object of the pair holds the
        /// full 64-bit position. High-word writes raise no flags.
        /// </summary>
        internal bool SetValueFromController(int value, bool SetTemporary = false)
        {
            if (SetTemporary && !this.HasFlag(ComStatusFlags.RESTORE))
                StoreBackup();

            if (OutUnitType == ComUnitType.POSH || OutUnitType == ComUnitType.POSL)
            {
                ComObject MyPartner = null;
                if (OutUnitType == ComUnitType.POSH)
                {
                    MyPartner = Service.Get(this.ID + 1);
                    if (MyPartner != null) MyPartner.IntValueH = value;
                    IntValueH = value;
                }
                else
                {
                    MyPartner = Service.Get(this.ID - 1);
                    if (MyPartner != null) MyPartner.IntValue = value;
                    IntValue = value;
                }
            }
            else
            {
                IntValue = value;
            }

            return true;
        }

        /// <summary>
        /// Reinterprets the uint bit pattern as int before storing it.
        /// </summary>
        internal bool SetValueFromController(uint value, bool SetTemporary = false)
        {
            SetValueFromController((int)value);
            return true;
        }

        /// <summary>
        /// Counterpart of SetValueFromController: POSH objects send their high word, and every
        /// other object sends its low word.
        /// </summary>
        internal int GetValueForController()
        {
            if (OutUnitType == ComUnitType.POSH)
                return this.IntValueH;
            else
                return this.IntValue;
        }

        /// <summary>
        /// Copies the raw fields directly, outside DataLocker, and sets RESTORE; the SetValue
        /// overloads check that flag so that only the first temporary write is backed up.
        /// </summary>
        internal void StoreBackup()
        {
            this._IntValueH_Backup = this._IntValueH;
            this._IntValueL_Backup = this._IntValueL;
            this._StringValue_Backup = this._StringValue;
            this.SetFlag(ComStatusFlags.RESTORE);
        }

        /// <summary>
        /// Writes the saved fields back without going through the setters, so no change flags are
        /// raised. Returns false when no backup is pending. Clearing RESTORE lets the next
        /// temporary write take a fresh backup.
        /// </summary>
        internal bool RestoreBackup()
        {
            if (HasFlag(ComStatusFlags.RESTORE))
            {
                this._IntValueH = this._IntValueH_Backup;
                this._IntValueL = this._IntValueL_Backup;
                this._StringValue = this._StringValue_Backup;

                ClearFlag(ComStatusFlags.RESTORE);

                return true;
            }

            return false;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// GetUnit is called with its default, so POS, SPEED and ACCEL always show linear labels
        /// here. A null string value with no unit becomes an empty string.
        /// </summary>
        private String GetValue_Text()
        {
            String ret = GetValue_String();
            String Unit = GetUnit(OutUnitType);
            if (!String.IsNullOrWhiteSpace(Unit))
            {
                ret += " " + Unit;
            }
            return (!string.IsNullOrWhiteSpace(ret)) ? ret : "";
        }

        /// <summary>
        /// Reverses SetValue(double). SCALEAOUT0/1 use the same range / (word * factor *
        /// resolution) * 4294967295 shape, so 655359 with range 10, resolution 1 and factor 65536
        /// reads back as about 1.0, and a stored 0 gives infinity. Position pairs combine both
        /// words through GetValue_64.
        /// </summary>
        private Double GetValue_Double()
        {
            try
            {
                if (RegisterType == RegisterType.Controller && (ID == ComObjectType.SCALEAOUT0 || ID == ComObjectType.SCALEAOUT1))
                {
                    double Factor1 = this.GetUnitFactor();
                    double Factor2 = Service.GetComObjectValue<double>(ComObjectType.AOUTRANGE);
                    double Factor3 = Service.GetComObjectValue<double>(ComObjectType.AOUTRESOLUTION);

                    return Factor2 / (IntValue * Factor1 * Factor3) * 4294967295.0;
                }

                if (OutUnitType == ComUnitType.POSL || OutUnitType == ComUnitType.POSH)
                {
                    return GetValue_64() * Service.TotalFeedConstant;
                }
                else
                {
                    return ConvertControllerINTToDoubleValue(OutUnitType, IntValue, 0, Service.TotalFeedConstant, Service.TorqueConstant);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged through the service with both constants, reported to the
                // user, and read as 0.
                string Message = "GetValue_Double(): Conversion failed with FEEDCONSTANT: " + Service.TotalFeedConstant.ToString("0.0") + " and TorqueConstant: " + Service.TorqueConstant.ToString("0.0");
                Service.LogEvent(Message, (int)LogErrorCodes.ArithmeticOverflow, true, LogType.Error, ex);
                return 0;
            }
        }

        /// <summary>
        /// Decimals, when 0 or more, rounds half away from zero before formatting. Formats always
        /// use the invariant culture (dot as the decimal separator), and so does the
        /// Convert.ToString that unit types not listed fall back to.
        /// </summary>
        private String GetValue_String(int Decimals = -1)
        {
            if (OutVariableType == typeof(string))
            {
                if (OutUnitType == ComUnitType.IPADDRESS)
                {
                    // Example: the word 0x0A000001 prints 10.0.0.1. Each octet is masked to 0-255,
                    // so words with the top bit set still print correctly.
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D}.{1:D}.{2:D}.{3:D}", ((IntValue >> 24) & 255), ((IntValue >> 16) & 255), ((IntValue >> 8) & 255), ((IntValue) & 255));
                }
                else
                {
                    return StringValue;
                }
            }
            else if (OutVariableType == typeof(int))
            {
                // int and uint objects print the whole word, with no unit scaling and no Decimals
                // rounding.
                return Convert.ToString(GetValue_Int());
            }
            else if (OutVariableType == typeof(uint))
            {
                return Convert.ToString(GetValue_UInt());
            }

            double OutValue = GetValue_Double();

            // Example: Decimals 1 turns 2.25 into 2.3 before formatting.
            if (Decimals > -1)
                OutValue = Math.Round(OutValue, Decimals, MidpointRounding.AwayFromZero);

            // Most units use 0.0##: 3 prints 3.0, 2.5 prints 2.5 and 1.23456 prints 1.235, so
            // Decimals above 3 change nothing for them. POWER, RESISTANCE and PERCENT print whole
            // numbers, and TEMP prints one decimal.
            switch (OutUnitType)
            {
                case ComUnitType.TIME:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.SPEEDRPM:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.SPEEDMMS:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.SPEED:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.ACCEL:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.POS:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.POSH:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.POSL:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.ROTORANGLE:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.ROTORANGLE1000:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.GAIN:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.VOLT:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.CURRENT:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.CURRENTEFF:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.TORQUE:
                case ComUnitType.TORQUEFEEDFORWARD:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.TORQUESCALE:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.POWER:
                case ComUnitType.RESISTANCE:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}", OutValue);
                case ComUnitType.TEMP:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", OutValue);
                case ComUnitType.TORQUECONSTANT:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.TORQUECHANGE:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
                case ComUnitType.PERCENT:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0}", OutValue);
                case ComUnitType.FEEDCONSTANT:
                case ComUnitType.FACTOR:
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0##}", OutValue);
            }

            return Convert.ToString(OutValue, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both integer readers return the high word for POSH objects and the low word otherwise.
        /// GetValue_UInt reinterprets the same bits, so -1 reads as 4294967295.
        /// </summary>
        private Int32 GetValue_Int()
        {
            if (OutUnitType == ComUnitType.POSH)
            {
                return IntValueH;
            }

            return IntValue;
        }

        private UInt32 GetValue_UInt()
        {
            if (OutUnitType == ComUnitType.POSH)
            {
                return (uint)IntValueH;
            }

            return (uint)IntValue;
        }

        /// <summary>
        /// Builds the 64-bit fixed-point number: the high word is sign-extended and the low word is
        /// masked to stay unsigned. Example: high 0 with low -1 gives 4294967295 / 2^32, just under
        /// 1; high -1 with low 0 gives -1.
        /// </summary>
        private Double GetValue_64()
        {
            return (((Int64)IntValueH << 32 | (Int64)IntValue & 0xFFFFFFFF) / 4294967296.0);
        }

        #endregion

        #region Serialize/Deserialize

        /// <summary>
        /// Writes only Type, ID and Value. GetValue().ToString() uses the current culture, so a
        /// double may be written with a comma separator, which SetValue(string) accepts when it is
        /// read back. Index, SubIndex and the limits are not written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("ComObject");
            writer.WriteAttributeString("Type", RegisterType.ToString());
            writer.WriteAttributeString("ID", ID.ToString());
            writer.WriteAttributeString("Value", this.GetValue().ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the attributes of the ComObject element that WriteXml writes inside the start
        /// element, then moves past both. ID may be the enum name or its number. An unknown Type
        /// keeps the current RegisterType. The value is applied before Index and SubIndex are read.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // An empty element has nothing to read, so the reader only moves past it.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            if (reader.HasAttributes)
            {
                string _Type = reader.GetAttribute("Type");
                string _ID = reader.GetAttribute("ID");
                string _Value = reader.GetAttribute("Value");

                // Enum.Parse throws when ID is missing or is neither a member name nor a number; a
                // missing Type likewise throws at ToLower.
                this.ID = (ComObjectType)Enum.Parse(typeof(ComObjectType), _ID);

                switch (_Type.ToLower())
                {
                    case "profibus":
                        this.RegisterType = RegisterType.Profibus;
                        break;
                    case "can":
                        this.RegisterType = RegisterType.CAN;
                        break;
                    case "controller":
                        this.RegisterType = RegisterType.Controller;
                        break;
                }

                // The string overload parses the text for this object's own type, so a double
                // written with either separator is accepted; a parse failure propagates out of
                // ReadXml.
                this.SetValue(_Value);

                String Attribute_Index = reader.GetAttribute("Index");
                String Attribute_SubIndex = reader.GetAttribute("SubIndex");
                String Attribute_Datasize = reader.GetAttribute("Datasize");
                if (!String.IsNullOrWhiteSpace(Attribute_Index) || !String.IsNullOrWhiteSpace(Attribute_SubIndex))
                {
                    // Index and SubIndex are read as hexadecimal, and Index then replaces ID. If
                    // only one of the two is present, Convert.ToInt32 turns the missing one into
                    // 0.
                    Index = (Int16)Convert.ToInt32(Attribute_Index, 16);
                    ID = (ComObjectType)Index;
                    SubIndex = (Byte)Convert.ToInt32(Attribute_SubIndex, 16);

                    if (!String.IsNullOrWhiteSpace(Attribute_Datasize))
                    {
                        // The byte and word flags exclude each other. Any other size clears both,
                        // and a missing Datasize leaves them as they were.
                        switch (Attribute_Datasize.ToLower())
                        {
                            case "byte":
                                this.SetFlag(ComStatusFlags.DATASIZEBYTE);
                                this.ClearFlag(ComStatusFlags.DATASIZEWORD);
                                break;
                            case "word":
                                this.SetFlag(ComStatusFlags.DATASIZEWORD);
                                this.ClearFlag(ComStatusFlags.DATASIZEBYTE);
                                break;
                            default:
                                this.ClearFlag(ComStatusFlags.DATASIZEBYTE);
                                this.ClearFlag(ComStatusFlags.DATASIZEWORD);
                                break;
                        }
                    }
                }
                // Skip moves past the current node and its subtree before ReadEndElement consumes
                // the closing tag.
                reader.Skip();
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Returns no schema.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion
    }
}
