// A plain stand-in for Windows' WMI service (System.Management), built in its place where the
// build is not on Windows: Mono's System.Management throws on every query. Only the members the
// sensor program calls are here.
//
// It answers a query from text files: the folder "wmi" beside the running program holds one file
// per WMI class, <ClassName>.txt. An object is a block of Name=Value lines, blocks are separated by
// an empty line. A value True or False is a bool, a comma-separated list of two or more numbers a
// byte[], anything else a string. The class is the query's FROM; a WHERE Name=value or
// WHERE Name like "value" condition keeps the objects whose property has that value. The scope is
// not used: every class is read from the same folder. No file, no objects.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QUERY = new Regex(
            "^\\s*SELECT\\s+.+?\\s+FROM\\s+(\\w+)(?:\\s+WHERE\\s+(\\w+)\\s*(?:=|\\slike\\s)\\s*(.*?))?\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public ManagementObjectSearcher()
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            Scope = new ManagementScope(scope);
            Query = new ObjectQuery(queryString);
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            Match query = QUERY.Match(Query.QueryString);
            if (!query.Success)
            {
                throw new ArgumentException("Invalid query: " + Query.QueryString);
            }
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi", query.Groups[1].Value + ".txt");
            List<ManagementObject> objects = new List<ManagementObject>();
            if (File.Exists(path))
            {
                List<PropertyData> properties = new List<PropertyData>();
                foreach (string line in File.ReadAllLines(path).Concat(new[] { "" }))
                {
                    int equal = line.IndexOf('=');
                    if (equal > 0)
                    {
                        properties.Add(new PropertyData(line.Substring(0, equal).Trim(), Parse(line.Substring(equal + 1).Trim())));
                    }
                    else if (line.Trim().Length == 0 && properties.Count > 0)
                    {
                        objects.Add(new ManagementObject(new PropertyDataCollection(properties)));
                        properties = new List<PropertyData>();
                    }
                }
            }
            if (query.Groups[2].Success)
            {
                string name = query.Groups[2].Value;
                string value = query.Groups[3].Value;
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    // Undoes the query's \\ and \" escapes.
                    value = Regex.Replace(value.Substring(1, value.Length - 2), "\\\\(.)", "$1");
                }
                objects = objects.Where(o => o.Properties.Contains(name)
                    && string.Equals(Convert.ToString(o.Properties[name].Value), value, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return new ManagementObjectCollection(objects);
        }

        private static object Parse(string value)
        {
            if (value == "True" || value == "False")
            {
                return value == "True";
            }
            if (Regex.IsMatch(value, "^\\d+(\\s*,\\s*\\d+)+$"))
            {
                return value.Split(',').Select(b => byte.Parse(b.Trim())).ToArray();
            }
            return value;
        }

        // Nothing is held open here.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public PropertyDataCollection Properties { get; private set; }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data = properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (data == null)
                {
                    throw new KeyNotFoundException("Not found: " + propertyName);
                }
                return data;
            }
        }

        internal bool Contains(string propertyName)
        {
            return properties.Any(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
