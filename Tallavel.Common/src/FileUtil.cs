using System;
using System.IO;
using System.Security.Cryptography;

namespace Tallavel.Common {
  public static class FileUtil {
    public static void Touch( string fullPath ) {
      // An existing file keeps its content; only its write time changes.
      if (File.Exists(fullPath))
        File.SetLastWriteTimeUtc(fullPath, DateTime.UtcNow);
      else
        File.Create(fullPath).Dispose();
    }

    /// <summary>
    /// Compare two files and return if the content, and thus md5 sum, is the same.
    /// </summary>
    public static bool Md5Compare(string firstPath, string secondPath) {
      return Md5Compare(new FileInfo(firstPath), new FileInfo(secondPath));
    }

    public static bool Md5Compare(FileInfo first, FileInfo second) {
      var md5 = new MD5CryptoServiceProvider();
      FileStream firstStream = null, secondStream = null;
      try {
        firstStream  = first.OpenRead();
        secondStream = second.OpenRead();
        // Both streams are hashed in full even when lengths differ, so cost grows with file size.
        // Comparing the hex strings is equivalent to comparing the hash bytes.
        return BitConverter.ToString(md5.ComputeHash(firstStream)) == BitConverter.ToString(md5.ComputeHash(secondStream));
      }
      finally {
        // Either OpenRead may throw, so each stream is closed only if it was actually opened.
        if (firstStream != null) firstStream.Close();
        if (secondStream != null) secondStream.Close();
        md5.Dispose();
      }
    }

    /// <summary>
    /// Try to find the given executable in the search path.
    /// </summary>
    public static FileInfo FindInPath(string exeName) {
      // A name that resolves relative to the current directory wins over any PATH entry.
      if (File.Exists(exeName))
        return new FileInfo(Path.GetFullPath(exeName));

      // If PATH is unset this is null and the Split below throws.
      var paths = Environment.GetEnvironmentVariable("PATH");
      // Empty segments from doubled or trailing separators combine to the bare name and are
      // checked against the current directory.
      foreach (var path in paths.Split(Path.PathSeparator)) {
        // A folder with spaces may stand in quotes.
        string fullPath = Path.Combine(path.Trim('"'), exeName);
        if (File.Exists(fullPath))
          return new FileInfo(fullPath);
      }
      // Null means not found; callers must check.
      return null;
    }
  }
}
