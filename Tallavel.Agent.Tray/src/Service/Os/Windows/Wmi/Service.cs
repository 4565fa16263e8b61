using System.Management;

namespace Tallavel.Agent.Service.Os.Windows.Wmi
{
    /// <summary>
    /// A Windows service as WMI's Win32_Service describes it.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// "Auto", "Manual" or "Disabled".
        /// </summary>
        public string StartMode { get; private set; }

        /// <summary>
        /// The first service that meets the WQL condition, or null when none does.
        /// </summary>
        public static Service GetOne(string where)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select StartMode from Win32_Service where " + where);
            foreach (var service in searcher.Get())
            {
                return new Service { StartMode = (string)service["StartMode"] };
            }
            return null;
        }
    }
}
