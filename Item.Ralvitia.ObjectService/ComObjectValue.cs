using System;
using System.Linq;
using System.IO.Ports;
using System.Globalization;
using System.Management;
using item.Translation;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Common base for one parameter value read from the drive controller. Each subclass holds the
    /// value in its own typed Value property and implements the abstract accessors. The metadata
    /// (unit, limits, index, sub-index, size) is set only through Create, because the setters are
    /// protected.
    /// </summary>
    public abstract class ComObjectValue
    {
        #region "Properties"

        private ObjectService Service;
        
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object TValue
        {
            // Goes through the subclass override, so the result is the boxed typed value, such as
            // an Int32 for ComObject_INT.
            get { return this.GetValue(); }
            // The subclass SetValue converts other numeric types to its own; a value that does
            // not convert leaves the value unchanged without any error.
            set { this.SetValue(value); }
        }

        public abstract string GetValue_String();

        /// <summary>
        /// Implementations return the value only when T is exactly the stored type. Any other T
        /// yields default(T), so GetValue&lt;long&gt;() on an Int32 object returns 0 rather than a
        /// converted value.
        /// </summary>
        public abstract T GetValue<T>();

        public abstract object GetValue();
        
        public abstract void SetValue(object value);
        
        /// <summary>
        /// Gets or sets the u value.
        /// </summary>
        /// <value>
        /// The u value.
        /// </value>
        public int UValue { get; set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            // The name is the enum member name of ID. It does not come from a separate text field.
            get { return this.ID.ToString(); }
        }
         
        /// <summary>
        /// Gets the type of the unit.
        /// </summary>
        /// <value>
        /// The type of the unit.
        /// </value>

        public ComUnitType UnitType { get; protected set; }

        /// <summary>
        /// Gets the type of the variable.
        /// </summary>
        /// <value>
        /// The type of the variable.
        /// </value>

        public Type VariableType { get; protected set; }

        /// <summary>
        /// Gets the min value.
        /// </summary>
        /// <value>
        /// The min value.
        /// </value>

        public double MinValue { get; protected set; }

        /// <summary>
        /// Gets the max value.
        /// </summary>
        /// <value>
        /// The max value.
        /// </value>

        public double MaxValue { get; protected set; }

        public double iMinValue { get; protected set; }

        public double iMaxValue { get; protected set; }

        /// <summary>
        /// Gets the Objekt index.
        /// </summary>
        /// <value>
        /// The Objekt index.
        /// </value>

        public Int16 Index { get; protected set; }

        /// <summary>
        /// Gets the Sub index.
        /// </summary>
        /// <value>
        /// The Sub index.
        /// </value>

        public byte SubIndex { get; protected set; }

        #endregion

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Formatting depends on the subclass. For ComObject_DOUBLE the number of decimals
            // depends on UnitType.
            string str = this.GetValue_String();
            // The unit is always looked up with translatorisch motion, so position, speed and
            // acceleration are shown in millimetre-based units here.
            string unit = GetUnit(this.UnitType);
            if (!String.IsNullOrWhiteSpace(unit))
                str += " " + unit; 
            // If the value string is empty and there is no unit, the result is an empty string
            // rather than null. A null value with a unit still produces " unit".
            if (String.IsNullOrWhiteSpace(str))
                return "";
            return str;
        }

        /// <summary>
        /// Gets the unit.
        /// </summary>
        /// <param name="Type">The type.</param>
        /// <param name="MotionIsTranslatorisch">if set to <c>true</c> [motion is translatorisch].</param>
        /// <returns></returns>
        public static string GetUnit(ComUnitType Type, bool MotionIsTranslatorisch = true)
        {
            // Unit types not listed here, such as GAIN, FACTOR and IPADDRESS, fall through and
            // return null. Callers must therefore treat null as "no unit".
            switch (Type)
            {
                case ComUnitType.TIME: return Translate("Unit_Milliseconds");
                case ComUnitType.SPEEDRPM: return Translate("Unit_RevolutionsPerMinute");
                case ComUnitType.SPEEDMMS: return Translate("Unit_MillimetersPerSecond");
                case ComUnitType.POS:
                case ComUnitType.POSL:
                case ComUnitType.POSH:
                    // Position, speed and acceleration depend on the motion mode. Rotary motion
                    // uses revolution-based units, and the default true gives millimetre-based
                    // units.
                    if (!MotionIsTranslatorisch) return Translate("Unit_Revolutions");
                        return Translate("Unit_Millimeters");
                case ComUnitType.SPEED:
                    if (!MotionIsTranslatorisch) return Translate("Unit_RevolutionsPerMinute");
                        return Translate("Unit_MillimetersPerSecond");
                case ComUnitType.ACCEL:
                    if (!MotionIsTranslatorisch) return Translate("Unit_RevolutionsPerMinuteSeconds");
                        return Translate("Unit_MillimetersPerSecondSquared");
                case ComUnitType.ROTORANGLE:
                    // Symbols such as degrees, V, A, Nm, W, Ohm, °C and % are returned
                    // untranslated. Only the named unit texts go through the translation engine.
                    return "°";
                case ComUnitType.ROTORANGLE1000:
                    return Translate("Unit_Millimeters");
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
                case ComUnitType.TORQUECHANGE : return Translate("Unit_NewtonMetersPerSecond");
                case ComUnitType.PERCENT: return "%";

            }

            return null;
        }

        private static string Translate(string text)
        {
            // Lookup by resource key. The returned text depends on the language currently active
            // in the translation engine.
            return TranslationEngine.Engine.TranslateString(text);
        }

        /// <summary>
        /// Factory that picks the wrapper class from source.OutVariableType. It returns null when
        /// that type is not Int32, UInt32, Double or String. All four branches copy the same
        /// metadata and differ only in the typed Value read.
        /// </summary>
        internal static ComObjectValue Create(ComObject source, ObjectService _Service)
        {
            if (source.OutVariableType == typeof(Int32))
            {
                ComObject_INT com = new ComObject_INT()
                {
                    Service = _Service,
                    ID = source.ID,
                    PointerID = source.PointerID,
                    UnitType = source.OutUnitType,
                    VariableType = source.OutVariableType,
                    MinValue = source.MinValue,
                    MaxValue = source.MaxValue,
                    iMinValue = source.iMinValue,
                    iMaxValue = source.iMaxValue,
                    Value = source.GetValue<Int32>(-1),
                    UValue = source.GetValueForController(),
                    Index = source.Index,
                    SubIndex = source.SubIndex,
                    Size = (DataSize)(
                        source.HasFlag(ComStatusFlags.DATASIZEBYTE) ? 1 : (
                        source.HasFlag(ComStatusFlags.DATASIZEWORD) ? 2 : 4))
                };
                return com;            
            }
            
            if (source.OutVariableType == typeof(UInt32))
            {
                ComObject_UINT com = new ComObject_UINT()
                {
                    Service = _Service,
                    ID = source.ID,
                    PointerID = source.PointerID,
                    UnitType = source.OutUnitType,
                    VariableType = source.OutVariableType,
                    MinValue = source.MinValue,
                    MaxValue = source.MaxValue,
                    iMinValue = source.iMinValue,
                    iMaxValue = source.iMaxValue,
                    Value = source.GetValue<UInt32>(-1),
                    UValue = source.GetValueForController(),
                    Index = source.Index,
                    SubIndex = source.SubIndex,
                    Size = (DataSize)(
                        source.HasFlag(ComStatusFlags.DATASIZEBYTE) ? 1 : (
                        source.HasFlag(ComStatusFlags.DATASIZEWORD) ? 2 : 4))
                };
                return com;
            }

            if (source.OutVariableType == typeof(Double))
            {
                ComObject_DOUBLE com = new ComObject_DOUBLE()
                {
                    Service = _Service,
                    ID = source.ID,
                    PointerID = source.PointerID,
                    UnitType = source.OutUnitType,
                    VariableType = source.OutVariableType,
                    MinValue = source.MinValue,
                    MaxValue = source.MaxValue,
                    iMinValue = source.iMinValue,
                    iMaxValue = source.iMaxValue,
                    Value = source.GetValue<Double>(-1),
                    UValue = source.GetValueForController(),
                    Index = source.Index,
                    SubIndex = source.SubIndex,
                    Size = (DataSize)(
                        source.HasFlag(ComStatusFlags.DATASIZEBYTE) ? 1 : (
                        source.HasFlag(ComStatusFlags.DATASIZEWORD) ? 2 : 4))
                };
                return com;
            }

            if (source.OutVariableType == typeof(String))
            {
                ComObject_STRING com = new ComObject_STRING()
                {
                    Service = _Service,
                    ID = source.ID,
                    PointerID = source.PointerID,
                    UnitType = source.OutUnitType,
                    VariableType = source.OutVariableType,
                    MinValue = source.MinValue,
                    MaxValue = source.MaxValue,
                    iMinValue = source.iMinValue,
                    iMaxValue = source.iMaxValue,
                    Value = source.GetValue<string>(-1),
                    UValue = source.GetValueForController(),
                    Index = source.Index,
                    SubIndex = source.SubIndex,
                    Size = (DataSize)(
                        source.HasFlag(ComStatusFlags.DATASIZEBYTE) ? 1 : (
                        source.HasFlag(ComStatusFlags.DATASIZEWORD) ? 2 : 4))
                };
                return com;
            }
            return null;
        }

        /// <summary>
        /// Converts a value between unit types by round-tripping through the controller's integer
        /// representation. The result is therefore rounded to the controller's integer resolution,
        /// not converted exactly in floating point. The feed and torque constants default to 1.0.
        /// </summary>
        public static double ConvertValue(ComUnitType From, ComUnitType To, double Value, double TotalFeedConstant = 1.0, double TorqueConstant = 1.0)
        {
            var value = ComObject.ConvertDoubleToControllerINT(From, Value, TotalFeedConstant, TorqueConstant);
            return ComObject.ConvertControllerINTToDoubleValue(To, value, 0, TotalFeedConstant, TorqueConstant);
        }

        /// <summary>
        /// Same round trip as the overload above, but the feed and torque constants come from the
        /// service. Service must not be null.
        /// </summary>
        public static double ConvertValue(ComUnitType From, ComUnitType To, double Value, ObjectService Service)
        {
            var value = ComObject.ConvertDoubleToControllerINT(From, Value, Service.TotalFeedConstant, Service.TorqueConstant);
            return ComObject.ConvertControllerINTToDoubleValue(To, value, 0, Service.TotalFeedConstant, Service.TorqueConstant);
        }

        /// <summary>
        /// Converts the stored raw controller value UValue into the requested unit type. It depends
        /// on the Service assigned in Create, so an instance built with the public constructor has
        /// no service to read the constants from.
        /// </summary>
        public double ConvertValue(ComUnitType To)
        {
            return ComObject.ConvertControllerINTToDoubleValue(To, this.UValue, 0, Service.TotalFeedConstant, Service.TorqueConstant);
        }

        /// <summary>
        /// Gets or sets the type of the OBJECT.
        /// </summary>
        /// <value>
        /// The type of the OBJECT.
        /// </value>

        public ComObjectType ID { get; protected set; } = ComObjectType.VARIABLE;

        /// <summary>
        /// Gets or sets the type of the OBJECT.
        /// </summary>
        /// <value>
        /// The type of the OBJECT.
        /// </value>

        public ComObjectType PointerID { get; protected set; } = ComObjectType.VARIABLE;

        /// <summary>
        /// Gets or sets the size of the data.
        /// </summary>
        /// <value>
        /// The size of the data.
        /// </value>

        public DataSize Size { get; protected set; } = DataSize.DWord;

        protected ComObjectValue() { }
  
    }  

    /// <summary>
    /// Wrapper for a signed 32-bit parameter. It adds byte access (Byte1 is the least significant
    /// byte) and bit access.
    /// </summary>
    public class ComObject_INT : ComObjectValue
    {
        #region "Properties"   
     
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public Int32 Value { get; set; }

        /// <summary>
        /// Gets or sets the byte1.
        /// </summary>
        /// <value>
        /// The byte1.
        /// </value>
        public byte Byte1
        {
            get { return this.GetByte(0); }
            set { this.SetByte(0, value); }
        }

        /// <summary>
        /// Gets or sets the byte2.
        /// </summary>
        /// <value>
        /// The byte2.
        /// </value>
        public byte Byte2
        {
            get { return this.GetByte(1); }
            set { this.SetByte(1, value); }
        }

        /// <summary>
        /// Gets or sets the byte3.
        /// </summary>
        /// <value>
        /// The byte3.
        /// </value>
        public byte Byte3
        {
            get { return this.GetByte(2); }
            set { this.SetByte(2, value); }
        }

        /// <summary>
        /// Gets or sets the byte4.
        /// </summary>
        /// <value>
        /// The byte4.
        /// </value>
        public byte Byte4
        {
            get { return this.GetByte(3); }
            set { this.SetByte(3, value); }
        }

        /// <summary>
        /// Gets or sets the value at bit position <paramref name="index" />.
        /// </summary>
        /// <value>
        /// The <see cref="System.Boolean" />.
        /// </value>
        /// <param name="index">The zero-based bit position from 0 (least significant) to 31 (most significant).</param>
        /// <returns>The <see cref="System.Boolean" />.</returns>
        public bool this[int index]
        {
            get
            {
                // C# masks an int shift count to its low 5 bits, so index 32 addresses bit 0 and
                // index -1 addresses bit 31. No range check is made here.
                return (this.Value & 1 << index) != 0;
            }
            set
            {
                // Only the addressed bit is changed. Setting bit 31 makes Value negative.
                if (value)
                    this.Value = this.Value | (1 << index);
                else
                    this.Value = this.Value & ~(1 << index);
            }
        }
        #endregion
        #region "Constructor"

        /// <summary>
        /// Initializes a new instance of the <see cref="ComObject_INT"/> class.
        /// </summary>
        public ComObject_INT()
            : base()
        {
            // This runs before the object initializer in Create assigns UnitType, so at this point
            // UnitType still holds its default value.
            if (UnitType == ComUnitType.IPADDRESS)
                this.VariableType = typeof(string);
            else
                this.VariableType = typeof(int);

        }
        #endregion

        #region "System.Object Member"

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string GetValue_String()
        {
            if (UnitType == ComUnitType.IPADDRESS)
                return string.Format(CultureInfo.InvariantCulture, "{0:D}.{1:D}.{2:D}.{3:D}", (this.Value >> 24) & 0xFF, (this.Value >> 16) & 0xFF, (this.Value >> 8) & 0xFF, this.Value & 0xFF);
            return Value.ToString();
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override T GetValue<T>()
        {
            if (typeof(T) == typeof(Int32))
                return (T)(object)this.Value;
            return default(T);
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override object GetValue()
        {
            return this.Value;
        }    

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override void SetValue(object value)
        {
            try
            {
                // Other numeric types are converted. A value that does not convert throws here, and
                // the exception is swallowed, leaving Value unchanged.
                this.Value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
        }

       

        #endregion
        #region "Methods"
        /// <summary>
        /// Validates the index.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.Exception">Invalid index! Valid indices for bytes are between 0 and 3.</exception>
        private void ValidateIndex(int value)
        {
            // The non-short-circuit | is harmless here because both operands are plain
            // comparisons.
            if (value < 0 | value > 3)
                throw new Exception("Invalid index! Valid indices for bytes are between 0 and 3.");
        }

        /// <summary>
        /// Gets the byte.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public byte GetByte(int index)
        {
            this.ValidateIndex(index);
            // Index 0 is the least significant byte. For example, Value 0x12345678 with index 1
            // gives 0x56. The & 255 discards the sign bits that >> brings into negative values.
            return (byte)(this.Value >> index * 8 & 255);
        }

        /// <summary>
        /// Sets the byte.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="value">The value.</param>
        public void SetByte(int index, byte value)
        {
            this.ValidateIndex(index);
            // Mask for the target byte. For index 3 the mask is 0xFF000000, which as an int is
            // negative, and ~mask still clears exactly that byte.
            int mask = 255 << index * 8;
            // Clears the byte, then ORs in the new one. For example, Value 0x12345678, SetByte(0,
            // 0xAB) gives 0x123456AB.
            this.Value = (this.Value & ~mask | (int)value << index * 8);
        }
        #endregion
    }

    /// <summary>
    /// Unsigned 32-bit counterpart of ComObject_INT, with the same byte and bit access but no sign
    /// handling.
    /// </summary>
    public class ComObject_UINT : ComObjectValue
    {
        #region "Properties"
      

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public UInt32 Value { get; set; }

        /// <summary>
        /// Gets or sets the byte1.
        /// </summary>
        /// <value>
        /// The byte1.
        /// </value>
        public byte Byte1
        {
            get { return this.GetByte(0); }
            set { this.SetByte(0, value); }
        }

        /// <summary>
        /// Gets or sets the byte2.
        /// </summary>
        /// <value>
        /// The byte2.
        /// </value>
        public byte Byte2
        {
            get { return this.GetByte(1); }
            set { this.SetByte(1, value); }
        }

        /// <summary>
        /// Gets or sets the byte3.
        /// </summary>
        /// <value>
        /// The byte3.
        /// </value>
        public byte Byte3
        {
            get { return this.GetByte(2); }
            set { this.SetByte(2, value); }
        }

        /// <summary>
        /// Gets or sets the byte4.
        /// </summary>
        /// <value>
        /// The byte4.
        /// </value>
        public byte Byte4
        {
            get { return this.GetByte(3); }
            set { this.SetByte(3, value); }
        }

        /// <summary>
        /// Gets or sets the value at bit position <paramref name="index" />.
        /// </summary>
        /// <value>
        /// The <see cref="System.Boolean" />.
        /// </value>
        /// <param name="index">The zero-based bit position from 0 (least significant) to 31 (most significant).</param>
        /// <returns>The <see cref="System.Boolean" />.</returns>
        public bool this[int index]
        {
            get
            {
                return (this.Value & 1 << index) != 0;
            }
            set
            {
                if (value)
                    this.Value = this.Value | (uint)(1 << index);
                else
                    this.Value = this.Value & ~(uint)(1 << index);
            }
        }
        #endregion
        #region "Constructor"
      
        /// <summary>
        /// Initializes a new instance of the <see cref="ComObject_UINT"/> class.
        /// </summary>
        public ComObject_UINT()
            : base()
        {
            // This also runs before Create assigns UnitType, so UnitType still holds its default
            // value here.
            if (UnitType == ComUnitType.IPADDRESS)
                this.VariableType = typeof(string);
            else
                this.VariableType = typeof(UInt32);
        }
        #endregion

        #region "System.Object Member"

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string GetValue_String()
        {
            if (UnitType == ComUnitType.IPADDRESS)
                return string.Format(CultureInfo.InvariantCulture, "{0:D}.{1:D}.{2:D}.{3:D}", (this.Value >> 24) & 0xFF, (this.Value >> 16) & 0xFF, (this.Value >> 8) & 0xFF, this.Value & 0xFF);
            return Value.ToString();
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override T GetValue<T>()
        {
            if (typeof(T) == typeof(UInt32))
                return (T)(object)this.Value;
            return default(T);
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override object GetValue()
        {
            return this.Value;
        }       

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override void SetValue(object value)
        {
            try
            {
                // Other numeric types are converted. A negative or non-numeric value throws, and
                // the exception is swallowed, leaving Value unchanged.
                this.Value = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
            
        }       

        #endregion
        #region "Methods"
        /// <summary>
        /// Validates the index.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.Exception">Invalid index! Valid indices for bytes are between 0 and 3.</exception>
        private void ValidateIndex(int value)
        {
            if (value < 0 | value > 3)
                throw new Exception("Invalid index! Valid indices for bytes are between 0 and 3.");
        }

        /// <summary>
        /// Gets the byte.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public byte GetByte(int index)
        {
            this.ValidateIndex(index);
            return (byte)(this.Value >> index * 8 & 255u);
        }

        /// <summary>
        /// Sets the byte.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="value">The value.</param>
        public void SetByte(int index, byte value)
        {
            this.ValidateIndex(index);
            int mask = 255 << index * 8;
            // ~mask is an int, so the expression is widened to long before the cast back to UInt32.
            // The cast keeps only the low 32 bits, which is the intended result.
            this.Value = (UInt32)(this.Value & ~mask | (uint)value << index * 8);
        }
        #endregion
    }

    /// <summary>
    /// Wrapper for a floating-point parameter whose display precision depends on the unit type.
    /// </summary>
    public class ComObject_DOUBLE : ComObjectValue
    {
        #region "Properties"
      
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double Value { get; set; }

        #endregion
        #region "Constructor"
        /// <summary>
        /// Initializes a new instance of the <see cref="ComObject_DOUBLE"/> class.
        /// </summary>
        public ComObject_DOUBLE()
            : base()
        {
            this.VariableType = typeof(Double);


        }
        #endregion

        #region "System.Object Member"

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string GetValue_String()
        {
            // All formats use the invariant culture, so the decimal separator is always a dot.
            // "0.0##" shows one to three decimals, so 2.5 gives "2.5" and 2.12345 gives "2.123".
            // "0.000" always shows three decimals, and "0" rounds to an integer.
            switch (UnitType)
            {
                case ComUnitType.TIME:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.SPEEDRPM:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.SPEEDMMS:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.SPEED:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.ACCEL:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.POS:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.POSH:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.POSL:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.ROTORANGLE:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.ROTORANGLE1000:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.GAIN:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.VOLT:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.000}", this.Value);
                case ComUnitType.CURRENT:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.CURRENTEFF:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.TORQUE:
                case ComUnitType.TORQUEFEEDFORWARD:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.000}", this.Value);
                case ComUnitType.TORQUESCALE:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.POWER:
                case ComUnitType.RESISTANCE:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0}", this.Value);
                case ComUnitType.TEMP:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0}", this.Value);
                case ComUnitType.TORQUECONSTANT:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.TORQUECHANGE:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0##}", this.Value);
                case ComUnitType.PERCENT:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0}", this.Value);
                case ComUnitType.FEEDCONSTANT:
                case ComUnitType.FACTOR:
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.000}", this.Value);
                // Unlisted unit types use Convert.ToString, also with the invariant culture.
                default: return Convert.ToString(this.Value, CultureInfo.InvariantCulture);
            }

        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>
        
        public override T GetValue<T>()
        {
            if (typeof(T) == typeof(Double))
                return (T)(object)this.Value;
            return default(T);
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override object GetValue()
        {
            return this.Value;
        }        

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override void SetValue(object value)
        {
            try
            {
                // Other numeric types, such as a boxed int or float, are converted. A value that
                // does not convert throws, the exception is swallowed, and Value stays unchanged.
                this.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }

        }

        #endregion
    }

    /// <summary>
    /// Wrapper for a text parameter. Value may be null, and GetValue_String then returns null.
    /// </summary>
    public class ComObject_STRING : ComObjectValue
    {
        #region "Properties"
             
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        #endregion
        #region "Constructor"

        /// <summary>
        /// Initializes a new instance of the <see cref="ComObject_STRING"/> class.
        /// </summary>
        public ComObject_STRING()
            : base()
        {
            this.VariableType = typeof(string);
        }
        #endregion

        #region "System.Object Member"

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string GetValue_String()
        {
            return this.Value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>
        
        public override T GetValue<T>()
        {
            if (typeof(T) == typeof(string))
                return (T)(object)this.Value;
            return default(T);
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>

        public override object GetValue()
        {
            return this.Value;
        }        

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override void SetValue(object value)
        {
            try
            {
                // The cast accepts null and any string. A non-string object throws, the exception
                // is swallowed, and Value keeps its old text.
                this.Value = (string)(value);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

    /// <summary>
    /// Splits a raw DHCP message into its fixed header fields and the remaining option bytes. dData
    /// is not filled by the constructor.
    /// </summary>
    public class DHCPMessageStruct
    {
        public DHCPstruct dStruct;
        public DHCPData dData;

        /// <summary>
        /// The options start after the fixed header of 236 bytes plus the 4-byte magic cookie,
        /// which is 240 bytes in total.
        /// </summary>
        public const int OPTION_OFFSET = 240;

        public struct DHCPData
        {
            public string IPAddr;
            public string SubMask;
            public UInt32 LeaseTime;
            public string ServerName;
            public string MyIP;
            public string RouterIP;
            public string DomainIP;
            public string LogServerIP;

        }

        public struct DHCPstruct
        {
            public byte D_op;
            public byte D_htype;
            public byte D_hlen;
            public byte D_hops;
            public byte[] D_xid;
            public byte[] D_secs;
            public byte[] D_flags;
            public byte[] D_ciaddr;
            public byte[] D_yiaddr;
            public byte[] D_siaddr;
            public byte[] D_giaddr;
            public byte[] D_chaddr;
            public byte[] D_sname;
            public byte[] D_file;
            public byte[] M_Cookie;
            public byte[] D_options;

        }

        public DHCPMessageStruct(byte[] Data)
        {
            // Data.Length is evaluated outside the try block, so a null Data throws from the
            // constructor instead of being caught.
            using (System.IO.MemoryStream MS = new System.IO.MemoryStream(Data, 0, Data.Length))
            {
                using (System.IO.BinaryReader BR = new System.IO.BinaryReader(MS))
                {
                    try
                    {
                        dStruct.D_op = BR.ReadByte();  //Message typ
                        dStruct.D_htype = BR.ReadByte();
                        dStruct.D_hlen = BR.ReadByte();  //ADR-Länge
                        dStruct.D_hops = BR.ReadByte();
                        // Multi-byte fields are kept as raw byte arrays in network order. No
                        // byte-order conversion is done.
                        dStruct.D_xid = BR.ReadBytes(4);
                        dStruct.D_secs = BR.ReadBytes(2);
                        dStruct.D_flags = BR.ReadBytes(2);
                        dStruct.D_ciaddr = BR.ReadBytes(4);
                        dStruct.D_yiaddr = BR.ReadBytes(4);
                        dStruct.D_siaddr = BR.ReadBytes(4);
                        dStruct.D_giaddr = BR.ReadBytes(4);
                        // The client hardware address field is always 16 bytes. D_hlen tells how
                        // many of those bytes are used.
                        dStruct.D_chaddr = BR.ReadBytes(16);
                        dStruct.D_sname = BR.ReadBytes(64);
                        dStruct.D_file = BR.ReadBytes(128);
                        dStruct.M_Cookie = BR.ReadBytes(4);
                        // With a message shorter than 240 bytes the count is negative and
                        // ReadBytes throws. The catch below then leaves D_options null. Earlier
                        // ReadBytes calls simply return shorter arrays at the end of the stream.
                        dStruct.D_options = BR.ReadBytes(Data.Length - OPTION_OFFSET);

                    }
                    catch (Exception)
                    {
                        // leave it
                    }
                }
            }
        }
    }
}
