/*
 * Gives named OperatingSystem values for Windows releases, keyed by NT kernel major and minor
 * version, plus extension methods that compare OperatingSystem values by Version alone. Releases
 * that share a kernel, such as Windows 7 and Windows 2008 R2, hold equal versions and cannot be
 * told apart here. IsWindows looks only at the platform ID.
 */
using System;
using System.Linq;

namespace Tallavel.Common {
  // maps Windows versions to their NT kernel version
  // http://msdn.microsoft.com/en-us/library/ms724832(VS.85).aspx
  public static class OsVersion {
    public static bool IsWindows() {
      switch (Environment.OSVersion.Platform) {
        case PlatformID.Win32S:
        case PlatformID.Win32Windows:
        case PlatformID.Win32NT:
        case PlatformID.WinCE:
          return true;

        default:
          return false;
      }
    }

    public static OperatingSystem Windows2000 = new OperatingSystem(PlatformID.Win32NT, new Version(5, 0));
    public static OperatingSystem WindowsXp = new OperatingSystem(PlatformID.Win32NT, new Version(5, 1));

    public static OperatingSystem Windows2003   = new OperatingSystem(PlatformID.Win32NT, new Version(5, 2));
    public static OperatingSystem WindowsXp64   = new OperatingSystem(PlatformID.Win32NT, new Version(5, 2));

    public static OperatingSystem WindowsVista  = new OperatingSystem(PlatformID.Win32NT, new Version(6, 0));
    public static OperatingSystem Windows2008 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 0));

    public static OperatingSystem Windows7      = new OperatingSystem(PlatformID.Win32NT, new Version(6, 1));
    public static OperatingSystem Windows2008R2 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 1));


    /// <summary>
    /// Compares the full Version, so build and revision count, unlike Equals and In, which look
    /// only at major and minor.
    /// </summary>
    public static int CompareTo(this OperatingSystem self, OperatingSystem other) {
      return self.Version.CompareTo(other.Version);
    }

    public static bool AtLeast(this OperatingSystem self, OperatingSystem other) {
      // A 6.1 build passes AtLeast(WindowsVista), since 6.1.7601 >= 6.0.
      return self.Version >= other.Version;
    }

    /// <summary>
    /// Instance method lookup wins over extensions, so a.Equals(b) binds to object.Equals; this
    /// runs only when called as OsVersion.Equals(a, b).
    /// </summary>
    public static bool Equals(this OperatingSystem self, OperatingSystem other) {
      return self.Version.Major == other.Version.Major && self.Version.Minor == other.Version.Minor;
    }

    /// <summary>
    /// A null or empty list gives false; Windows 7 (6.1) is In(WindowsVista, Windows2008R2) because
    /// of the 6.1 entry.
    /// </summary>
    public static bool In(this OperatingSystem self, params OperatingSystem[] other) {
      if (other == null || other.Length == 0)
        return false;

      return other.Any(o => self.Version.Major == o.Version.Major && self.Version.Minor == o.Version.Minor);
    }
  }
}
