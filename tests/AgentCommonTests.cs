/*
 * Tests the Tallavel.Agent.Common helpers one behavior per test, mostly by asserting results on
 * small fixed inputs. The process test needs a Unix-like host, since it writes a shell script,
 * marks it executable with chmod and reads back the output of id -un. The service test must call
 * Refresh to see new states, because ServiceController keeps the status it has read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using log4net.Appender;
using log4net.Core;
using Tallavel.Agent.Common;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// Tallavel.Agent.Common, one test a purpose.
    /// </summary>
    public class AgentCommonTests : HostTest
    {
        [Fact]
        public void DictionaryHelpersReadMergeAndEnumerateLazily()
        {
            // Port is present but empty, so ContainsPopulatedKey must tell an empty value from a
            // filled one; ValueOrNull gives null for a missing key rather than throwing.
            var settings = new Dictionary<string, string> { { "Server", "localhost" }, { "Port", "" } };
            Assert.True(settings.ContainsPopulatedKey("Server"));
            Assert.False(settings.ContainsPopulatedKey("Port"));
            Assert.Null(settings.ValueOrNull("Missing"));

            // Server ends as "b", from the last dictionary, and Port as "443"; the null argument
            // in the middle must be passed over without an exception.
            settings.Merge(new Dictionary<string, string> { { "Server", "a" } }, null, new Dictionary<string, string> { { "Server", "b" }, { "Port", "443" } });
            Assert.Equal("b", settings["Server"]);
            Assert.Equal("443", settings["Port"]);

            var seen = new List<int>();
            // ForEach must be lazy: seen stays empty until Count enumerates, and then holds 1 and
            // 2 in order.
            var each = new[] { 1, 2 }.ForEach(seen.Add);
            Assert.Empty(seen);
            Assert.Equal(2, each.Count());
            Assert.Equal(new[] { 1, 2 }, seen);
        }

        [Fact]
        public void Md5CompareMatchesEqualContentOnly()
        {
            var first = TempFile("agent");
            Assert.True(FileUtil.Md5Compare(first, TempFile("agent")));
            Assert.False(FileUtil.Md5Compare(new FileInfo(first), new FileInfo(TempFile("agent2"))));
        }

        [Fact]
        public void FuzzyComparerMatchesWholeLeadingWords()
        {
            var ignoreCase = FuzzyPhraseEqualityComparer.IgnoreCase;
            // The double space and the "!" must not count, and "tallavel-agent service" begins
            // with the other phrase's whole words; "Agents" does not extend "Agent" by a whole
            // word, so that pair fails.
            Assert.True(ignoreCase.Equals("Tallavel  Agent!", "tallavel-agent service"));
            Assert.True(ignoreCase.Equals("tallavel agent service", "Tallavel Agent"));
            Assert.False(ignoreCase.Equals("Tallavel Agent", "Tallavel Agents"));
            Assert.False(FuzzyPhraseEqualityComparer.ConsiderCase.Equals("Tallavel Agent", "tallavel agent"));
            Assert.False(ignoreCase.Equals(null, ""));
            Assert.True(ignoreCase.Equals(null, null));
            // Distinct compares hash codes before Equals, so this needs the comparer to give both
            // phrases the same hash code.
            Assert.Single(new[] { "Tallavel Agent", "TALLAVEL agent (x86)" }.Distinct(ignoreCase));
        }

        [Fact]
        public void TraceIsLoggedAtTraceLevel()
        {
            MemoryAppender memory;
            var log = TraceLog(out memory);

            Assert.True(log.IsTraceEnabled());
            log.TraceFormat("sync {0}", 128);
            log.Trace("done");

            Assert.Equal(new[] { "sync 128", "done" }, memory.GetEvents().Select(e => e.RenderedMessage));
            Assert.All(memory.GetEvents(), e => Assert.Equal(Level.Trace, e.Level));
        }

        [Fact]
        public void OsVersionsCompareByMajorAndMinor()
        {
            // Build 7601 must not count: version 6.1 is at least Vista and equal to Windows2008R2,
            // and an empty list matches nothing.
            var windows7Sp1 = new OperatingSystem(PlatformID.Win32NT, new Version(6, 1, 7601));
            Assert.True(windows7Sp1.AtLeast(OsVersion.WindowsVista));
            Assert.False(OsVersion.WindowsXp.AtLeast(OsVersion.Windows7));
            Assert.True(OsVersion.Equals(windows7Sp1, OsVersion.Windows2008R2));
            Assert.True(windows7Sp1.In(OsVersion.WindowsXp, OsVersion.Windows7));
            Assert.False(windows7Sp1.In());
        }

        [Fact]
        public void ProcessesStopAndStartAsTheirUsers()
        {
            var sleeper = StartSleeper("60");
            // Single() requires exactly one stopped process, and its user must be the one running
            // the test.
            var users = ProcessUtil.StopProcess(SleeperName);
            Assert.True(sleeper.WaitForExit(5000));
            Assert.Equal(Environment.UserName, users.Single().Value.Name);

            var marker = Path.Combine(Root, "started-as.txt");
            var script = Path.Combine(Root, "started-as.sh");
            File.WriteAllText(script, "#!/bin/sh\nid -un > " + marker + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            ProcessUtil.StartProcess(script, Root, users.Single().Value);
            // The marker is polled because the script may still be writing it after StartProcess
            // returns.
            WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Length > 0);
            Assert.Equal(Environment.UserName, File.ReadAllText(marker).Trim());
        }

        [Fact]
        public void ServicesStopAndStartOnlyFromTheRightState()
        {
            RegisterService("AgentCommonTest", "Agent Common Test", "Manual", "Running");
            var service = new ServiceController("AgentCommonTest");

            // The service is registered as Running, so StartService must leave a running service
            // alone rather than fail.
            ProcessUtil.StartService("AgentCommonTest");
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            ProcessUtil.StopService("AgentCommonTest");
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "StopService waited although the service had stopped");
            // Refresh is needed here because the controller keeps the status it first read.
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);
            // Stopping a stopped service must not throw, and a later StartService must still bring
            // it back to Running.
            ProcessUtil.StopService("AgentCommonTest");
            ProcessUtil.StartService("AgentCommonTest");
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void ProjectFindsItsFolderAndTheProductGuid()
        {
            Assert.Equal(Path.GetDirectoryName(typeof(Project).Assembly.Location), Project.Directory);
            Project.EnsureUniqueInstance("tallavel-no-such-program");
            Project.EnsureUniqueService("tallavel-agent-common-test");
            Assert.NotNull(Project._lock);

            // "Tallavel Agent Common" is only a leading part of the registered name and must find
            // nothing, so the name must match exactly.
            SetRegistryValue(@"SOFTWARE\Classes\Installer\Products\0a1b2c3d4e", "ProductName", "Tallavel Agent Common Test");
            Assert.Equal("0a1b2c3d4e", Project.GetProductUpdateGuid("Tallavel Agent Common Test"));
            Assert.Null(Project.GetProductUpdateGuid("Tallavel Agent Common"));
        }

        [Fact]
        public void FindsImplementingTypes()
        {
            var comparers = ReflectionUtil.GetImplementingTypesInAllAssemblies(typeof(IEqualityComparer<string>)).ToList();
            Assert.Contains(typeof(FuzzyPhraseEqualityComparer), comparers);
            // The result must hold the implementing class and leave out the interface itself.
            Assert.DoesNotContain(typeof(IEqualityComparer<string>), comparers);
        }

        [Fact]
        public void RegexHelpersCaptureAndConvert()
        {
            const string line = "eth0: 10.0.0.5 mtu 1500";
            // Sub changes only the first digit and Gsub every run of digits; IsMatch finds "MTU"
            // in "mtu", so it ignores case.
            Assert.Equal("eth1: 10.0.0.5 mtu 1500", line.Sub(@"\d", "1"));
            Assert.Equal("ethX: X.X.X.X mtu X", line.Gsub(@"\d+", "X"));
            Assert.True(line.IsMatch("MTU"));
            Assert.Equal(1500, line.NamedCaptureValueAs<int?>(@"mtu (?<mtu>\d+)", "mtu"));
            // A group the pattern lacks, and an optional group that took no part in the match,
            // both give null.
            Assert.Null(line.NamedCaptureValueAs<int?>(@"mtu (?<mtu>\d+)", "speed"));
            Assert.Null("eth0".NamedCaptureValueAs<int?>(@"eth\d( mtu (?<mtu>\d+))?", "mtu"));
            Assert.Equal("10.0.0.5", line.FirstCaptureValue(@"(\d+\.\d+\.\d+\.\d+)"));
            Assert.Equal("eth0", line.NamedCaptureValues(new Regex(@"(?<dev>\w+): (?<ip>\S+)"))["dev"]);
            // NamedCaptureValues gives null when nothing matches, while FirstCaptureValueAs<int>
            // throws InvalidOperationException.
            Assert.Null("none".NamedCaptureValues(new Regex(@"(?<digit>\d)")));
            Assert.Throws<InvalidOperationException>(() => "none".FirstCaptureValueAs<int>(@"(\d+)"));
        }

        [Fact]
        public void RegistryPathJoinsTheUserSidAndPrintsItself()
        {
            var path = new RegistryPath(new UIntPtr(0x80000002u), @"Software\Tallavel", 1, "S-1-5-18");
            // getPath puts the SID in front of the subkey; ToString shows the handle as an
            // unsigned decimal (0x80000002 is 2147483650), then the subkey and the 1 in brackets.
            Assert.Equal(@"S-1-5-18\Software\Tallavel", path.getPath());
            Assert.Equal(@"2147483650|Software\Tallavel (1)", String.Format("{0}", path));
        }
    }
}
