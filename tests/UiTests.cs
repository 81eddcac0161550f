/*
 * Runs the program's windows under an X display, pumping the WinForms message loop between checks.
 * Each test shows a form, pumps for a bounded time, then asserts on state the form exposes. The
 * dashboard test first writes a machine folder of WMI readings and exported events for the stubs
 * to serve.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Prideto.Diagnostics.Tests.Machine;

namespace Prideto.Diagnostics.Tests
{
    /// <summary>The windows, shown under an X display as the program shows them.</summary>
    public class UiTests
    {
        /// <summary>
        /// Calls DoEvents every 20 ms until the time runs out or until returns true; a null until
        /// waits the full time.
        /// </summary>
        static void Pump(double seconds, Func<bool> until = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds && !(until?.Invoke() ?? false)) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        [Fact]
        public void Gpu_stress_renders_until_closed()
        {
            var form = new GpuStressForm();
            form.Show();
            Pump(3);
            Assert.Null(form.Error);
            Assert.StartsWith("llvmpipe", form.Renderer);
            Assert.True(form.TakeFrames() > 0);

            // The first TakeFrames after closing drains frames counted before the close, so the
            // later zero shows rendering stopped.
            form.Close();
            form.TakeFrames();
            Pump(1);
            Assert.Equal(0, form.TakeFrames());
        }

        [Fact]
        public void Dashboard_shows_the_machine_and_charts_its_readings()
        {
            new Machine(@"{ ""root\\cimv2"": {
                    ""Win32_ComputerSystem"": [ { ""Model"": ""Vostro 15"" } ],
                    ""Win32_Processor"": [ { ""LoadPercentage"": 20, ""CurrentClockSpeed"": 2000 }, { ""LoadPercentage"": 31, ""CurrentClockSpeed"": 3000 } ] },
                ""root\\wmi"": { ""MSAcpi_ThermalZoneTemperature"": [ { ""CurrentTemperature"": 3232 }, { ""CurrentTemperature"": 3132 } ] } }")
                .Write("System.xml", Event("System", 1, "disk", 7, 2, DateTime.Now.AddHours(-1)))
                .Write("Application.xml", Event("Application", 1, "Application Error", 1000, 2, DateTime.Now.AddHours(-1)));
            var form = new DashboardForm();
            form.Show();
            // Waits up to ten seconds for both error rows and a first sample.
            Pump(10, () => form.ErrorList.Items.Count > 0 && form.Samples.Count > 0);

            Assert.Contains(form.InventoryList.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text.Contains("Vostro 15"));
            // Keys the first ErrorScan.Categories.Count rows by their name.
            var rows = form.ErrorList.Items.Cast<ListViewItem>().Take(ErrorScan.Categories.Count).ToDictionary(i => i.Text);
            Assert.Equal(("1", Theme.Bad), (rows["Disk errors"].SubItems[1].Text, rows["Disk errors"].ForeColor));
            Assert.Equal(("1", Theme.Warn), (rows["App errors"].SubItems[1].Text, rows["App errors"].ForeColor));
            Assert.Equal(("0", Theme.Ok), (rows["Blue screens"].SubItems[1].Text, rows["Blue screens"].ForeColor));
            var sample = form.Samples[0];
            // The hotter zone wins: 3232 tenths of a kelvin is 323.2 K, minus 273.15 gives 50.05.
            Assert.Equal(50.05, sample.CpuTemp.Value, 2);
            // Averages over both processors: (20+31)/2 is 25.5 and (2000+3000)/2 is 2500.
            Assert.Equal((25.5, 2500.0), (sample.CpuLoad, sample.CpuClock));
            Assert.Null(sample.GpuTemp);
            Assert.Null(sample.Score);

            form.StressButton.PerformClick();
            var stress = form.Stress;
            Pump(5);
            // Samples taken before the stress run have no baseline.
            var run = form.Samples.SkipWhile(s => s.Baseline == null).ToList();
            Assert.NotEmpty(run);
            Assert.All(run, s => Assert.Equal(run[0].Score, s.Baseline));
            Assert.True(run[0].Score > 0);
            stress.Close();
            // After the stress window closes, the next sample carries no score.
            var count = form.Samples.Count;
            Pump(2, () => form.Samples.Count > count);
            Assert.Null(form.Samples.Last().Score);
            form.Close();
        }
    }
}
