// Stands in for the OpenHardwareMonitor library: only the members that Program.cs calls, read
// from Linux's hardware-monitor interface (/sys/class/hwmon, or the folder that HWMON_ROOT names).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    // The order of the members is the order in which Computer lists the hardware.
    public enum HardwareType
    {
        Motherboard,
        CPU,
        GpuAti,
        GpuNvidia
    }

    public enum SensorType
    {
        Temperature
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
    }

    public class Computer
    {
        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public IHardware[] Hardware { get; private set; } = new IHardware[0];

        /// <summary>
        /// Lists each chip folder as one IHardware, and each of its temp&lt;N&gt;_input files
        /// (millidegrees Celsius) as one temperature sensor. A root that does not exist has no
        /// hardware; a reading that is not a number throws FormatException.
        /// </summary>
        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
            var found = new List<Chip>();
            if (Directory.Exists(root))
            {
                foreach (string folder in InNumberOrder(Directory.GetDirectories(root)))
                {
                    var chip = new Chip(TypeOf(File.ReadAllText(Path.Combine(folder, "name")).Trim()),
                        InNumberOrder(Directory.GetFiles(folder, "temp*_input")).Select(file => new Sensor(
                            int.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture) / 1000f)).ToArray());
                    if ((chip.HardwareType != HardwareType.CPU || CPUEnabled) && (!IsGpu(chip.HardwareType) || GPUEnabled))
                    {
                        found.Add(chip);
                    }
                }
            }
            // GPUs of both makers form one kind, in the order of their folders.
            Hardware = found.OrderBy(chip => IsGpu(chip.HardwareType) ? HardwareType.GpuAti : chip.HardwareType).ToArray();
        }

        public void Close()
        {
            Hardware = new IHardware[0];
        }

        static HardwareType TypeOf(string chipName)
        {
            switch (chipName)
            {
                case "amdgpu":
                case "radeon":
                    return HardwareType.GpuAti;
                case "nouveau":
                    return HardwareType.GpuNvidia;
                case "coretemp":
                case "k10temp":
                    return HardwareType.CPU;
                default:
                    return HardwareType.Motherboard;
            }
        }

        static bool IsGpu(HardwareType type)
        {
            return type >= HardwareType.GpuAti;
        }

        // hwmon2 comes before hwmon10, and temp2_input before temp10_input.
        static IEnumerable<string> InNumberOrder(string[] paths)
        {
            return paths.OrderBy(path => path.Length).ThenBy(path => path, StringComparer.Ordinal);
        }

        class Chip : IHardware
        {
            public Chip(HardwareType hardwareType, ISensor[] sensors)
            {
                HardwareType = hardwareType;
                Sensors = sensors;
            }

            public HardwareType HardwareType { get; }
            public ISensor[] Sensors { get; }
        }

        class Sensor : ISensor
        {
            public Sensor(float value)
            {
                Value = value;
            }

            public SensorType SensorType { get { return SensorType.Temperature; } }
            public float? Value { get; }
        }
    }
}
