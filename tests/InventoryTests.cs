/*
 * Checks that ReadInventory builds an Inventory from a WMI repository and a display-adapter
 * registry key. It covers placeholder text being blanked, byte sizes becoming gigabytes and DMTF
 * dates becoming local times. It also covers the registry overriding GPU memory and network
 * adapters being filtered and described.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Prideto.Diagnostics.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Placeholders sit beside real values, InstallDate is not in DMTF form, and the network
        /// list mixes connected, unplugged, USB and non-physical adapters.
        /// </summary>
        const string Wmi = @"{ ""root\\cimv2"": {
            ""Win32_ComputerSystem"": [ { ""Manufacturer"": ""System manufacturer"", ""Model"": ""Vostro 15"", ""TotalPhysicalMemory"": 16978944000 } ],
            ""Win32_ComputerSystemProduct"": [ { ""Version"": ""Acme O.E.M."" } ],
            ""Win32_BIOS"": [ { ""SerialNumber"": ""  To Be Filled By O.E.M. "", ""SMBIOSBIOSVersion"": ""1.2.3"", ""ReleaseDate"": ""20240311000000.000000+000"" } ],
            ""Win32_BaseBoard"": [ { ""Manufacturer"": ""Acme"", ""Product"": ""Default string"" } ],
            ""Win32_OperatingSystem"": [ { ""Caption"": ""Windows 11 Pro"", ""BuildNumber"": ""22631"", ""OSArchitecture"": ""64-bit"",
                ""InstallDate"": ""2023-09-05"", ""LastBootUpTime"": ""20261212081044.500000+060"" } ],
            ""Win32_Processor"": [ { ""Name"": ""Acme CPU"", ""NumberOfCores"": 8, ""NumberOfLogicalProcessors"": 16, ""MaxClockSpeed"": 3600 } ],
            ""Win32_VideoController"": [
                { ""Name"": ""Big GPU"", ""AdapterRAM"": 4293918720, ""CurrentHorizontalResolution"": 2560, ""CurrentVerticalResolution"": 1440, ""CurrentRefreshRate"": 144 },
                { ""Name"": ""Small GPU"", ""AdapterRAM"": 536870912, ""DriverDate"": ""20230622000000.000000-000"" } ],
            ""Win32_PhysicalMemory"": [
                { ""DeviceLocator"": ""A1"", ""Capacity"": 17179869184, ""Speed"": 5600, ""ConfiguredClockSpeed"": 4800, ""SMBIOSMemoryType"": 34 },
                { ""DeviceLocator"": ""B1"", ""Capacity"": 8589934592, ""SMBIOSMemoryType"": 0 } ],
            ""Win32_NetworkAdapter"": [
                { ""Name"": ""Fast"", ""PhysicalAdapter"": true, ""PNPDeviceID"": ""PCI\\VEN_1"", ""NetConnectionStatus"": 2, ""Speed"": 2500000000 },
                { ""Name"": ""Slow"", ""PhysicalAdapter"": true, ""PNPDeviceID"": ""PCI\\VEN_2"", ""NetConnectionStatus"": 2, ""Speed"": 1500000 },
                { ""Name"": ""Unplugged"", ""PhysicalAdapter"": true, ""PNPDeviceID"": ""PCI\\VEN_3"", ""NetConnectionStatus"": 7, ""Speed"": 1000000000 },
                { ""Name"": ""USB"", ""PhysicalAdapter"": true, ""PNPDeviceID"": ""USB\\VID_1"", ""NetConnectionStatus"": 2 },
                { ""Name"": ""VPN"", ""PhysicalAdapter"": false, ""PNPDeviceID"": ""PCI\\VEN_4"", ""NetConnectionStatus"": 2 } ] } }";

        [Fact]
        public void Inventory_is_read_from_the_machine()
        {
            new Machine(Wmi);
            // {4d36e968-e325-11ce-bfc1-08002be10318} is the display adapter device class. This
            // key's description equals "Big GPU" only when case is ignored, and its size is 12
            // GiB.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0001"))
            {
                k.SetValue("DriverDesc", "big gpu");
                k.SetValue("HardwareInformation.qwMemorySize", 12884901888L, RegistryValueKind.QWord);
            }

            var inv = Collectors.ReadInventory();

            Assert.Equal(Environment.MachineName, inv.ComputerName);
            // Only whole placeholder values are blanked: "Acme O.E.M." stays, while the padded "To
            // Be Filled By O.E.M." becomes empty.
            Assert.Equal(new[] { "", "Vostro 15", "Acme O.E.M.", "", "Acme", "" },
                new[] { inv.Manufacturer, inv.Model, inv.Family, inv.Serial, inv.BoardMaker, inv.BoardProduct });
            // 16978944000 bytes over 1024³ is 15.81, kept to one decimal.
            Assert.Equal(15.8, inv.TotalRamGB);
            Assert.Equal("1.2.3", inv.BiosVersion);
            Assert.Equal(new DateTime(2024, 3, 11, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), inv.BiosDate);
            Assert.Equal("Windows 11 Pro 22631 64-bit", $"{inv.OsName} {inv.OsBuild} {inv.OsArch}");
            // "2023-09-05" is not a DMTF date, so no install date is reported.
            Assert.Null(inv.OsInstalled);
            // +060 is sixty minutes ahead of UTC, so 08:10:44.5 there is 07:10:44.5 UTC, with
            // .500000 giving the 500 ms.
            Assert.Equal(new DateTime(2026, 12, 12, 7, 10, 44, 500, DateTimeKind.Utc).ToLocalTime(), inv.LastBoot);
            var cpu = Assert.Single(inv.Cpus);
            Assert.Equal(("Acme CPU", 8, 16, 3600), (cpu.Name, cpu.Cores, cpu.Threads, cpu.BaseMHz));

            // The registry's 64-bit size wins where its description names the adapter.
            Assert.Equal(new[] { 12.0, 0.5 }, inv.Gpus.Select(g => g.VramGB));
            // A GPU without resolution fields gets an empty string.
            Assert.Equal(new[] { "2560 x 1440 @ 144 Hz", "" }, inv.Gpus.Select(g => g.Resolution));
            // SMBIOS memory type 34 is DDR5 and type 0 gives an empty string; 17179869184 bytes is
            // 16 GiB.
            Assert.Equal(new[] { "DDR5", "" }, inv.Memory.Select(m => m.Type));
            Assert.Equal((16.0, 5600, 4800), (inv.Memory[0].SizeGB, inv.Memory[0].SpeedMTs, inv.Memory[0].ConfiguredMTs));
            // USB and the non-physical VPN are left out. 2500000000 b/s shows as 2.5 Gbps and
            // 1500000 as 1 Mbps. Status 7 reads as not connected, with no speed.
            Assert.Equal(new[] { "Fast (connected, 2.5 Gbps)", "Slow (connected, 1 Mbps)", "Unplugged (not connected)" }, inv.Network);
        }
    }
}
