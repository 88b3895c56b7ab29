/*
 * XML-serializable records for controller objects: a Register element whose six fields are all
 * written as attributes, and a ComObject element with ID, Name and Value attributes that can be
 * built from a live ComObject.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Item.Ralvitia.ObjectService
{
    [XmlType(TypeName = "Register")]
    public class ComObjectGeneric
    {
        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public int RegisterType;

        [XmlAttribute]
        public short Index;

        [XmlAttribute]
        public byte SubIndex;

        [XmlAttribute]
        public byte DataSize;

        [XmlAttribute]
        public int Value;
    }

    [XmlType(TypeName = "ComObject")]
    public class ComObjectInfo
    {
        [XmlAttribute]
        public int ID;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string Value;

        internal static ComObjectInfo CreateFromComObject(ComObject Data)
        {
            // Name holds the text form of the ID, so ID and Name carry the same identifier in two
            // forms.
            return new ComObjectInfo()
            {
                ID = (int)Data.ID,
                Name = Data.ID.ToString(),
                Value = Data.GetValue<string>(2)
            };
        }
    }
}
