/*
 * Exercises the shared utility library one area per test: files, phrase comparison, trace logging,
 * IPv4 networks and address ranges, MAC addresses, cloning, OS version ordering, processes,
 * services, project lookup, reflection, regex-based parsing and registry reads. Every test
 * inherits HostTest, so it runs against the per-run temp folder, the Mono registry stored inside
 * it and the file-backed service records set up by HostTest's static constructor. Tests that need
 * files, registry keys or service records create them through the HostTest helpers before calling
 * the code under test. Tests never run in parallel, so this shared state is never raced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using log4net.Appender;
using log4net.Core;
using Tallavel.Common;
using Tallavel.Common.Net;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// Tallavel.Common, one test a purpose, then the rules they rest on.
    /// </summary>
    public class CommonTests : HostTest
    {
        [Fact]
        public void TouchKeepsContentAndFindInPathSearchesPath()
        {
            // The write time is pushed back to 2000, so the later check for a time after 2001 can
            // only pass if Touch updated it. Reading the text back shows that Touch left the
            // content alone.
            var file = TempFile("installed");
            File.SetLastWriteTimeUtc(file, new DateTime(2000, 1, 1));
            FileUtil.Touch(file);
            Assert.Equal("installed", File.ReadAllText(file));
            Assert.True(File.GetLastWriteTimeUtc(file) > new DateTime(2001, 1, 1));

            // A random name under Root ensures the file does not exist yet, so this part checks
            // that Touch creates a missing file with zero length.
            var created = Path.Combine(Root, Guid.NewGuid() + ".txt");
            FileUtil.Touch(created);
            Assert.Equal(0, new FileInfo(created).Length);

            // Md5Compare is expected to compare by content: a second temp file with the same text
            // matches, and the empty file does not. FindInPath returns an object with a Name for a
            // program on the search path, and null for a name it cannot find.
            Assert.True(FileUtil.Md5Compare(file, TempFile("installed")));
            Assert.False(FileUtil.Md5Compare(file, created));
            Assert.Equal("sh", FileUtil.FindInPath("sh").Name);
            Assert.Null(FileUtil.FindInPath("tallavel-no-such-program"));
        }

        [Fact]
        public void FuzzyComparerGroupsPhrasesByLeadingWords()
        {
            // The first two phrases differ only in case and a trailing part in parentheses; the
            // third differs in its last word. Distinct keeps the first member of each group, so
            // ignoring case yields two phrases, while the case-sensitive comparer keeps all three.
            var phrases = new[] { "Tallavel Agent", "TALLAVEL agent (x86)", "Tallavel Agents" };
            Assert.Equal(new[] { "Tallavel Agent", "Tallavel Agents" }, phrases.Distinct(FuzzyPhraseEqualityComparer.IgnoreCase));
            Assert.Equal(3, phrases.Distinct(FuzzyPhraseEqualityComparer.ConsiderCase).Count());
        }

        [Fact]
        public void TraceIsLoggedAtTraceLevel()
        {
            MemoryAppender memory;
            // TraceLog returns a fresh repository whose root level is Trace, so these events reach
            // the memory appender and no other test's events are mixed in.
            var log = TraceLog(out memory);
            var error = new InvalidOperationException("failed");

            Assert.True(LogUtil.IsTraceEnabled(log));
            LogUtil.Trace(log, "stopping", error);
            LogUtil.TraceFormat(log, "stopped {0}", 7);

            // Events are kept in the order they were logged. The first carries the same exception
            // instance that was passed in, and the formatted one is rendered with its argument and
            // logged at Trace.
            Assert.Equal(new[] { "stopping", "stopped 7" }, memory.GetEvents().Select(e => e.RenderedMessage));
            Assert.Same(error, memory.GetEvents()[0].ExceptionObject);
            Assert.Equal(Level.Trace, memory.GetEvents()[1].Level);
        }

        [Fact]
        public void IpNetworkParsesCidrAndWorksOutItsSubnet()
        {
            var network = IpNetwork.Parse("192.168.10.77/22");
            Assert.Equal("192.168.8.0", network.Network.ToString());
            Assert.Equal("255.255.252.0", network.Netmask.ToString());
            Assert.Equal("192.168.11.255", NetworkUtil.CalculateSubnetBroadcast(network).ToString());
            Assert.Equal(22, NetworkUtil.CalculateCidrForNetmask(network.Netmask));
            Assert.True(NetworkUtil.IsInSubnet(network, IPAddress.Parse("192.168.11.200")));
            Assert.False(NetworkUtil.IsInSubnet(network, IPAddress.Parse("192.168.12.1")));
            // An address without a length is taken as a single host with length 32.
            Assert.Equal(32, IpNetwork.Parse("10.0.0.1").MaskLength);

            IpNetwork parsed;
            // Parse throws FormatException for an octet above 255. TryParse signals failure by
            // returning false, both for a length above 32 and for null.
            Assert.Throws<FormatException>(() => IpNetwork.Parse("192.168.10.300/24"));
            Assert.False(IpNetwork.TryParse("10.0.0.1/33", out parsed));
            Assert.False(IpNetwork.TryParse(null, out parsed));
        }

        [Fact]
        public void GetAddressesExpandsAddressesRangesAndSubnets()
        {
            // A dash range replaces only the last octet, so 1-3 yields three addresses in order.
            // The second range starts at a high first octet and still expands to both addresses.
            Assert.Equal(new[] { "10.200.0.1", "10.200.0.2", "10.200.0.3" }, NetworkUtil.GetAddresses("10.200.0.1-3").Select(a => a.ToString()));
            Assert.Equal(new[] { "250.1.1.1", "250.1.1.2" }, NetworkUtil.GetAddresses("250.1.1.1-2").Select(a => a.ToString()));
            // A subnet expands to every address it covers, network and broadcast included: .5/30
            // masks to .4, giving the four addresses .4 to .7. A /32 or a bare address yields just
            // itself.
            Assert.Equal(new[] { "192.168.0.4", "192.168.0.5", "192.168.0.6", "192.168.0.7" }, NetworkUtil.GetAddresses("192.168.0.5/30").Select(a => a.ToString()));
            Assert.Equal("10.0.0.1", NetworkUtil.GetAddresses("10.0.0.1/32").Single().ToString());
            Assert.Equal("192.168.0.9", NetworkUtil.GetAddresses("192.168.0.9").Single().ToString());
            // A range whose end equals its start, and a dash inside a three-octet string, are both
            // rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => NetworkUtil.GetAddresses("192.168.0.5-5"));
            Assert.Throws<ArgumentException>(() => NetworkUtil.GetAddresses("192.168.0-5"));
            // Worked example: 2^7 = 128 is the first power of two not below 100, so 100 addresses
            // need 7 host bits. That gives a mask length of 32 - 7 = 25 and a minimum network size
            // of 128.
            Assert.Equal(25, NetworkUtil.CalculateNetworkMaskLength(100));
            Assert.Equal(128, NetworkUtil.GetMinimumNetworkSize(100));
        }

        [Fact]
        public void LocalHostAndMacAddressesAreRecognised()
        {
            // The local host name matches regardless of case, and the loopback address counts as
            // local; an ordinary remote address does not.
            Assert.True(NetworkUtil.IsLocalHost("LocalHost"));
            Assert.True(NetworkUtil.IsLocalHost("127.0.0.1"));
            Assert.False(NetworkUtil.IsLocalHost("192.0.2.1"));

            // Colon-separated, hyphen-separated and bare forms with mixed case parse to equal
            // values with equal hash codes, which is why Distinct folds the two into one. ToString
            // keeps the letter case of the input but writes colons as separators.
            Assert.Equal(MacAddress.Parse("00:1A:2b:3c:4d:5e"), MacAddress.Parse("001a2B3C4D5E"));
            Assert.Single(new[] { MacAddress.Parse("00:1A:2b:3c:4d:5e"), MacAddress.Parse("001a2B3C4D5E") }.Distinct());
            Assert.Equal("00:1A:2b:3c:4d:5e", MacAddress.Parse("00-1A-2b-3c-4d-5e").ToString());
            Assert.True(MacAddress.BroadcastAddress.EqualsAddress("ff-ff-ff-ff-ff-ff"));
            // IsNotEmptyOrInvalid is false for the all-zero address and for null, and true for a
            // real one. A five-byte address fails to parse with FormatException.
            Assert.True(MacAddress.IsNotEmptyOrInvalid("00:1a:2b:3c:4d:5e"));
            Assert.False(MacAddress.IsNotEmptyOrInvalid("00:00:00:00:00:00"));
            Assert.False(MacAddress.IsNotEmptyOrInvalid(null));
            Assert.Throws<FormatException>(() => MacAddress.Parse("00:1a:2b:3c:4d"));
        }

        [Fact]
        public void CloneObjectCopiesShallowly()
        {
            // The clone is a distinct object that is equal by value but shares the same IpAddress
            // instance, so the copy is shallow. Cloning a null reference returns null instead of
            // throwing.
            var network = IpNetwork.Parse("10.0.0.1/8");
            var clone = network.CloneObject();
            Assert.NotSame(network, clone);
            Assert.Equal(network, clone);
            Assert.Same(network.IpAddress, clone.IpAddress);
            Assert.Null(((IpNetwork)null).CloneObject());
        }

        [Fact]
        public void OsVersionAtLeastComparesUpward()
        {
            // AtLeast compares upward: 7 is at least XP and at least 2008 R2, but XP is not at
            // least 7. In is expected to hold for 2008 against Vista. IsWindows is false because
            // the host is not Windows, which the /bin/sleep copy in HostTest also assumes.
            Assert.True(OsVersion.Windows7.AtLeast(OsVersion.WindowsXp));
            Assert.False(OsVersion.WindowsXp.AtLeast(OsVersion.Windows7));
            Assert.True(OsVersion.Windows7.AtLeast(OsVersion.Windows2008R2));
            Assert.True(OsVersion.Windows2008.In(OsVersion.WindowsVista));
            Assert.False(OsVersion.IsWindows());
        }

        [Fact]
        public void ProcessesAreFoundStoppedAndStarted()
        {
            // The sleeper runs for 61 seconds, long enough for the whole test, and WaitFor polls
            // until a search by name with an .exe suffix finds it. A command-line search must
            // match in full: the path with 61 finds the sleeper, the path with 6 finds nothing.
            var sleeper = StartSleeper("61");
            WaitFor(() => ProcessUtil.FindProcess(SleeperName + ".exe").Any());
            Assert.Equal(sleeper.Id, ProcessUtil.FindProcess(SleeperName, SleeperPath + " 61").Single().Id);
            Assert.Empty(ProcessUtil.FindProcess(SleeperName, SleeperPath + " 6"));
            Assert.Equal(sleeper.Id, ProcessUtil.FindProcess(sleeper.Id).Id);

            // StopProcessWithIdentity returns the stopped processes with their owner; the only one
            // is owned by the user running the tests. Once it has exited, both lookup by id and
            // StopProcess by id return null.
            var users = ProcessUtil.StopProcessWithIdentity(SleeperName + ".exe");
            Assert.Equal(Environment.UserName, users.Single().Value.Name);
            Assert.True(sleeper.WaitForExit(5000));
            Assert.Null(ProcessUtil.FindProcess(sleeper.Id));
            Assert.Null(ProcessUtil.StopProcess(sleeper.Id));

            // StartProcess takes arguments, a working folder and extra environment variables, and
            // StopProcess returns the process it stopped. With delayStart the process is not
            // started, so reading Id throws InvalidOperationException.
            var started = ProcessUtil.StartProcess(SleeperPath, "62", Root, new Dictionary<string, string> { { "AGENT", "1" } });
            Assert.Equal(started.Id, ProcessUtil.StopProcess(started.Id).Id);
            Assert.True(started.WaitForExit(5000));
            Assert.Throws<InvalidOperationException>(() => ProcessUtil.StartProcess(SleeperPath, delayStart: true).Id);

            // Which returns an existing path unchanged and null for a path that does not exist.
            Assert.Equal(SleeperPath, ProcessUtil.Which(SleeperPath));
            Assert.Null(ProcessUtil.Which(Path.Combine(Root, "tallavel-no-such-program")));
        }

        [Fact]
        public void ServicesStopAndStart()
        {
            // A fresh record says Running. StopService must return in under three seconds once the
            // stop has taken effect, and the controller must then read Stopped.
            RegisterService("CommonTest", "Common Test", "Auto", "Running");
            var service = new ServiceController("Common Test");

            var watch = System.Diagnostics.Stopwatch.StartNew();
            ProcessUtil.StopService("CommonTest", 5);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3), "StopService waited although the service had stopped");
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);
            // The second StartService reaches a service that is already running and must not
            // throw. Refresh is needed because ServiceController caches Status.
            ProcessUtil.StartService("CommonTest");
            ProcessUtil.StartService("CommonTest");
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void ProjectKnowsTheRuntimeAndFindsTheProductGuid()
        {
            // EnsureUniqueInstance returns normally when no process with that name is running.
            Assert.True(Project.IsMono);
            Assert.Equal(Path.GetDirectoryName(typeof(Project).Assembly.Location), Project.Directory);
            Project.EnsureUniqueInstance("tallavel-no-such-program");

            // GetProductUpdateGuid is expected to return the name of the subkey whose ProductName
            // equals the argument. A name that is only a prefix of the stored one gives null.
            SetRegistryValue(@"SOFTWARE\Classes\Installer\Products\9f8e7d6c", "ProductName", "Tallavel Common Test");
            Assert.Equal("9f8e7d6c", Project.GetProductUpdateGuid("Tallavel Common Test"));
            Assert.Null(Project.GetProductUpdateGuid("Tallavel Common"));
        }

        [Fact]
        public void ReflectionListsPropertiesMethodsAndImplementingTypes()
        {
            // Only properties declared on the type are listed, with their values as strings; Oui
            // is null for this address. GetMethodsBySignature takes the return type first and then
            // the parameter types, so bool(string) matches the two methods named, and string()
            // includes ToString.
            var mac = MacAddress.Parse("00:1a:2b:3c:4d:5e");
            Assert.Equal(new Dictionary<string, string> { { "Address", "00:1a:2b:3c:4d:5e" }, { "Oui", null } }, mac.GetDeclaredPropertiesAndStringValues());
            Assert.Equal("00:1a:2b:3c:4d:5e", mac.GetDeclaredPropertiesAndValues()["Address"]);
            Assert.Equal(new[] { "EqualsAddress", "IsNotEmptyOrInvalid" }, typeof(MacAddress).GetMethodsBySignature(typeof(bool), typeof(string)).Select(m => m.Name).OrderBy(n => n));
            Assert.Contains(typeof(MacAddress).GetMethodsBySignature(typeof(string)), m => m.Name == "ToString");
            // The search covers all assemblies, so it finds the comparer through its
            // IEqualityComparer<string> interface.
            Assert.Contains(typeof(FuzzyPhraseEqualityComparer), ReflectionUtil.GetImplementingTypesInAllAssemblies(typeof(IEqualityComparer<string>)));
        }

        [Fact]
        public void PartitionedParseBuildsOneObjectPerPivotLine()
        {
            // Each line that matches the pivot pattern starts a new dictionary, and the following
            // lines are matched against the other patterns until the next pivot. Every named group
            // appears as a key, with null when nothing matched, as ip4 does for eth1. The
            // uppercase MTU pattern still matches because case is ignored by default.
            var output = new[] { "adapter eth0", "  inet 10.0.0.5", "  mtu 1500", "adapter eth1", "  mtu 9000" };
            var adapters = output.PartitionAndMatchMultipleNamed(@"^adapter (?<name>\w+)", new[] { @"inet (?<ip4>\S+)", @"MTU (?<mtu>\d+)" });

            Assert.Equal(2, adapters.Count);
            Assert.Equal(new Dictionary<string, string> { { "name", "eth0" }, { "ip4", "10.0.0.5" }, { "mtu", "1500" } }, adapters[0]);
            Assert.Equal(new Dictionary<string, string> { { "name", "eth1" }, { "ip4", null }, { "mtu", "9000" } }, adapters[1]);

            // With ignoreCase false, the pattern is written in the lines' own case. A pivot
            // without named groups adds no key but still splits the output into two objects.
            var plain = output.PartitionAndMatchMultipleNamed("^adapter", new[] { @"mtu (?<mtu>\d+)" }, ignoreCase: false);
            Assert.Equal(new[] { "1500", "9000" }, plain.Select(a => a["mtu"]));
        }

        [Fact]
        public void RegexHelpersCaptureAndConvert()
        {
            // Strip removes every occurrence of the given text. NamedCaptureValueAs converts the
            // named group and returns null for int? when the optional group took no part in the
            // match. FirstCaptureValueAs uses group 1, and CaptureValues returns the numbered
            // groups in order.
            const string line = "eth0: 10.0.0.5 mtu 1500";
            Assert.Equal("eth0 10.0.0.5 mtu 1500", line.Strip(":"));
            Assert.Equal(1500, line.NamedCaptureValueAs<int?>(@"mtu (?<mtu>\d+)", "mtu"));
            Assert.Null("eth0".NamedCaptureValueAs<int?>(@"eth\d( mtu (?<mtu>\d+))?", "mtu"));
            Assert.Equal(10, line.FirstCaptureValueAs<int>(@": (\d+)"));
            Assert.Equal(new[] { "eth0", "1500" }, line.CaptureValues(@"^(\w+).* (\d+)$"));
            Assert.Equal("10.0.0.5", line.NamedCaptureValues(@"(?<IP>\d+\.\d+\.\d+\.\d+)")["IP"]);
        }

        [Fact]
        public void RegistryUtilReadsValuesAndSubkeys()
        {
            // Writes a child key, a string, an integer, numeric text, a short binary value and
            // binary values of 1024 and 1025 bytes, which the checks below read back.
            const string key = @"SOFTWARE\Tallavel\RegistryUtilTest";
            SetRegistryValue(key + @"\Child", "Name", "child");
            SetRegistryValue(key, "Name", "Tallavel Agent");
            SetRegistryValue(key, "Count", 7);
            SetRegistryValue(key, "Port", "443");
            SetRegistryValue(key, "Bytes", new byte[] { 1, 2, 255 });
            SetRegistryValue(key, "Exact", new byte[1024]);
            SetRegistryValue(key, "Large", new byte[1025]);

            // The untyped getter returns raw bytes, so a string comes back as UTF-16 with its
            // terminating null. The typed getter converts the text 443 to an int. A 1024-byte
            // value is returned whole, while a 1025-byte value or a missing key gives null.
            Assert.Equal("Tallavel Agent\0", Encoding.Unicode.GetString(RegistryUtil.GetRegistryKey64(key, "Name")));
            Assert.Equal("Tallavel Agent", RegistryUtil.GetRegistryKey32<string>(key, "Name"));
            Assert.Equal(443, RegistryUtil.GetRegistryKey64<int>(key, "Port"));
            Assert.Equal(1024, RegistryUtil.GetRegistryKey32(key, "Exact").Length);
            Assert.Null(RegistryUtil.GetRegistryKey32(key, "Large"));
            Assert.Null(RegistryUtil.GetRegistryKey32(key + @"\Missing", "Name"));
            // For a missing key, GetSubKeyNames returns an empty list, not null.
            Assert.Equal(new[] { "child" }, RegistryUtil.GetSubKeyNames(key));
            Assert.Empty(RegistryUtil.GetSubKeyNames(key + @"\Missing"));

            // GetValues renders every value as text: an integer in decimal, binary data as
            // hyphen-separated uppercase hex pairs, with the 1025-byte value left out.
            // GetValueNamesAndTypes reports the registry kind, which is DWord for an int.
            var values = RegistryUtil.GetValues(key);
            Assert.Equal("Tallavel Agent", values["Name"]);
            Assert.Equal("7", values["Count"]);
            Assert.Equal("01-02-FF", values["Bytes"]);
            Assert.False(values.ContainsKey("Large"));
            Assert.Equal(Microsoft.Win32.RegistryValueKind.DWord, RegistryUtil.GetValueNamesAndTypes(key)["Count"]);
        }
    }
}
