/*
 * Read-only server summary: version, last start time, totals, uptime text, and which filtering
 * features are enabled.
 */
namespace taldalio.data;

public interface IServerInfo {
	string Version { get; }
	DateTime LastStartDate { get; }
	int TotalAccounts { get; }
	int TotalDomainGroups { get; }
	int TotalDomains { get; }
	int TotalLogins { get; }
	string GetUptimeString();
	bool SpamAssassinEnabled { get; }
	bool OpenAIEnabled { get; }
	bool AutoLockoutEnabled { get; }
	bool AbuseIPDbEnabled { get; }
}
