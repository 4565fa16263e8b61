/*
 * Describes a registry location as a hive handle, a subkey path, an access-mode value and an
 * optional user SID, with getPath putting the SID in front of the path.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using Microsoft.Win32;

    public class RegistryPath
    {
        // hive
        public UIntPtr hive { get; set; }

        // path
        public String path { get; set; }

        // userSid
        public String userSid { get; set; }

        // accessMode
        public UInt32 accessMode { get; set; }

        public String getPath()
        {
            if (userSid == null)
            {
                return path;
            }

            // Example: userSid "S-1-5-18" and path "Software\X" give "S-1-5-18\Software\X".
            return userSid + "\\" + path;
        }

        public RegistryPath(UIntPtr hive, String path, UInt32 accessMode)
        {
            this.hive = hive;
            this.path = path;
            this.accessMode = accessMode;
        }

        public RegistryPath(UIntPtr hive, String path, UInt32 accessMode, String userSid)
        {
            this.hive = hive;
            this.path = path;
            this.userSid = userSid;
            this.accessMode = accessMode;
        }

        public override string ToString()
        {
            // userSid is left out; the hive prints as its numeric value.
            return hive + "|" + path + " (" + accessMode + ")";
        }
    }
}
