/*
 * Declares DNS lookups, each in a blocking and a Task-returning form: host entries by name or by
 * address, MX records using DnsClient types, a reverse PTR name for an address, and TXT record
 * strings for a domain.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;

namespace taldalio.net
{
        public interface IDnsResolver
	{
	     IPHostEntry GetHostEntry(string name);
	     Task<IPHostEntry> GetHostEntryAsync(string name);

	     IPHostEntry GetHostEntry(IPAddress ipAddress);
	     Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress);

	     List<MxRecord> GetMXRecords(string domainName);
	     Task<List<MxRecord>> GetMXRecordsAsync(string domainName);

	     string GetReversePtrRecord(IPAddress ipAddress);
	     Task<string> GetReversePtrRecordAsync(IPAddress ipAddress);

	     List<string> GetTXTRecords(string domainName);
	     Task<List<string>> GetTXTRecordsAsync(string domainName);
	}
}
