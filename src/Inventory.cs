/*
 * Plain data classes describing the machine: system, OS, board and BIOS details, plus lists of
 * CPUs, GPUs, memory modules, disks, volumes, network entries and batteries.
 */
using System;
using System.Collections.Generic;

namespace Prideto.Diagnostics
{
    /// <summary>Everything we show about the machine's hardware.</summary>
    internal sealed class Inventory
    {
        public string ComputerName, Manufacturer, Model, Family, Serial;
        public string OsName, OsBuild, OsArch;
        /// <summary>
        /// Nullable, so a date that was never filled in can be told apart from a real one.
        /// </summary>
        public DateTime? OsInstalled, LastBoot;
        public string BoardMaker, BoardProduct, BiosVersion;
        public DateTime? BiosDate;
        public double TotalRamGB;
        /// <summary>
        /// Every list starts empty, never null, so callers can add to it or loop over it straight
        /// away.
        /// </summary>
        public List<CpuInfo> Cpus = new List<CpuInfo>();
        public List<GpuInfo> Gpus = new List<GpuInfo>();
        public List<MemoryModule> Memory = new List<MemoryModule>();
        public List<DiskInfo> Disks = new List<DiskInfo>();
        public List<VolumeInfo> Volumes = new List<VolumeInfo>();
        public List<string> Network = new List<string>();
        public List<BatteryInfo> Batteries = new List<BatteryInfo>();
    }

    internal sealed class CpuInfo
    {
        public string Name;
        public int Cores, Threads, BaseMHz;
    }

    internal sealed class GpuInfo
    {
        public string Name, Driver, Resolution;
        public double VramGB;
        public DateTime? DriverDate;
    }

    internal sealed class MemoryModule
    {
        public string Slot, Type, Maker, Part;
        public double SizeGB;
        public int SpeedMTs, ConfiguredMTs;
    }

    internal sealed class VolumeInfo
    {
        public string Letter, Label;
        public double SizeGB, FreeGB;
    }

    internal sealed class DiskInfo
    {
        public string Name, Media, Bus, Health, Status, Serial;
        public double SizeGB;
        public int? TempC, TempMaxC, WearPct, PowerOnHours, ReadErrors, WriteErrors, Uncorrected;
    }

    internal sealed class BatteryInfo
    {
        public string Name, Maker, Serial, Chemistry;
        public double DesignMWh, FullMWh;          // milliwatt-hours: design vs. full charge
        public int? Cycles;
        /// <summary>
        /// Full-charge capacity as a percentage of design capacity, e.g. 42000 of 50000 mWh gives
        /// 84. It is null when the design capacity is zero or negative, which also avoids dividing
        /// by zero.
        /// </summary>
        public double? HealthPct { get { return DesignMWh > 0 ? FullMWh / DesignMWh * 100 : (double?)null; } }
    }
}
