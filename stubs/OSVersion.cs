// Stand-in for the OSVersionExtension package (no package is served here): the members Main calls,
// with this machine's own values (the kernel version and /etc/os-release).
using System;
using System.IO;
using System.Linq;

namespace OSVersionExtension
{
    public class OSVersionInfo
    {
        public Version Version { get; internal set; }
    }

    public class Windows10Properties
    {
        public string DisplayVersion { get; internal set; }
        public string UBR { get; internal set; }
    }

    public static class OSVersion
    {
        public static OSVersionInfo GetOSVersion() => new OSVersionInfo { Version = Environment.OSVersion.Version };

        public static string GetOperatingSystem() => osRelease("PRETTY_NAME") ?? Environment.OSVersion.VersionString;

        /// <summary>
        /// Linux has no workstation or server edition: a machine with a graphical display counts as a workstation.
        /// </summary>
        public static bool IsWorkstation => Environment.GetEnvironmentVariable("DISPLAY") != null;

        public static bool IsServer => !IsWorkstation;

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        public static Windows10Properties MajorVersion10Properties() => new Windows10Properties { DisplayVersion = osRelease("VERSION_ID"), UBR = null };

        private static string osRelease(string key)
        {
            if (!File.Exists("/etc/os-release"))
                return null;
            return File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1).Trim('"')).FirstOrDefault();
        }
    }
}
