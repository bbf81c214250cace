/*
 * Tests the address-range helpers of taldalio.net: IPv4 and IPv6 prefix matching, prefix limits,
 * ban entries of both families read through AddressFilters over an in-memory SQLite table,
 * unmapping of IPv4-mapped peers, and how a filter string is classified.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using taldalio.net;

namespace taldalio.Tests;

public class CidrTests
{
    [Theory]
    [InlineData("192.0.2.0/24", "192.0.2.0", true)]
    [InlineData("192.0.2.0/24", "192.0.2.255", true)]
    [InlineData("192.0.2.77/24", "192.0.2.1", true)]
    [InlineData("192.0.2.0/24", "192.0.3.0", false)]
    [InlineData("192.0.2.9", "192.0.2.9", true)]
    [InlineData("192.0.2.9", "192.0.2.10", false)]
    public void InRangeIPv4(string cidr, string address, bool expected)
    {
        Assert.Equal(expected, CIDRProcessor.InRange(cidr, address));
    }

    [Theory]
    [InlineData("192.0.2.0/0")]
    [InlineData("192.0.2.0/33")]
    public void InRangeRefusesPrefixOutsideOneTo32(string cidr)
    {
        Assert.Throws<ArgumentException>(() => CIDRProcessor.InRange(cidr, "192.0.2.1"));
    }

    /// <summary>
    /// For /50 the fourth group keeps its top 2 bits: 0x3fff starts 00, as the network does, and is
    /// inside; 0x4000 starts 01 and is outside.
    /// </summary>
    [Theory]
    [InlineData("2001:db8::/32", "2001:db8:ffff::1", true)]
    [InlineData("2001:db8::/32", "2001:db9::", false)]
    [InlineData("2001:db8:abcd::/50", "2001:db8:abcd:3fff::1", true)]
    [InlineData("2001:db8:abcd::/50", "2001:db8:abcd:4000::", false)]
    [InlineData("2001:db8::5", "2001:db8::5", true)]
    public void InRangeIPv6(string cidr, string address, bool expected)
    {
        Assert.Equal(expected, CIDRProcessor.InRangeIPv6(cidr, address));
    }

    /// <summary>
    /// For /44 the third group keeps its top 12 bits: 0x00ff gives 0x00f, like 0x00f0, and is
    /// inside; 0x0100 gives 0x010 and is outside.
    /// </summary>
    [Theory]
    [InlineData("192.0.2.0/24", "192.0.2.200", true)]
    [InlineData("192.0.2.0/24", "192.0.1.200", false)]
    [InlineData("0.0.0.0/0", "203.0.113.1", true)]
    [InlineData("2001:db8:f0::/44", "2001:db8:ff::1", true)]
    [InlineData("2001:db8:f0::/44", "2001:db8:100::1", false)]
    [InlineData("2001:db8::/128", "2001:db8::", true)]
    public void IsInCidrRange(string cidr, string address, bool expected)
    {
        var ip = IPAddress.Parse(address);
        Assert.Equal(expected, cidr.Contains(':') ? CIDRProcessor.IsInCidrRangeIPv6(cidr, ip) : CIDRProcessor.IsInCidrRange(cidr, ip));
    }

    [Theory]
    [InlineData("192.0.2.5", true)]
    [InlineData("2001:db8::1", true)]
    [InlineData("198.51.100.1", false)]
    [InlineData("c000:200::1", false)]
    [InlineData("2001:db9::1", true)]
    public async Task BannedCidrRowsOfBothFamilies(string address, bool expected)
    {
        // A hand-made ipfilters table in an in-memory database is enough for AddressFilters.
        using var conn = new SqliteConnection("Data Source=:memory:");
        conn.Open();
        using (var cmd = new SqliteCommand("CREATE TABLE ipfilters (RecNo INTEGER PRIMARY KEY, Address TEXT, FilterType INTEGER, Created TEXT, IsTrusted INTEGER)", conn))
        {
            cmd.ExecuteNonQuery();
        }
        var filters = new AddressFilters(NullLogger<IAddressFilters>.Instance, conn);
        await filters.AddEntryAsync("2001:db8::/32", false);
        await filters.AddEntryAsync("192.0.2.0/24", false);
        await filters.AddEntryAsync("2001:0DB9::0001", false);

        Assert.Equal(expected, filters.IsBanned(address));
        Assert.False(filters.IsTrusted(address));
    }

    /// <summary>
    /// An IPv4-mapped IPv6 peer becomes its IPv4 address; other addresses are unchanged.
    /// </summary>
    [Theory]
    [InlineData("::ffff:192.0.2.1", "192.0.2.1")]
    [InlineData("2001:db8::1", "2001:db8::1")]
    public void NormalizeIpUnmapsIPv4(string peer, string expected)
    {
        Assert.Equal(expected, IpUtils.NormalizeIp(peer));
    }

    /// <summary>
    /// A filter is classified by form, and the empty string is Unknown.
    /// </summary>
    [Theory]
    [InlineData("192.0.2.1", IpFilterType.IPv4)]
    [InlineData("2001:db8::1", IpFilterType.IPv6)]
    [InlineData("192.0.2.0/24", IpFilterType.CIDR)]
    [InlineData("", IpFilterType.Unknown)]
    public void GetIpFilterType(string filter, IpFilterType expected)
    {
        Assert.Equal(expected, IpUtils.GetIpFilterType(filter));
    }
}
