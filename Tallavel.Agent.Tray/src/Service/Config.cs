using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Tallavel.Agent.Service
{
    /// <summary>
    /// The agent's settings: the appSettings of agent.config in the install folder.
    /// </summary>
    public static class Config
    {
        public static string InstallDirectory
        {
            get { return Tallavel.Agent.Common.Project.Directory; }
        }

        public static string ConfigFile
        {
            get { return Path.Combine(InstallDirectory, "agent.config"); }
        }

        /// <summary>
        /// The server the agent reports to, from the Server and HttpsPort settings.
        /// </summary>
        public static Uri BaseUri
        {
            get { return new Uri(String.Format("https://{0}:{1}", ReadConfigValue("Server"), ReadConfigValue("HttpsPort"))); }
        }

        /// <summary>
        /// Null when the key, or the settings file, is missing.
        /// </summary>
        public static string ReadConfigValue(string key)
        {
            KeyValueConfigurationElement setting = OpenConfig().AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }

        public static void WriteConfigValues(IDictionary<string, string> values)
        {
            System.Configuration.Configuration config = OpenConfig();
            foreach (KeyValuePair<string, string> kv in values)
            {
                config.AppSettings.Settings.Remove(kv.Key);
                config.AppSettings.Settings.Add(kv.Key, kv.Value);
            }
            config.Save(ConfigurationSaveMode.Modified);
        }

        private static System.Configuration.Configuration OpenConfig()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = ConfigFile };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
