using System;
using System.Xml.Serialization;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Summary for the serialisation of an element inside an array
    /// </summary>
    [XmlType("ComObjectArray")]
    public class ComObjectArrayInfo
    {
        [XmlAttribute]
        public int IndexID;

        [XmlAttribute]
        public int ID;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public int Index;

        [XmlAttribute]
        public string Value;

        internal static ComObjectArrayInfo CreateFromComObject(int _IndexID,int _Index, ComObject Data)
        {
            // ID is read from Data.ID, and Name is the text form of that same value.
            return new ComObjectArrayInfo()
            {
                ID = (int)Data.ID,
                Name = Data.ID.ToString(),
                Value = Data.GetValue<String>(-1), //because of multidim -> missing index -> take last index
                Index = _Index,
                IndexID = _IndexID
            };
        }
    }
}
