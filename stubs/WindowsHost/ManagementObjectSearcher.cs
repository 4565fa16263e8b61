// Stand-in for WMI (System.Management), used off Windows only. It answers
// "select <properties or *> from Win32_Service|Win32_Process [where P = 'v' [and ...]]" (WQL quoting: \' and \\):
// Win32_Service from the ServiceController stand-in's records (Name, DisplayName, StartMode, State),
// Win32_Process from /proc (ProcessId, Name = the program's file name, CommandLine = its arguments joined by spaces).
// Every property is returned whatever the select list; strings compare without regard to case, as in WQL.
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;

    public class ManagementBaseObject : Dictionary<string, object>
    {
        public ManagementBaseObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*select\s+.+?\s+from\s+(?<class>\w+)(?:\s+where\s+(?<where>.*?))?\s*$",
                                                         RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"(?<name>\w+)\s*=\s*'(?<value>(?:\\.|[^'\\])*)'");
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            var query = Query.Match(_query);
            // An unparsable query gives ArgumentException in this stub, where WMI throws
            // ManagementException.
            if (!query.Success)
                throw new ArgumentException("Invalid query: " + _query);

            // Only "name = 'value'" equalities are taken from the where clause, and all of them
            // must hold; WQL's or and its other operators are not applied here.
            var conditions = Condition.Matches(query.Groups["where"].Value).Cast<Match>()
                                      .Select(m => new { Name = m.Groups["name"].Value, Value = Regex.Replace(m.Groups["value"].Value, @"\\(.)", "$1") })
                                      .ToList();
            var objects = query.Groups["class"].Value.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) ? Services()
                        : query.Groups["class"].Value.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase) ? Processes()
                        : null;
            if (objects == null)
                throw new ArgumentException("Invalid class: " + query.Groups["class"].Value);

            var found = new ManagementObjectCollection();
            // A condition on a property the class lacks throws KeyNotFoundException here, unlike
            // WMI, which rejects the query with ManagementException.
            found.AddRange(objects.Where(o => conditions.All(c => String.Equals(Convert.ToString(o[c.Name]), c.Value, StringComparison.OrdinalIgnoreCase))));
            return found;
        }

        private static IEnumerable<ManagementBaseObject> Services()
        {
            if (!Directory.Exists(ServiceController.Folder))
                yield break;

            foreach (var path in Directory.GetFiles(ServiceController.Folder))
            {
                var record = ServiceController.ReadRecord(path);
                yield return new ManagementBaseObject
                {
                    { "Name", Path.GetFileName(path) }, { "DisplayName", record["DisplayName"] },
                    { "StartMode", record["StartMode"] }, { "State", record["State"] }
                };
            }
        }

        private static IEnumerable<ManagementBaseObject> Processes()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                string[] args;
                if (!UInt32.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    args = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Split('\0');
                }
                catch (IOException)
                {
                    continue; // the process has exited
                }
                if (args[0].Length == 0)
                    continue; // a kernel thread
                yield return new ManagementBaseObject
                {
                    { "ProcessId", pid }, { "Name", Path.GetFileName(args[0]) }, { "CommandLine", String.Join(" ", args) }
                };
            }
        }
    }
}
