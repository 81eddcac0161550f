/*
 * Checks that ReadInventory turns the machine's physical disk data and battery report into Disk
 * and Battery entries. It also checks that BatteryReportHtmlPath writes an HTML report only when a
 * battery report exists. Each test builds a new Machine from an empty WMI repository and writes
 * into it the one file it needs. A later Machine without that file gives the empty case.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Prideto.Diagnostics.Tests
{
    public class DiskAndBatteryTests
    {
        /// <summary>
        /// Main fills every field; Spare has zero design capacity and zero cycles, for the unknown
        /// cases.
        /// </summary>
        const string Report = @"<BatteryReport xmlns=""http://schemas.microsoft.com/battery/2012""><Batteries>
            <Battery><Id>Main</Id><Manufacturer>Acme</Manufacturer><SerialNumber>42</SerialNumber><Chemistry>LION</Chemistry>
              <DesignCapacity>50000</DesignCapacity><FullChargeCapacity>40000</FullChargeCapacity><CycleCount>317</CycleCount></Battery>
            <Battery><Id>Spare</Id><DesignCapacity>0</DesignCapacity><FullChargeCapacity>100</FullChargeCapacity><CycleCount>0</CycleCount></Battery>
            </Batteries></BatteryReport>";

        [Fact]
        public void Disks_come_from_the_physical_disk_script()
        {
            new Machine("{}").Write("disks.json", @"[
                { ""FriendlyName"": ""Fast SSD"", ""MediaType"": ""SSD"", ""BusType"": ""NVMe"", ""Size"": 512110190592, ""HealthStatus"": ""Healthy"",
                  ""OperationalStatus"": ""OK"", ""SerialNumber"": "" S1 "", ""StorageReliabilityCounter"": { ""Temperature"": 41, ""TemperatureMax"": 0,
                  ""Wear"": 4, ""PowerOnHours"": 2143, ""ReadErrorsTotal"": 1, ""WriteErrorsTotal"": 2, ""ReadErrorsUncorrected"": 3 } },
                { ""FriendlyName"": ""Old HDD"", ""MediaType"": ""HDD"", ""BusType"": ""SATA"", ""Size"": 1000204886016, ""HealthStatus"": ""Warning"",
                  ""OperationalStatus"": ""OK"" } ]");

            var disks = Collectors.ReadInventory().Disks;

            Assert.Equal(2, disks.Count);
            var ssd = disks[0];
            // 477.0 matches 512110190592 bytes over 1024³ (476.94) rounded to a whole number, and
            // the serial " S1 " comes back trimmed.
            Assert.Equal(("Fast SSD", "SSD", "NVMe", 477.0, "Healthy", "OK", "S1"), (ssd.Name, ssd.Media, ssd.Bus, ssd.SizeGB, ssd.Health, ssd.Status, ssd.Serial));
            // A 0 °C reading is no reading.
            Assert.Equal(new int?[] { 41, null, 4, 2143, 1, 2, 3 },
                new[] { ssd.TempC, ssd.TempMaxC, ssd.WearPct, ssd.PowerOnHours, ssd.ReadErrors, ssd.WriteErrors, ssd.Uncorrected });
            var hdd = disks[1];
            Assert.Equal(("Old HDD", "Warning"), (hdd.Name, hdd.Health));
            // A disk with no StorageReliabilityCounter gives null for all seven readings.
            Assert.Equal(new int?[7], new[] { hdd.TempC, hdd.TempMaxC, hdd.WearPct, hdd.PowerOnHours, hdd.ReadErrors, hdd.WriteErrors, hdd.Uncorrected });
        }

        [Fact]
        public void Batteries_come_from_the_battery_report()
        {
            new Machine("{}").Write("battery-report.xml", Report);

            var batteries = Collectors.ReadInventory().Batteries;

            Assert.Equal(2, batteries.Count);
            var b = batteries[0];
            Assert.Equal(("Main", "Acme", "42", "LION", 50000.0, 40000.0, 317), (b.Name, b.Maker, b.Serial, b.Chemistry, b.DesignMWh, b.FullMWh, b.Cycles));
            // 40000 full over 50000 design is 80 %.
            Assert.Equal(80, b.HealthPct);
            // A design capacity of 0 gives no health, and a cycle count of 0 is unknown.
            Assert.Null(batteries[1].HealthPct);
            Assert.Null(batteries[1].Cycles);

            // A machine without battery-report.xml yields no batteries at all, not one with empty
            // fields.
            new Machine("{}");
            Assert.Empty(Collectors.ReadInventory().Batteries);
        }

        [Fact]
        public void Battery_report_is_written_as_html_or_not_at_all()
        {
            var path = Path.Combine(Path.GetTempPath(), "PRIDETO-battery-report.html");
            // Deleting the file first means the checks below prove this run wrote it. With no
            // report, the path is null.
            File.Delete(path);
            new Machine("{}");
            Assert.Null(Collectors.BatteryReportHtmlPath());

            new Machine("{}").Write("battery-report.xml", Report);
            Assert.Equal(path, Collectors.BatteryReportHtmlPath());
            Assert.Contains("<td>Main</td><td>Acme</td>", File.ReadAllText(path));
        }
    }
}
