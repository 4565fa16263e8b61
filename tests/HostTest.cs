/*
 * Sets up an isolated host for the test classes before any test runs: a temp folder named after
 * the process id, a Mono registry stored inside it, a services folder of plain-text records, and a
 * copy of /bin/sleep under a unique name. The static constructor sets its environment variables
 * before any test code runs, so processes started from the tests inherit them. Tests run one at a
 * time because they all share this state. The remaining helpers write fixture data, start and wait
 * for processes, build icons and capture log events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tallavel.Tests
{
    /// <summary>
    /// Gives the tests their own registry, service records and temp folder, and the helpers they share.
    /// </summary>
    public abstract class HostTest
    {
        /// <summary>
        /// The process id keeps concurrent test runs from sharing a folder.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "tallavel-tests-" + Process.GetCurrentProcess().Id);
        protected static readonly string Services = Path.Combine(Root, "services");
        protected const string SleeperName = "tallavel-test-sleeper";
        /// <summary>
        /// The sleeper is /bin/sleep under a unique name, so tests can find and stop it by name
        /// without touching other sleep processes.
        /// </summary>
        protected static readonly string SleeperPath = Path.Combine(Root, SleeperName);

        static HostTest()
        {
            // Mono keeps its registry under MONO_REGISTRY_PATH, so Registry calls in this process
            // write under Root rather than the user's own registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("WINHOST_SERVICES", Services);
            Directory.CreateDirectory(Services);
            // Overwriting lets the copy succeed even when a file already exists at that path.
            File.Copy("/bin/sleep", SleeperPath, true);
        }

        protected static string InstalledBuild
        {
            // Single throws unless exactly one InstallDirectory metadata entry is on the test
            // assembly.
            get { return typeof(HostTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "InstallDirectory").Value; }
        }

        protected static void RegisterService(string name, string displayName, string startMode, string state)
        {
            // The whole record is rewritten each time, so a later call replaces both the state and
            // the start mode; tests use this to change a service's state partway through.
            File.WriteAllLines(Path.Combine(Services, name), new[] { "DisplayName=" + displayName, "StartMode=" + startMode, "State=" + state });
        }

        protected static string ServiceRecord(string name)
        {
            return File.ReadAllText(Path.Combine(Services, name));
        }

        protected static void SetRegistryValue(string key, string name, object value)
        {
            // CreateSubKey opens the key if it exists and creates any missing parents, so repeated
            // calls overwrite values.
            using (var subKey = Registry.LocalMachine.CreateSubKey(key))
                subKey.SetValue(name, value);
        }

        protected static string TempFile(string content)
        {
            var path = Path.Combine(Root, Guid.NewGuid() + ".txt");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A copy of the install folder that a test may change, start programs from and delete.
        /// </summary>
        protected static string InstallCopy()
        {
            var copy = Path.Combine(Root, "install-" + Guid.NewGuid().ToString("N"));
            // Log folders are left out. Substring keeps the part of the path below the install
            // folder, leading separator included (for example /bin/a.dll), so appending it to the
            // copy rebuilds the same tree.
            foreach (var file in Directory.GetFiles(InstalledBuild, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/log/")))
            {
                var target = copy + file.Substring(InstalledBuild.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        protected static Process StartSleeper(string seconds)
        {
            return Process.Start(new ProcessStartInfo(SleeperPath, seconds) { UseShellExecute = false });
        }

        /// <summary>
        /// A program started the way the shell would start it, with the environment a person sets (README).
        /// </summary>
        protected static Process Run(string directory, string fileName, string arguments = "")
        {
            var start = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false, WorkingDirectory = directory, RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono resolve paths regardless of case, and TMPDIR sends the
            // program's temp files to Root. Output is redirected so tests can read what the
            // program prints.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TMPDIR"] = Root;
            return Process.Start(start);
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls up to 150 times at 100 ms, about 15 seconds, and stops early once the
            // condition holds. The final Assert evaluates it once more, so a timeout fails the
            // test.
            for (var i = 0; i < 150 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// A blank square icon of the given size.
        /// </summary>
        protected static void WriteIcon(string path, int size)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Worked example for size 24: each 1-bit mask row is padded to 32 bits,
                // (24+31)/32*4 = 4 bytes, and the image takes 40 + 24*24*4 + 4*24 = 2440 bytes.
                var maskRow = (size + 31) / 32 * 4;
                var imageSize = 40 + size * size * 4 + maskRow * size;
                // The icon header holds reserved, type 1 for an icon, and one image. The entry
                // then gives width, height, no palette, reserved, one plane, 32 bits per pixel,
                // the image size, and offset 22, which is the 6-byte header plus the 16-byte
                // entry.
                writer.Write(new short[] { 0, 1, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
                writer.Write(new byte[] { (byte)size, (byte)size, 0, 0 });
                writer.Write((short)1); writer.Write((short)32); writer.Write(imageSize); writer.Write(22);
                // The bitmap header gives its size of 40, the width, and twice the height because
                // the colour and mask rows are stacked, then one plane and 32 bits. The 24 zero
                // bytes fill its remaining six fields.
                writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
                writer.Write(new byte[24]);
                // Every colour byte is 0xFF and every mask bit is zero, so all pixels are shown.
                writer.Write(Enumerable.Repeat((byte)0xFF, size * size * 4).ToArray());
                writer.Write(new byte[maskRow * size]);
            }
        }

        protected static void KillTrays()
        {
            // Kills every process with the tray's name and waits up to five seconds for each one
            // to exit.
            foreach (var tray in Process.GetProcessesByName("Tallavel Agent App"))
            {
                tray.Kill();
                tray.WaitForExit(5000);
            }
        }

        protected static ILog TraceLog(out MemoryAppender memory)
        {
            memory = new MemoryAppender();
            // A new repository with a unique name keeps each caller's appender apart from earlier
            // ones, and lowering the root level to Trace lets trace events through.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, memory);
            ((Hierarchy)repository).Root.Level = Level.Trace;
            return LogManager.GetLogger(repository.Name, "trace");
        }
    }
}
