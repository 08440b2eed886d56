// Stand-in for the machine's WMI service: the part of System.Management that checkversion calls.
// The instances come from a repository file named by the environment variable WMI_REPOSITORY:
// "[ClassName]" starts an instance, each "Property=value" line below it sets one property.
// The searcher evaluates "SELECT * FROM Class [WHERE Property <> value | = value]".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal readonly string ClassName;
        /// <summary>
        /// Values are kept as the repository's strings, so the indexer yields strings where
        /// System.Management gives typed values such as integers. A property the instance lacks
        /// gives null here, while System.Management throws ManagementException.
        /// </summary>
        internal readonly Dictionary<string, string> Properties =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string className)
        {
            ClassName = className;
        }

        // As WMI does, names are matched without regard to case; a property the instance lacks is null.
        public object this[string propertyName] =>
            Properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Only one query form is understood: select all properties from one class with at most one
        /// = or &lt;&gt; condition. WMI also evaluates AND, OR and property lists, which throw
        /// here.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*(<>|=)\s*'?([^']*?)'?)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(_query);
            if (!m.Success)
                throw new ManagementException("Invalid query: " + _query);

            var found = new List<ManagementObject>();
            foreach (ManagementObject instance in ReadRepository())
            {
                if (!string.Equals(instance.ClassName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (m.Groups[2].Success && (m.Groups[3].Value == "=") != ValueEquals(instance[m.Groups[2].Value] as string, m.Groups[4].Value))
                    continue;
                found.Add(instance);
            }
            return new ManagementObjectCollection(found);
        }

        private static bool ValueEquals(string actual, string wanted)
        {
            if (actual == null)
                return false;
            if (double.TryParse(actual, out var a) && double.TryParse(wanted, out var w))
                return a == w;
            return string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<ManagementObject> ReadRepository()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagementException("No WMI repository: set WMI_REPOSITORY to its file");

            ManagementObject current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (current != null)
                        yield return current;
                    current = new ManagementObject(line.Substring(1, line.Length - 2));
                }
                else if (current != null && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    current.Properties[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (current != null)
                yield return current;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
