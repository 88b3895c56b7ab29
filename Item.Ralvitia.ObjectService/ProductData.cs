using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// The product catalogue: controllers, motors, sensors, limit switches, modules, linear units
    /// and gearboxes. Stored as XmlSerializer XML with the member names as element names.
    /// </summary>
    public class itemProductData
    {
        public int FileVersion { get; set; }

        public List<ControllerData> ControllerList { get; set; } = new List<ControllerData>();
        public List<MotorData> MotorList { get; set; } = new List<MotorData>();
        public List<TempSensorData> SensorList { get; set; } = new List<TempSensorData>();
        public List<LimitSwitchData> LimitSwitchList { get; set; } = new List<LimitSwitchData>();
        public List<ModuleData> ModuleList { get; set; } = new List<ModuleData>();
        public List<LinearUnitData> LinearUnitList { get; set; } = new List<LinearUnitData>();
        public List<GearboxUnitData> GearboxUnitList { get; set; } = new List<GearboxUnitData>();

        /// <summary>
        /// A missing or unreadable file gives an empty catalogue (all lists empty, none null), so
        /// callers can merge the result without checks.
        /// </summary>
        public static itemProductData DeserializeFromXML(string fileName)
        {
            if (!File.Exists(fileName))
                return new itemProductData();

            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    return DeserializeFromXML(stream);
                }
            }
            catch (Exception)
            {
                return new itemProductData();
            }
        }

        /// <summary>
        /// Reads with DTDs prohibited and no resolver. A bad document throws.
        /// </summary>
        public static itemProductData DeserializeFromXML(Stream StreamData)
        {
            XmlSerializer rd = new XmlSerializer(typeof(itemProductData));
            XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (StreamReader Reader = new StreamReader(StreamData))
            using (XmlReader xmlReader = XmlReader.Create(Reader, settings))
            {
                return (itemProductData)rd.Deserialize(xmlReader);
            }
        }
    }

    /// <summary>
    /// A controller model, matched by ArsType. SoftwareVersion and HWConfig are filled in from the
    /// connected device.
    /// </summary>
    public class ControllerData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string ArsType { get; set; }
        /// <summary>
        /// "BL" selects the inverted motor phase order and the BL enable handling.
        /// </summary>
        public string Series { get; set; }
        public string SoftwareVersion { get; set; }
        public string HWConfig { get; set; }
        public bool RequiresDin4 { get; set; }
        public bool RequiresDin5 { get; set; }

        public ControllerData Clone()
        {
            return (ControllerData)MemberwiseClone();
        }
    }

    /// <summary>
    /// A motor. Currents are in A, speeds in rpm. The Drehzahlgrenze*, Durchdrehschutz and
    /// Calculated* values are the limits the service derived when the motor was applied.
    /// </summary>
    public class MotorData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Name of the motor's TempSensorData.
        /// </summary>
        public string SensorName { get; set; }
        public int PolePairs { get; set; }
        public double MaximumSpeed { get; set; }
        public double MaximumCurrent_A { get; set; }
        public double NominalCurrent_A { get; set; }
        public double TorqueConstant { get; set; }
        /// <summary>
        /// "X2A", "X2B" or "X10"; anything else is handled like X2A.
        /// </summary>
        public string AngleEncoder { get; set; }
        public double AngleEncoderOffset { get; set; }
        public bool HasAbsoluteEncoder { get; set; }
        public bool Direction { get; set; }
        public bool AnalogTemperature { get; set; }
        public double AnalogTemperatureLimit { get; set; }
        public double MotorTemperatureWarning { get; set; }
        public bool DigitalTemperature { get; set; }
        public bool DigitalTemperatureType { get; set; }
        public double CurrentGain { get; set; }
        public double CurrentTime { get; set; }
        public double SpeedFilter { get; set; }
        public double DrehzahlgrenzePositiv { get; set; }
        public double DrehzahlgrenzeNegativ { get; set; }
        public double Durchdrehschutz { get; set; }
        public double CalculatedMaximumCurrent_A { get; set; }
        public double CalculatedNominalCurrent_A { get; set; }

        public MotorData Clone()
        {
            return (MotorData)MemberwiseClone();
        }
    }

    /// <summary>
    /// A linear unit (axis). Positions, speeds and accelerations are in user units.
    /// </summary>
    public class LinearUnitData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        public double FeedConstant { get; set; }
        public double LinearIdentSpeed { get; set; }
        public double MaximumAcceleration { get; set; }
        public double MaximumFollowingError { get; set; }
        public double MaximumPosition { get; set; }
        public double MinimumPosition { get; set; }
        public double MaximumSpeed { get; set; }
        public double MaximumTorque { get; set; }
        public double PositionControlDeadRange { get; set; }
        public double PositionControlGain { get; set; }
        public double SecurityDistance { get; set; }
        public double SpeedControlGain { get; set; }
        public double SpeedControlTime { get; set; }

        public LinearUnitData Clone()
        {
            return (LinearUnitData)MemberwiseClone();
        }
    }

    public class GearboxUnitData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 1 (no reduction) unless set, so an empty entry leaves the feed constant unchanged.
        /// </summary>
        public double GearReduction { get; set; } = 1;

        public GearboxUnitData Clone()
        {
            return (GearboxUnitData)MemberwiseClone();
        }
    }

    /// <summary>
    /// A motor temperature sensor: linear (Resistance25/Resistance100) or a curve of
    /// MAXTEMPPOINTS points. Resistances in Ohm, temperatures in °C.
    /// </summary>
    public class TempSensorData
    {
        public const int MAXTEMPPOINTS = 16;

        public int ProductNumber { get; set; }
        public string Name { get; set; }
        public bool IsLinear { get; set; }
        public double Resistance25 { get; set; }
        public double Resistance100 { get; set; }
        public double WireBreak { get; set; }
        public double ShortCircuit { get; set; }
        /// <summary>
        /// Must hold MAXTEMPPOINTS points; a new sensor starts with that many zero points.
        /// </summary>
        public TempCurvePoint[] TempCurve { get; set; } = Enumerable.Range(0, MAXTEMPPOINTS).Select(i => new TempCurvePoint()).ToArray();

        /// <summary>
        /// The curve points are copied too.
        /// </summary>
        public TempSensorData Clone()
        {
            TempSensorData c = (TempSensorData)MemberwiseClone();
            if (TempCurve != null)
                c.TempCurve = TempCurve.Select(p => p.Clone()).ToArray();
            return c;
        }
    }

    /// <summary>
    /// One point of a temperature sensor curve.
    /// </summary>
    public class TempCurvePoint
    {
        public double CurveResistance { get; set; }
        public double CurveTemperature { get; set; }

        public TempCurvePoint Clone()
        {
            return (TempCurvePoint)MemberwiseClone();
        }
    }

    public class LimitSwitchData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// True for a normally closed contact.
        /// </summary>
        public bool IsOpener { get; set; }

        public LimitSwitchData Clone()
        {
            return (LimitSwitchData)MemberwiseClone();
        }
    }

    /// <summary>
    /// A plug-in module. Name holds the FSM / technology module type name the service searches
    /// for; Slot is set when the module is reported as fitted.
    /// </summary>
    public class ModuleData
    {
        public int ProductNumber { get; set; }
        public string Name { get; set; }
        public ModuleSlot Slot { get; set; }

        public ModuleData Clone()
        {
            return (ModuleData)MemberwiseClone();
        }
    }
}
