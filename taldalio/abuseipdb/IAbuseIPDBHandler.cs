/*
 * Lists the AbuseIPDB operations callers rely on: the combined address check, the local blacklist
 * refresh, and the raw calls for check, blacklist, reports, check-block and reporting.
 */
namespace taldalio.abuseipdb
{
	public interface IAbuseIPDBHandler
	{		
		Task<BlacklistResponse?> GetBlacklist(int confidenceMinimum = 80);
		Task<CheckResponse?> GetCheckResponse(string ipAddress);
		Task<bool> InAbuseIPDB(string ipAddress);
		Task RecreateAbuseDB(BlacklistResponse blacklistResponse);		
		Task<ReportResponse?> ReportAddress(string ipAddress, string categories, string comment = "");
		Task<string?> ReportAddressStr(string ipAddress, string categories, string comment = "");
		Task<ReportsResponse?> GetReports(string ipAddress, int maxAgeInDays = 30, int page = 1, int perPage = 25);
		Task<CheckBlockResponse?> CheckBlock(string network, int maxAgeInDays = 30);
		Task UpdateAbuseDb();
	}
}
