// Stand-in for the Windows service control manager (System.ServiceProcess), used off Windows only.
// Each service is a record: a file named after the service in the folder that WINHOST_SERVICES names
// (default <temp>/winhost-services), with key=value lines DisplayName, StartMode (Auto, Manual or Disabled),
// State (Stopped, Running, ...) and Commands (the custom commands the service received, in order).
// As on Windows, a controller reads Status once and keeps it until Refresh.
namespace System.ServiceProcess
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public enum ServiceStartMode { Boot, System, Automatic, Manual, Disabled }

    public class ServiceController : IDisposable
    {
        private readonly string _name;
        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            _name = name;
        }

        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("WINHOST_SERVICES") ?? Path.Combine(Path.GetTempPath(), "winhost-services"); }
        }

        public string DisplayName
        {
            get { return ReadRecord(RecordPath)["DisplayName"]; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                    _status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ReadRecord(RecordPath)["State"]);
                return _status.Value;
            }
        }

        public void Refresh()
        {
            _status = null;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                // This stub throws System.TimeoutException. The library throws
                // System.ServiceProcess.TimeoutException, a different type, so a catch clause
                // written for one misses the other.
                if (DateTime.UtcNow > end)
                    throw new TimeoutException(String.Format("Service {0} did not reach {1} in time.", _name, desiredStatus));
                Threading.Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        public void Start()
        {
            var record = ReadRecord(RecordPath);
            if (record["StartMode"] == ServiceStartMode.Disabled.ToString())
                throw new InvalidOperationException(String.Format("Cannot start service {0}: the service is disabled.", _name));
            if (record["State"] != ServiceControllerStatus.Stopped.ToString())
                throw new InvalidOperationException(String.Format("Cannot start service {0}: an instance is already running.", _name));
            // Moves straight to Running; on Windows, Start returns while the service may still be
            // StartPending.
            WriteRecord(record, "State", ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            // Likewise goes straight to Stopped, with no StopPending step.
            WriteRecord(RunningRecord("stop"), "State", ServiceControllerStatus.Stopped.ToString());
        }

        /// <summary>
        /// Any number is recorded here, while Windows accepts custom commands only from 128 to 255.
        /// </summary>
        public void ExecuteCommand(int command)
        {
            var record = RunningRecord("control");
            string commands;
            record.TryGetValue("Commands", out commands);
            WriteRecord(record, "Commands", String.IsNullOrEmpty(commands) ? command.ToString() : commands + " " + command);
        }

        private Dictionary<string, string> RunningRecord(string operation)
        {
            var record = ReadRecord(RecordPath);
            if (record["State"] != ServiceControllerStatus.Running.ToString())
                throw new InvalidOperationException(String.Format("Cannot {0} service {1}: the service has not been started.", operation, _name));
            return record;
        }

        /// <summary>
        /// As on Windows, a service is found by its name or by its display name.
        /// </summary>
        private string RecordPath
        {
            get
            {
                var path = Path.Combine(Folder, _name);
                if (!File.Exists(path) && Directory.Exists(Folder))
                    path = Directory.GetFiles(Folder).FirstOrDefault(f => ReadRecord(f)["DisplayName"] == _name);
                if (path == null || !File.Exists(path))
                    throw new InvalidOperationException(String.Format("Service {0} was not found on computer '.'.", _name));
                return path;
            }
        }

        internal static Dictionary<string, string> ReadRecord(string path)
        {
            return File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                       .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        }

        private void WriteRecord(Dictionary<string, string> record, string key, string value)
        {
            record[key] = value;
            File.WriteAllLines(RecordPath, record.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
