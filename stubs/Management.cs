// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): only the
// win32_processor class, with the processorID of each physical processor of this machine, built as
// Windows builds it (CPUID feature bits EDX, then the signature EAX) from /proc/cpuinfo.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
    }

    public class ManagementClass
    {
        private static readonly string[] edxFlags = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", "", "sep", "mtrr", "pge", "mca", "cmov", "pat", "pse36", "pn", "clflush", "", "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Returns a List here, where System.Management returns a ManagementObjectCollection; any
        /// class other than win32_processor throws NotSupportedException in this stub, while WMI
        /// also serves its other classes.
        /// </summary>
        public List<ManagementObject> GetInstances()
        {
            if (!path.Equals("win32_processor", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(path);
            var processors = new List<ManagementObject>();
            var blocks = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split('\n').Where(l => l.Contains(":")).GroupBy(l => l.Split(':')[0].Trim()).ToDictionary(g => g.Key, g => g.First().Split(new[] { ':' }, 2)[1].Trim()));
            foreach (var cpu in blocks.Where(b => b.ContainsKey("flags")).GroupBy(b => b.ContainsKey("physical id") ? b["physical id"] : "0").Select(g => g.First()))
            {
                int family = int.Parse(cpu["cpu family"]), model = int.Parse(cpu["model"]), stepping = int.Parse(cpu["stepping"]);
                uint eax = (uint)(stepping | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20);
                var flags = new HashSet<string>(cpu["flags"].Split(' '));
                uint edx = 0;
                for (int bit = 0; bit < edxFlags.Length; bit++)
                    if (flags.Contains(edxFlags[bit]))
                        edx |= 1u << bit;
                var processor = new ManagementObject();
                processor.Properties["processorID"] = new PropertyData { Value = edx.ToString("X8") + eax.ToString("X8") };
                processors.Add(processor);
            }
            return processors;
        }
    }
}
