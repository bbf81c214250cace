/*
 * Declares the account store contract. Synchronous lookups and counts return an Account, an index
 * or a flag directly, while Task-returning methods list and change domain groups, domain names,
 * accounts and per-domain DKIM records. Some methods address an account by a login name plus a
 * domain name and others by a group id plus a user id, so callers must pass the pair each method
 * expects.
 */
using System.Threading.Tasks;

namespace taldalio.data;

public interface IAccountList {
	Account AuthenticateAccount(string login, string password);
	/// <summary>
	/// This overload takes the login name and domain name as separate arguments rather than the
	/// single login string of the overload above.
	/// </summary>
	Account AuthenticateAccount(string loginName, string domainName, string password);
	Account FindAccount(string loginName, string domainName);
	Account FindAccountByEmailAddress(string address);
	int FindDomainGroupIndexByDomainGroupId(string id);
	Account FindAccountById(string groupId, string userId);
	bool LoginExists(string loginName, string groupId);
	Task<DKIM> FindDKIMByDomainNameAsync(string domainName);
	Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim);
	Task<List<Account>> GetAllAccountsAsync();
	Task<List<string>> GetAllDomainsAsync();
	Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId);
	Task<List<string>> GetDistinctDomainGroupsAsync();
	Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId);
	Task AddDomainNameAsync(string groupId, string domainName);
	Task DeleteDomainNameAsync(string groupId, string domainName);
	Task AddAccountAsync(Account account);
	Task UpdateAccountAsync(Account account);
	Task DeleteAccountAsync(string groupId, string userId);
	Task AddDomainGroupAsync(string newGroupId);
	Task DeleteDomainGroupAsync(string groupId);
	Task<DomainGroup> GetDomainGroupAsync(string groupId);
	bool IsLocalAddress(string address);
	int GetTotalDomainGroups();
	int GetTotalDomains();
	int GetTotalAccounts();
	int GetTotalLogins();
}
