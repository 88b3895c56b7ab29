using System;
using System.Xml.Serialization;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// One position record (waypoint) of the controller, in engineering units. An end position of
    /// exactly zero marks an invalid record. XML keeps the raw words; their views and the cache
    /// times are left out.
    /// </summary>
    public partial class PositionInfo
    {
        public int Index { get; set; }
        public double Endpos { get; set; }
        public double Speed { get; set; }
        public double Endspeed { get; set; }
        public double Accel { get; set; }
        public double Decel { get; set; }
        public double CurrentGain { get; set; }
        public double TriggerRemainingDistance { get; set; }
        public double TriggerRemainingTime { get; set; }
        public double StartDelay { get; set; }
        public double JerkFree { get; set; }
        public double TorqueThreshold { get; set; }
        public double ToleranceTime { get; set; }

        /// <summary>
        /// Successor2 in the high 16 bits, Successor1 in the low 16 bits.
        /// </summary>
        public uint Successor { get; set; }

        [XmlIgnore]
        public uint Successor1
        {
            get { return Successor & 0xFFFF; }
            set { Successor = (Successor & 0xFFFF0000) | (value & 0xFFFF); }
        }

        [XmlIgnore]
        public uint Successor2
        {
            get { return Successor >> 16; }
            set { Successor = (Successor & 0xFFFF) | (value << 16); }
        }

        public uint ControlwordInt32 { get; set; }

        [XmlIgnore]
        public PositionControlword Controlword
        {
            get { return (PositionControlword)ControlwordInt32; }
            set { ControlwordInt32 = (uint)value; }
        }

        public uint Controlword2Int32 { get; set; }

        [XmlIgnore]
        public PositionControlword2 Controlword2
        {
            get { return (PositionControlword2)Controlword2Int32; }
            set { Controlword2Int32 = (uint)value; }
        }

        /// <summary>
        /// Kept in the successor bits of the control word.
        /// </summary>
        [XmlIgnore]
        public SuccessorMode SuccessorMode
        {
            get
            {
                if (Controlword.HasFlag(PositionControlword.DynamicSuccessor))
                    return SuccessorMode.Dynamic;
                if (Controlword.HasFlag(PositionControlword.StaticSuccessor))
                    return SuccessorMode.Static;
                return SuccessorMode.None;
            }
            set
            {
                var word = Controlword & ~(PositionControlword.StaticSuccessor | PositionControlword.DynamicSuccessor);
                if (value == SuccessorMode.Static)
                    word |= PositionControlword.StaticSuccessor;
                else if (value == SuccessorMode.Dynamic)
                    word |= PositionControlword.DynamicSuccessor;
                Controlword = word;
            }
        }

        /// <summary>
        /// The position mode in control word bits 0-1: Ignore 00, Replace 01, Append 10.
        /// </summary>
        public PositioningMode PosMode
        {
            get
            {
                switch (ControlwordInt32 & 3)
                {
                    case 1: return PositioningMode.PosReplace;
                    case 2: return PositioningMode.PosAppend;
                    default: return PositioningMode.PosIgnore;
                }
            }
        }

        public bool IsInvalid
        {
            get { return Endpos == 0; }
        }

        [XmlIgnore]
        public DateTime LastReadCompletely { get; set; }
        [XmlIgnore]
        public DateTime LastReadSuccessor { get; set; }
        [XmlIgnore]
        public DateTime LastReadEndpos { get; set; }

        public PositionInfo()
        {
        }

        /// <summary>
        /// The values are kept in engineering units, so the feed constant is not needed to hold them.
        /// </summary>
        public PositionInfo(double TotalFeedConstant)
        {
        }

        public PositionInfo Clone()
        {
            return (PositionInfo)MemberwiseClone();
        }
    }
}
