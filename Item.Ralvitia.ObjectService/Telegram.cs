using System;
using System.Collections.Generic;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// The receive and send telegram read together from a Profibus controller.
    /// </summary>
    public class TelegramPackage
    {
        public TelegramStructure TelegramFromSPS { get; set; }
        public TelegramStructure TelegramFromController { get; set; }
    }

    /// <summary>
    /// Layout of one telegram, slot by slot, with the data last read.
    /// </summary>
    public class TelegramStructure
    {
        public ProfiBusTelegramType TelegramType { get; set; }
        public string DataString { get; set; }
        public Dictionary<ProfiBusDataSlot, TelegramDataSlot> Structure { get; } = new Dictionary<ProfiBusDataSlot, TelegramDataSlot>();
    }

    public class TelegramDataSlot
    {
        public ProfiBusDataSlot Slot { get; set; }
        public ProfiBusPNU PNU { get; set; }
        public int SubIndex { get; set; }
        public Type DataType { get; set; }
        public string Name { get; set; }
        public uint Length { get; set; }
        public uint Offset { get; set; }
        public object Value { get; set; }
    }
}
