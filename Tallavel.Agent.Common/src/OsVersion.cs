/*
 * Windows releases as OperatingSystem values, with extension methods that compare a system against
 * them by Version. CompareTo and AtLeast use the whole Version, while Equals and In look only at
 * the major and minor numbers, so entries with the same numbers, such as Windows7 and
 * Windows2008R2, count as equal.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Linq;

    public static class OsVersion
    {
        public static OperatingSystem Windows2000 = new OperatingSystem(PlatformID.Win32NT, new Version(5, 0));
        public static OperatingSystem WindowsXp = new OperatingSystem(PlatformID.Win32NT, new Version(5, 1));
        public static OperatingSystem Windows2003 = new OperatingSystem(PlatformID.Win32NT, new Version(5, 2));
        /// <summary>
        /// Same numbers as Windows2003, so no method here can tell them apart.
        /// </summary>
        public static OperatingSystem WindowsXp64 = new OperatingSystem(PlatformID.Win32NT, new Version(5, 2));
        public static OperatingSystem WindowsVista = new OperatingSystem(PlatformID.Win32NT, new Version(6, 0));
        public static OperatingSystem Windows2008 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 0));
        public static OperatingSystem Windows7 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 1));
        public static OperatingSystem Windows2008R2 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 1));

        public static int CompareTo(this OperatingSystem self, OperatingSystem other)
        {
            return self.Version.CompareTo(other.Version);
        }

        public static bool AtLeast(this OperatingSystem self, OperatingSystem other)
        {
            // Example: a system at 6.1.7601 compared with WindowsVista (6.0) is greater, so
            // AtLeast returns true.
            return self.Version.CompareTo(other.Version) >= 0;
        }

        /// <summary>
        /// Call it as OsVersion.Equals(a, b): for a.Equals(b) C# always picks the instance
        /// object.Equals, which compares references.
        /// </summary>
        public static bool Equals(this OperatingSystem self, OperatingSystem other)
        {
            return (self.Version.Major == other.Version.Major) && (self.Version.Minor == other.Version.Minor);
        }

        public static bool In(this OperatingSystem self, params OperatingSystem[] other)
        {
            // A null or empty list matches nothing.
            if ((other == null) || (other.Length == 0))
                return false;

            // Example: a 6.1 system is In(WindowsVista, Windows7) because it matches the 6.1
            // entry.
            return other.Any(o => (self.Version.Major == o.Version.Major) && (self.Version.Minor == o.Version.Minor));
        }
    }
}
