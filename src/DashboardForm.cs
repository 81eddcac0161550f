/*
 * Builds the diagnostics window and keeps it fed. The constructor lays out a top bar, two lists
 * and four charts. OnShown starts a one-second timer, reads inventory and errors on a worker
 * thread, and fills the lists back on the UI thread. Each tick reads one Sample and, while a
 * stress window is open, adds a GPU score and baseline. It then appends the sample to the one list
 * that every chart holds by reference and repaints the charts. The stress window lives in one
 * field that its own close event clears, so at most one runs at a time. Missing readings show as
 * "not reported" through one formatting helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Prideto.Diagnostics
{
    /// <summary>
    /// The main window: the machine's inventory and error scan, read once at start off the UI
    /// thread, the battery report and GPU stress buttons, and the live charts fed each second.
    /// </summary>
    internal sealed class DashboardForm : Form
    {
        internal readonly ListView InventoryList = NewList("Item", "Value");
        /// <summary>
        /// Holds one coloured row per error category, then the stability index, the minidumps and
        /// the events, in the order ShowErrors adds them.
        /// </summary>
        internal readonly ListView ErrorList = NewList("Category", "Count", "Details");
        readonly Button _batteryButton = NewButton("Battery report");
        internal readonly Button StressButton = NewButton("GPU stress");
        readonly Label _status = NewLabel();
        readonly Label _stressStatus = NewLabel();
        /// <summary>One log of readings, shared by every chart.</summary>
        internal readonly List<Sample> Samples = new List<Sample>();
        /// <summary>
        /// The open stress window, or null. StartStress sets it and the window's own FormClosed
        /// handler clears it, and LogSample only scores while it is set.
        /// </summary>
        internal GpuStressForm Stress;
        /// <summary>
        /// Score of the current stress run's first whole second. It stays null until then and is
        /// reset to null for each new run.
        /// </summary>
        double? _baseline;
        readonly List<Chart> _charts = new List<Chart>();
        /// <summary>
        /// A Windows Forms timer, so each Tick runs on the UI thread and LogSample can touch
        /// Samples and the labels without locking.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 1000 };

        /// <summary>
        /// Nothing is read here and the timer is only wired, not started. The bar row sizes to its
        /// content, and the rest splits 60/40 between the lists (45/55 across) and the charts.
        /// </summary>
        public DashboardForm()
        {
            Text = "Diagnostics";
            ClientSize = new Size(1200, 780);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            _status.Text = "Reading this PC...";

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6) };
            bar.Controls.Add(new Label { Text = "Diagnostics", AutoSize = true, ForeColor = Theme.Brand,
                Font = new Font(Font.FontFamily, 14f, FontStyle.Bold), Margin = new Padding(0, 2, 12, 0) });
            bar.Controls.AddRange(new Control[] { _batteryButton, StressButton, _stressStatus, _status });
            _batteryButton.Click += (s, e) => ShowBatteryReport();
            StressButton.Click += (s, e) => StartStress();

            var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            lists.Controls.Add(InventoryList, 0, 0);
            lists.Controls.Add(ErrorList, 1, 0);

            var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            // Each chart gets a unit, the text passed as Empty, a Max of 100 or 1000, and series
            // whose Value picks one field of each Sample. The temperature and score charts draw
            // two series each.
            AddChart(charts, "°C", "No temperature sensor reports here", 100,
                new ChartSeries { Label = "CPU °C", Color = Theme.CpuTemp, Value = s => s.CpuTemp },
                new ChartSeries { Label = "GPU °C", Color = Theme.GpuTemp, Value = s => s.GpuTemp });
            AddChart(charts, "%", "No CPU load reading", 100,
                new ChartSeries { Label = "CPU load %", Color = Theme.Load, Value = s => s.CpuLoad });
            AddChart(charts, "", "No CPU clock reading", 1000,
                new ChartSeries { Label = "CPU clock MHz", Color = Theme.Clock, Value = s => s.CpuClock });
            AddChart(charts, "", "Press GPU stress for a score", 100,
                new ChartSeries { Label = "GPU score", Color = Theme.Score, Value = s => s.Score },
                new ChartSeries { Label = "Baseline", Color = Theme.Muted, Value = s => s.Baseline });

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            layout.Controls.Add(bar, 0, 0);
            layout.Controls.Add(lists, 0, 1);
            layout.Controls.Add(charts, 0, 2);
            Controls.Add(layout);

            _timer.Tick += (s, e) => LogSample();
        }

        /// <summary>
        /// The timer starts first so the charts fill while the slow read runs. The await resumes on
        /// the UI thread through the Windows Forms synchronization context, which ShowInventory and
        /// ShowErrors need to touch the lists. It also ensures inv and scan are assigned before
        /// they are read.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
            Inventory inv = null;
            ErrorScan scan = null;
            // WMI, PowerShell and the event log take seconds on Windows.
            await Task.Run(() => { inv = Collectors.ReadInventory(); scan = Collectors.ReadErrors(7); });
            ShowInventory(inv);
            ShowErrors(scan);
            _status.Text = "";
        }

        /// <summary>
        /// Stops the timer first so no tick reads or repaints after the window closes, then closes
        /// any open stress window with it.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            Stress?.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Adds one row per fact, then one row per CPU, GPU, memory module, volume, network line,
        /// disk and battery, in that order. An empty collection adds no rows. Null dates and
        /// readings go through Date and Or, so they print as "not reported" instead of leaving a
        /// gap.
        /// </summary>
        void ShowInventory(Inventory inv)
        {
            void Row(string item, string value) => Add(InventoryList, Theme.Text, item, value);
            Row("Computer", inv.ComputerName);
            Row("Maker and model", $"{inv.Manufacturer} {inv.Model} {inv.Family}");
            Row("Serial number", inv.Serial);
            Row("BIOS", $"{inv.BiosVersion}, {Date(inv.BiosDate)}");
            Row("Board", $"{inv.BoardMaker} {inv.BoardProduct}");
            Row("Windows", $"{inv.OsName} {inv.OsArch}, build {inv.OsBuild}");
            Row("Installed", Date(inv.OsInstalled));
            Row("Last boot", Date(inv.LastBoot));
            Row("Memory", $"{inv.TotalRamGB} GB");
            foreach (var c in inv.Cpus)
                Row("CPU", $"{c.Name}, {c.Cores} cores, {c.Threads} threads, {c.BaseMHz} MHz");
            foreach (var g in inv.Gpus)
                Row("GPU", $"{g.Name}, {g.VramGB} GB, driver {g.Driver} of {Date(g.DriverDate)}, {g.Resolution}");
            foreach (var m in inv.Memory)
                Row("Memory " + m.Slot, $"{m.SizeGB} GB {m.Type} {m.SpeedMTs} MT/s, runs at {m.ConfiguredMTs} MT/s, {m.Maker} {m.Part}");
            foreach (var v in inv.Volumes)
                Row("Volume " + v.Letter, $"{v.Label} {v.FreeGB} GB free of {v.SizeGB} GB");
            foreach (var n in inv.Network)
                Row("Network", n);
            // Or fills each reading into its format only when present: a TempC of 41 gives "41
            // °C", a null one "not reported".
            foreach (var d in inv.Disks)
                Row("Disk " + d.Name, $"{d.Media} {d.Bus} {d.SizeGB} GB, serial {d.Serial}, {d.Health} / {d.Status}, " +
                    $"temperature {Or(d.TempC, "{0} °C")} (max {Or(d.TempMaxC, "{0} °C")}), wear {Or(d.WearPct, "{0} %")}, " +
                    $"{Or(d.PowerOnHours, "{0} h")} powered on, errors: read {Or(d.ReadErrors)}, write {Or(d.WriteErrors)}, " +
                    $"uncorrected {Or(d.Uncorrected)}");
            // HealthPct uses {0:0}, so it prints as a whole percent; 80 gives "80 %".
            foreach (var b in inv.Batteries)
                Row("Battery " + b.Name, $"{b.Maker} {b.Chemistry}, serial {b.Serial}, design {b.DesignMWh} mWh, " +
                    $"full {b.FullMWh} mWh, health {Or(b.HealthPct, "{0:0} %")}, cycles {Or(b.Cycles)}");
        }

        /// <summary>
        /// Counts must hold every key of Categories, or the lookup throws. Each category's Value
        /// supplies the row title first and the details second. The row colour is Ok for a count of
        /// 0, Bad for a nonzero count in a category IsImportant accepts, and Warn otherwise.
        /// </summary>
        void ShowErrors(ErrorScan scan)
        {
            foreach (var c in ErrorScan.Categories)
            {
                var count = scan.Counts[c.Key];
                var level = count == 0 ? Level.Ok : ErrorScan.IsImportant(c.Key) ? Level.Bad : Level.Warn;
                Add(ErrorList, level == Level.Ok ? Theme.Ok : level == Level.Warn ? Theme.Warn : Theme.Bad,
                    c.Value[0], count.ToString(), c.Value[1]);
            }
            // A null index shows "not reported"; 3.1 shows "3.1 of 10".
            Add(ErrorList, Theme.Text, "Stability index", Or(scan.Stability, "{0} of 10"), $"Last {scan.Days} days");
            Add(ErrorList, Theme.Text, "Minidumps", scan.Minidumps.Count.ToString(), "Crash dumps Windows saved");
            // Each dump gets an indented, muted row under the count, with its last write time and
            // full path.
            foreach (var f in scan.Minidumps)
                Add(ErrorList, Theme.Muted, "  " + f.Name, f.LastWriteTime.ToString("g"), f.FullName);
            foreach (var ev in scan.Events)
                Add(ErrorList, Theme.Text, $"{ev.Time:g} {ev.Level}", $"{ev.Provider} {ev.Id}", ev.Message);
        }

        /// <summary>
        /// A null path means no battery was found. Process.Start opens the file with its associated
        /// program; when that throws Win32Exception, the saved path is shown instead.
        /// </summary>
        void ShowBatteryReport()
        {
            var path = Collectors.BatteryReportHtmlPath();
            if (path == null) { _status.Text = "No battery report was produced: this PC reports no battery."; return; }
            try { Process.Start(path); _status.Text = "Battery report opened."; }
            catch (Win32Exception) { _status.Text = "Battery report saved at " + path; }
        }

        /// <summary>
        /// A second click only brings the open window forward. A new window clears the baseline so
        /// the new run measures its own. Once the window closes, Stress is null again, which stops
        /// scoring and lets the next click open a fresh window.
        /// </summary>
        void StartStress()
        {
            if (Stress != null) { Stress.Activate(); return; }
            Stress = new GpuStressForm();
            _baseline = null;
            Stress.FormClosed += (s, e) => Stress = null;
            Stress.Show();
        }

        /// <summary>
        /// Runs once per timer tick; Score and Baseline are only set while a stress window is open.
        /// </summary>
        void LogSample()
        {
            var sample = Collectors.ReadSample();
            if (Stress != null)
            {
                // The score is the frames TakeFrames reports times Stress.Passes. The baseline
                // test below looks at the previous sample because the first tick of a run may
                // cover only part of a second. If the window opens 0.4 s before a tick, that
                // tick's score is skipped and the next becomes the baseline. A null previous score
                // compares as false.
                sample.Score = Stress.TakeFrames() * Stress.Passes;
                // The run's first score over a whole second of drawing is its baseline, so a drop
                // under heat shows against it.
                if (_baseline == null && Samples.LastOrDefault()?.Score > 0) _baseline = sample.Score;
                sample.Baseline = _baseline;
                // Shows the stress window's error text when it has one, else the renderer it draws
                // with.
                _stressStatus.Text = Stress.Error ?? "GPU stress on " + Stress.Renderer;
            }
            // Every chart holds this same list, so one Add feeds them all, and Invalidate makes
            // each repaint with the new sample.
            Samples.Add(sample);
            foreach (var c in _charts) c.Invalidate();
        }

        /// <summary>
        /// Each call adds a 25 % column, so the four charts share the row evenly. Each chart
        /// receives the Samples reference itself.
        /// </summary>
        void AddChart(TableLayoutPanel panel, string unit, string empty, double max, params ChartSeries[] series)
        {
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var chart = new Chart { Samples = Samples, Unit = unit, Empty = empty, Max = max, Dock = DockStyle.Fill };
            chart.Series.AddRange(series);
            _charts.Add(chart);
            panel.Controls.Add(chart);
        }

        static string Date(DateTime? d) => Or(d, "{0:d}");

        /// <summary>
        /// Null becomes "not reported"; anything else is placed into format. Date uses this with
        /// {0:d}, the current culture's short date.
        /// </summary>
        static string Or(object value, string format = "{0}") => value == null ? "not reported" : string.Format(format, value);

        static void Add(ListView list, Color color, params string[] cells)
        {
            list.Items.Add(new ListViewItem(cells) { ForeColor = color });
        }

        /// <summary>
        /// Detail view with one column per name; the last column is 520 pixels wide and the rest
        /// 160.
        /// </summary>
        static ListView NewList(params string[] columns)
        {
            var list = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true, BackColor = Theme.Surface, ForeColor = Theme.Text };
            foreach (var c in columns) list.Columns.Add(c, c == columns.Last() ? 520 : 160);
            return list;
        }

        static Label NewLabel()
        {
            return new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 10, 0, 0) };
        }

        static Button NewButton(string text)
        {
            return new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Theme.Brand, ForeColor = Color.White };
        }
    }
}
