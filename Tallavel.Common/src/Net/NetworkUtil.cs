using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Tallavel.Common.Net {
  public class NetworkUtil {
    private static HashSet<string> _localIps;
    private static IPAddress       _classA = IPAddress.Parse("255.0.0.0");
    private static IPAddress       _classB = IPAddress.Parse("255.255.0.0");
    private static IPAddress       _classC = IPAddress.Parse("255.255.255.0");

    private static string _prefixCapture = "prefix";
    private static string _startCapture  = "start";
    private static string _endCapture    = "end";
    private static Regex _range = new Regex(
      string.Format(@"(?<{0}>(?:(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.){{3}})(?<{1}>2[0-4]\d|25[0-5]|[01]?\d\d?)-(?<{2}>2[0-4]\d|25[0-5]|[01]?\d\d?)", _prefixCapture, _startCapture, _endCapture)
    );

    /// <summary>
    /// Runs once per process and resolves the local host through DNS, so a resolver failure makes
    /// the type unusable.
    /// </summary>
    static NetworkUtil() {
      var local = Dns.GetHostName();
      _localIps                = new HashSet<String>(Dns.GetHostAddresses(local).Select(ip => ip.ToString()));
      _localIps.Add(local.ToLower());
      _localIps.Add("127.0.0.1");
      _localIps.Add("localhost");
    }

    /// <summary>
    /// Compare a host to the local host.
    /// </summary>
    /// <param name="host">the ipv4|host to compare to the local hostname</param>
    /// <returns>true if given host is localhost</returns>
    public static bool IsLocalHost(string host) {
      // Matches only the entries collected at startup. The comparison is case-insensitive and a
      // null host throws.
      return _localIps.Contains(host.ToLower());
    }

    /// <summary>
    /// Return an iterable list of ipv4 addresses within given start and including end address.
    /// </summary>
    /// <param name="start">the start of the IP range</param>
    /// <param name="end">the end of the IP range</param>
    /// <returns>iterable list of ipv4 addresses including start and end</returns>
    public static IEnumerable<IPAddress> GetAddresses(IPAddress start, IPAddress end) {
      int startint = BitConverter.ToInt32(start.GetAddressBytes().Reverse().ToArray(), 0 /* startIndex */);
      int endint   = BitConverter.ToInt32(end.GetAddressBytes().Reverse().ToArray(), 0 /* startIndex */);

      for (int i = startint; i <= endint; ++i) {
        var bytes = BitConverter.GetBytes(i);
        // Writes the int back out in network byte order.
        yield return new IPAddress(new [] { bytes[3], bytes[2], bytes[1], bytes[0] });
      }
    }

    /// <summary>
    /// Overload to accept ipaddresses in string format.
    /// </summary>
    /// <param name="start">the start address of the range</param>
    /// <param name="end">the end of the address range</param>
    /// <returns>all ipv4 addresses within the given range</returns>
    public static IEnumerable<IPAddress> GetAddresses(string start, string end) {
      return GetAddresses(IPAddress.Parse(start), IPAddress.Parse(end));
    }

    /// <summary>
    /// Return all the address implied by various IP address formatted strings.
    /// </summary>
    /// <param name="range">a single address, a range of addresses, or a bitmask subnet</param>
    /// <returns>a list of all the IP addresses represented by the given string</returns>
    public static IEnumerable<IPAddress> GetAddresses(string range) {
      IPAddress single;
      // standard ip address form
      if (IPAddress.TryParse(range, out single)) {
        return new [] { single };
      }
      else {
        IpNetwork bitmask;
        if (IpNetwork.TryParse(range, out bitmask)) {
          return bitmask.GetAddresses();
        }
        else {
          // the range: 192.168.0.1-51 will evaluate to 192.168.0.1 through 192.168.0.51
          var match = _range.Match(range);
          if (!match.Success) {
            throw new ArgumentException("invalid range format (try something like 192.168.0.1-255");
          }

          string prefix = match.Groups[_prefixCapture].Value;
          string start  = match.Groups[_startCapture].Value;
          string end    = match.Groups[_endCapture].Value;

          // Equal endpoints are rejected, so a one-address range must be written as a plain
          // address.
          if (Convert.ToInt32(start) >= Convert.ToInt32(end))
            throw new ArgumentException("end of range must be greater than beginning");

          return GetAddresses(IPAddress.Parse(string.Format("{0}{1}", prefix, start)), IPAddress.Parse(string.Format("{0}{1}", prefix, end)));
        }
      }
    }

    /// <summary>
    /// Compares two ip addresses under a given subnet and return if the address is computationally equal.
    /// </summary>
    /// <param name="first">the first ip address to compare</param>
    /// <param name="second">the second ip address to compare</param>
    /// <param name="netmask">the subnet of the ip address</param>
    /// <returns>whether the two ip addresses are equal</returns>
    public static bool AreInSameSubnet(IPAddress first, IPAddress second, IPAddress netmask) {
      return CalculateNetwork(first, netmask).Equals(CalculateNetwork(second, netmask));
    }

    public static bool AreInSameSubnet(IpNetwork first, IpNetwork second) {
      return CalculateNetwork(first).Equals(CalculateNetwork(second));
    }

    /// <summary>
    /// Returns whether the host is within the given IpNetwork subnet.
    /// </summary>
    public static bool IsInSubnet(IpNetwork subnet, IPAddress host) {
      return AreInSameSubnet(subnet, new IpNetwork(host, subnet.MaskLength));
    }

    /// <summary>
    /// Return the canonical netmask given the bitmask length.
    /// </summary>
    /// <param name="cidr">the bitmask length</param>
    /// <returns>the netmask</returns>
    public static IPAddress CalculateNetmaskForCidr(int cidr) {
      // Out-of-range prefixes return null, and the callers that dereference the result then throw.
      if (cidr < 0 || cidr > 32)
        return null;

      int bits    = 32 - cidr;
      // For /24, bits = 8 and ip = 0xFFFFFFFF - 0xFF = 0xFFFFFF00, which is 255.255.255.0. The /0
      // case is handled separately because 1 << 32 is 1 in C#.
      long ip     = (bits == 32) ? 0 : 0xffffffff - ((1 << bits) - 1);
      return new IPAddress(new [] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });
    }

    /// <summary>
    /// Calculate the CIDR value for the given netmask. For non-canonical netmasks, this will report the CIDR of the
    /// largest netmask that is smaller than the given netmask.
    /// </summary>
    /// <param name="netmask">the netmask to convert</param>
    /// <returns>the CIDR value of the netmask</returns>
    public static int CalculateCidrForNetmask(IPAddress netmask) {
      // The common masks are checked first to skip the loop.
      if (netmask.Equals(_classC))
        return 24;
      if (netmask.Equals(_classB))
        return 16;
      if (netmask.Equals(_classA))
        return 8;

      // if not one of the above masks, figure out the canonical cidr
      for (int i = 0; i < 33; i++) {
        if (netmask.Equals(CalculateNetmaskForCidr(i)))
          return i;
      }

      throw new ArgumentException(string.Format("Invalid value {0} for variable length network mask", netmask));
    }

    /// <summary>
    /// Determine the ip address given a specific host ip and given netmask.
    /// </summary>
    /// <param name="host">the host IP address, often localhost</param>
    /// <param name="netmask">a netmask</param>
    /// <returns>the network address given the host and netmask</returns>
    public static IPAddress CalculateNetwork(IPAddress host, IPAddress netmask) {
      var parts   = host.GetAddressBytes();
      var masks   = netmask.GetAddressBytes();
      byte[] subnet = new byte[parts.Length];

      // Assumes the netmask has at least as many bytes as the host, so IPv6 against an IPv4 mask
      // goes out of range.
      for (int i = 0; i < parts.Length; i++) {
        subnet[i] = (byte)(parts[i] & masks[i]);
      }

      return new IPAddress(subnet);
    }

    /// <summary>
    /// Calculates the network address given a known IPAddress and the CIDR.
    /// </summary>
    /// <param name="cidr">up to 32</param>
    public static IPAddress CalculateNetwork(IPAddress host, int cidr) {
      var netmask = CalculateNetmaskForCidr(cidr);
      return CalculateNetwork(host, netmask);
    }

    /// <summary>
    /// Calculates the network address given an IpNetwork address, where the network is the integer portion of the
    /// ip address given the subnet mask masked by the cidr prefix.
    /// </summary>
    public static IpNetwork CalculateNetwork(IpNetwork ipAddress) {
      var parts   = ipAddress.IpAddress.GetAddressBytes();
      // Uses the IPv4 mask, so IPv6 addresses and prefixes above 32 fail here.
      var netmask = CalculateNetmaskForCidr(ipAddress.MaskLength);
      var masks   = netmask.GetAddressBytes();
      var subnet  = new byte[parts.Length];

      for (int i = 0; i < parts.Length; i++) {
        subnet[i] = (byte)(parts[i] & masks[i]);
      }

      return new IpNetwork(new IPAddress(subnet), ipAddress.MaskLength);
    }

    /// <summary>
    /// Given a host ip address and netmask calculate the subnet broadcast.
    /// </summary>
    /// <param name="host">the IP address of the host</param>
    /// <param name="netmask">the netmask</param>
    /// <returns>the subnet broadcast address</returns>
    public static IPAddress CalculateSubnetBroadcast(IPAddress host, IPAddress netmask) {
      var hostBytes = host.GetAddressBytes();
      var masks     = netmask.GetAddressBytes();
      byte[] broadcast = new byte[hostBytes.Length];

      for (int i = 0; i < hostBytes.Length; i++) {
        // ~ promotes to int, and the cast keeps the low byte. For example, 10 | ~255 becomes 10.
        broadcast[i] = (byte)(hostBytes[i] | ~masks[i]);
      }

      return new IPAddress(broadcast);
    }

    /// <summary>
    /// Calculate the broadcast address for an IpNetwork.
    /// </summary>
    public static IPAddress CalculateSubnetBroadcast(IpNetwork ipAddress) {
      var parts   = ipAddress.IpAddress.GetAddressBytes();
      var netmask = CalculateNetmaskForCidr(ipAddress.MaskLength);
      var masks   = netmask.GetAddressBytes();
      var subnet  = new byte[parts.Length];

      for (int i = 0; i < parts.Length; i++) {
        subnet[i] = (byte)(parts[i] | ~masks[i]);
      }

      return new IPAddress(subnet);
    }

    /// <summary>
    /// Return the minimum network mask.
    /// </summary>
    /// <param name="numberOfAddresses">number of ip addresses</param>
    /// <returns>minimum network mask</returns>
    public static int CalculateNetworkMaskLength(long numberOfAddresses) {
      if (numberOfAddresses < 1)
        throw new ArgumentException("number of addresses must be greater than one");

      // Rounds up to a power of two, so 100 addresses give 2^7 and a prefix of 25. Exactly 1 gives
      // 32.
      return 32 - (int)Math.Ceiling(Math.Log(numberOfAddresses, 2));
    }

    public static int GetNetworkMask(int numberOfAddresses) {
      // Like CalculateNetworkMaskLength without the range check, so 0 gives Log = -Infinity and
      // the cast result is undefined.
      return 32 - (int)Math.Ceiling(Math.Log(numberOfAddresses, 2));
    }

    public static int GetMinimumNetworkSize(int numberOfAddresses) {
      var networkMask = Math.Ceiling(Math.Log(numberOfAddresses, 2));
      // For 100 addresses this returns 128.
      return (int)Math.Pow(2, networkMask);
    }
  }
}
