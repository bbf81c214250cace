using System.Net;
using System.Net.Sockets;

namespace taldalio.net;
#nullable enable

/// <summary>
/// Provides functionality for processing CIDR (Classless Inter-Domain Routing) notation and IP address range validation.
/// </summary>
public class CIDRProcessor
{
    /// <summary>
    /// Processes a CIDR notation string and returns the low and high IP address boundaries.
    /// </summary>
    /// <param name="cidrString">The CIDR notation string (e.g., "192.168.1.0/24").</param>
    /// <param name="ipAddressLow">When this method returns, contains the low IP address boundary.</param>
    /// <param name="ipAddressHigh">When this method returns, contains the high IP address boundary.</param>
    private static void ProcessCIDRAddress(string cidrString, out string ipAddressLow, out string ipAddressHigh)
    {
        // Only IPv4 is handled by the overload this delegates to.
        ProcessCIDRAddress(cidrString, out IPAddress lowIp, out IPAddress highIp);
        ipAddressLow = lowIp.ToString();
        ipAddressHigh = highIp.ToString();
    }

    /// <summary>
    /// Processes a CIDR notation string and returns the low and high IP address boundaries as IPAddress objects.
    /// </summary>
    /// <param name="cidrString">The CIDR notation string (e.g., "192.168.1.0/24").</param>
    /// <param name="ipAddressLow">When this method returns, contains the low IP address boundary.</param>
    /// <param name="ipAddressHigh">When this method returns, contains the high IP address boundary.</param>
    /// <exception cref="ArgumentException">Thrown when the CIDR length is not between 1 and 32.</exception>
    private static void ProcessCIDRAddress(string cidrString, out IPAddress ipAddressLow, out IPAddress ipAddressHigh)
    {
        var pos = cidrString.IndexOf('/');
        // A string with no slash is treated as a single-host /32 range.
        var cidrLength = 32;
        var ipStr = cidrString;
        if (pos > -1)
        {
            ipStr = cidrString[..pos];
            cidrLength = int.Parse(cidrString[(pos + 1)..]);
        }
        // A prefix of 0 is rejected, so a range covering every IPv4 address cannot be expressed
        // here.
        if (cidrLength > 32 || cidrLength < 1)
        {
            throw new ArgumentException("CIDR length must be between 1 and 32");
        }
        var ipAddress = IpUtils.Ip2Uint(IPAddress.Parse(ipStr));
        var subnet = (uint)(cidrLength == 32 ? -1 : -1 << (32 - cidrLength));
        var ipAddressLowInt = ipAddress & subnet;
        var ipAddressHiInt = ipAddress | ~subnet;
        ipAddressLow = IpUtils.Uint2Ip(ipAddressLowInt);
        ipAddressHigh = IpUtils.Uint2Ip(ipAddressHiInt);
    }

    /// <summary>
    /// Processes an IPv6 CIDR notation string and returns the low and high IPv6 address boundaries.
    /// </summary>
    /// <param name="cidrString">The IPv6 CIDR notation string (e.g., "2001:db8::/32").</param>
    /// <param name="lowAddress">When this method returns, contains the low IPv6 address boundary.</param>
    /// <param name="highAddress">When this method returns, contains the high IPv6 address boundary.</param>
    /// <exception cref="ArgumentException">Thrown when the address is not IPv6 or CIDR length is invalid.</exception>
    private static void ProcessCIDRAddressIPv6(string cidrString, out IPAddress lowAddress, out IPAddress highAddress)
    {
        string[] fields = cidrString.Split('/');
        IPAddress ipAddress = IPAddress.Parse(fields[0]);
        // With no slash the whole string is a single /128 address.
        int cidrLength = fields.Length == 2 ? int.Parse(fields[1]) : 128;

        if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new ArgumentException("Not an IPv6 address", nameof(cidrString));
        }

        if (cidrLength is > 128 or < 1)
        {
            throw new ArgumentException("CIDR length must be between 1 and 128");
        }

        byte[] ipBytes = ipAddress.GetAddressBytes();
        byte[] lowBytes = new byte[16];
        byte[] highBytes = new byte[16];

        // For /50, byteIndex is 6 and bitIndex is 2: bytes 0 to 5 are kept, byte 6 keeps its top
        // two bits, and the rest become 0x00 in the low bound and 0xFF in the high bound.
        int byteIndex = cidrLength / 8;
        int bitIndex = cidrLength % 8;

        Array.Copy(ipBytes, lowBytes, 16);
        Array.Copy(ipBytes, highBytes, 16);

        // A prefix of 128 gives byteIndex 16, so both bounds stay equal to the address.
        if (byteIndex < 16)
        {
            // When bitIndex is 0 the shift is by 8 and the byte cast yields mask 0, so the whole
            // byte at byteIndex is cleared in the low bound and set in the high bound, as a byte
            // boundary needs.
            byte mask = (byte)(0xFF << (8 - bitIndex));

            lowBytes[byteIndex] &= mask;
            highBytes[byteIndex] |= (byte)~mask;

            for (int i = byteIndex + 1; i < 16; i++)
            {
                lowBytes[i] = 0;
                highBytes[i] = 0xFF;
            }
        }

        lowAddress = new IPAddress(lowBytes);
        highAddress = new IPAddress(highBytes);
    }

    /// <summary>
    /// Expands an IPv6 address string to its full colon-delimited hexadecimal format.
    /// </summary>
    /// <param name="ipAddressString">The IPv6 address string to expand.</param>
    /// <returns>The expanded IPv6 address string with all segments in full form.</returns>
    /// <exception cref="ArgumentException">Thrown when the address is not a valid IPv6 address.</exception>
    private static string ExpandIPv6Address(string ipAddressString)
    {
        var ipAddress = IPAddress.Parse(ipAddressString);
        if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
        {
            throw new ArgumentException("Not an IPv6 address", ipAddressString);
        }
        var sb = new System.Text.StringBuilder();
        byte[] bytes = ipAddress.GetAddressBytes();
        for (int i = 0; i < 16; i += 2)
        {
            // Each pair of bytes becomes one four-digit hex group with a trailing colon.
            sb.AppendFormat("{0:x2}{1:x2}:", bytes[i], bytes[i + 1]);
        }
        // Drops the colon after the last group.
        sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Compares two IP addresses and returns an integer indicating their relative order.
    /// </summary>
    /// <param name="ip1">The first IP address to compare.</param>
    /// <param name="ip2">The second IP address to compare.</param>
    /// <returns>A negative integer if ip1 is less than ip2, zero if they are equal, or a positive integer if ip1 is greater than ip2.</returns>
    private static int CompareIpAddresses(IPAddress ip1, IPAddress ip2)
    {
        byte[] bytes1 = ip1.GetAddressBytes();
        byte[] bytes2 = ip2.GetAddressBytes();

        // An IPv4 address (4 bytes) compared with an IPv6 one (16 bytes) orders on the shared
        // leading bytes, then the shorter sorts first.
        int minLength = Math.Min(bytes1.Length, bytes2.Length);

        for (int i = 0; i < minLength; i++)
        {
            int result = bytes1[i].CompareTo(bytes2[i]);
            if (result != 0)
                return result;
        }

        return bytes1.Length.CompareTo(bytes2.Length);
    }

    /// <summary>
    /// Determines whether an IPv6 address is within a specified CIDR range.
    /// </summary>
    /// <param name="cidrString">The IPv6 CIDR notation string (e.g., "2001:db8::/32").</param>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <returns>True if the IP address is within the specified CIDR range, otherwise false.</returns>
    public static bool InRangeIPv6(string cidrString, IPAddress ipAddress)
    {
        ProcessCIDRAddressIPv6(cidrString, out IPAddress lowLimit, out IPAddress highLimit);
        // Byte-wise comparison in network order matches numeric order, so both bounds are
        // inclusive.
        return CompareIpAddresses(ipAddress, lowLimit) >= 0 && CompareIpAddresses(ipAddress, highLimit) <= 0;
    }

    /// <summary>
    /// Determines whether an IPv6 address string is within a specified CIDR range.
    /// </summary>
    /// <param name="cidrString">The IPv6 CIDR notation string (e.g., "2001:db8::/32").</param>
    /// <param name="ipAddress">The IPv6 address string to check.</param>
    /// <returns>True if the IP address is within the specified CIDR range, otherwise false.</returns>
    public static bool InRangeIPv6(string cidrString, string ipAddress)
    {
        return InRangeIPv6(cidrString, IPAddress.Parse(ipAddress));
    }

    /// <summary>
    /// Determines whether an IP address is within a specified CIDR range.
    /// </summary>
    /// <param name="cidrString">The CIDR notation string (e.g., "192.168.1.0/24").</param>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <returns>True if the IP address is within the specified CIDR range, otherwise false.</returns>
    public static bool InRange(string cidrString, IPAddress ipAddress)
    {
        ProcessCIDRAddress(cidrString, out IPAddress lowIp, out IPAddress highIp);
        uint lowInt = IpUtils.Ip2Uint(lowIp);
        uint highInt = IpUtils.Ip2Uint(highIp);
        uint ip = IpUtils.Ip2Uint(ipAddress);
        return ip >= lowInt && ip <= highInt;
    }

    /// <summary>
    /// Determines whether an IP address string is within a specified CIDR range.
    /// </summary>
    /// <param name="cidrString">The CIDR notation string (e.g., "192.168.1.0/24").</param>
    /// <param name="ipAddress">The IP address string to check.</param>
    /// <returns>True if the IP address is within the specified CIDR range, otherwise false.</returns>
    public static bool InRange(string cidrString, string ipAddress)
    {
        return InRange(cidrString, IPAddress.Parse(ipAddress));
    }

    /// <summary>
    /// Determines whether a uint IP address is within the range defined by a CIDR subnet.
    /// </summary>
    /// <param name="ip">The base IP address as uint.</param>
    /// <param name="cidrLength">The CIDR prefix length.</param>
    /// <param name="ipCurrent">The IP address to check as uint.</param>
    /// <returns>True if the IP address is within the CIDR range, otherwise false.</returns>
    public static bool InRange(uint ip, int cidrLength, uint ipCurrent)
    {
        var subnet = (uint)(cidrLength == 32 ? -1 : -1 << (32 - cidrLength));

        uint ipStart = ip & subnet;
        uint ipLast = ip | ~subnet;

        return ipCurrent >= ipStart && ipCurrent <= ipLast;
    }

    /// <summary>
    /// Determines whether an IPv4 address is within a CIDR subnet range using bit manipulation.
    /// </summary>
    /// <param name="cidr">The CIDR notation string (e.g., "192.168.1.0/24").</param>
    /// <param name="address">The IPv4 address to check.</param>
    /// <returns>True if the address is within the CIDR range, otherwise false.</returns>
    public static bool IsInCidrRange(string cidr, IPAddress address)
    {
        string[] parts = cidr.Split('/');
        uint netIpNum = IpUtils.Ip2Uint(IPAddress.Parse(parts[0]));
        int prefixLength = int.Parse(parts[1]);

        // A prefix of 0 gives an empty mask so every address matches. A string with no slash makes
        // parts[1] throw IndexOutOfRangeException.
        uint subnet = (uint)(prefixLength == 0 ? 0 : -1 << (32 - prefixLength));
        // Both sides are masked, so host bits set in the stored network address do not affect the
        // result.
        return (IpUtils.Ip2Uint(address) & subnet) == (netIpNum & subnet);
    }

    /// <summary>
    /// Determines whether an IPv6 address is within a CIDR subnet range using byte comparison.
    /// </summary>
    /// <param name="cidr">The IPv6 CIDR notation string (e.g., "2001:db8::/32").</param>
    /// <param name="address">The IPv6 address to check.</param>
    /// <returns>True if the address is within the CIDR range, otherwise false.</returns>
    public static bool IsInCidrRangeIPv6(string cidr, IPAddress address)
    {
        string[] parts = cidr.Split('/');
        byte[] netIpBytes = IPAddress.Parse(parts[0]).GetAddressBytes();
        byte[] addrBytes = address.GetAddressBytes();
        int prefixLength = int.Parse(parts[1]);

        int byteIndex = prefixLength / 8;
        int bitIndex = prefixLength % 8;

        // Whole bytes covered by the prefix must match exactly; for /36, bytes 0 to 3 are compared
        // here and the top four bits of byte 4 below.
        for (int i = 0; i < byteIndex; i++)
        {
            if (netIpBytes[i] != addrBytes[i])
            {
                return false;
            }
        }

        // When the prefix ends on a byte boundary no partial byte is compared, which also keeps
        // /128 from indexing byte 16.
        if (bitIndex > 0)
        {
            int mask = 255 << (8 - bitIndex);
            if ((netIpBytes[byteIndex] & mask) != (addrBytes[byteIndex] & mask))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Determines whether an IP address is a local/private address (IPv4 or IPv6).
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <returns>True if the IP address is a local/private address, otherwise false.</returns>
    public static bool IsLocalAddress(IPAddress ipAddress)
    {
        // Any IPv6 address whose first byte is 0xfc or 0xfd, the fc00::/7 unique-local block,
        // counts as local.
        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6 && (ipAddress.GetAddressBytes()[0] & 0xfe) == 0xfc)
            return true;
        
        // The private IPv4 blocks and both loopback addresses count as local.
        return InRange("10.0.0.0/8", ipAddress) ||
               InRange("172.16.0.0/12", ipAddress) ||
               InRange("192.168.0.0/16", ipAddress) ||
               ipAddress.Equals(IPAddress.Loopback) ||
               ipAddress.Equals(IPAddress.IPv6Loopback);
    }
}
