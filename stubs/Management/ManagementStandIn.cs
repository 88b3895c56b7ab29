// Stands in for System.Management (WMI), whose queries throw NotImplementedException under
// Mono. Only the members USBCom.GetDriverInfo_Internal uses are here: SelectQuery with a
// Condition, ManagementObjectSearcher.Get() and the ManagementObject indexer. There is no
// WMI on this machine, so every query answers with no entries and GetDriverInfo then says
// "Driver not found".
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A query for the instances of one WMI class, optionally narrowed by a WQL condition.
    /// </summary>
    public class SelectQuery
    {
        public SelectQuery(string className)
        {
        }

        public string Condition { get; set; }
    }

    /// <summary>
    /// Runs a query; the result is always empty.
    /// </summary>
    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(SelectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new List<ManagementObject>());
        }
    }

    /// <summary>
    /// The result of a query: the objects found, in order.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }
    }

    /// <summary>
    /// One WMI instance; no query makes one, so it has no properties and each gives null.
    /// </summary>
    public class ManagementObject
    {
        public object this[string propertyName]
        {
            get { return null; }
        }
    }
}
