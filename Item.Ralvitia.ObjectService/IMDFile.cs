/*
 * Saves and loads iMD project files in two XML layouts. Version 1 stores register values and
 * position records as raw controller words. Its private constructor snapshots the service,
 * SerializeToXML writes that snapshot with LINQ to XML, and DeserializeFromXML parses it back by
 * hand. ControllerPosition and PositionInfo.CreateFromControllerPosition convert positions between
 * raw words and engineering units. Version 2 stores engineering-unit text and PositionInfo records
 * through one shared XmlSerializer, and it reads array elements from the controller while taking
 * its snapshot. In both versions the read and write entry points catch every exception, log it and
 * return a LogErrorCodes value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Item.Logger;

// Imported by ObjectService.DetectionAndPositions.cs; no types of their own.
namespace Item.Ralvitia.ObjectService.IMD
{
}

namespace Item.Ralvitia.ObjectService.Data
{
}

namespace Item.Ralvitia.ObjectService.DHCP
{
}

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// iMD project file, version 1: root item_C_Series with a Version element. Register values and
    /// positions are raw controller words, so the file is read and written by hand.
    /// </summary>
    /// <example>
    /// &lt;item_C_Series&gt;&lt;Version&gt;1&lt;/Version&gt;
    ///   &lt;iMD&gt;&lt;Project&gt;&lt;name/&gt;&lt;comment/&gt;&lt;/Project&gt;&lt;/iMD&gt;
    ///   &lt;iMS&gt;&lt;ApplicationParameters&gt;&lt;TotalFeedConstant/&gt;&lt;ProductNumber_Gearbox/&gt;...&lt;/ApplicationParameters&gt;
    ///     &lt;ComObjects&gt;&lt;ComObject ID="184" Name="SCHLEPPFEHLERGRENZEH" Value="2"/&gt;...&lt;/ComObjects&gt;
    ///     &lt;Positions&gt;&lt;Position Index="0" Controlword="1" EndposH="10" EndposL="0" .../&gt;...&lt;/Positions&gt;
    ///   &lt;/iMS&gt;&lt;/item_C_Series&gt;
    /// </example>
    public class IMDFile_V1
    {
        /// <summary>
        /// Filled either by the private snapshot constructor or by DeserializeFromXML;
        /// SerializeToXML writes only what these two sections hold, plus the constant version
        /// number.
        /// </summary>
        public IMDSection iMD = new IMDSection();
        public IMSSection iMS = new IMSSection();

        public class IMDSection
        {
            public ProjectSection Project = new ProjectSection();
        }

        public class ProjectSection
        {
            public string name;
            public string comment;
        }

        public class IMSSection
        {
            public ApplicationParametersSection ApplicationParameters = new ApplicationParametersSection();

            /// <summary>
            /// Keyed by ID. Value is the raw controller word as decimal text.
            /// </summary>
            public Dictionary<int, ComObjectInfo> ComObjects = new Dictionary<int, ComObjectInfo>();

            /// <summary>
            /// Only valid records, in the order the service lists them; each keeps its own Index,
            /// so the numbers in the file may have gaps.
            /// </summary>
            public List<ControllerPosition> Positions = new List<ControllerPosition>();
        }

        public class ApplicationParametersSection
        {
            /// <summary>
            /// Raw FEEDCONSTANT value (65536 = 1.0).
            /// </summary>
            public double TotalFeedConstant;
            public int ProductNumber_Gearbox;
            public int ProductNumber_LinearUnit;
            public int ProductNumber_Motor;
        }

        /// <summary>
        /// Used by DeserializeFromXML, which fills the sections itself; fields it finds no data for
        /// keep these initial values.
        /// </summary>
        public IMDFile_V1()
        {
        }

        /// <summary>
        /// Takes the objects the v2 loader would apply (no arrays, not NOTSAVEDTOIMS, with a
        /// register index), plus the words a raw value needs besides them: the low word of a
        /// position pair and the other two name registers. Only valid positions are taken; they
        /// are converted with the feed constant as the file stores it, the one the loader uses.
        /// </summary>
        private IMDFile_V1(ObjectService Service)
        {
            iMD.Project.name = Service.ProjectName;
            iMD.Project.comment = Service.ProjectComment;

            // The feed constant goes to raw and straight back, so feed is exactly what a reader of
            // the stored raw word gets. Positions are converted with it rather than with the
            // unrounded service value. With 65536 standing for 1.0, a feed constant of 1.0 stays
            // 1.0, while one between two raw steps becomes the step that is stored.
            int feedRaw = ComObject.ConvertDoubleToControllerINT(ComUnitType.FEEDCONSTANT, Service.TotalFeedConstant);
            double feed = ComObject.ConvertControllerINTToDoubleValue(ComUnitType.FEEDCONSTANT, feedRaw);

            // A raw word kept in a double field, so the file never holds the feed constant in
            // engineering units.
            iMS.ApplicationParameters.TotalFeedConstant = feedRaw;
            // If Get returned null for any of these three types, the call on it would throw, and
            // SerializeCurrentStateToXML would report the save as a write error.
            iMS.ApplicationParameters.ProductNumber_Gearbox = Service.Get(ComObjectType.PRODNOGEARBOX).GetValue<int>();
            iMS.ApplicationParameters.ProductNumber_LinearUnit = Service.Get(ComObjectType.PRODNOLINEARUNIT).GetValue<int>();
            iMS.ApplicationParameters.ProductNumber_Motor = Service.Get(ComObjectType.PRODNOMOTOR).GetValue<int>();

            foreach (ComObject c in Service.GetComObjectListInternal())
            {
                // Index 0 marks an object with no register index. Arrays are skipped because
                // version 1 has no section for array elements.
                if (c.HasFlag(ComStatusFlags.ISARRAY) || c.HasFlag(ComStatusFlags.NOTSAVEDTOIMS) || c.Index == 0)
                    continue;

                AddComObject(c);
                // A POSH value needs its low word, which is the object whose ID follows. That
                // object is added even if the filter above would skip it; a null from Get is
                // absorbed by AddComObject.
                if (c.OutUnitType == ComUnitType.POSH)
                    AddComObject(Service.Get(c.ID + 1));
                // The name spread over three registers is kept whole: when the first is saved, the
                // second and third go with it.
                if (c.ID == ComObjectType.ILMUNAME1)
                {
                    AddComObject(Service.Get(ComObjectType.ILMUNAME2));
                    AddComObject(Service.Get(ComObjectType.ILMUNAME3));
                }
            }

            // Invalid records are dropped before conversion, so they never reach the file.
            foreach (PositionInfo p in Service.GetPositionDataListInternal().Where(x => !x.IsInvalid))
                iMS.Positions.Add(ControllerPosition.FromPositionInfo(p, feed, Service.TorqueConstant));
        }

        /// <summary>
        /// Null is ignored, so callers can pass a lookup result straight in.
        /// </summary>
        private void AddComObject(ComObject c)
        {
            if (c == null)
                return;

            // Keyed by ID, so an object reached both by the loop and as a POSH low word or name
            // register is stored once; the later write replaces the earlier. Value is formatted
            // with the invariant culture, so the text does not depend on regional settings.
            iMS.ComObjects[(int)c.ID] = new ComObjectInfo()
            {
                ID = (int)c.ID,
                Name = c.ID.ToString(),
                Value = c.GetValueForController().ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Builds the whole document in memory and saves it in one call, so nothing touches the
        /// file if building fails.
        /// </summary>
        private void SerializeToXML(string Filename)
        {
            // A null Name or Value is written as an empty attribute, since XAttribute does not
            // accept null.
            XElement comObjects = new XElement("ComObjects",
                iMS.ComObjects.Values.Select(c => new XElement("ComObject",
                    new XAttribute("ID", c.ID),
                    new XAttribute("Name", c.Name ?? ""),
                    new XAttribute("Value", c.Value ?? ""))));

            XElement positions = new XElement("Positions", iMS.Positions.Select(WritePosition));

            // Null project texts become empty elements, which read back as empty strings rather
            // than null.
            XDocument doc = new XDocument(
                new XElement("item_C_Series",
                    new XElement("Version", 1),
                    new XElement("iMD",
                        new XElement("Project",
                            new XElement("name", iMD.Project.name ?? ""),
                            new XElement("comment", iMD.Project.comment ?? ""))),
                    new XElement("iMS",
                        new XElement("ApplicationParameters",
                            new XElement("TotalFeedConstant", iMS.ApplicationParameters.TotalFeedConstant),
                            new XElement("ProductNumber_Gearbox", iMS.ApplicationParameters.ProductNumber_Gearbox),
                            new XElement("ProductNumber_LinearUnit", iMS.ApplicationParameters.ProductNumber_LinearUnit),
                            new XElement("ProductNumber_Motor", iMS.ApplicationParameters.ProductNumber_Motor)),
                        comObjects,
                        positions)));

            // Overwrites any existing file; I/O errors propagate to SerializeCurrentStateToXML,
            // which logs them.
            doc.Save(Filename);
        }

        /// <summary>
        /// Reads with DTDs prohibited and no resolver. Missing elements keep their defaults; a
        /// document that does not parse, or has another root, gives IMD_IMS_Read_BadFormat and
        /// no data.
        /// </summary>
        public static LogErrorCodes DeserializeFromXML(ObjectService Service, string Filename, out IMDFile_V1 Data)
        {
            // Cleared first because an out parameter must also be assigned on the path through the
            // catch.
            Data = null;
            try
            {
                XDocument doc;
                // Because DTDs are prohibited, a file that carries a DOCTYPE throws here and ends
                // as BadFormat.
                using (FileStream fstream = File.OpenRead(Filename))
                using (XmlReader reader = XmlReader.Create(fstream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    doc = XDocument.Load(reader);
                }

                XElement root = doc.Root;
                // Compares the full XName, so a root in any XML namespace fails. The Version
                // element is never inspected, so any content under this root is read as version 1.
                if (root == null || root.Name != "item_C_Series")
                    throw new FormatException("Root element item_C_Series expected.");

                IMDFile_V1 file = new IMDFile_V1();

                // The null-conditional chain lets a missing iMD or Project leave name and comment
                // null.
                XElement project = root.Element("iMD")?.Element("Project");
                if (project != null)
                {
                    // Casting a missing element to string gives null; an empty one gives an empty
                    // string.
                    file.iMD.Project.name = (string)project.Element("name");
                    file.iMD.Project.comment = (string)project.Element("comment");
                }

                // Without iMS the file is still accepted and returned with empty sections.
                XElement ims = root.Element("iMS");
                if (ims != null)
                {
                    XElement app = ims.Element("ApplicationParameters");
                    if (app != null)
                    {
                        // A missing element becomes 0. Text that is not a number in XML format,
                        // for example "1,5" instead of "1.5", throws and fails the whole read.
                        file.iMS.ApplicationParameters.TotalFeedConstant = (double?)app.Element("TotalFeedConstant") ?? 0;
                        file.iMS.ApplicationParameters.ProductNumber_Gearbox = (int?)app.Element("ProductNumber_Gearbox") ?? 0;
                        file.iMS.ApplicationParameters.ProductNumber_LinearUnit = (int?)app.Element("ProductNumber_LinearUnit") ?? 0;
                        file.iMS.ApplicationParameters.ProductNumber_Motor = (int?)app.Element("ProductNumber_Motor") ?? 0;
                    }

                    // Calling Elements on the sequence collects ComObject children from every
                    // ComObjects container, not only the first.
                    foreach (XElement e in ims.Elements("ComObjects").Elements("ComObject"))
                    {
                        // ID is cast without a nullable, so an element lacking ID throws and fails
                        // the read. Name and Value may be missing and stay null.
                        ComObjectInfo info = new ComObjectInfo()
                        {
                            ID = (int)e.Attribute("ID"),
                            Name = (string)e.Attribute("Name"),
                            Value = (string)e.Attribute("Value")
                        };
                        // A repeated ID replaces the earlier entry.
                        file.iMS.ComObjects[info.ID] = info;
                    }

                    // Records keep document order, each with the Index from its attribute.
                    foreach (XElement e in ims.Elements("Positions").Elements("Position"))
                        file.iMS.Positions.Add(ReadPosition(e));
                }

                // Published only after every section has parsed, so a failure part way leaves the
                // caller with null rather than a half-filled file.
                Data = file;
                return LogErrorCodes.OK;
            }
            catch (Exception ex)
            {
                // Every exception is logged and reported as BadFormat, including a missing or
                // locked file, so the code alone cannot tell these cases apart.
                Service.LogEvent("Reading iMD file (version 1) failed", (int)LogErrorCodes.IMD_IMS_Read_BadFormat, true, LogType.Error, ex);
                return LogErrorCodes.IMD_IMS_Read_BadFormat;
            }
        }

        /// <summary>
        /// Construction and saving both sit inside the try, so a failure while collecting state is
        /// also reported as a write error.
        /// </summary>
        internal static LogErrorCodes SerializeCurrentStateToXML(ObjectService Service, string Filename)
        {
            try
            {
                new IMDFile_V1(Service).SerializeToXML(Filename);
                return LogErrorCodes.OK;
            }
            catch (Exception ex)
            {
                Service.LogEvent("Writing iMD file (version 1) failed", (int)LogErrorCodes.IMD_IMS_Write_UnableToWrite, true, LogType.Error, ex);
                return LogErrorCodes.IMD_IMS_Write_UnableToWrite;
            }
        }

        /// <summary>
        /// Writes each field under the attribute name ReadPosition looks for; the two lists must
        /// stay in step, or a field reads back as 0.
        /// </summary>
        private static XElement WritePosition(ControllerPosition p)
        {
            return new XElement("Position",
                new XAttribute("Index", p.Index),
                new XAttribute("Controlword", p.Controlword),
                new XAttribute("CurrentGain", p.CurrentGain),
                new XAttribute("Successor", p.Successor),
                new XAttribute("EndposH", p.EndposH),
                new XAttribute("EndposL", p.EndposL),
                new XAttribute("Speed", p.Speed),
                new XAttribute("Endspeed", p.Endspeed),
                new XAttribute("Accel", p.Accel),
                new XAttribute("Decel", p.Decel),
                new XAttribute("TriggerRemainingDistance", p.TriggerRemainingDistance),
                new XAttribute("TriggerRemainingTime", p.TriggerRemainingTime),
                new XAttribute("StartDelay", p.StartDelay),
                new XAttribute("JerkFree", p.JerkFree),
                new XAttribute("Controlword2", p.Controlword2),
                new XAttribute("TorqueThreshold", p.TorqueThreshold),
                new XAttribute("ToleranceTime", p.ToleranceTime));
        }

        /// <summary>
        /// Each attribute is optional and defaults to 0. One that is present but not an integer of
        /// the cast type throws and fails the whole read; a negative Controlword is an example,
        /// because it is cast to uint.
        /// </summary>
        private static ControllerPosition ReadPosition(XElement e)
        {
            return new ControllerPosition()
            {
                Index = (int?)e.Attribute("Index") ?? 0,
                Controlword = (uint?)e.Attribute("Controlword") ?? 0,
                CurrentGain = (int?)e.Attribute("CurrentGain") ?? 0,
                Successor = (uint?)e.Attribute("Successor") ?? 0,
                EndposH = (int?)e.Attribute("EndposH") ?? 0,
                EndposL = (int?)e.Attribute("EndposL") ?? 0,
                Speed = (int?)e.Attribute("Speed") ?? 0,
                Endspeed = (int?)e.Attribute("Endspeed") ?? 0,
                Accel = (int?)e.Attribute("Accel") ?? 0,
                Decel = (int?)e.Attribute("Decel") ?? 0,
                TriggerRemainingDistance = (int?)e.Attribute("TriggerRemainingDistance") ?? 0,
                TriggerRemainingTime = (int?)e.Attribute("TriggerRemainingTime") ?? 0,
                StartDelay = (int?)e.Attribute("StartDelay") ?? 0,
                JerkFree = (int?)e.Attribute("JerkFree") ?? 0,
                Controlword2 = (uint?)e.Attribute("Controlword2") ?? 0,
                TorqueThreshold = (int?)e.Attribute("TorqueThreshold") ?? 0,
                ToleranceTime = (int?)e.Attribute("ToleranceTime") ?? 0
            };
        }
    }

    /// <summary>
    /// One position record as the raw words of the POSITION* registers, as iMD version 1 stores
    /// it. EndposH and EndposL are the high and low word of the end position.
    /// </summary>
    public class ControllerPosition
    {
        public int Index;
        /// <summary>
        /// Controlword, Successor and Controlword2 are copied bit for bit, never unit-converted.
        /// </summary>
        public uint Controlword;
        public int CurrentGain;
        public uint Successor;
        /// <summary>
        /// Both words are converted separately from the same Endpos, and
        /// CreateFromControllerPosition joins them again, taking EndposL as unsigned.
        /// </summary>
        public int EndposH;
        public int EndposL;
        public int Speed;
        public int Endspeed;
        public int Accel;
        public int Decel;
        public int TriggerRemainingDistance;
        public int TriggerRemainingTime;
        public int StartDelay;
        public int JerkFree;
        public uint Controlword2;
        public int TorqueThreshold;
        public int ToleranceTime;

        /// <summary>
        /// The reverse of PositionInfo.CreateFromControllerPosition, with the same units.
        /// </summary>
        internal static ControllerPosition FromPositionInfo(PositionInfo p, double TotalFeedConstant, double TorqueConstant)
        {
            // Each field uses the unit of its register: TORQUEFEEDFORWARD for CurrentGain, CURRENT
            // for TorqueThreshold, SPEED, ACCEL, POS, and TIME for the four times. Only the end
            // position bypasses ToRaw, because its high and low words are taken directly.
            return new ControllerPosition()
            {
                Index = p.Index,
                Controlword = p.ControlwordInt32,
                CurrentGain = ToRaw(ComUnitType.TORQUEFEEDFORWARD, p.CurrentGain, TotalFeedConstant, TorqueConstant),
                Successor = p.Successor,
                EndposH = ComObject.ConvertDoubleToControllerINT(ComUnitType.POSH, p.Endpos, TotalFeedConstant, TorqueConstant),
                EndposL = ComObject.ConvertDoubleToControllerINT(ComUnitType.POSL, p.Endpos, TotalFeedConstant, TorqueConstant),
                Speed = ToRaw(ComUnitType.SPEED, p.Speed, TotalFeedConstant, TorqueConstant),
                Endspeed = ToRaw(ComUnitType.SPEED, p.Endspeed, TotalFeedConstant, TorqueConstant),
                Accel = ToRaw(ComUnitType.ACCEL, p.Accel, TotalFeedConstant, TorqueConstant),
                Decel = ToRaw(ComUnitType.ACCEL, p.Decel, TotalFeedConstant, TorqueConstant),
                TriggerRemainingDistance = ToRaw(ComUnitType.POS, p.TriggerRemainingDistance, TotalFeedConstant, TorqueConstant),
                TriggerRemainingTime = ToRaw(ComUnitType.TIME, p.TriggerRemainingTime, TotalFeedConstant, TorqueConstant),
                StartDelay = ToRaw(ComUnitType.TIME, p.StartDelay, TotalFeedConstant, TorqueConstant),
                JerkFree = ToRaw(ComUnitType.TIME, p.JerkFree, TotalFeedConstant, TorqueConstant),
                Controlword2 = p.Controlword2Int32,
                TorqueThreshold = ToRaw(ComUnitType.CURRENT, p.TorqueThreshold, TotalFeedConstant, TorqueConstant),
                ToleranceTime = ToRaw(ComUnitType.TIME, p.ToleranceTime, TotalFeedConstant, TorqueConstant)
            };
        }

        /// <summary>
        /// Passes 0 as the low word, so it suits only single-word units; the end position uses the
        /// two-word conversion directly.
        /// </summary>
        internal static double ToValue(ComUnitType Unit, int Raw, double TotalFeedConstant, double TorqueConstant)
        {
            return ComObject.ConvertControllerINTToDoubleValue(Unit, Raw, 0, TotalFeedConstant, TorqueConstant);
        }

        /// <summary>
        /// The controller conversion truncates, so a value that came from raw word r can give r - 1
        /// (r + 1 below zero); of r and its two neighbours the one converting back closest is taken.
        /// </summary>
        internal static int ToRaw(ComUnitType Unit, double Value, double TotalFeedConstant, double TorqueConstant)
        {
            int raw = ComObject.ConvertDoubleToControllerINT(Unit, Value, TotalFeedConstant, TorqueConstant);
            // Both neighbours are tried, raw - 1 first. The comparison is strict, so a tie keeps
            // the earlier choice. For example, if raw converts back 0.3 away from Value, raw - 1
            // 0.7 away and raw + 1 exactly onto Value, best ends as raw + 1.
            int best = raw;
            foreach (int candidate in new int[] { raw - 1, raw + 1 })
            {
                // The distance of best is recomputed each time, so the second candidate is
                // measured against whichever won the first round.
                if (Math.Abs(ToValue(Unit, candidate, TotalFeedConstant, TorqueConstant) - Value) < Math.Abs(ToValue(Unit, best, TotalFeedConstant, TorqueConstant) - Value))
                    best = candidate;
            }
            return best;
        }
    }

    public partial class PositionInfo
    {
        /// <summary>
        /// Builds a position in engineering units from a raw record (iMD version 1), with the
        /// conversions the controller registers use.
        /// </summary>
        public static PositionInfo CreateFromControllerPosition(int Index, ControllerPosition p, double TotalFeedConstant, double TorqueConstant)
        {
            // Uses the Index argument, not p.Index, so the caller fixes the record's number; the
            // feed constant is also handed to the PositionInfo constructor.
            return new PositionInfo(TotalFeedConstant)
            {
                Index = Index,
                ControlwordInt32 = p.Controlword,
                CurrentGain = ControllerPosition.ToValue(ComUnitType.TORQUEFEEDFORWARD, p.CurrentGain, TotalFeedConstant, TorqueConstant),
                Successor = p.Successor,
                Endpos = ComObject.ConvertControllerINTToDoubleValue(ComUnitType.POSH, p.EndposH, (uint)p.EndposL, TotalFeedConstant, TorqueConstant),
                Speed = ControllerPosition.ToValue(ComUnitType.SPEED, p.Speed, TotalFeedConstant, TorqueConstant),
                Endspeed = ControllerPosition.ToValue(ComUnitType.SPEED, p.Endspeed, TotalFeedConstant, TorqueConstant),
                Accel = ControllerPosition.ToValue(ComUnitType.ACCEL, p.Accel, TotalFeedConstant, TorqueConstant),
                Decel = ControllerPosition.ToValue(ComUnitType.ACCEL, p.Decel, TotalFeedConstant, TorqueConstant),
                TriggerRemainingDistance = ControllerPosition.ToValue(ComUnitType.POS, p.TriggerRemainingDistance, TotalFeedConstant, TorqueConstant),
                TriggerRemainingTime = ControllerPosition.ToValue(ComUnitType.TIME, p.TriggerRemainingTime, TotalFeedConstant, TorqueConstant),
                StartDelay = ControllerPosition.ToValue(ComUnitType.TIME, p.StartDelay, TotalFeedConstant, TorqueConstant),
                JerkFree = ControllerPosition.ToValue(ComUnitType.TIME, p.JerkFree, TotalFeedConstant, TorqueConstant),
                Controlword2Int32 = p.Controlword2,
                TorqueThreshold = ControllerPosition.ToValue(ComUnitType.CURRENT, p.TorqueThreshold, TotalFeedConstant, TorqueConstant),
                ToleranceTime = ControllerPosition.ToValue(ComUnitType.TIME, p.ToleranceTime, TotalFeedConstant, TorqueConstant)
            };
        }
    }

    /// <summary>
    /// iMD project file, version 2: root iMDFile with a FileVersion attribute, read and written
    /// with XmlSerializer. Register values are text in engineering units (ComObjectInfo,
    /// ComObjectArrayInfo); positions are PositionInfo records.
    /// </summary>
    [XmlRoot("iMDFile")]
    public class IMDFile_V2
    {
        /// <summary>
        /// Written as a root attribute but never checked by DeserializeFromXML, so a file with
        /// another value loads as long as its layout matches.
        /// </summary>
        [XmlAttribute]
        public double FileVersion = 2;

        public ProjectSection Project = new ProjectSection();
        public SharedSection Shared = new SharedSection();
        public IMSSection iMS = new IMSSection();

        public class ProjectSection
        {
            public string name;
            public string comment;
        }

        public class SharedSection
        {
            public ApplicationParametersSection ApplicationParameters = new ApplicationParametersSection();
            /// <summary>
            /// Stored as PositionInfo in engineering units, unlike version 1's raw words.
            /// </summary>
            public List<PositionInfo> Positions = new List<PositionInfo>();
        }

        public class ApplicationParametersSection
        {
            public int ProductNumber_Gearbox;
            public int ProductNumber_LinearUnit;
            public int ProductNumber_Motor;
            public int ProductNumber_TempSensor;
            public int ProductNumber_LimitSwitch;
        }

        public class IMSSection
        {
            public List<ComObjectInfo> ComObjects = new List<ComObjectInfo>();
            public List<ComObjectArrayInfo> ComObjectArrays = new List<ComObjectArrayInfo>();
        }

        /// <summary>
        /// One serializer, built once for the type and shared by reading and writing.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(IMDFile_V2));

        /// <summary>
        /// Needed by XmlSerializer, which creates the object and then fills it; elements absent
        /// from the file keep the initial values above.
        /// </summary>
        public IMDFile_V2()
        {
        }

        /// <summary>
        /// Takes the objects the loader applies (no arrays, not NOTSAVEDTOIMS, with a register
        /// index) and the valid positions. Array elements (except the position records) are read
        /// for every index in the range the controller reported for their pointer; arrays whose
        /// pointer limits are unknown are left out.
        /// </summary>
        private IMDFile_V2(ObjectService Service)
        {
            Project.name = Service.ProjectName;
            Project.comment = Service.ProjectComment;

            // If Get returned null for any of these five types, the constructor would throw and
            // the save would be reported as a write error.
            Shared.ApplicationParameters.ProductNumber_Gearbox = Service.Get(ComObjectType.PRODNOGEARBOX).GetValue<int>();
            Shared.ApplicationParameters.ProductNumber_LinearUnit = Service.Get(ComObjectType.PRODNOLINEARUNIT).GetValue<int>();
            Shared.ApplicationParameters.ProductNumber_Motor = Service.Get(ComObjectType.PRODNOMOTOR).GetValue<int>();
            Shared.ApplicationParameters.ProductNumber_TempSensor = Service.Get(ComObjectType.PRODNOTEMPSENSOR).GetValue<int>();
            Shared.ApplicationParameters.ProductNumber_LimitSwitch = Service.Get(ComObjectType.PRODNOLIMITSWITCH).GetValue<int>();

            Shared.Positions = Service.GetPositionDataListInternal().Where(x => !x.IsInvalid).ToList();

            List<ComObject> all = Service.GetComObjectListInternal();

            foreach (ComObject c in all)
            {
                // Same selection as version 1, minus the extra POSH low words and name registers,
                // since values here are saved in engineering units rather than raw words.
                if (!c.HasFlag(ComStatusFlags.ISARRAY) && !c.HasFlag(ComStatusFlags.NOTSAVEDTOIMS) && c.Index != 0)
                    iMS.ComObjects.Add(ComObjectInfo.CreateFromComObject(c));
            }

            foreach (ComObject c in all)
            {
                // Arrays indexed by POSITIONPOINTER are skipped because the position records are
                // already in Shared.Positions. This loop is where the controller is queried, so
                // saving version 2 performs register reads.
                if (!c.HasFlag(ComStatusFlags.ISARRAY) || c.HasFlag(ComStatusFlags.NOTSAVEDTOIMS) || c.PointerID == ComObjectType.POSITIONPOINTER)
                    continue;

                ComObject pointer = Service.Get(c.PointerID);
                // Without a pointer object, valid limits or readable limits there is no range to
                // walk, so the array is left out.
                if (pointer == null || !pointer.HasFlag(ComStatusFlags.MINMAXVALID) || pointer.HasFlag(ComStatusFlags.MINNOTREADABLE | ComStatusFlags.MAXNOTREADABLE))
                    continue;

                // A negative minimum is clamped to 0: limits -1..3 read indexes 0 to 3, and a
                // maximum below the start reads nothing.
                for (int i = Math.Max(0, pointer.iMinValue); i <= pointer.iMaxValue; i++)
                {
                    // Sets the pointer and reads the element into c.
                    if (Service.GetComObjectValue(c.PointerID, i, c.ID) == null)
                        continue;
                    // Created right after the read, because the next iteration reads the following
                    // element into the same c.
                    iMS.ComObjectArrays.Add(ComObjectArrayInfo.CreateFromComObject((int)c.PointerID, i, c));
                }
            }
        }

        /// <summary>
        /// Reads with DTDs prohibited and no resolver. A document that does not parse, or has
        /// another root, gives IMD_IMS_Read_BadFormat and no data.
        /// </summary>
        public static LogErrorCodes DeserializeFromXML(ObjectService Service, string Filename, out IMDFile_V2 Data)
        {
            // Set first so the out parameter is assigned on the path through the catch.
            Data = null;
            try
            {
                using (FileStream fstream = File.OpenRead(Filename))
                using (XmlReader reader = XmlReader.Create(fstream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    // XmlSerializer wraps parse errors and an unexpected root in
                    // InvalidOperationException; both end in the catch below. Data is assigned
                    // only if deserializing returns.
                    Data = (IMDFile_V2)Serializer.Deserialize(reader);
                }
                return LogErrorCodes.OK;
            }
            catch (Exception ex)
            {
                // Any failure, including a file that cannot be opened, is reported as BadFormat.
                Service.LogEvent("Reading iMD file (version 2) failed", (int)LogErrorCodes.IMD_IMS_Read_BadFormat, true, LogType.Error, ex);
                return LogErrorCodes.IMD_IMS_Read_BadFormat;
            }
        }

        /// <summary>
        /// The whole state is collected before the file is opened. Write failures are logged and
        /// reported as an error code instead of being thrown.
        /// </summary>
        internal static LogErrorCodes SerializeCurrentStateToXML(ObjectService Service, string Filename)
        {
            try
            {
                IMDFile_V2 file = new IMDFile_V2(Service);

                // The empty namespace mapping keeps the xsi and xsd declarations off the root
                // element.
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                // Opening the writer truncates any existing file, which is why the snapshot is
                // taken before this point.
                using (TextWriter textWriter = new StreamWriter(Filename))
                {
                    Serializer.Serialize(textWriter, file, ns);
                }
                return LogErrorCodes.OK;
            }
            catch (Exception ex)
            {
                Service.LogEvent("Writing iMD file (version 2) failed", (int)LogErrorCodes.IMD_IMS_Write_UnableToWrite, true, LogType.Error, ex);
                return LogErrorCodes.IMD_IMS_Write_UnableToWrite;
            }
        }
    }
}
