/*
 * Wraps a DnsClient LookupClient for MX, TXT, PTR and host lookups, each in a blocking and an
 * awaitable form. The name servers come from options.DnsServers when any are given, otherwise from
 * four fixed public resolver addresses. The server list is fixed for the life of the instance. MX
 * answers are returned sorted by preference; TXT, PTR and host answers are passed through from the
 * library's results.
 */
using DnsClient;
using System.Net;
using DnsClient.Protocol;
using Microsoft.Extensions.Logging;
using taldalio.data;

namespace taldalio.net;

public class DnsResolver : IDnsResolver
{
    private readonly LookupClient client;
    private readonly ILogger<IDnsResolver> logger;

    #region Fallback Resolvers
    //Google DNS Servers
    private readonly IPAddress[] googleServers =
    [
        IPAddress.Parse("8.8.8.8"),
        IPAddress.Parse("8.8.4.4"),
        IPAddress.Parse("2001:4860:4860::8888"),
        IPAddress.Parse("2001:4860:4860::8844")
    ];
    #endregion

    public DnsResolver(ILogger<IDnsResolver> logger, IOptions options)
    {
        this.logger = logger;

        List<IPAddress> nameServers = [];
        foreach (string server in options.DnsServers)
        {
            // Each entry is trimmed and parsed. A malformed entry throws FormatException from the
            // constructor.
            nameServers.Add(IPAddress.Parse(server.Trim()));
        }

        // The fallback servers are used only when no server was configured.
        if (nameServers.Count == 0)
        {
            foreach (IPAddress server in googleServers)
            {
                nameServers.Add(server);
            }
        }

        client = new LookupClient([.. nameServers]);
        this.logger.LogInformation("Using nameservers: {NameServers}", string.Join(',', nameServers));
    }

    public List<MxRecord> GetMXRecords(string domainName)
    {
        List<MxRecord> recordList = [];

        foreach (MxRecord record in client.Query(domainName, QueryType.MX).Answers.MxRecords())
        {
            recordList.Add(record);
        }

        // Sorts the lowest preference first; for example, preferences 20 and 10 come back as 10,
        // 20. List.Sort is not stable, so records with equal preference may come back in any
        // order.
        recordList.Sort(static (x, y) => x.Preference.CompareTo(y.Preference));

        return recordList;
    }

    public async Task<List<MxRecord>> GetMXRecordsAsync(string domainName)
    {
        List<MxRecord> recordList = [];

        // Uses the default token, so the query cannot be cancelled by the caller.
        foreach (MxRecord record in (await client.QueryAsync(domainName, QueryType.MX, QueryClass.IN, default)).Answers.MxRecords())
        {
            recordList.Add(record);
        }

        recordList.Sort(static (x, y) => x.Preference.CompareTo(y.Preference));

        return recordList;
    }

    public List<string> GetTXTRecords(string domainName)
    {
        List<string> recordList = [];

        foreach (TxtRecord record in client.Query(domainName, QueryType.TXT, QueryClass.IN).Answers.TxtRecords())
        {
            // A single TXT record can hold several strings; they make one record.
            recordList.Add(string.Concat(record.Text));
        }

        return recordList;
    }

    public async Task<List<string>> GetTXTRecordsAsync(string domainName)
    {
        List<string> recordList = [];

        foreach (TxtRecord record in (await client.QueryAsync(domainName, QueryType.TXT, QueryClass.IN, default)).Answers.TxtRecords())
        {
            // Example: the strings "v=spf1 " and "-all" become the single entry "v=spf1 -all".
            recordList.Add(string.Concat(record.Text));
        }

        return recordList;
    }

    /// <summary>
    /// Returns a resolved name
    /// </summary>
    public string? GetReversePtrRecord(IPAddress ipAddress)
    {
        IDnsQueryResponse result = client.QueryReverse(ipAddress);
        // Returns the first PTR name in the answer, or null when the answer holds none.
        if (result.Answers.PtrRecords().Any() == true)
        {
            return result.Answers.OfType<PtrRecord>().FirstOrDefault()?.PtrDomainName;
        }

        return null;
    }

    /// <summary>
    /// Gets the reverse pointer record asynchronous.
    /// </summary>
    /// <param name="ipAddress">The ip address.</param>
    public async Task<string?> GetReversePtrRecordAsync(IPAddress ipAddress)
    {
        IDnsQueryResponse result = await client.QueryReverseAsync(ipAddress);
        if (result.Answers.PtrRecords().Any() == true)
        {
            return result.Answers.OfType<PtrRecord>().FirstOrDefault()?.PtrDomainName;
        }

        return null;
    }

    /// <summary>
    /// Gets the host's IP addresses.
    /// </summary>
    /// <param name="hostName">The host name.</param>
    public IPHostEntry GetHostEntry(string hostName)
    {
        // Resolves through the configured name servers, not through the system resolver.
        return client.GetHostEntry(hostName);
    }

    public async Task<IPHostEntry> GetHostEntryAsync(string hostName)
    {
        return await client.GetHostEntryAsync(hostName);
    }

    public IPHostEntry GetHostEntry(IPAddress ipAddress)
    {
        return client.GetHostEntry(ipAddress);
    }

    public async Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress)
    {
        return await client.GetHostEntryAsync(ipAddress);
    }
}
