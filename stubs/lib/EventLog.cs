// Stands in for Windows' event log reader (System.Diagnostics.Eventing.Reader) where there is no
// Windows: each log is the file <log>.xml in the machine folder named by STUB_MACHINE, holding the
// <Event> elements that Windows exports with their rendered messages. The query's Level
// alternatives, Provider[@Name='...'] and TimeCreated[timediff(@SystemTime) <= ms] are honoured.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// The library's PathType also has FilePath; this one has only LogName.
    /// </summary>
    public enum PathType { LogName = 1 }

    public class EventLogQuery
    {
        internal readonly string Path, Query;

        /// <summary>
        /// pathType is ignored: the path is always taken as a log name whose file is read, while
        /// the library class also reads an exported log file for PathType.FilePath.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query; }

        public bool ReverseDirection { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        readonly Queue<EventRecord> _events;

        public EventLogReader(EventLogQuery query)
        {
            var file = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? "", query.Path + ".xml");
            var all = new List<EventRecord>();
            using (var r = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                while (!r.EOF)
                    if (r.NodeType == XmlNodeType.Element && r.LocalName == "Event" && r.NamespaceURI == Ns.NamespaceName)
                        all.Add(Parse((XElement)XNode.ReadFrom(r)));
                    else r.Read();

            var levels = Regex.Matches(query.Query, @"Level\s*=\s*(\d+)").Cast<Match>().Select(m => byte.Parse(m.Groups[1].Value)).ToList();
            var provider = Regex.Match(query.Query, @"Provider\[@Name\s*=\s*'([^']*)'\]");
            var age = Regex.Match(query.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            var now = DateTime.Now;
            var matching = all.Where(e =>
                (levels.Count == 0 || (e.Level.HasValue && levels.Contains(e.Level.Value)))
                && (!provider.Success || e.ProviderName == provider.Groups[1].Value)
                && (!age.Success || (e.TimeCreated.HasValue && (now - e.TimeCreated.Value).TotalMilliseconds <= long.Parse(age.Groups[1].Value))));
            matching = query.ReverseDirection ? matching.OrderByDescending(e => e.RecordId) : matching.OrderBy(e => e.RecordId);
            _events = new Queue<EventRecord>(matching);
        }

        static EventRecord Parse(XElement e)
        {
            var sys = e.Element(Ns + "System");
            var time = (string)sys?.Element(Ns + "TimeCreated")?.Attribute("SystemTime");
            return new EventRecord {
                ProviderName = (string)sys?.Element(Ns + "Provider")?.Attribute("Name"),
                Id = (int?)sys?.Element(Ns + "EventID") ?? 0,
                Level = (byte?)(int?)sys?.Element(Ns + "Level"),
                TimeCreated = time == null ? (DateTime?)null : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                RecordId = (long?)sys?.Element(Ns + "EventRecordID"),
                LogName = (string)sys?.Element(Ns + "Channel"),
                Message = (string)e.Element(Ns + "RenderingInfo")?.Element(Ns + "Message"),
            };
        }

        /// <summary>The next event, or null at the end.</summary>
        public EventRecord ReadEvent() { return _events.Count > 0 ? _events.Dequeue() : null; }

        /// <summary>
        /// Does nothing here, unlike the library reader, which closes its handle on the log.
        /// </summary>
        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        internal string Message;

        public string ProviderName { get; internal set; }
        public int Id { get; internal set; }
        public string LogName { get; internal set; }
        public long? RecordId { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public byte? Level { get; internal set; }

        public string FormatDescription() { return Message; }

        public void Dispose() { }
    }
}
