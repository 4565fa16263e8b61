/*
 * Reads Windows registry data under HKLM by calling Advapi32 directly, so each call can pick the
 * 32-bit or 64-bit registry view through the AccessMode flags. Every native reader follows the
 * same steps: open a handle with RegOpenKeyEx, query or enumerate it, and close the handle in a
 * finally block once it is non-zero. GetValues depends on GetValueNamesAndTypes to learn each
 * value's name and kind before it reads the data. Single values and whole-key reads share a fixed
 * 1024-byte buffer. FindSoftwareRegistryEntry uses the managed Microsoft.Win32 API instead,
 * searching the uninstall keys listed in _regkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;

namespace Tallavel.Common
{
  public static class RegistryUtil
  {

    # region Private/unsafe methods

    /// <summary>
    /// The returned handle goes into phkResult. A non-zero return code means the open failed, and
    /// every caller then returns early.
    /// </summary>
    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegOpenKeyEx(
        UIntPtr hKey,
        string lpSubKey,
        uint ulOptions,
        int samDesired,
        out UIntPtr phkResult);

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegCloseKey(UIntPtr hKey);

    /// <summary>
    /// lpcbData is in/out: the caller passes in the buffer size and gets back the size of the
    /// stored value.
    /// </summary>
    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegQueryValueEx(
        UIntPtr hKey,
        string lpValueName,
        int lpReserved,
        ref uint lpType,
        byte[] lpData,
        ref uint lpcbData);

    /// <summary>
    /// lpcbName is declared out, so no name capacity is marshalled in through this parameter.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegEnumKeyEx(
      UIntPtr hKey,
      UInt32 dwIndex, 
      StringBuilder lpName, 
      out int lpcbName,
      int[] lpReserved,
      StringBuilder lpClass, 
      int[] lpcbClass,
      long[] lpftLastWriteTime);

    /// <summary>
    /// Only the sub-key and value counts are requested. Null arrays leave the other outputs
    /// unrequested.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegQueryInfoKey(
      UIntPtr hKey, 
      string lpClass, 
      int[] lpcbClass,
      UIntPtr lpReserved, 
      ref int lpcSubKeys, 
      int[] lpcbMaxSubKeyLen,  
      int[] lpcbMaxClassLen, 
      ref int lpcValues, 
      int[] lpcbMaxValueNameLen,
      int[] lpcbMaxValueLen, 
      int[] lpcbSecurityDescriptor, 
      int[] lpftLastWriteTime);

    /// <summary>
    /// lpData and lpcbData are passed as zero, so only each value's name and kind are fetched,
    /// never its data.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegEnumValue(
        UIntPtr hKey,      
        int dwIndex,
        StringBuilder lpValueName, 
        ref int lpcchValueName,
        IntPtr lpReserved, 
        ref RegistryValueKind lpType, 
        UIntPtr lpData,
        UIntPtr lpcbData);

    /// <summary>
    /// The native and Wow6432Node uninstall paths, searched in this order by
    /// FindSoftwareRegistryEntry.
    /// </summary>
    private static List<string> _regkeys = new List<string> {
      @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", 
      @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"};

    /// <summary>
    /// Return codes that GetValueNamesAndTypes compares against: MoreData still counts as a hit,
    /// and NoMoreEntries ends enumeration.
    /// </summary>
    private const int MoreData = 234;
    private const int NoMoreEntries = 259;
    /// <summary>
    /// Character capacity of the value-name buffer used in GetValueNamesAndTypes.
    /// </summary>
    private const int MaxKeyNameSize = 1024;

    /// <summary>
    /// Access-right bits that callers OR together into RegOpenKeyEx's samDesired. For example,
    /// QueryValue | Wow64Key32 gives 1 | 512 = 513.
    /// </summary>
    public enum AccessMode
    {
      EnumerateSubKeys = 8,
      QueryValue = 1,
      Wow64Key32 = 512,
      Wow64Key64 = 256
    }

    #endregion

    // Default registry hives (from http://pinvoke.net/default.aspx/ADVAPI32/RegOpenKeyEx.html)
    public static UIntPtr HKLM = new UIntPtr(0x80000002u);   
    public static UIntPtr HKCU = new UIntPtr(0x80000001u);

    # region Public simple methods for querying values of keys
    
    /// <summary>
    /// The overloads without a hive all read from HKLM. The 32 variants open the 32-bit view and
    /// the 64 variants open the 64-bit view.
    /// </summary>
    public static byte[] GetRegistryKey32(string keyName, string propertyName)
    {
      return GetRegistryKey32(HKLM, keyName, propertyName);
    }

    public static T GetRegistryKey32<T>(string keyName, string propertyName)
    {
      return GetRegistryKey32<T>(HKLM, keyName, propertyName);
    }

    public static T GetRegistryKey32<T>(UIntPtr hive, string keyName, string propertyName)
    {
      // The data is read as REG_SZ text and converted to T, such as string or int; the byte[]
      // overload gives the raw data.
      var data = GetRegistryKey(hive, keyName, AccessMode.Wow64Key32, propertyName);
      // A missing value passes null to Convert.ChangeType, which yields null for reference types
      // such as string. Trailing NULs from the stored terminator are trimmed before conversion.
      return (T) Convert.ChangeType(data == null ? null : GetString(data).TrimEnd('\0'), typeof(T));
    }

    public static byte[] GetRegistryKey32(UIntPtr hive, string keyName, string propertyName)
    {
      return GetRegistryKey(hive, keyName, AccessMode.Wow64Key32, propertyName);
    }

    public static byte[] GetRegistryKey64(string keyName, string propertyName)
    {
      return GetRegistryKey64(HKLM, keyName, propertyName);
    }

    public static T GetRegistryKey64<T>(string keyName, string propertyName)
    {
      return GetRegistryKey64<T>(HKLM, keyName, propertyName);
    }

    public static T GetRegistryKey64<T>(UIntPtr hive, string keyName, string propertyName)
    {
      var data = GetRegistryKey(hive, keyName, AccessMode.Wow64Key64, propertyName);
      return (T) Convert.ChangeType(data == null ? null : GetString(data).TrimEnd('\0'), typeof(T));
    }

    public static byte[] GetRegistryKey64(UIntPtr hive, string keyName, string propertyName)
    {
      return GetRegistryKey(hive, keyName, AccessMode.Wow64Key64, propertyName);
    }

    /// <summary>
    /// Opens with query rights in the requested view and reads a single value into a fixed
    /// 1024-byte buffer. Returns null when the key cannot be opened, the data is empty, or the value
    /// is larger than the buffer.
    /// </summary>
    private static byte[] GetRegistryKey(UIntPtr hive, string keyName, AccessMode accessMode, string propertyName)
    {
      // The handle starts at zero so the finally block closes it only after a successful open.
      UIntPtr hkey = UIntPtr.Zero;

      try
      {
        var rValue = RegOpenKeyEx(
          hive,
          keyName,
          0,
          (int) AccessMode.QueryValue | (int) accessMode,
          out hkey);

        if (rValue != 0)
        {
          return null;
        }

        uint dataType = 0u;
        uint pcbDataLength = 1024u;
        var bData = new byte[pcbDataLength];
        // The return code of the query is not checked; success is inferred from the length it
        // writes back.
        RegQueryValueEx(hkey, propertyName, 0, ref dataType, bData, ref pcbDataLength);

        // RegQueryValueEx rewrites pcbDataLength with the value's size. A value larger than the
        // buffer is not read.
        if (pcbDataLength == 0 || pcbDataLength > 1024)
        {
          return null;
        }

        // Copies only the stored bytes. For example, a 12-byte value gives a 12-byte array rather
        // than the whole 1024-byte buffer.
        var returnVal = new byte[pcbDataLength];
        Array.Copy(bData, returnVal, pcbDataLength);
        return returnVal;
      }
      finally
      {
        if (hkey != UIntPtr.Zero)
          RegCloseKey(hkey);
      }
    }

    #endregion

    /// <summary>
    /// Enumerates under HKLM in the 32-bit view unless a view is passed in.
    /// </summary>
    public static IEnumerable<string> GetSubKeyNames(string key)
    {
      return GetSubKeyNames(key, AccessMode.Wow64Key32);
    }

    public static IEnumerable<string> GetSubKeyNames(string key, AccessMode accessMode)
    {
      var hkey = UIntPtr.Zero;
      var results = new List<string>();
      try
      {
        // If the key cannot be opened, an empty list is returned rather than null.
        var rValue = RegOpenKeyEx(HKLM, key, 0, (int)AccessMode.QueryValue | (int)AccessMode.EnumerateSubKeys | (int)accessMode, out hkey);
        if (rValue != 0)
          return results;

        // The sub-key count is read once up front, and the loop below fetches the names by index
        // from 0 to count-1.
        var numberOfSubKeys = GetSubKeyCount(hkey);
        if (numberOfSubKeys > 0)
        {
          var buffer = new StringBuilder(256);
          for (UInt32 index = 0; index < numberOfSubKeys; index++)
          {
            // The buffer is reused across iterations, and its capacity is re-read before each
            // call.
            int len = buffer.Capacity;
            int response = RegEnumKeyEx(hkey, index, buffer, out len, null, null, null, null);
            // Any failure while enumerating aborts the whole listing with an exception. The handle
            // is still closed by the finally block.
            if (response != 0)
              throw new Exception("registry access error code " + response);

            results.Add(buffer.ToString());
          }
        }
      }
      finally
      {
        if (hkey != UIntPtr.Zero)
          RegCloseKey(hkey);
      }
      return results;
    }

    // RegistryValueKind
    // 0 	None 	No type (REG_NONE).
    // 1 	String 	A null-terminated string (REG_SZ).
    // 2 	ExpandString 	A null-terminated string that contains unexpanded references to environment variables (for example, "%PATH%") that are expanded when the value is retrieved (REG_EXPAND_SZ).
    // 3 	Binary 	Binary data in any form (REG_BINARY).
    // 4 	DWord 	A 32-bit number in little-endian format (REG_DWORD). This value is equivalent to Int32.
    // 5 	DWordLittleEndian 	A 32-bit number in little-endian format (REG_DWORD_LITTLE_ENDIAN).
    // 7 	DWordBigEndian 	A 32-bit number in big-endian format (REG_DWORD_BIG_ENDIAN).
    // 6 	Link 	A null-terminated Unicode string that contains the target path of a symbolic link that was created by calling the RegCreateKeyEx function with REG_OPTION_CREATE_LINK (REG_LINK).
    // 8 	MultiString 	A sequence of null-terminated strings, terminated by an empty string (\0) (REG_MULTI_SZ).
    // 9 	ResourceRequirementsList 	A device-driver resource list (REG_RESOURCE_REQUIREMENTS_LIST).
    // 10 	QWord 	A 64-bit number in little-endian format (REG_QWORD). This value is equivalent to Int64. 
    public static IEnumerable<string> GetValueNames(string key)
    {
      // Returns only the names, in the dictionary's key order.
      return GetValueNamesAndTypes(key).Keys;
    }

    public static Dictionary<string, RegistryValueKind> GetValueNamesAndTypes(string key)
    {
      return GetValueNamesAndTypes(key, AccessMode.Wow64Key32);
    }

    public static Dictionary<string, RegistryValueKind> GetValueNamesAndTypes(string key, AccessMode accessMode)
    {
      var hkey = UIntPtr.Zero;
      var results = new Dictionary<string, RegistryValueKind>();

      try
      {
        // Opening can fail for a missing key, which yields an empty dictionary.
        var rValue = RegOpenKeyEx(HKLM, key, 0, (int) AccessMode.QueryValue | (int) AccessMode.EnumerateSubKeys | (int) accessMode, out hkey);
        if (rValue != 0)
          return results;

        // There is no upper bound; indices run until RegEnumValue reports NoMoreEntries.
        for (var index = 0;; index++)
        {
          // A fresh buffer is made for each index, because the length passed by ref is overwritten
          // with the length of the previous name.
          var valueName = new StringBuilder(MaxKeyNameSize);
          var cchValueName = valueName.Capacity;  // Very important, because cchValueName is set by the RegEnumValue function
          var type = RegistryValueKind.Unknown;

          var response = RegEnumValue(hkey, index, valueName, ref cchValueName, IntPtr.Zero, ref type, UIntPtr.Zero, UIntPtr.Zero);
          
          // If data was available
          if (response == 0 || response == MoreData)
          {
            // Because results is a dictionary keyed by name, an indexer write keeps one entry per
            // name.
            results[valueName.ToString()] = type;
          }
          else if (response == NoMoreEntries)
          {
            break;  // exit loop
          }
          else
          {
            // Any other code throws, and the finally block still releases the handle.
            throw new Exception("registry error code " + response);
          }
        }
      }
      finally
      {
        if (hkey != UIntPtr.Zero)
          RegCloseKey(hkey);
      }

      return results;
    }

    public static Dictionary<string, string> GetValues(string key)
    {
      return GetValues(key, AccessMode.Wow64Key32);
    }

    /// <summary>
    /// Returns null, not an empty dictionary, when the second open fails. Values whose kind is not
    /// String, DWord or Binary, or whose data is empty or over 1024 bytes, are left out.
    /// </summary>
    public static Dictionary<string, string> GetValues(string key, AccessMode accessMode)
    {
      UIntPtr hkey = UIntPtr.Zero;
      Dictionary<string, string> results = new Dictionary<string, string>();

      try
      {
        // Names and kinds are collected first through a separate open and close of the same key,
        // and then data is read with a second handle.
        Dictionary<string, RegistryValueKind> names = GetValueNamesAndTypes(key, accessMode);
        uint rValue = RegOpenKeyEx(
          HKLM,
          key,
          0,
          (int)AccessMode.QueryValue | (int)AccessMode.EnumerateSubKeys | (int)accessMode,
          out hkey);
        if (rValue != 0)
          return null;

        foreach (KeyValuePair<string, RegistryValueKind> kv in names)
        {
          string valueName = kv.Key;
          RegistryValueKind type = kv.Value;

          uint dataType = 0; // stays as 0 if no data
          uint pcbDataLength = 1024u;
          byte[] bData = new byte[pcbDataLength];
          RegQueryValueEx(hkey, valueName, 0, ref dataType, bData, ref pcbDataLength);

          if (pcbDataLength > 0 && pcbDataLength <= 1024)
          {
            byte[] returnVal = new byte[pcbDataLength];
            Array.Copy(bData, returnVal, pcbDataLength);

            // String data is UTF-16, so every two bytes form one char. For example, 8 bytes become
            // 4 chars, and the trailing NUL is then trimmed.
            if (type == RegistryValueKind.String)
            {
              char[] chars = new char[returnVal.Length / sizeof(char)];
              System.Buffer.BlockCopy(returnVal, 0, chars, 0, returnVal.Length);
              results[valueName] = new String(chars).TrimEnd('\0');
            }
            else if (type == RegistryValueKind.DWord)
            {
              // Reads the first four bytes as a little-endian Int32. For example, 2A 00 00 00
              // becomes "42".
              results[valueName] = BitConverter.ToInt32(returnVal, 0).ToString();
            }
            else if (type == RegistryValueKind.Binary)
            {
              // Binary data is rendered as dash-separated hex pairs, for example "01-AB-FF".
              results[valueName] = BitConverter.ToString(returnVal);
            }
          }
        }
        return results;
      }
      finally
      {
        if (hkey != UIntPtr.Zero)
          RegCloseKey(hkey);
      }
    }

    /// <summary>
    /// Reinterprets the raw bytes as chars, two bytes per char, without stripping any terminator;
    /// callers trim it themselves.
    /// </summary>
    private static string GetString(byte[] bytes)
    {
      var chars = new char[bytes.Length / sizeof(char)];
      System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
      return new String(chars);
    }

    /// <summary>
    /// Returns the first uninstall entry whose DisplayName exactly equals displayName, comparing
    /// case-sensitively with ==. If nothing matches, it returns null.
    /// </summary>
    public static RegistryKey FindSoftwareRegistryEntry(string displayName)
    {
      foreach (string regkey in _regkeys)
      {
        // A missing uninstall path gives null, and that path is skipped.
        var uninstallKey = Registry.LocalMachine.OpenSubKey(regkey);
        try
        {
          if (uninstallKey == null)
          {
            continue;
          }

          string[] entries = uninstallKey.GetSubKeyNames();
          if (entries.Length == 0)
          {
            continue;
          }

          foreach (string keyname in entries)
          {
            // Each entry is opened writable. A non-matching entry is closed here, while a matching
            // one is returned open and the caller must dispose it.
            RegistryKey entry = uninstallKey.OpenSubKey(keyname, true);
            if (entry == null)
            {
            }
            else if (displayName == (string) entry.GetValue("DisplayName"))
            {
              return entry;
            }
            else
            {
              entry.Close();
            }
          }
        }
        finally
        {
          // The parent key is disposed on every path, including the early return of a match. The
          // returned child key is a separate handle.
          if (uninstallKey != null)
            uninstallKey.Dispose();
        }
      }

      return null;
    }

    /// <summary>
    /// Throws on a non-zero code. Only the sub-key count is returned; the value count is fetched
    /// but unused.
    /// </summary>
    static private int GetSubKeyCount(UIntPtr hkey)
    {
      int lpcSubKeys = 0;
      int lpcValues = 0;
      var response = RegQueryInfoKey(hkey, null, null, UIntPtr.Zero, ref lpcSubKeys, null, null, ref lpcValues, 
        null, null, null, null);
      if (response != 0)
        throw new Exception("registry error code " + response);
      return lpcSubKeys;
    }

  }
}
