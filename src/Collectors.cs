/*
 * Gathers a hardware and health snapshot of a Windows machine from WMI, the registry, DriveInfo,
 * PowerShell storage cmdlets, powercfg battery reports and the System and Application event logs.
 * ReadInventory is the main path: it queries WMI through Wmi and reads each value through Prop,
 * Str, Long or WmiDate, which turn missing objects, missing properties and bad conversions into
 * empty, zero or null, then calls ReadDisks and ReadBatteries. ReadSample takes one live CPU
 * reading, and ReadErrors scans recent event log errors, minidump files and the stability index.
 * External programs all run through Run, which returns null instead of throwing on failure or
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

namespace Prideto.Diagnostics
{
    /// <summary>
    /// Samples the machine: inventory, disks, batteries and error logs.
    /// Every probe degrades gracefully — a locked-down box returning nothing is still a
    /// result, not an exception.
    /// </summary>
    internal static class Collectors
    {
        // ---- WMI ------------------------------------------------------

        static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
        {
            // The catch covers both building the searcher and running it, so an unavailable
            // namespace, an unknown class or denied access all come back as an empty list; callers
            // then get null from FirstOrDefault, which the accessors below accept.
            try
            {
                // ToList enumerates the results inside the using block, before the searcher is
                // disposed.
                using (var mos = new ManagementObjectSearcher(scope, query))
                    return mos.Get().Cast<ManagementBaseObject>().ToList();
            }
            catch { return new List<ManagementBaseObject>(); }
        }

        static object Prop(ManagementBaseObject o, string name)
        {
            // The null-conditional handles a null object from an empty query, and the catch turns
            // a property name the object does not carry into null as well.
            try { return o?[name]; } catch { return null; }
        }
        static string Str(ManagementBaseObject o, string name)
        {
            var v = Prop(o, name);
            // Every value is trimmed, so padded SMBIOS strings still match the placeholder list in
            // Clean.
            return (v == null ? "" : v.ToString()).Trim();
        }
        static long Long(ManagementBaseObject o, string name)
        {
            var v = Prop(o, name);
            // Both a missing value and one Convert.ToInt64 cannot convert give 0, so callers
            // cannot tell an absent property from a real zero.
            try { return v == null ? 0 : Convert.ToInt64(v); }
            catch { return 0; }
        }
        static DateTime? WmiDate(ManagementBaseObject o, string name)
        {
            var s = Str(o, name);
            // A missing property reaches here as "" through Str and yields null without attempting
            // a parse.
            if (s.Length == 0) return null;
            // ManagementDateTimeConverter parses WMI's DMTF datetime strings; a malformed value is
            // caught and reported as null.
            try { return ManagementDateTimeConverter.ToDateTime(s); }
            catch { return null; }
        }

        /// <summary>
        /// Matched against the trimmed, lowercased input as whole strings, so entries must stay
        /// lowercase; "Default String" matches, "Default String Inc" does not.
        /// </summary>
        static readonly string[] PlaceholderStrings = {
            "default string", "to be filled by o.e.m.", "not applicable", "none",
            "system product name", "system manufacturer",
            "o.e.m."
        };

        public static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Trim();
            // Non-placeholder text keeps its original casing; " To Be Filled By O.E.M. " trims and
            // lowercases to "to be filled by o.e.m." and so yields "".
            return PlaceholderStrings.Contains(t.ToLowerInvariant()) ? "" : t;
        }

        public static Inventory ReadInventory()
        {
            // The name comes from the environment rather than WMI, so it is filled even when every
            // query below fails.
            var inv = new Inventory { ComputerName = Environment.MachineName };

            // Only the first instance of each class is used; when a query fails the object is null
            // and every field read from it becomes "", 0 or null.
            var cs  = Wmi("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem").FirstOrDefault();
            var csp = Wmi("SELECT Version FROM Win32_ComputerSystemProduct").FirstOrDefault();
            var bios= Wmi("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
            var mb  = Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
            var os  = Wmi("SELECT Caption, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime FROM Win32_OperatingSystem").FirstOrDefault();

            inv.Manufacturer  = Clean(Str(cs, "Manufacturer"));
            inv.Model         = Clean(Str(cs, "Model"));
            inv.Family        = Clean(Str(csp, "Version"));
            // Bytes to GiB with one decimal: 17,179,869,184 / 1024³ = 16.0.
            inv.TotalRamGB    = Math.Round(Long(cs, "TotalPhysicalMemory") / 1024.0 / 1024 / 1024, 1);
            inv.Serial        = Clean(Str(bios, "SerialNumber"));
            // The BIOS version and the OS fields skip Clean and keep whatever text WMI reports.
            inv.BiosVersion   = Str(bios, "SMBIOSBIOSVersion");
            inv.BiosDate      = WmiDate(bios, "ReleaseDate");
            inv.BoardMaker    = Clean(Str(mb, "Manufacturer"));
            inv.BoardProduct  = Clean(Str(mb, "Product"));
            inv.OsName        = Str(os, "Caption");
            inv.OsBuild       = Str(os, "BuildNumber");
            inv.OsArch        = Str(os, "OSArchitecture");
            inv.OsInstalled   = WmiDate(os, "InstallDate");
            inv.LastBoot      = WmiDate(os, "LastBootUpTime");

            // One CpuInfo per Win32_Processor instance, so a multi-socket machine lists each
            // socket separately.
            foreach (var c in Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                inv.Cpus.Add(new CpuInfo {
                    Name    = Str(c, "Name"),
                    Cores   = (int)Long(c, "NumberOfCores"),
                    Threads = (int)Long(c, "NumberOfLogicalProcessors"),
                    BaseMHz = (int)Long(c, "MaxClockSpeed"),
                });

            // 64-bit VRAM sizes from the display adapters' driver keys, by driver description.
            var vramFix = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing key leaves klass null, and the ?? below then gives an empty loop
                // instead of an exception.
                using (var klass = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    foreach (var sub in klass?.GetSubKeyNames() ?? new string[0])
                    {
                        // The per-subkey try means one subkey that cannot be opened or read is
                        // skipped without losing the others.
                        try
                        {
                            using (var k = klass.OpenSubKey(sub))
                            {
                                var raw = k?.GetValue("HardwareInformation.qwMemorySize");
                                var desc = k?.GetValue("DriverDesc") as string;
                                // Only values the registry returns as long (QWORD) are kept;
                                // values of other types are ignored, and a later subkey with the
                                // same DriverDesc overwrites an earlier one.
                                if (desc != null && raw is long bytes) vramFix[desc] = bytes;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // AdapterRAM is a 32-bit field and cannot report more than 4 GB, so the
            // registry's 64-bit value is preferred when one exists for the adapter.
            foreach (var g in Wmi("SELECT Name, DriverVersion, DriverDate, AdapterRAM, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
            {
                var gname = Str(g, "Name");
                // The WMI adapter Name is matched against DriverDesc ignoring case; a registry
                // value of 8,589,934,592 bytes gives VramGB 8.0, and without a match AdapterRAM is
                // used.
                long vramBytes = vramFix.TryGetValue(gname, out var fv) ? fv : Long(g, "AdapterRAM");
                // A zero or missing width leaves Resolution empty; otherwise it reads like "2560 x
                // 1440 @ 144 Hz".
                var w = Long(g, "CurrentHorizontalResolution");
                inv.Gpus.Add(new GpuInfo {
                    Name       = gname,
                    Driver     = Str(g, "DriverVersion"),
                    DriverDate = WmiDate(g, "DriverDate"),
                    VramGB     = Math.Round(vramBytes / 1024.0 / 1024 / 1024, 1),
                    Resolution = w > 0 ? $"{w} x {Long(g, "CurrentVerticalResolution")} @ {Long(g, "CurrentRefreshRate")} Hz" : "",
                });
            }

            // SMBIOS memory type: 34 = DDR5, 30 = LPDDR4, 29 = LPDDR3...
            var memType = new Dictionary<long, string> {
                [20] = "DDR", [21] = "DDR2", [24] = "DDR3", [26] = "DDR4",
                [27] = "LPDDR", [28] = "LPDDR2", [29] = "LPDDR3", [30] = "LPDDR4", [34] = "DDR5", [35] = "LPDDR5",
            };
            // Capacity is rounded to whole GiB (8,589,934,592 bytes gives 8), and SMBIOSMemoryType
            // codes not in the table above give an empty Type.
            foreach (var m in Wmi("SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                inv.Memory.Add(new MemoryModule {
                    Slot        = Str(m, "DeviceLocator"),
                    SizeGB      = Math.Round(Long(m, "Capacity") / 1024.0 / 1024 / 1024),
                    Type        = memType.TryGetValue(Long(m, "SMBIOSMemoryType"), out var mt) ? mt : "",
                    SpeedMTs    = (int)Long(m, "Speed"),
                    ConfiguredMTs = (int)Long(m, "ConfiguredClockSpeed"),
                    Maker       = Str(m, "Manufacturer"),
                    Part        = Str(m, "PartNumber"),
                });

            // Only fixed, ready drives are listed; the IsReady check comes first because TotalSize
            // throws for a drive that is not ready. "C:\" is stored as "C:".
            foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                inv.Volumes.Add(new VolumeInfo {
                    Letter = d.Name.TrimEnd('\\'), Label = d.VolumeLabel,
                    SizeGB = Math.Round(d.TotalSize / 1024.0 / 1024 / 1024),
                    FreeGB = Math.Round(d.TotalFreeSpace / 1024.0 / 1024 / 1024),
                });

            // PCI only: virtual/VPN adapters would otherwise drown the list.
            foreach (var n in Wmi("SELECT Name, NetConnectionStatus, Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND PNPDeviceID LIKE 'PCI%'"))
            {
                // Status 2 is shown as connected; any other value, including 0 from a missing
                // property, is shown as not connected.
                var up = Long(n, "NetConnectionStatus") == 2;
                var speed = Long(n, "Speed");
                // From 1,000,000,000 up the speed is divided as a double (2,500,000,000 gives "2.5
                // Gbps"); below that integer division gives Mbps (100,000,000 gives "100 Mbps").
                inv.Network.Add(Str(n, "Name") + (up
                    ? $" (connected, {(speed >= 1_000_000_000 ? speed / 1e9 + " Gbps" : speed / 1_000_000 + " Mbps")})"
                    : " (not connected)"));
            }

            // Both calls run external programs, with timeouts of 60 s and 30 s, so these two lines
            // can dominate the time ReadInventory takes.
            inv.Disks     = ReadDisks();
            inv.Batteries = ReadBatteries();

            return inv;
        }

        // ---- Live readings ---------------------------------------------

        /// <summary>One reading for the dashboard's charts; each value is null where WMI gives nothing.</summary>
        public static Sample ReadSample()
        {
            // One query feeds both averages through the local Average function, which captures
            // this list.
            var cpus = Wmi("SELECT LoadPercentage, CurrentClockSpeed FROM Win32_Processor");
            double? Average(string name)
            {
                // Null readings are dropped rather than counted as zero, and sockets are averaged:
                // loads 30 and 50 give 40.
                var values = cpus.Select(c => Prop(c, name)).Where(v => v != null).Select(v => Convert.ToDouble(v)).ToList();
                // With no readings the result is null, so the chart gets no value instead of a
                // false 0.
                return values.Count > 0 ? values.Average() : (double?)null;
            }
            // Thermal zones report tenths of a kelvin; the hottest zone stands for the CPU.
            var zones = Wmi("SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", @"root\wmi")
                .Select(z => Prop(z, "CurrentTemperature")).Where(v => v != null)
                .Select(v => Convert.ToDouble(v) / 10 - 273.15).ToList();
            // CpuTemp is the hottest zone: a zone value of 3232 gives 323.2 − 273.15 = 50.05 °C;
            // when the root\wmi query fails the list is empty and CpuTemp is null.
            return new Sample {
                CpuLoad  = Average("LoadPercentage"),
                CpuClock = Average("CurrentClockSpeed"),
                CpuTemp  = zones.Count > 0 ? zones.Max() : (double?)null,
            };
        }

        // ---- Physical disks: wear / health / temperature ----------------

        /// <summary>
        /// One PowerShell round-trip instead of per-disk WMI poking: physical disks
        /// together with their storage reliability counters. Absent counters come back empty.
        /// </summary>
        static List<DiskInfo> ReadDisks()
        {
            var list = new List<DiskInfo>();
            // SilentlyContinue keeps disks without reliability counters from producing errors; @()
            // makes a single disk still serialise as a JSON array, which the object[] cast below
            // needs; and quoting "$(...)" turns enum values into their names instead of numbers.
            const string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "ConvertTo-Json -Compress -InputObject @(Get-PhysicalDisk | ForEach-Object { " +
                  "$r = $_ | Get-StorageReliabilityCounter; " +
                  "[pscustomobject]@{ Name=$_.FriendlyName; Media=\"$($_.MediaType)\"; Bus=\"$($_.BusType)\"; " +
                    "Size=$_.Size; Health=\"$($_.HealthStatus)\"; Status=\"$($_.OperationalStatus)\"; Serial=$_.SerialNumber; " +
                    "Temp=$r.Temperature; TempMax=$r.TemperatureMax; Wear=$r.Wear; Hours=$r.PowerOnHours; " +
                    "ReadErr=$r.ReadErrorsTotal; WriteErr=$r.WriteErrorsTotal; Uncorr=$r.ReadErrorsUncorrected } })";
            // Null or blank output, whether from a timeout, a failed launch or no disks, gives an
            // empty list.
            var raw = RunPowerShell(script, 60000);
            if (string.IsNullOrWhiteSpace(raw)) return list;

            // A parse or conversion failure stops the loop but keeps the disks already added,
            // since the list is returned after the catch.
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer yields object[] for a JSON array and Dictionary<string,
                // object> for each object; anything else produces no items.
                var items = ser.DeserializeObject(raw) as object[] ?? new object[0];
                foreach (var it in items)
                {
                    var d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    // Missing keys and JSON nulls become null, so an absent counter stays distinct
                    // from a counter that reads 0.
                    int? Int(string k) => d.TryGetValue(k, out var v) && v != null ? Convert.ToInt32(v) : (int?)null;
                    string S(string k) => d.TryGetValue(k, out var v) && v != null ? v.ToString().Trim() : "";
                    // SizeGB rounds bytes to whole GiB: 512,110,190,592 / 1024³ ≈ 476.9, which
                    // rounds to 477.
                    var disk = new DiskInfo {
                        Name = S("Name"), Media = S("Media"), Bus = S("Bus"), Health = S("Health"), Status = S("Status"),
                        Serial = S("Serial"),
                        SizeGB = d.TryGetValue("Size", out var sz) && sz != null ? Math.Round(Convert.ToDouble(sz) / 1024.0 / 1024 / 1024) : 0,
                        TempC = Int("Temp"), TempMaxC = Int("TempMax"), WearPct = Int("Wear"),
                        PowerOnHours = Int("Hours"), ReadErrors = Int("ReadErr"), WriteErrors = Int("WriteErr"),
                        Uncorrected = Int("Uncorr"),
                    };
                    // A temperature of 0 is treated as no reading rather than as 0 °C.
                    if (disk.TempC == 0) disk.TempC = null;
                    if (disk.TempMaxC == 0) disk.TempMaxC = null;
                    list.Add(disk);
                }
            }
            catch { }
            return list;
        }

        // ---- Batteries: design vs full capacity from the OS report -------

        /// <summary>
        /// Parsed from the XML form of Windows' own battery report, one node per battery.
        /// </summary>
        static List<BatteryInfo> ReadBatteries()
        {
            var list = new List<BatteryInfo>();
            // The same temp path is used on every call, and the finally below deletes it on every
            // path, including the early return when no file was written.
            var path = Path.Combine(Path.GetTempPath(), "prideto-battery.xml");
            try
            {
                // Run's return value is ignored; whether the report file exists decides success.
                Run("powercfg.exe", "/batteryreport /xml /output \"" + path + "\"", 30000);
                if (!File.Exists(path)) return list;
                var doc = new System.Xml.XmlDocument();
                doc.Load(path);
                // local-name() matches elements regardless of the report's XML namespace.
                var nodes = doc.SelectNodes(@"//*[local-name()='Batteries']/*[local-name()='Battery']");
                foreach (System.Xml.XmlNode n in nodes)
                {
                    string Child(string k)
                    {
                        var c = n.SelectSingleNode("*[local-name()='" + k + "']");
                        return c == null ? "" : (c.InnerText ?? "").Trim();
                    }
                    // A missing or unparsable capacity leaves 0.
                    double.TryParse(Child("DesignCapacity"), out var design);
                    double.TryParse(Child("FullChargeCapacity"), out var full);
                    var b = new BatteryInfo {
                        Name = Child("Id"), Maker = Child("Manufacturer"), Serial = Child("SerialNumber"), Chemistry = Child("Chemistry"),
                        DesignMWh = design, FullMWh = full,
                    };
                    b.Cycles = int.TryParse(Child("CycleCount"), out var cycles) ? cycles : (int?)null;
                    // Cycles ends up null when the count is missing, unparsable, zero or negative;
                    // for a null Cycles the lifted <= comparison is false, so it stays null.
                    if (b.Cycles <= 0) b.Cycles = null;
                    list.Add(b);
                }
            }
            catch { }
            finally { try { File.Delete(path); } catch { } }
            return list;
        }

        /// <summary>Full HTML version of Windows' own battery report, for the "Battery report" button.</summary>
        public static string BatteryReportHtmlPath()
        {
            // The HTML file is left in the temp folder so the caller can open it; the path is
            // returned only when the file exists.
            var path = Path.Combine(Path.GetTempPath(), "PRIDETO-battery-report.html");
            Run("powercfg.exe", "/batteryreport /output \"" + path + "\"", 30000);
            return File.Exists(path) ? path : null;
        }

        // ---- Error logs ------------------------------------------------

        static string Categorize(EventRecord e)
        {
            // Checks run in order and the first match wins, so a WHEA provider is "hardware" even
            // when it would also fit a later rule; a null provider becomes "" and falls through.
            var prov = e.ProviderName ?? "";
            var id = e.Id;
            // Contains and == here are case-sensitive ordinal comparisons, unlike the storage and
            // gpu checks below.
            if (id == 1001 && (prov.Contains("WER-SystemErrorReporting") || prov == "BugCheck")) return "bsod";
            if ((prov == "Microsoft-Windows-Kernel-Power" && id == 41) || (prov == "EventLog" && id == 6008)) return "power";
            if (prov.Contains("WHEA")) return "hardware";
            // Storage providers match whole names ignoring case, plus any name beginning with
            // "iaStor".
            if (new[] { "disk", "Ntfs", "Microsoft-Windows-Ntfs", "stornvme", "storahci", "Microsoft-Windows-StorPort", "volmgr", "nvme" }.Contains(prov, StringComparer.OrdinalIgnoreCase)
                || prov.StartsWith("iaStor", StringComparison.OrdinalIgnoreCase)) return "storage";
            if ((prov == "Display" && id == 4101) || prov == "nvlddmkm" || prov.StartsWith("amdkmd", StringComparison.OrdinalIgnoreCase) || prov == "amdwddmg" || prov.StartsWith("igfx", StringComparison.OrdinalIgnoreCase)) return "gpu";
            // Events from the Application log that match none of the rules above become "app";
            // everything else becomes "system".
            if (e.LogName == "Application") return "app";
            return "system";
        }

        static IEnumerable<EventRecord> Query(string log, string xpath, int max)
        {
            // Reading newest first means that when max stops the loop, the most recent events are
            // the ones kept.
            var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            EventLogReader r;
            // C# does not allow yield return inside a try block that has a catch, so only creating
            // the reader and reading each event are wrapped, and the yields sit outside.
            try { r = new EventLogReader(q); }
            catch { yield break; }
            // The reader is disposed when enumeration ends or the caller disposes the enumerator;
            // AddRange always enumerates to the end.
            using (r)
                for (int i = 0; i < max; i++)
                {
                    EventRecord rec;
                    // A read error ends the sequence quietly, keeping the events already yielded.
                    try { rec = r.ReadEvent(); } catch { yield break; }
                    if (rec == null) yield break;
                    yield return rec;
                }
        }

        public static ErrorScan ReadErrors(int days)
        {
            // For days = 7, since is 604,800,000 ms.
            var scan = new ErrorScan { Days = days };
            // timediff() takes milliseconds.
            var since = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            // timediff(@SystemTime) gives the event's age in milliseconds, so this keeps events no
            // older than the chosen number of days.
            var recent = $"TimeCreated[timediff(@SystemTime) <= {since}]";
            var raw = new List<EventRecord>();
            // System and Application channels only.
            raw.AddRange(Query("System",      $"*[System[(Level=1 or Level=2) and {recent}]]", 1500));
            // This query has no level filter, so it also returns WHEA warnings, and any WHEA
            // errors it returns that the first query also returned are removed by the dedupe
            // below.
            raw.AddRange(Query("System",      $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and {recent}]]", 200));
            raw.AddRange(Query("Application", $"*[System[(Level=1 or Level=2) and {recent}]]", 400));

            // dedupe by (log, record id), newest first
            var seen = new HashSet<string>();
            var important = new List<EventRecord>();
            var rest = new List<EventRecord>();
            // Record ids are unique only within a log, so the key pairs log name and id; each
            // distinct event is counted once, even if it is not among the 400 listed.
            foreach (var e in raw.OrderByDescending(r => r.TimeCreated))
                if (seen.Add(e.LogName + "|" + e.RecordId))
                {
                    var c = Categorize(e);
                    scan.Counts[c]++;
                    (ErrorScan.IsImportant(c) ? important : rest).Add(e);
                }

            // Important categories first, then fill remaining capacity from the rest.
            foreach (var e in important.Concat(rest).Take(400))
            {
                // Formatting needs the provider's message resources; a failure gives an empty
                // message instead of dropping the event.
                string msg;
                try { msg = e.FormatDescription() ?? ""; } catch { msg = ""; }
                // Messages longer than 1500 characters are cut to 1500 with "..." appended.
                if (msg.Length > 1500) msg = msg.Substring(0, 1500) + "...";
                // Levels other than 1 and 2, such as warnings from the WHEA query, are labelled
                // "Warning".
                scan.Events.Add(new LogEvent {
                    Time = e.TimeCreated ?? DateTime.MinValue, Log = e.LogName,
                    Level = e.Level == 1 ? "Critical" : e.Level == 2 ? "Error" : "Warning",
                    Provider = e.ProviderName, Id = e.Id, Category = Categorize(e), Message = msg.Trim(),
                });
            }
            // All records are disposed only after every listed message has been formatted,
            // including duplicates and records that were not listed.
            foreach (var e in raw) e.Dispose();

            try
            {
                // Dump files in the Windows\Minidump folder, newest first; an inaccessible folder
                // leaves Minidumps unchanged.
                var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"));
                if (dir.Exists) scan.Minidumps = dir.GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).ToList();
            }
            catch { }

            // TimeGenerated is a DMTF string starting with year, month and day, so sorting it as
            // text puts the latest metric first.
            var stab = Wmi("SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics").OrderByDescending(o => Str(o, "TimeGenerated")).FirstOrDefault();
            // The index is rounded to one decimal, e.g. 7.84 becomes 7.8.
            if (stab != null) scan.Stability = Math.Round(Convert.ToDouble(Prop(stab, "SystemStabilityIndex")), 1);
            return scan;
        }

        /// <summary>Runs a command, returns stdout (null on failure/timeout).</summary>
        public static string Run(string file, string args, int timeoutMs)
        {
            try
            {
                // UseShellExecute must be false for output redirection to work.
                var psi = new ProcessStartInfo(file, args) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (var p = Process.Start(psi))
                {
                    // The stdout read starts before WaitForExit, because waiting first
                    // could deadlock on a full stdout pipe.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    // Standard error is drained as well, so a child that writes a lot to it cannot
                    // block on a full pipe.
                    p.StandardError.ReadToEndAsync();
                    // On timeout the process is killed and null is returned; stdout that was
                    // partly read is discarded.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
                    // Result waits until stdout reaches end of stream, which the exited process
                    // has closed.
                    return outTask.Result;
                }
            }
            catch { return null; }
        }

        static string RunPowerShell(string script, int timeoutMs)
        {
            // EncodedCommand takes UTF-16LE base64 and sidesteps all quoting pain.
            var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            // -NoProfile and -NonInteractive keep user profiles and prompts out of the run, and
            // -ExecutionPolicy Bypass lets the script run under a restrictive policy.
            return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc, timeoutMs);
        }
    }
}
