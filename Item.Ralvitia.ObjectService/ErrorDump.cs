using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// The controller's error and warning buffers, as collected by DumpErrors, written as XML.
    /// </summary>
    [XmlRoot("ErrorDump")]
    public class ErrorDump
    {
        public List<ErrorDescription> Errors = new List<ErrorDescription>();

        public List<WarningDescription> Warnings = new List<WarningDescription>();

        public void Add(ErrorDescription Error)
        {
            Errors.Add(Error);
        }

        public void Add(WarningDescription Warning)
        {
            Warnings.Add(Warning);
        }

        /// <summary>
        /// Overwrites the file. Write failures throw.
        /// </summary>
        public void SerializeToXML(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ErrorDump));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            using (TextWriter textWriter = new StreamWriter(fileName))
            {
                serializer.Serialize(textWriter, this, ns);
            }
        }
    }

    /// <summary>
    /// One entry of the error buffer. Code is "MM-SS" (main and sub error number), Const the low
    /// 16 bits of ErrorValue, TimeValue the entry's age in seconds and Time that age as text.
    /// </summary>
    public class ErrorDescription
    {
        public int Index;
        public uint ErrorValue;
        public uint Info;
        public uint Info2;
        public uint TimeValue;
        public uint Const;
        public string Code;
        public string Msg;
        public string Time;
    }

    /// <summary>
    /// One entry of the warning buffer; same layout as an error entry.
    /// </summary>
    public class WarningDescription : ErrorDescription
    {
    }
}
