// Stand-in for System.Diagnostics.PerformanceCounter: the four counters that NodeInfo and Uptime read, from /proc.
// Mono's own class reads only "% Processor Time"; this one, compiled into each program as source, shadows it (CS0436).
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    internal sealed class PerformanceCounter : IDisposable
    {
        // "category|counter|instance", compared without case as Windows does
        private const string ProcessorTime = "processor|% processor time|_total";
        private const string AvailableMBytes = "memory|available mbytes|";
        private const string PagingFileUsage = "paging file|% usage|_total";
        private const string SystemUpTime = "system|system up time|";

        private readonly string counter;
        private long[] lastCpuSample;   // busy and total ticks of /proc/stat at the previous NextValue

        public PerformanceCounter(string categoryName, string counterName)
            : this(categoryName, counterName, "")
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            counter = (categoryName + "|" + counterName + "|" + instanceName).ToLowerInvariant();
            if (counter != ProcessorTime && counter != AvailableMBytes && counter != PagingFileUsage && counter != SystemUpTime)
            {
                throw new InvalidOperationException("Counter '" + counterName + "' (instance '" + instanceName
                    + "') does not exist in the category '" + categoryName + "'.");
            }
        }

        public float NextValue()
        {
            switch (counter)
            {
                case ProcessorTime:
                    return ProcessorBusyPercent();
                case AvailableMBytes:
                    return MemInfoKb("MemAvailable") / 1024;
                case PagingFileUsage:
                    long total = MemInfoKb("SwapTotal");
                    return total > 0 ? 100f * (total - MemInfoKb("SwapFree")) / total : 0f;
                default:
                    return float.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>% of the time not idle since the previous call, from the "cpu" line of /proc/stat; 0 on the first call.</summary>
        private float ProcessorBusyPercent()
        {
            // cpu  user nice system idle iowait irq softirq steal guest guest_nice (guest time is already in user and nice)
            long[] ticks = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            long total = ticks.Sum();
            long[] sample = { total - ticks[3] - ticks[4], total };
            long[] last = lastCpuSample;
            lastCpuSample = sample;
            if (last == null || sample[1] == last[1])
            {
                return 0f;
            }
            return 100f * (sample[0] - last[0]) / (sample[1] - last[1]);
        }

        private static long MemInfoKb(string key)
        {
            // "SwapTotal:       0 kB"
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":"));
            return long.Parse(line.Substring(key.Length + 1).Trim().Split(' ')[0]);
        }
    }
}
