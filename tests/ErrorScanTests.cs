/*
 * Checks ReadErrors against event logs, a minidump folder and stability metrics written into a
 * Machine folder. The first test takes one event per log kind and checks counts, order, message
 * trimming, dumps and the stability figure. The second feeds many providers and levels, including
 * old and low-level events. It then checks which events are kept, their categories and their
 * order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Prideto.Diagnostics.Tests.Machine;

namespace Prideto.Diagnostics.Tests
{
    public class ErrorScanTests
    {
        /// <summary>
        /// Taken once, so every event time in the files is an offset from the same moment.
        /// </summary>
        static readonly DateTime Now = DateTime.Now;

        [Fact]
        public void Error_scan_counts_the_logs_dumps_and_stability()
        {
            // 3.14159 is the figure the scan reports, rounded to one place as 3.1, not the 9.5.
            var machine = new Machine(@"{ ""root\\cimv2"": { ""Win32_ReliabilityStabilityMetrics"": [
                { ""SystemStabilityIndex"": 3.14159, ""TimeGenerated"": ""20261213120000.000000+000"" },
                { ""SystemStabilityIndex"": 9.5, ""TimeGenerated"": ""20261201120000.000000+000"" } ] } }")
                .Write("System.xml", "<Events>" +
                    Event("System", 1, "Microsoft-Windows-Kernel-Power", 41, 1, Now.AddHours(-3), "Rebooted without cleanly shutting down.") +
                    Event("System", 2, "disk", 7, 2, Now.AddHours(-2), "Bad block.") + "</Events>")
                .Write("Application.xml", Event("Application", 9, "Application Error", 1000, 2, Now.AddHours(-1), " Faulting application. "));
            Directory.CreateDirectory(Path.Combine(machine.Folder, "Minidump"));
            File.WriteAllText(Path.Combine(machine.Folder, "Minidump", "1.dmp"), "");
            // The current folder becomes the machine folder so Minidump resolves there. The
            // finally block restores it even if ReadErrors throws.
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = machine.Folder; // Under Mono the Windows folder is "".
            ErrorScan scan;
            try { scan = Collectors.ReadErrors(7); }
            finally { Environment.CurrentDirectory = cwd; }

            Assert.Equal(7, scan.Days);
            // The three 1s are the Kernel-Power 41, disk 7 and Application Error 1000 events, one
            // in each of their categories.
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1, 0 }, ErrorScan.Categories.Keys.Select(k => scan.Counts[k]));
            // Important categories come first, newest first within them. The two-hour-old disk
            // error therefore leads the three-hour-old Kernel-Power one, and the one-hour-old
            // application error comes last. Levels 2 and 1 read as Error and Critical.
            var first = scan.Events[0];
            Assert.Equal(("System", "Error", "disk", 7, "storage", "Bad block."), (first.Log, first.Level, first.Provider, first.Id, first.Category, first.Message));
            Assert.Equal(new[] { "Critical", "Error" }, scan.Events.Skip(1).Select(e => e.Level));
            // Spaces around the message are trimmed.
            Assert.Equal("Faulting application.", scan.Events[2].Message);
            Assert.Equal("1.dmp", Assert.Single(scan.Minidumps).Name);
            Assert.Equal(3.1, scan.Stability);
        }

        [Fact]
        public void Events_are_categorized_deduplicated_and_important_first()
        {
            // Eight days back is outside the 7-day scan, so the disk 7 and WHEA 19 events dated
            // then count nowhere.
            var old = Now.AddDays(-8);
            new Machine(@"{}")
                .Write("System.xml", "<Events>" +
                    Event("System", 1, "BugCheck", 1001, 2, Now.AddMinutes(-10)) +
                    Event("System", 2, "Microsoft-Windows-WER-SystemErrorReporting", 1001, 2, Now.AddMinutes(-11)) +
                    Event("System", 3, "EventLog", 6008, 2, Now.AddMinutes(-12)) +
                    Event("System", 4, "Microsoft-Windows-WHEA-Logger", 17, 3, Now.AddMinutes(-13)) +
                    Event("System", 5, "Microsoft-Windows-WHEA-Logger", 18, 2, Now.AddMinutes(-14)) +
                    Event("System", 6, "iaStorAC", 9, 2, Now.AddMinutes(-15)) +
                    Event("System", 7, "Display", 4101, 2, Now.AddMinutes(-16)) +
                    Event("System", 8, "amdkmdag", 1, 1, Now.AddMinutes(-17)) +
                    Event("System", 9, "Display", 4102, 2, Now.AddMinutes(-18)) +
                    Event("System", 10, "Service Control Manager", 7000, 3, Now.AddMinutes(-19)) +
                    Event("System", 11, "disk", 7, 2, old) +
                    Event("System", 12, "Microsoft-Windows-WHEA-Logger", 19, 3, old) + "</Events>")
                .Write("Application.xml", "<Events>" +
                    Event("Application", 1, "Application Error", 1000, 2, Now.AddMinutes(-1)) +
                    Event("Application", 2, "Microsoft-Windows-Kernel-Power", 41, 4, Now.AddMinutes(-2)) + "</Events>");

            var scan = Collectors.ReadErrors(7);

            // Both WHEA events are counted once, though the level-3 one only comes from the WHEA query;
            // warnings and information of other providers and events older than the scan are left out.
            Assert.Equal(new[] { 2, 1, 2, 1, 2, 1, 1 }, ErrorScan.Categories.Keys.Select(k => scan.Counts[k]));
            // Ten of the fourteen events remain. The two old ones, the Service Control Manager
            // warning and the level-4 Kernel-Power event are dropped. The important ones run from
            // −10 to −17 minutes, followed by the application error at −1 minute and then the
            // system event.
            Assert.Equal(new[] { "bsod", "bsod", "power", "hardware", "hardware", "storage", "gpu", "gpu", "app", "system" },
                scan.Events.Select(e => e.Category));
            // Events[3] is the level-3 WHEA 17 event, read as Warning.
            Assert.Equal("Warning", scan.Events[3].Level);
        }
    }
}
