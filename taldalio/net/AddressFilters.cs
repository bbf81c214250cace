using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace taldalio.net;
#nullable enable

/// <summary>
/// Represents an IP address filter entry containing an address or domain name with metadata.
/// </summary>
public class AddressFilter
{
    /// <summary>
    /// Gets or sets the unique identifier for this filter entry.
    /// </summary>
    public int RecNo { get; set; } = -1;
    /// <summary>
    /// Gets or sets the date and time when this filter entry was created.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    /// <summary>
    /// Gets or sets the IP address or domain name for this filter entry.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the type of filter (IPv4, IPv6, or domain name).
    /// </summary>
    public IpFilterType FilterType { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether this entry is trusted or banned.
    /// </summary>
    public bool IsTrusted { get; set; }

}

/// <summary>
/// Provides functionality for managing IP address filters including domain name resolution and validation.
/// </summary>
public class AddressFilters : IAddressFilters
{
    private ILogger<IAddressFilters> _logger;
    private SqliteConnection _connection;

    public AddressFilters(ILogger<IAddressFilters> logger, SqliteConnection conn)
    {
        _logger = logger;
        _connection = conn;
    }

    /// <summary>
    /// Checks if the specified IP address is in the basic IP list (trusted or banned).
    /// </summary>
    /// <param name="address">The IP address to check.</param>
    /// <param name="isIPv6">True if this is an IPv6 address, false for IPv4.</param>
    /// <param name="isTrusted">True to check trusted list, false to check banned list.</param>
    /// <returns>True if the address is found in the specified list, otherwise false.</returns>
    private bool InIpList(IPAddress address, bool isIPv6, bool isTrusted)
    {
        // Entries are stored under their filter type, so an IPv4 address only matches rows saved
        // as IPv4 and an IPv6 address only rows saved as IPv6.
        var filterType = isIPv6 ? IpFilterType.IPv6 : IpFilterType.IPv4;
        try
        {
            using var cmd = new SqliteCommand(
                "SELECT COUNT(*) FROM ipfilters WHERE Address = @address AND IsTrusted = @isTrusted AND FilterType=@FilterType", _connection);
            // The match is on the text form of the address, the form AddEntryAsync stores.
            cmd.Parameters.AddWithValue("@address", address.ToString());
            cmd.Parameters.AddWithValue("@isTrusted", isTrusted ? 1 : 0);
            cmd.Parameters.AddWithValue("@FilterType", filterType);
            // SQLite returns COUNT(*) as a 64-bit integer, so the scalar is unboxed as long; a
            // null result counts as zero.
            var count = (long?)cmd.ExecuteScalar() ?? 0;
            return count > 0;
        }
        catch
        {
            // Any database error is reported as "not in the list", so a failure here makes an
            // address neither trusted nor banned by this check.
            return false;
        }
    }

    /// <summary>
    /// Retrieves all filter entries of the specified type and trust status.
    /// </summary>
    /// <param name="filterType">The type of filter to retrieve.</param>
    /// <param name="trusted">True for trusted entries, false for banned entries.</param>
    /// <returns>A list of filter address strings that match the criteria.</returns>
    private List<string> GetFiltersByType(IpFilterType filterType, bool trusted)
    {
        var filters = new List<string>();
        try
        {
            using var cmd = new SqliteCommand(
                "SELECT Address FROM ipfilters WHERE IsTrusted=@IsTrusted AND FilterType=@FilterType", _connection);
            cmd.Parameters.AddWithValue("@IsTrusted", trusted ? 1 : 0);
            cmd.Parameters.AddWithValue("@FilterType", filterType);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var address = reader.GetString(0);
                // Stored values are trimmed before use because the CIDR and host matchers parse
                // them directly and stray whitespace would make parsing fail.
                filters.Add(address.Trim());
            }
        }
        catch
        {

        }
        return filters;
    }

    /// <summary>
    /// Checks if the specified IP address matches any CIDR range in the filter list.
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <param name="isIPv6">True if this is an IPv6 address, false for IPv4.</param>
    /// <param name="isTrusted">True to check trusted list, false to check banned list.</param>
    /// <returns>True if the address matches any CIDR range, otherwise false.</returns>
    private bool InCidrList(IPAddress ipAddress, bool isIPv6, bool isTrusted)
    {
        // CIDR rows are not split by address family, so rows of the other family are skipped and
        // the rest are tried with the matcher for the address's own family.
        var cidrList = GetFiltersByType(IpFilterType.CIDR, isTrusted);
        foreach (var cidr in cidrList)
        {
            if (cidr.Contains(':') != isIPv6)
            {
                continue;
            }
            // Any parse exception from a stored range propagates out of this loop, so one
            // malformed CIDR row stops the remaining rows from being checked.
            var inRange = isIPv6
                    ? CIDRProcessor.IsInCidrRangeIPv6(cidr, ipAddress)
                    : CIDRProcessor.IsInCidrRange(cidr, ipAddress);
            if (inRange)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks if the specified IP address matches any domain name in the filter list.
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <param name="isTrusted">True to check trusted list, false to check banned list.</param>
    /// <returns>True if the address matches any domain name, otherwise false.</returns>
    private bool InDomainList(IPAddress ipAddress, bool isTrusted)
    {
        var domains = GetFiltersByType(IpFilterType.DomainName, isTrusted);
        foreach (var domain in domains)
        {
            // Each host entry is checked in turn, so the cost grows with the number of domain
            // entries in the list.
            if (IpUtils.IpMatchesHost(domain, ipAddress))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks if the specified IP address is in any filter list (basic IPs, CIDR ranges, or domain names).
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <param name="isTrusted">True to check trusted lists, false to check banned lists.</param>
    /// <returns>True if the address is found in any filter list, otherwise false.</returns>
    private bool InList(IPAddress ipAddress, bool isTrusted)
    {
        // The cheap exact lookup runs first, then ranges, then host names, so an address found
        // early never pays for the later checks.
        var isIPv6 = ipAddress.AddressFamily == AddressFamily.InterNetworkV6;
        if (InIpList(ipAddress, isIPv6, isTrusted))
        {
            _logger.LogDebug("IP address {Address} found in IP list, trusted: {IsTrusted}", ipAddress, isTrusted);
            return true;
        }
        if (InCidrList(ipAddress, isIPv6, isTrusted))
        {
            _logger.LogDebug("IP address {Address} found in CIDR list, trusted: {IsTrusted}", ipAddress, isTrusted);
            return true;
        }
        if (InDomainList(ipAddress, isTrusted))
        {
            _logger.LogDebug("IP address {Address} found in domain list, trusted: {IsTrusted}", ipAddress, isTrusted);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks if the specified IP address string is trusted.
    /// </summary>
    /// <param name="address">The IP address string to check.</param>
    /// <returns>True if the address is in the trusted list, otherwise false.</returns>
    public bool IsTrusted(string address)
    {
        // Parse throws FormatException on text that is not an IP address; this is not caught here.
        return InList(IPAddress.Parse(address), true);
    }

    /// <summary>
    /// Checks if the specified IP address string is banned.
    /// </summary>
    /// <param name="address">The IP address string to check.</param>
    /// <returns>True if the address is in the banned list, otherwise false.</returns>
    public bool IsBanned(string address)
    {
        return InList(IPAddress.Parse(address), false);
    }

    /// <summary>
    /// Checks if the specified IPAddress object is trusted.
    /// </summary>
    /// <param name="address">The IPAddress object to check.</param>
    /// <returns>True if the address is in the trusted list, otherwise false.</returns>
    public bool IsTrusted(IPAddress address)
    {
        // The address is converted to text and parsed again so both overloads share one path.
        return IsTrusted(address.ToString());
    }

    /// <summary>
    /// Checks if the specified IPAddress object is banned.
    /// </summary>
    /// <param name="address">The IPAddress object to check.</param>
    /// <returns>True if the address is in the banned list, otherwise false.</returns>
    public bool IsBanned(IPAddress address)
    {
        return IsBanned(address.ToString());
    }

    /// <summary>
    /// Asynchronously adds an entry to the address filters with proper validation of IP, CIDR, or domain name format.
    /// </summary>
    /// <param name="address">The IP address, CIDR notation, or domain name to add.</param>
    /// <param name="trusted">True to add as trusted, false to add as banned entry.</param>
    /// <returns>A task representing the asynchronous add operation.</returns>
    /// <exception cref="ArgumentException">Thrown when the address format is invalid.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the database operation fails.</exception>
    public async Task AddEntryAsync(string address, bool trusted)
    {

        try
        {
            _logger.LogDebug("Adding address {Address} to filters, trusted: {IsTrusted}", address, trusted);
            // The entry type is decided once, when it is added, and stored with the row; later
            // lookups select rows by that stored type.
            var filterType = IpUtils.GetIpFilterType(address);
            if (filterType == IpFilterType.Unknown)
            {
                _logger.LogError("Invalid IP address, domain name or CIDR notation: {Address}", address);
                // This ArgumentException is caught below and rethrown wrapped in
                // InvalidOperationException, so callers see the invalid-format case as an
                // InvalidOperationException with this as its inner exception.
                throw new ArgumentException("Invalid IP address, domain name or CIDR notation.", nameof(address));
            }
            using var cmd = new SqliteCommand(
                "INSERT INTO ipfilters (Address, FilterType, Created, IsTrusted) VALUES (@address, @filterType, @created, @isTrusted)", _connection);
            // An IP address is stored in the text form lookups compare against; anything else is
            // stored exactly as given. Nothing here prevents the same address being added twice.
            cmd.Parameters.AddWithValue("@address", filterType is IpFilterType.IPv4 or IpFilterType.IPv6 ? IPAddress.Parse(address).ToString() : address);
            cmd.Parameters.AddWithValue("@filterType", filterType);
            cmd.Parameters.AddWithValue("@created", DateTime.Now);
            cmd.Parameters.AddWithValue("@isTrusted", trusted ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add address {Address} to filters", address);
            throw new InvalidOperationException("Failed to add address to filters.", ex);
        }
    }

    /// <summary>
    /// Asynchronously adds an IPAddress to the filters.
    /// </summary>
    /// <param name="address">The IPAddress object to add.</param>
    /// <param name="trusted">True to add as trusted, false to add as banned entry.</param>
    /// <returns>A task representing the asynchronous add operation.</returns>
    public async Task AddEntryAsync(IPAddress address, bool trusted)
    {
        await AddEntryAsync(address.ToString(), trusted);
    }

    /// <summary>
    /// Asynchronously removes an entry from the address filters.
    /// </summary>
    /// <param name="address">The IP address, CIDR notation, or domain name to remove.</param>
    /// <returns>A task representing the asynchronous remove operation.</returns>
    public async Task RemoveEntryAsync(string address)
    {
        try
        {
            _logger.LogDebug("Removing address {Address} from filters", address);
            using var cmd = new SqliteCommand(
                "DELETE FROM ipfilters WHERE Address = @address", _connection);
            cmd.Parameters.AddWithValue("@address", address);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to remove address from filters.", ex);
        }
    }

    /// <summary>
    /// Asynchronously removes an IPAddress from the filters.
    /// </summary>
    /// <param name="address">The IPAddress object to remove.</param>
    /// <returns>A task representing the asynchronous remove operation.</returns>
    public async Task RemoveEntryAsync(IPAddress address)
    {
        await RemoveEntryAsync(address.ToString());
    }

    /// <summary>
    /// Asynchronously deletes an IP filter entry by its record number.
    /// </summary>
    /// <param name="recNo">The record number of the filter entry to delete.</param>
    /// <returns>A task representing the asynchronous delete operation.</returns>
    public async Task DeleteEntryAsync(int recNo)
    {
        try
        {
            _logger.LogDebug("Deleting address filter entry with RecNo {RecNo}", recNo);
            using var cmd = new SqliteCommand(
                "DELETE FROM ipfilters WHERE RecNo = @recNo", _connection);
            cmd.Parameters.AddWithValue("@recNo", recNo);
            // Deleting a record number that does not exist affects no rows and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to delete address filter entry.", ex);
        }
    }

    /// <summary>
    /// Asynchronously retrieves the address filter entries with the given trust status from the database.
    /// </summary>
    /// <param name="trusted">True for trusted entries, false for banned entries.</param>
    /// <returns>A task that returns a list of <see cref="AddressFilter"/> objects representing the matching filter entries.</returns>
    public async Task<List<AddressFilter>> GetEntriesAsync(bool trusted)
    {
        var filters = new List<AddressFilter>();
        try
        {
            _logger.LogDebug("Retrieving address filters, trusted: {IsTrusted}", trusted);
            using var cmd = _connection.CreateCommand();
            // Newest entries come first.
            cmd.CommandText = "SELECT RecNo, Address, Created, FilterType, IsTrusted FROM ipfilters WHERE IsTrusted=@IsTrusted ORDER BY Created DESC";
            cmd.Parameters.AddWithValue("@IsTrusted", trusted ? 1 : 0);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                filters.Add(new AddressFilter
                {
                    RecNo = reader.GetInt32(0),
                    Address = reader.GetString(1),
                    Created = reader.GetDateTime(2),
                    FilterType = (IpFilterType)reader.GetInt32(3),
                    IsTrusted = reader.GetBoolean(4)
                });
            }
        }
        catch (Exception ex)
        {
            // Unlike the lookup helpers, listing failures are not swallowed but surface to the
            // caller.
            throw new InvalidOperationException("Failed to retrieve address filters.", ex);
        }
        return filters;
    }
}
