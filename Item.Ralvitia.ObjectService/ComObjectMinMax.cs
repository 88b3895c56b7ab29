/*
 * Builds, writes and reads an XML file of object minimum and maximum limits. The constructor that
 * takes the service filters its object list into MinMaxInfo entries. SerializeCurrentStateToXML
 * runs that constructor, writes the result to disk and turns any failure into a logged error code.
 * DeserializeFromXML returns an empty instance instead of throwing when the stream cannot be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Item.Logger;

namespace Item.Ralvitia.ObjectService
{
    [XmlRoot("MinMaxFile")]
    public class ComObjectMinMax
    {
        public List<MinMaxInfo> ComObjects = new List<MinMaxInfo>();

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances while deserializing.
        /// </summary>
        public ComObjectMinMax()
        {

        }

        public ComObjectMinMax(ObjectService Service)
        {
            foreach (var item in Service.GetComObjectListInternal())
            {
                // Keeps only objects whose limits are readable, whose Index is not 0 and whose
                // range is narrower than the full range of their input type. For example, a byte
                // object with 0 and 255 is left out and one with 0 and 100 is kept. For uint, the
                // full range is tested as 0 and -1.
                if (!item.HasFlag(ComStatusFlags.MINNOTREADABLE) &&
                    !item.HasFlag(ComStatusFlags.MAXNOTREADABLE) &&
                    item.Index != 0 &&
                    !(item.InVariableType == typeof(int) && item.iMinValue == int.MinValue && item.iMaxValue == int.MaxValue) &&
                    !(item.InVariableType == typeof(uint) && item.iMinValue == 0 && item.iMaxValue == -1) &&
                    !(item.InVariableType == typeof(ushort) && item.iMinValue == 0 && item.iMaxValue == 65535) &&
                    !(item.InVariableType == typeof(byte) && item.iMinValue == 0 && item.iMaxValue == 255))
                {
                    ComObjects.Add(new MinMaxInfo()
                    {
                        ID = item.ID,
                        Min = item.iMinValue,
                        Max = item.iMaxValue
                    });
                }
            }
        }

        private void SerializeToXML(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ComObjectMinMax));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping an empty prefix to an empty namespace stops XmlSerializer from writing the
            // xsi and xsd namespace declarations on the root element.
            ns.Add("", "");

            using (TextWriter textWriter = new StreamWriter(filename))
            {
                serializer.Serialize(textWriter, this, ns);
                textWriter.Close();
            }
        }

        public static ComObjectMinMax DeserializeFromXML(Stream StreamData)
        {
            try
            {
                XmlSerializer rd = new XmlSerializer(typeof(ComObjectMinMax));
                // DTD processing is prohibited and no resolver is set, so external resources are
                // not resolved while reading.
                XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                // Disposing the StreamReader also disposes the caller's stream.
                using (StreamReader Reader = new StreamReader(StreamData))
                using (XmlReader xmlReader = XmlReader.Create(Reader, settings))
                {
                    return (ComObjectMinMax)rd.Deserialize(xmlReader);
                }
            }
            catch (Exception)
            {
                // Any read or parse error yields an empty list, so an unreadable file looks the
                // same to callers as a file with no entries.
                return new ComObjectMinMax();
            }
        }

        internal static LogErrorCodes SerializeCurrentStateToXML(ObjectService Service, string Filename)
        {
            try
            {
                var tempMinMax = new ComObjectMinMax(Service);
                tempMinMax.SerializeToXML(Filename);
                return LogErrorCodes.OK;
            }
            catch (Exception ex)
            {
                Service.LogEvent("Writing min/max file failed", (int)LogErrorCodes.MIN_MAX_Write_UnableToWrite, true, LogType.Error, ex);
                return LogErrorCodes.MIN_MAX_Write_UnableToWrite;
            }
        }

        [XmlType(TypeName = "ComObject")]
        public class MinMaxInfo
        {
            [XmlAttribute()]
            public ComObjectType ID { get; set; }

            [XmlAttribute()]
            public int Min { get; set; }

            [XmlAttribute()]
            public int Max { get; set; }
        }
    }
}
