// Stands in for Windows' WMI (System.Management) where there is no Windows: it answers the WQL
// the program sends from the repository file wmi.json in the machine folder named by STUB_MACHINE,
// {"root\\cimv2": {"Win32_BIOS": [{"SerialNumber": "..."}], ...}, ...}, read anew on each query.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> _props;

        internal ManagementBaseObject(Dictionary<string, object> props) { _props = props; }

        /// <summary>Like Windows, a property the query did not select throws.</summary>
        public object this[string name]
        {
            get
            {
                if (!_props.TryGetValue(name, out var v)) throw new ArgumentException("Not found", name);
                return v;
            }
        }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Condition = new Regex(
            @"^\s*(?<prop>\w+)\s*(?<op>=|LIKE)\s*(?<value>'[^']*'|\S+)\s*$", RegexOptions.IgnoreCase);

        readonly string _scope, _query;

        public ManagementObjectSearcher(string scope, string query) { _scope = scope; _query = query; }

        /// <summary>
        /// Returns a List here, where the library returns a ManagementObjectCollection. Only a
        /// SELECT whose conditions are joined by AND passes the checks below, so a query with OR,
        /// which WMI accepts, throws ArgumentException here.
        /// </summary>
        public List<ManagementBaseObject> Get()
        {
            var m = Wql.Match(_query);
            if (!m.Success) throw new ArgumentException("Invalid query: " + _query);
            var conditions = m.Groups["where"].Success
                ? Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => Condition.Match(c)).ToList()
                : new List<Match>();
            if (conditions.Any(c => !c.Success)) throw new ArgumentException("Invalid query: " + _query);
            var props = m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();

            var file = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? "", "wmi.json");
            var repository = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
            var ns = repository.FirstOrDefault(kv => string.Equals(kv.Key, _scope, StringComparison.OrdinalIgnoreCase)).Value as Dictionary<string, object>;
            var instances = ns?.FirstOrDefault(kv => string.Equals(kv.Key, m.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)).Value as object[];

            var result = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> instance in instances ?? new object[0])
            {
                var all = new Dictionary<string, object>(instance, StringComparer.OrdinalIgnoreCase);
                if (!conditions.All(c => Matches(all, c))) continue;
                var selected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in props) selected[p] = all.TryGetValue(p, out var v) ? v : null;
                result.Add(new ManagementBaseObject(selected));
            }
            return result;
        }

        static bool Matches(Dictionary<string, object> instance, Match c)
        {
            if (!instance.TryGetValue(c.Groups["prop"].Value, out var v) || v == null) return false;
            var actual = Convert.ToString(v, CultureInfo.InvariantCulture);
            var wanted = c.Groups["value"].Value.Trim('\'');
            if (c.Groups["op"].Value == "=") return string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
            var pattern = "^" + string.Join(".*", wanted.Split('%').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// DMTF date "yyyyMMddHHmmss.ffffff" followed by the sign and minutes of the UTC offset,
        /// as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtf)
        {
            var m = Regex.Match(dmtf ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException(nameof(dmtf));
            var clock = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(m.Groups[2].Value) * 10);
            var offset = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(clock.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
