// Stands in for System.Management (WMI) under Mono: WMI objects, their properties, and the searcher that answers the disk queries from the polled mount folders.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        internal readonly Dictionary<string, PropertyData> Items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        public PropertyData this[string propertyName] => Items[propertyName];
    }

    public class ManagementBaseObject
    {
        /// <summary>An instance of class cls with alternating property names and values.</summary>
        internal ManagementBaseObject(string cls, params object[] namesAndValues)
        {
            Properties.Items["__CLASS"] = new PropertyData("__CLASS", cls);
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                Properties.Items[(string)namesAndValues[i]] = new PropertyData((string)namesAndValues[i], namesAndValues[i + 1]);
        }
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
        public object this[string propertyName] => Properties[propertyName].Value;
        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string cls, params object[] namesAndValues) : base(cls, namesAndValues) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Answers, from the mounts listed at the time of Get(): "SELECT ... FROM Win32_DiskDrive [WHERE ...]" (every mount
    /// is a USB disk, so the WHERE keeps them all), and "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='p'} WHERE AssocClass =
    /// Win32_DiskDriveToDiskPartition" / "{Win32_DiskPartition.DeviceID='p'} ... Win32_LogicalDiskToPartition", which
    /// give the one partition / logical disk of mount p while it is still there. Other queries throw.
    /// </summary>
    public class ManagementObjectSearcher
    {
        readonly string _query;
        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            var mounts = Mounts.List();
            if (Regex.IsMatch(_query, @"^\s*SELECT\s.+?\sFROM\s+Win32_DiskDrive\b", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                return new ManagementObjectCollection(mounts.Select(p => Mounts.Make("Win32_DiskDrive", p)));
            var m = Regex.Match(_query, @"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.DeviceID='(.*)'\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string from = m.Groups[1].Value + "/" + m.Groups[3].Value, to =
                from.Equals("Win32_DiskDrive/Win32_DiskDriveToDiskPartition", StringComparison.OrdinalIgnoreCase) ? "Win32_DiskPartition" :
                from.Equals("Win32_DiskPartition/Win32_LogicalDiskToPartition", StringComparison.OrdinalIgnoreCase) ? "Win32_LogicalDisk" : null;
            if (!m.Success || to == null) throw new NotSupportedException("The WMI stand-in cannot answer: " + _query);
            return new ManagementObjectCollection(mounts.Where(p => p == m.Groups[2].Value).Select(p => Mounts.Make(to, p)));
        }
    }
}
