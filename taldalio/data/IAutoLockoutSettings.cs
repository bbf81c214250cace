/*
 * Exposes four read-write lockout settings together with an asynchronous UpdateAsync method.
 */
namespace taldalio.data;

public interface IAutoLockoutSettings {
	bool Enable { get; set; }
	int ErrorCount { get; set; }
	int LockOutFor { get; set; }
	int TimePeriod { get; set; }
	
	Task UpdateAsync();
}
