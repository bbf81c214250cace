/*
 * Editable server-wide options: relay, the SPF, DKIM and DMARC checks, DNS servers, the SSL
 * protocol list, timeouts, host names, the bounce sender and the spam folder name, together with
 * UpdateAsync.
 */
namespace taldalio.data;

public interface IOptions {
	bool AllowRelay { get; set; }
    string BouncesFromEmail { get; set; }
    string BouncesFromName { get; set; }
	bool CheckDKIM { get; set; }
	bool CheckDMARC { get; set; }
	bool CheckSpf { get; set; }
	List<string> DnsServers { get; set; }
	int ImapIdleTimeout { get; set; }
	string LocalHost { get; set; }
	string ServerName { get; set; }
	List<string> SslProtocols { get; set; }
    int Timeout { get; set; }
	string SpamFolderName { get; set; }

	Task UpdateAsync();
}
