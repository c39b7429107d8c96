// STAND-IN for WMI (System.Management). WMI does not exist off Windows, and Mono's
// System.Management throws NotImplementedException. This library answers the queries the app
// makes, "SELECT <columns> FROM <class>", from a JSON file named by the environment variable
// WMI_STANDIN_FILE:  {"Win32_PnPEntity":[{"Name":..., "DeviceID":...}], "Win32_ComputerSystemProduct":[{"UUID":...}]}
// No variable or no file: no rows. The Windows build uses the real System.Management instead.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _values;

        internal ManagementBaseObject(Dictionary<string, object?> values) => _values = values;

        /// <summary>A selected column's value; null when the row has none.</summary>
        public object? this[string propertyName] =>
            _values.TryGetValue(propertyName, out var v) ? v : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object?> values) : base(values) { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) => _query = queryString;

        public List<ManagementObject> Get()
        {
            var m = Query.Match(_query);
            if (!m.Success) throw new ArgumentException("Unsupported query: " + _query);
            var columns = m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
            var rows = new List<ManagementObject>();
            var path = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return rows;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty(m.Groups[2].Value, out var table)) return rows;
            foreach (var row in table.EnumerateArray())
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in row.EnumerateObject())
                    if (columns.Contains("*") || columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                        values[p.Name] = ToValue(p.Value);
                rows.Add(new ManagementObject(values));
            }
            return rows;
        }

        private static object? ToValue(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt32(out var i) ? i : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };

        public void Dispose() { }
    }
}
