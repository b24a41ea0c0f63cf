// Stand-in for System.Management (WMI): answers the WQL that NodeInfo, VirtualizationInfo and ProcessUtils send,
// from /proc, /sys and /etc/os-release. Mono does not implement WMI, so this file is compiled into each program
// as source. A property the host cannot give is null, a class the host has no instances of is an empty
// collection, and a class that is not served throws, as WMI does for an invalid class.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>Runs "select * from CLASS [where PROPERTY=VALUE]".</summary>
        public ManagementObjectCollection Get()
        {
            Match wql = Regex.Match(query, @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!wql.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }
            IEnumerable<ManagementObject> items = Instances(wql.Groups[1].Value);
            if (wql.Groups[2].Success)
            {
                string property = wql.Groups[2].Value, value = wql.Groups[3].Value;
                items = items.Where(item =>
                    String.Equals(Convert.ToString(item[property]), value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(items.ToList());
        }

        public void Dispose()
        {
        }

        private static IEnumerable<ManagementObject> Instances(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_operatingsystem": return OperatingSystem();
                case "win32_processor": return Processors();
                case "win32_computersystem": return ComputerSystem();
                case "win32_physicalmemory": return PhysicalMemory();
                case "win32_pagefileusage": return PageFiles();
                case "win32_videocontroller": return VideoControllers();
                case "win32_diskdrive": return DiskDrives();
                case "win32_process": return Processes();
                default: throw new ArgumentException("Invalid class \"" + wmiClass + "\"");
            }
        }

        private static IEnumerable<ManagementObject> OperatingSystem()
        {
            Dictionary<string, string> release = Fields(Read("/etc/os-release") ?? Read("/usr/lib/os-release"), '=');
            string caption = Field(release, "PRETTY_NAME") ?? Field(release, "NAME");
            // CSDVersion is the service pack, which Linux has no counterpart for.
            yield return new ManagementObject("Caption", caption, "CSDVersion", null);
        }

        private static IEnumerable<ManagementObject> Processors()
        {
            foreach (IGrouping<string, Cpu> package in Packages())
            {
                Cpu first = package.First();
                yield return new ManagementObject(
                    "AddressWidth", (ushort) (Environment.Is64BitOperatingSystem ? 64 : 32),
                    "Name", Field(first.Info, "model name"),
                    "Caption", ProcessorCaption(first.Info),
                    "MaxClockSpeed", MaxClockSpeed(first),
                    "NumberOfCores", (uint) package.Select(cpu => cpu.Core).Distinct().Count());
            }
        }

        private static IEnumerable<ManagementObject> ComputerSystem()
        {
            long? memTotal = MemInfoKb("MemTotal");
            yield return new ManagementObject(
                "NumberOfProcessors", (uint) Packages().Count,
                "TotalPhysicalMemory", memTotal.HasValue ? (ulong?) memTotal * 1024 : null);
        }

        /// <summary>Memory devices (SMBIOS type 17) that the kernel exposes, readable by root only.</summary>
        private static IEnumerable<ManagementObject> PhysicalMemory()
        {
            foreach (string entry in Entries("/sys/firmware/dmi/entries", "17-*"))
            {
                byte[] raw;
                try
                {
                    raw = File.ReadAllBytes(Path.Combine(entry, "raw"));
                }
                catch (Exception)
                {
                    continue;
                }
                int size = raw.Length >= 0x0E ? BitConverter.ToUInt16(raw, 0x0C) : 0;
                if (size == 0)
                {
                    continue;   // empty slot: WMI lists installed banks only
                }
                ulong? capacity = size == 0xFFFF ? (ulong?) null
                    : size == 0x7FFF && raw[1] >= 0x20 ? (ulong) (BitConverter.ToUInt32(raw, 0x1C) & 0x7FFFFFFF) << 20
                    : (size & 0x8000) != 0 ? (ulong) (size & 0x7FFF) << 10
                    : (ulong) size << 20;
                yield return new ManagementObject("Capacity", capacity);
            }
        }

        /// <summary>One object per swap area, sizes in MB.</summary>
        private static IEnumerable<ManagementObject> PageFiles()
        {
            foreach (string line in (Read("/proc/swaps") ?? "").Split('\n').Skip(1))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 4)
                {
                    yield return new ManagementObject(
                        "AllocatedBaseSize", (uint) (long.Parse(fields[2]) / 1024),
                        "CurrentUsage", (uint) (long.Parse(fields[3]) / 1024));
                }
            }
        }

        private static IEnumerable<ManagementObject> VideoControllers()
        {
            // card0, card1...; not their connectors (card0-HDMI-A-1)
            foreach (string card in Entries("/sys/class/drm", "card*").Where(path => !Path.GetFileName(path).Contains("-")))
            {
                string vram = Read(Path.Combine(card, "device/mem_info_vram_total"));   // amdgpu only
                yield return new ManagementObject(
                    "Caption", PciName(Read(Path.Combine(card, "device/vendor")), Read(Path.Combine(card, "device/device"))),
                    "AdapterRAM", vram == null ? null : (ulong?) ulong.Parse(vram));
            }
        }

        /// <summary>Disks backed by a device (not loop, zram, device-mapper), without CD-ROMs (SCSI type 5).</summary>
        private static IEnumerable<ManagementObject> DiskDrives()
        {
            foreach (string disk in Entries("/sys/block", "*"))
            {
                string device = Path.Combine(disk, "device");
                if (!Directory.Exists(device) || Read(Path.Combine(device, "type")) == "5")
                {
                    continue;
                }
                string vendor = Read(Path.Combine(device, "vendor"));
                if (vendor != null && vendor.StartsWith("0x"))
                {
                    vendor = PciName(vendor, null);   // virtio gives the vendor's PCI id, not its name
                }
                string model = Read(Path.Combine(device, "model"));
                yield return new ManagementObject("Caption", vendor == null ? model : model == null ? vendor : vendor + " " + model);
            }
        }

        private static IEnumerable<ManagementObject> Processes()
        {
            foreach (string dir in Entries("/proc", "*").Where(path => Path.GetFileName(path).All(Char.IsDigit)))
            {
                string stat = Read(Path.Combine(dir, "stat"));   // "pid (comm) state ppid ..."
                if (stat != null)
                {
                    string parent = stat.Substring(stat.LastIndexOf(')') + 1).Trim().Split(' ')[1];
                    yield return new ManagementObject("ProcessID", uint.Parse(Path.GetFileName(dir)), "ParentProcessID", uint.Parse(parent));
                }
            }
        }

        private sealed class Cpu
        {
            public string Number, Package, Core;
            public Dictionary<string, string> Info;
        }

        /// <summary>The online logical processors of /proc/cpuinfo grouped by physical package.</summary>
        private static List<IGrouping<string, Cpu>> Packages()
        {
            List<Cpu> cpus = new List<Cpu>();
            foreach (string block in Regex.Split(Read("/proc/cpuinfo") ?? "", @"\n\s*\n"))
            {
                Dictionary<string, string> info = Fields(block, ':');
                string number = Field(info, "processor");
                if (number == null)
                {
                    continue;
                }
                string topology = "/sys/devices/system/cpu/cpu" + number + "/topology/";
                cpus.Add(new Cpu
                {
                    Number = number,
                    Info = info,
                    Package = Read(topology + "physical_package_id") ?? Field(info, "physical id") ?? "0",
                    Core = Read(topology + "core_cpus_list") ?? Read(topology + "thread_siblings_list")
                        ?? Field(info, "core id") ?? number
                });
            }
            return cpus.GroupBy(cpu => cpu.Package).ToList();
        }

        /// <summary>
        /// As Windows writes it: "Intel64 Family 6 Model 85 Stepping 4", "ARMv8 (64-bit) Family 8 Model D0C Revision 301".
        /// </summary>
        private static string ProcessorCaption(Dictionary<string, string> info)
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            string family = Field(info, "cpu family"), model = Field(info, "model"), stepping = Field(info, "stepping");
            if (family != null && model != null && stepping != null)
            {
                string architecture = !is64 ? "x86" : Field(info, "vendor_id") == "GenuineIntel" ? "Intel64" : "AMD64";
                return architecture + " Family " + family + " Model " + model + " Stepping " + stepping;
            }
            string armArchitecture = Field(info, "CPU architecture"), part = Field(info, "CPU part");
            string variant = Field(info, "CPU variant"), revision = Field(info, "CPU revision");
            if (armArchitecture != null && part != null && variant != null && revision != null)
            {
                return "ARMv" + armArchitecture + (is64 ? " (64-bit)" : "") + " Family " + armArchitecture
                    + " Model " + Convert.ToInt32(part, 16).ToString("X")
                    + " Revision " + Convert.ToInt32(variant, 16).ToString("X") + int.Parse(revision).ToString("X2");
            }
            return null;
        }

        /// <summary>In MHz: the cpufreq maximum, else the clock /proc/cpuinfo reports.</summary>
        private static uint? MaxClockSpeed(Cpu cpu)
        {
            string maxKhz = Read("/sys/devices/system/cpu/cpu" + cpu.Number + "/cpufreq/cpuinfo_max_freq");
            if (maxKhz != null)
            {
                return (uint) (long.Parse(maxKhz) / 1000);
            }
            string mhz = Field(cpu.Info, "cpu MHz");
            return mhz == null ? null : (uint?) Math.Round(double.Parse(mhz, CultureInfo.InvariantCulture));
        }

        /// <summary>"Vendor Device" from the PCI id database, if the host has one; ids as sysfs writes them ("0x1af4").</summary>
        private static string PciName(string vendorId, string deviceId)
        {
            string database = new[] { "/usr/share/misc/pci.ids", "/usr/share/hwdata/pci.ids" }.FirstOrDefault(File.Exists);
            if (database == null || vendorId == null)
            {
                return null;
            }
            string vendor = vendorId.Replace("0x", "").ToLowerInvariant() + "  ";
            string device = deviceId == null ? null : "\t" + deviceId.Replace("0x", "").ToLowerInvariant() + "  ";
            string vendorName = null;
            foreach (string line in File.ReadLines(database))
            {
                if (vendorName == null)
                {
                    vendorName = line.StartsWith(vendor) ? line.Substring(vendor.Length).Trim() : null;
                }
                else if (device != null && line.StartsWith(device))
                {
                    return vendorName + " " + line.Substring(device.Length).Trim();
                }
                else if (line.Length > 0 && line[0] != '\t' && line[0] != '#')
                {
                    break;   // next vendor
                }
            }
            return vendorName;
        }

        private static long? MemInfoKb(string key)
        {
            string value = Field(Fields(Read("/proc/meminfo"), ':'), key);   // "24643228 kB"
            return value == null ? null : (long?) long.Parse(value.Split(' ')[0]);
        }

        /// <summary>"key SEPARATOR value" lines, values without surrounding quotes.</summary>
        private static Dictionary<string, string> Fields(string text, char separator)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                int at = line.IndexOf(separator);
                if (at > 0)
                {
                    fields[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim().Trim('"');
                }
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) && value.Length > 0 ? value : null;
        }

        private static IEnumerable<string> Entries(string directory, string pattern)
        {
            try
            {
                return Directory.GetFileSystemEntries(directory, pattern).OrderBy(path => path, StringComparer.Ordinal);
            }
            catch (Exception)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>A whole file, trimmed; null if it is empty or cannot be read (absent, gone, not permitted).</summary>
        private static string Read(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Takes property names and values in turn: ("Caption", "...", "CSDVersion", null).</summary>
        internal ManagementObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                properties[(string) namesAndValues[i]] = namesAndValues[i + 1];
            }
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return value;
            }
        }

        public void Dispose()
        {
            // A disposed object has released its properties
            properties.Clear();
        }
    }
}
