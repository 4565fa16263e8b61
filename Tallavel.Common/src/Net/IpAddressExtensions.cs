using System;
using System.Net;
using System.Net.Sockets;

namespace Tallavel.Common.Net {
  public static class IpAddressExtensions {
    public static long ToPacked(this IPAddress address) {
      var bits = address.GetAddressBytes();
      // Little-endian packing matches the byte order IPAddress(long) expects.
      return (uint)((bits[3] << 24) + (bits[2] << 16) + (bits[1] << 8) + bits[0]);
    }

    /// <summary>
    /// Returns the integer representation of the given IP address using standard byte order.
    /// </summary>
    public static long ToComparable(this IPAddress address) {
      var bits = address.GetAddressBytes();
      return (uint)((bits[0] << 24) + (bits[1] << 16) + (bits[2] << 8) + bits[3]);
    }

    /// <summary>
    /// Reverses a given IP address from network byte order (big-endian) to standard byte order (little-endian).
    /// </summary>
    public static long ReverseIpAddressLong(this long address) {
      var bits = BitConverter.GetBytes(address);
      // Only the low four bytes of the long are used, so the input must fit in 32 bits.
      return (uint)((bits[0] << 24) + (bits[1] << 16) + (bits[2] << 8) + bits[3]);
    }

    /// <summary>
    /// Return a new ip address with the given offset from the given address.
    /// </summary>
    public static IPAddress GenerateIpAddressAtOffset(this IPAddress startingAddress, Int32 offset) {
      long ip = startingAddress.ToComparable();

      ip += offset;

      return new IPAddress(ip.ReverseIpAddressLong());
    }

    public static IPAddress GenerateIpAddressAtOffset(this long startingAddress, Int32 offset) {
      // Expects the starting address in packed form, as ToPacked returns it.
      long ip = startingAddress.ReverseIpAddressLong();

      ip += offset;

      return new IPAddress(ip.ReverseIpAddressLong());
    }

    /// <summary>
    /// Generates the next IP address given the current address.
    /// </summary>
    public static IPAddress NextAddress(this IPAddress currentAddress) {
      if (currentAddress.AddressFamily == AddressFamily.InterNetwork) {
        return currentAddress.GenerateIpAddressAtOffset(1);
      }
      throw new ArgumentException("unsupported address family " + currentAddress.AddressFamily);
    }
  }
}
