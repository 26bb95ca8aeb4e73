/*
 * Stand-in of LibreHardwareMonitorLib (not served by the registry): the CPU and memory sensors
 * the cart's hardware monitor reads, taken from Linux's /proc and /sys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Only Cpu and Memory exist in this stub; the library's HardwareType also has Motherboard,
    /// GPU, Storage, Network and other kinds.
    /// </summary>
    public enum HardwareType { Cpu, Memory }

    /// <summary>
    /// Only three kinds exist in this stub; the library's SensorType also has Voltage, Load, Fan,
    /// Power and more.
    /// </summary>
    public enum SensorType { Clock, Temperature, Data }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            if (IsCpuEnabled) Hardware.Add(new LinuxHardware(HardwareType.Cpu, ReadCpu));
            if (IsMemoryEnabled) Hardware.Add(new LinuxHardware(HardwareType.Memory, ReadMemory));
        }

        /// <summary>"Core #n" clocks in MHz from /proc/cpuinfo, "Core Max" and "Core Average" from the thermal zones.</summary>
        static IEnumerable<Sensor> ReadCpu()
        {
            var clocks = File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz")).Select(l => Number(l.Split(':')[1])).ToList();
            for (int i = 0; i < clocks.Count; i++) yield return new Sensor($"Core #{i + 1}", SensorType.Clock, clocks[i]);
            var temps = Directory.Exists("/sys/class/thermal")
                ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").Select(d => Path.Combine(d, "temp")).Where(File.Exists).Select(f => Number(File.ReadAllText(f)) / 1000).ToList()
                : new List<float>();
            yield return new Sensor("Core Max", SensorType.Temperature, temps.Count > 0 ? temps.Max() : null);
            yield return new Sensor("Core Average", SensorType.Temperature, temps.Count > 0 ? temps.Average() : null);
        }

        /// <summary>"Memory Used" and "Virtual Memory Used" in GB from /proc/meminfo.</summary>
        static IEnumerable<Sensor> ReadMemory()
        {
            var info = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(p => p[0], p => Number(p[1].Replace("kB", "")) / 1024 / 1024);
            yield return new Sensor("Memory Used", SensorType.Data, info["MemTotal"] - info["MemAvailable"]);
            yield return new Sensor("Virtual Memory Used", SensorType.Data, info["MemTotal"] + info["SwapTotal"] - info["MemAvailable"] - info["SwapFree"]);
        }

        static float Number(string text) => float.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }

    class LinuxHardware : IHardware
    {
        readonly Func<IEnumerable<Sensor>> read;

        public LinuxHardware(HardwareType type, Func<IEnumerable<Sensor>> read)
        {
            HardwareType = type;
            this.read = read;
        }

        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get; private set; } = Array.Empty<ISensor>();
        public void Update() => Sensors = read().ToArray();
    }

    record Sensor(string Name, SensorType SensorType, float? Value) : ISensor;
}
