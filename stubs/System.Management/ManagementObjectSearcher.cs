// Stand-in for WMI (System.Management), used off Windows, where Mono's throws NotImplementedException.
// Instances come from the folder that WMI_REPOSITORY names: one file per instance under CLASS/, one Name=Value line per property.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        // Runs "select … from CLASS where PROPERTY='VALUE'": the instances of CLASS whose PROPERTY equals VALUE.
        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(queryString, @"from\s+(\w+)\s+where\s+(\w+)\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            string folder = Path.Combine(repository ?? "", query.Groups[1].Value);
            string[] files = !string.IsNullOrEmpty(repository) && Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            return new ManagementObjectCollection(files
                .Select(file => new ManagementBaseObject(File.ReadAllLines(file)))
                .Where(instance => query.Groups[3].Value.Equals(instance[query.Groups[2].Value])).ToList());
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            objects.CopyTo(objectCollection, index);
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string[] lines)
        {
            foreach (string line in lines)
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    properties[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
        }

        /// <summary>
        /// Every value is the string after the first "=" on its line, where WMI gives typed values.
        /// </summary>
        public object this[string propertyName]
        {
            // A property the instance lacks gives null in this stub, unlike System.Management,
            // which throws ManagementException.
            get { return properties.ContainsKey(propertyName) ? properties[propertyName] : null; }
        }
    }
}
