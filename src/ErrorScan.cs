/*
 * Holds the outcome of a scan of recent Windows logs and crash files. It combines a fixed table of
 * event categories with display titles and explanations, per-category counts, the matching events,
 * minidump files and an optional stability figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Prideto.Diagnostics
{
    /// <summary>One Windows event that matters (crash, unexpected power loss, disk error...).</summary>
    internal sealed class LogEvent
    {
        public DateTime Time;
        public string Log, Level, Provider, Category;
        public string Message;
        public int Id;
    }

    /// <summary>What we found in the recent Windows logs and crash folder.</summary>
    internal sealed class ErrorScan
    {
        // Category key -> display title and explanation.
        public static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>
        {
            { "bsod",     new[] { "Blue screens", "Windows crashed and restarted (BugCheck). Often drivers, RAM or overheating." } },
            { "power",    new[] { "Unexpected shutdowns", "Power was lost or the PC was forced off (Kernel-Power 41 / 6008)." } },
            { "hardware", new[] { "Hardware errors (WHEA)", "The CPU, memory or PCIe bus reported a hardware fault." } },
            { "storage",  new[] { "Disk errors", "Bad blocks, controller resets or file-system damage." } },
            { "gpu",      new[] { "Graphics driver resets", "The display driver stopped responding and recovered." } },
            { "app",      new[] { "App errors", "Programs that crashed or reported errors." } },
            { "system",   new[] { "Other system errors", "Services and drivers that logged an error." } },
        };

        /// <summary>
        /// Every category except "app" and "system" counts as important, including any key that is
        /// not in the table.
        /// </summary>
        public static bool IsImportant(string category) { return category != "app" && category != "system"; }

        public int Days;
        /// <summary>
        /// Starts with every category key at zero, so incrementing a known key needs no existence
        /// check.
        /// </summary>
        public Dictionary<string, int> Counts =
            Categories.Keys.ToDictionary(k => k, _ => 0);
        public List<LogEvent> Events = new List<LogEvent>();
        public List<FileInfo> Minidumps = new List<FileInfo>();
        /// <summary>
        /// Nullable, so an absent figure can be told apart from a real zero.
        /// </summary>
        public double? Stability;
    }
}
