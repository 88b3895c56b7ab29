/*
 * Holds the command server's settings and reads and writes them as XML through XmlSerializer, with
 * no namespace declarations on the output. Loading from a file drops any login whose user or
 * password is blank or whitespace. If that file does not exist, a default config with one login is
 * built, written to that same path and returned. The reader overload instead swallows every
 * exception and returns a fresh default config, and it does not filter logins.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace Item.Ralvitia.CmdServer
{
    public enum ErrorCodes
    {
        OK = 0
    }

    [XmlRoot("Login")]
    public class Login
    {
            public string User = "";
            public string Pass = "";
    }

    [XmlRoot("DalriVelConfig")]
    public class DalriVelConfig
    {
        public int CommandServerPort { get; set; } = 45000;

        /// <summary>
        /// The controller CONNECT AUTO connects to; SEARCH without an address scans its subnet.
        /// </summary>
        public string DefaultControllerAddress { get; set; } = "192.168.0.82";

        public List<Login> Logins = new List<Login>();

        public void SerializeToXML(System.Xml.XmlWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DalriVelConfig));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding xsi
            // and xsd declarations to the root element.
            ns.Add("", "");
            serializer.Serialize(writer, this, ns);
        }

        public void SerializeToXML(String filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DalriVelConfig));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            using (TextWriter tw = new StreamWriter(filename))
            {
                serializer.Serialize(tw, this, ns);
            }
        }

        static public DalriVelConfig DeserializeFromXML(System.Xml.XmlReader reader)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DalriVelConfig));
                return (DalriVelConfig)serializer.Deserialize(reader);
            }
            catch (Exception)
            {
                // The fallback has port 45000 and an empty Logins list, so no user can verify
                // against it.
                return new DalriVelConfig();
            }
        }

        static public DalriVelConfig DeserializeFromXML(String filename)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DalriVelConfig));
                using (TextReader tr = new StreamReader(filename))
                {
                    DalriVelConfig ret = (DalriVelConfig)serializer.Deserialize(tr);
                    // Walking backward keeps RemoveAt from shifting unvisited entries: for [a,
                    // blank, c], i=2 keeps c, i=1 removes blank, and i=0 keeps a.
                    for (int i = ret.Logins.Count - 1; i >= 0; i--)
                    {
                        if (string.IsNullOrWhiteSpace(ret.Logins[i].User) || string.IsNullOrWhiteSpace(ret.Logins[i].Pass))
                        {
                            ret.Logins.RemoveAt(i);
                        }
                    }
                    return ret;
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing file is handled here, so malformed XML or access errors still
                // propagate to the caller.
                var ret = new DalriVelConfig()
                {
                    Logins = { new Login() { User = "root", Pass = "password" } }
                }; 
                ret.SerializeToXML(filename);
                return ret;
            }
        }
    }
}
