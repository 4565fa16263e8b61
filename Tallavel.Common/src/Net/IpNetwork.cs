/*
 * Holds an address with a prefix length and derives its network address, netmask and member
 * addresses from them. Text goes through the IPv4 regex, which takes a dotted quad with an
 * optional /0 to /32 suffix; without a suffix the length stays 32. The mask length is checked
 * against the address family, so the address must be set first, and both constructors do so.
 * Network and GetAddresses rely on the integer helpers in IpAddressExtensions, while Netmask
 * relies on NetworkUtil.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Tallavel.Common.Net {
  [Serializable]
  public class IpNetwork {
    public const int    DefaultNetworkLength = 32;
    private const string IpMatch          = "ip";
    private const string CidrMatch        = "cidr";


    /// <summary>
    /// Each octet alternative allows 0 to 255, with optional leading zeros such as 010; the suffix
    /// takes one digit, two digits from 00 to 29, or 30 to 32.
    /// </summary>
    private static string _ipv4CidrString = string.Format(@"^(?<{0}>(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?))(?:/(?<{1}>[0-9]{{1}}|[0-2][0-9]|3[0-2]))?$", IpMatch, CidrMatch);
    private static Regex _IPv4Cidr        = new Regex(_ipv4CidrString);

    private IPAddress   _ipAddress;
    /// <summary>
    /// Defaults to 32, so an address parsed without a suffix names a single host.
    /// </summary>
    private int         _maskLength = DefaultNetworkLength;

    /// <summary>
    /// The order matters: the MaskLength setter reads IpAddress to find the family limit and throws
    /// if it is null.
    /// </summary>
    public IpNetwork(IPAddress address, Int32 cidrPrefix) {
      IpAddress  = address;
      MaskLength = cidrPrefix;
    }

    public IpNetwork(String ipString) {
      if (ipString == null)
        throw new ArgumentNullException("ipString");

      var match = _IPv4Cidr.Match(ipString);
      if (!match.Success)
        throw new FormatException("Invalid format for IpNetwork");

      // IPAddress.Parse only sees the captured dotted quad, so a parsed network is always IPv4.
      IpAddress = IPAddress.Parse(match.Groups[IpMatch].Value);

      // may not have a bitmask length, don't mutate the default value unnecessarily
      if (!String.IsNullOrEmpty(match.Groups[CidrMatch].Value))
        MaskLength = Int32.Parse(match.Groups[CidrMatch].Value);
    }

    /// <summary>
    /// Compare self to object.
    /// </summary>
    public override bool Equals(object obj) {
      if (!(obj is IpNetwork))
        return false;

      var other = (IpNetwork)obj;
      if ((IpAddress == null && other.IpAddress == null) || IpAddress.Equals(other.IpAddress)) {
        if (MaskLength == other.MaskLength)
          return true;
      }
      return false;
    }

    // hash is xor of each property that contributes to the comparison
    public override int GetHashCode() {
      if (IpAddress != null) {
        return IpAddress.GetHashCode()
          ^ MaskLength.GetHashCode();
      }
      else {
        return MaskLength.GetHashCode();
      }
    }

    // in STANDARD IP ADDRESS NOTATION
    public override String ToString() {
      if (_ipAddress == null)
        return null;

      return _ipAddress + "/" + _maskLength;
    }

    public static IpNetwork Parse(String ipString) {
      return new IpNetwork(ipString);
    }

    /// <summary>
    /// Null input and regex mismatches become false with a null result.
    /// </summary>
    public static bool TryParse(String ipString, out IpNetwork address) {
      try {
        address = new IpNetwork(ipString);
        return true;
      }
      catch (ArgumentNullException) {
        address = null;
        return false;
      }
      catch (FormatException) {
        address = null;
        return false;
      }
    }

    #region Public properties

    public IPAddress IpAddress {
      get { return _ipAddress; }
      set { _ipAddress = value; }
    }

    public IPAddress Network {
      get {
        if (IpAddress == null)
          throw new ArgumentException("can't get subnet for null IpAddress");

        // The 32-bit mask for the prefix, for example /24 gives 0xFFFFFF00 and /0 gives zero; the
        // shifts are done on a long, since a uint shift by 32 would shift by 0.
        long mask = (uint)((long)uint.MaxValue >> DefaultNetworkLength - _maskLength << (DefaultNetworkLength - _maskLength));
        long network = IpAddress.ToComparable() & mask;

        // A zero network comes back as IPAddress.Any; any other value is byte-swapped back into
        // the packed order that IPAddress(long) reads.
        return (network == 0)
          ? IPAddress.Any
          : new IPAddress(network.ReverseIpAddressLong());
      }
    }

    public IPAddress Netmask {
      get {
        if (IpAddress == null)
          throw new ArgumentException("can't get subnet for null IpAddress");

        // Only IPv4 gets a netmask; for any other family the property returns null.
        if (IpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
          return NetworkUtil.CalculateNetmaskForCidr(_maskLength);
        else
          return null;
      }
    }

    public Int32 MaskLength {
      get { return _maskLength; }
      set {
        if (IpAddress == null)
          throw new ArgumentException("can't set bitmask length for null IpAddress");

        // Lengths run from 0 to 32 for IPv4 and from 0 to 128 for IPv6, so 33 on an IPv4 address
        // throws.
        var maximum = DefaultNetworkLength;
        if (IpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
          maximum = 128;

        if (value < 0 || value > maximum)
          throw new ArgumentException("bitmask length value is out of allowed range");

        _maskLength = value;
      }
    }

    /// <summary>
    /// Gives the same family limit as the MaskLength setter; GetAddresses subtracts the prefix from
    /// it to get the host-bit count.
    /// </summary>
    public virtual Int32 MaximumBitmaskLength {
      get {
        if (IpAddress == null)
          throw new ArgumentException("can't get max bitmask length for null IpAddress");

        var maximum = DefaultNetworkLength;
        if (IpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
          maximum = 128;

        return maximum;
      }
    }

    public IEnumerable<IPAddress> GetAddresses() {
      // For /24 this is 2^8 = 256. An IPv6 address or a prefix below /2 overflows the Int32
      // cast.
      var total = (Int32)Math.Pow(2, MaximumBitmaskLength - MaskLength);
      for (var i = 0; i < total; i++) {
        // Offsets count from the network address and run from 0 to total - 1.
        yield return Network.GenerateIpAddressAtOffset(i);
      }
    }

    #endregion
  }
}
