using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prideto.Diagnostics.Tests
{
    /// <summary>
    /// A Windows machine folder written by a test, at which STUB_MACHINE points the stand-ins in
    /// stubs/, with stubs/bin first on PATH and Mono's registry in the folder.
    /// </summary>
    internal sealed class Machine
    {
        static readonly string Registry = Path.Combine(Path.GetTempPath(), "diagnostics-tests-registry-" + Guid.NewGuid());
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "diagnostics-tests-" + Guid.NewGuid());

        static Machine()
        {
            // Mono reads this once, at its first use of the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            var bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Machine(string wmiJson)
        {
            Directory.CreateDirectory(Folder);
            Write("wmi.json", wmiJson);
            Write("System.xml", "");
            Write("Application.xml", "");
            Environment.SetEnvironmentVariable("STUB_MACHINE", Folder);
        }

        public Machine Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Folder, name), text);
            return this;
        }

        /// <summary>An event as Windows exports it, with its rendered message.</summary>
        public static string Event(string log, long record, string provider, int id, int level, DateTime time, string message = "")
        {
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            return new XElement(ns + "Event",
                new XElement(ns + "System",
                    new XElement(ns + "Provider", new XAttribute("Name", provider)),
                    new XElement(ns + "EventID", id), new XElement(ns + "Level", level),
                    new XElement(ns + "TimeCreated", new XAttribute("SystemTime", time.ToUniversalTime().ToString("o"))),
                    new XElement(ns + "EventRecordID", record), new XElement(ns + "Channel", log)),
                new XElement(ns + "RenderingInfo", new XElement(ns + "Message", message))).ToString();
        }
    }
}
