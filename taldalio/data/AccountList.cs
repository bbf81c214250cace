/*
 * Keeps every domain group, its domains and its accounts in memory and persists them as indented
 * JSON in accounts.json inside the configured data folder. Load builds the instance from that
 * file, or from a sample file in the working directory, or as an empty list, and records the file
 * path for Save. Lookups by group id, domain name or login compare case-insensitively. An empty
 * group id or domain name resolves to the "_default" group. Each mutating method changes the
 * in-memory lists first and then rewrites the whole file; the async methods all complete
 * synchronously.
 */
using Microsoft.Extensions.Configuration;
using taldalio.utils;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace taldalio.data
{
    public class AccountList : IAccountList
    {
        /// <summary>
        /// Static, so it is shared by every instance. Load sets it and Save writes to it, so Load
        /// must run before any mutating method.
        /// </summary>
        [JsonIgnore]
        private static string fileName = String.Empty;

        /// <summary>
        /// Serialized under the JSON key "$schema", and the value is written back unchanged on
        /// every Save.
        /// </summary>
        [JsonPropertyName("$schema")]
        public string Schema { get; set; } = "https://mailserver.example/schemas/accounts-schema.json#";
        public List<DomainGroup> DomainGroups { get; set; } = new List<DomainGroup>();

        public static IAccountList Load(IConfiguration config)
        {
            // Falls back to "data/" relative to the working directory when Storage:Data is not
            // configured.
            string dataFolder = config.GetValue<string>("Storage:Data") ?? "data/";
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            fileName = Path.Combine(dataFolder, "accounts.json");
            if (File.Exists(fileName))
            {
                // Load list from file
                using (Stream stream = File.OpenRead(fileName))
                {
                    // There is no catch here, so an unreadable file or invalid JSON propagates out
                    // of Load.
                    return JsonSerializer.Deserialize<AccountList>(stream)!;
                }
            }
            else if (File.Exists("accounts.sample.json"))
            {
                // Load sample data and save
                using (Stream stream = File.OpenRead("accounts.sample.json"))
                {
                    AccountList list = JsonSerializer.Deserialize<AccountList>(stream)!;
                    list.Save();
                    return list;
                }
            }
            else
            {
                // Make default and save
                AccountList list = new AccountList();
                list.Save();
                return list;
            }
        }

        private void Save()
        {
            // The old file is removed first because File.OpenWrite does not truncate. Otherwise a
            // shorter JSON document would leave trailing bytes from the previous content.
            File.Delete(fileName);
            using (Stream stream = File.OpenWrite(fileName))
            {
                JsonSerializer.Serialize(stream, this, new JsonSerializerOptions()
                {
                    WriteIndented = true
                });
            }
        }

        private DomainGroup? FindDefaultDomainGroup()
        {
            foreach( DomainGroup group in DomainGroups )
            {
                // The third argument true makes the comparison case-insensitive, so "_DEFAULT"
                // also matches.
                if ( String.Compare(group.Id, "_default", true) == 0 )
                {
                    return group;
                }
            }
            return null;
        }

        private DomainGroup? FindDomainGroupByDomainName(string domainName)
        {
            // An address with no domain part therefore resolves to the default group.
            if (String.IsNullOrEmpty(domainName))
            {
                return FindDefaultDomainGroup();
            }
            foreach (DomainGroup group in DomainGroups)
            {
                foreach (Domain domain in group.Domains)
                {
                    // The first group that lists the domain wins. If two groups both hold "a.com",
                    // the earlier one in DomainGroups is returned.
                    if (String.Compare(domain.Name, domainName, true) == 0)
                    {
                        return group;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find the index a DomainGroup using the DomainGroup's .Id property value
        /// </summary>
        /// <param name="id">The id of the domain group to find.</param>
        /// <returns>The index (zero based offset) of the domain group in the .DomainGroups of (this) AccountsList object.</returns>
        public int FindDomainGroupIndexByDomainGroupId(string id)
        {
            for (int i = 0; i < DomainGroups.Count; i++)
            {
                if (String.Compare(DomainGroups[i].Id, id, true) == 0)
                {
                    return i;
                }
            }
            return -1; // not found
        }

        public DomainGroup? FindDomainGroupById(string id)
        {
            // An empty id means the default group, which is also why an account whose
            // ParentGroupId reads "_default" is found here.
            if (String.IsNullOrEmpty(id))
            {
                return FindDefaultDomainGroup();
            }

            foreach (DomainGroup group in DomainGroups)
            {
                if (String.Compare(group.Id, id, true) == 0)
                {
                    return group;
                }
            }
            return null;
        }

        public Account? FindAccountById(string groupId, string userId)
        {
            // Returns null both when the group is missing and when no account id in it matches,
            // case-insensitively.
            DomainGroup? group = FindDomainGroupById(groupId);
            if (group == null)
            {
                return null;
            }
            foreach (Account account in group.Accounts)
            {
                if (String.Compare(account.Id, userId, true) == 0)
                {
                    return account;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds account, returns null if account not found
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public Account? FindAccount(string loginName, string domainName)
        {
            DomainGroup? group = FindDomainGroupByDomainName(domainName);
            if (group == null)
            {
                return null;
            }
            Account? account = group.FindAccount(loginName);
            if (account == null)
            {
                return null;
            }
            // Stamps the id of the group that was found onto the returned account, so callers can
            // pass ParentGroupId back to UpdateAccountAsync or DeleteAccountAsync.
            account.ParentGroupId = group.Id;
            return account;
        }

        public DKIM? GetDKIMForDomain(string domainName)
        {
            // With an empty domainName the default group is chosen, but the loop below only
            // matches a domain whose name is also empty, so the usual result is null.
            DomainGroup? group = FindDomainGroupByDomainName(domainName);
            if (group == null)
            {
                return null;
            }
            foreach (Domain domain in group.Domains)
            {
                if ( String.Compare(domain.Name, domainName, true) == 0 )
                {
                    return domain.DKIM;
                }
            }
            return null;
        }

        public Account? FindAccountByEmailAddress(string address)
        {
            StringUtils.SplitAddress(address, out string loginName, out string domainName);
            return FindAccount(loginName, domainName);
        }

        public bool IsLocalAddress(string address)
        {
            if (!address.Contains("@"))
            {
                return true; // this should not happen, but if it does, we'll treat it as a local address
            }
            string domainName = StringUtils.PickDomain(address);
            return FindDomainGroupByDomainName(domainName) != null;
        }

        /// <summary>
        /// Authenticates the login and password. Returns Account if suceesful. Returns null if the login/password fails logon
        /// </summary>
        public Account? AuthenticateAccount(string loginName, string domainName, string password)
        {
            Account? account = FindAccount(loginName, domainName);
            if (account == null)
            {
                return null;
            }
            // The stored password must be "#" followed by the output of Security.Encrypt, compared
            // case-sensitively. For example, a stored "#abc" matches only when Encrypt(password)
            // returns "abc"; a stored value without the leading "#" never matches.
            if (String.Compare(account.Password, "#" + Security.Encrypt(password), false) == 0)
            {
                return account;
            }
            return null;
        }

        /// <summary>
        /// Unlike the Find methods, this throws when the group is missing instead of returning
        /// false. It checks every login of every account in that group, case-insensitively.
        /// </summary>
        public bool LoginExists(string loginName, string groupId)
        {
            DomainGroup? group = FindDomainGroupById(groupId);
            if (group == null)
            {
                throw new Exception("Domain group was not found");
            }
            foreach( Account acc in group.Accounts)
            {
                foreach ( string login in acc.Logins)
                {
                    if ( String.Compare(login, loginName, true) == 0)
                    {
                        // Login matches
                        return true;
                    }
                }
            }
            return false; // Login not found
        }

        /// <summary>
        /// Authenticates the login and password. Returns Account if suceesful. Returns null if the login/password fails logon
        /// </summary>
        public Account? AuthenticateAccount(string login, string password)
        {
            StringUtils.SplitAddress(login, out string loginName, out string domainName);
            return AuthenticateAccount(loginName, domainName, password);
        }

        public async Task<DKIM?> FindDKIMByDomainNameAsync(string domainName)
        {
            await Task.CompletedTask; // no awaits in this method
            // Throws when no group owns the domain. The fallback below is reached only when a
            // group was found but none of its domain names equals domainName, for example the
            // default group chosen for an empty name.
            DomainGroup group = FindDomainGroupByDomainName(domainName) ?? throw new Exception("Domain group was not found");
            foreach (Domain domain in group.Domains)
            {
                if (String.Compare(domainName, domain.Name, true) == 0)
                {
                    return domain.DKIM;
                }
            }
            return new DKIM(); // return empty DKIM if not found
        }

        public async Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim)
        {
            // This lookup throws for a domain that no group owns, so an unknown domainName ends
            // here with that exception.
            if (await FindDKIMByDomainNameAsync(domainName) == null)
            {
                throw new Exception("Original DKIM was not found");
            }
            await Task.CompletedTask;
        }

        public async Task<List<Account>> GetAllAccountsAsync()
        {
            List<Account> accounts = new List<Account>();
            foreach (DomainGroup dg in DomainGroups)
            {
                if (dg.Accounts != null)
                {
                    // AddRange copies references, so changes to the returned accounts alter the
                    // in-memory data; they reach the file only at the next Save.
                    accounts.AddRange(dg.Accounts);
                }
            }
            await Task.CompletedTask;
            return accounts;
        }

        public async Task<List<string>> GetAllDomainsAsync()
        {
            List<string> domains = new List<string>();
            foreach (DomainGroup dg in DomainGroups)
            {
                if (dg.Domains != null)
                {
                    domains.AddRange(dg.Domains.Select(d => d.Name));
                }
            }
            await Task.CompletedTask;
            // Distinct uses the default case-sensitive comparer, so "a.com" in one group and
            // "A.com" in another both appear.
            return domains.Distinct().ToList();
        }
        public async Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId)
        {
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            await Task.CompletedTask;
            // This is the group's own list, not a copy, and changes to it are not saved on their
            // own.
            return dg.Accounts;
        }
        public async Task<List<string>> GetDistinctDomainGroupsAsync()
        {
            await Task.CompletedTask;
            // Distinct here is case-sensitive, while the other id checks in this class ignore
            // case.
            return DomainGroups.Select(dg => dg.Id)
                               .Distinct()
                               .ToList();
        }
        public async Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId)
        {
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            await Task.CompletedTask;
            return dg.Domains.Select(d => d.Name).ToList();
        }
        public async Task AddDomainNameAsync(string groupId, string domainName)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            // The duplicate check covers only this group. The same name can still be added to
            // another group, and domain lookups then keep returning whichever group comes first.
            if (dg.Domains.Any(d => string.Compare(d.Name, domainName, true) == 0))
            {
                throw new InvalidOperationException($"Domain '{domainName}' already exists in group '{groupId}'");
            }
            dg.Domains.Add(new Domain() { Name = domainName });
            await Task.CompletedTask; // no awaits in this method
            // If Save throws, the domain remains added in memory even though the file was not
            // updated.
            Save();
        }
        public async Task DeleteDomainNameAsync(string groupId, string domainName)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            Domain? domain = dg.Domains.FirstOrDefault(d => string.Compare(d.Name, domainName, true) == 0);
            if (domain == null)
            {
                throw new InvalidOperationException($"Domain '{domainName}' does not exist in group '{groupId}'");
            }
            dg.Domains.Remove(domain);
            await Task.CompletedTask; // no awaits in this method
            Save();
        }

        public async Task AddAccountAsync(Account account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account), "Account cannot be null");
            }
            // An account without an id gets a new 32-digit hex GUID before the duplicate-id check
            // in its group.
            if (string.IsNullOrEmpty(account.Id))
            {
                account.Id = Guid.NewGuid().ToString("n");
            }
            // An empty ParentGroupId reads as "_default", so such an account is added to the
            // default group.
            DomainGroup? dg = FindDomainGroupById(account.ParentGroupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            if (dg.Accounts.Any(a => string.Compare(a.Id, account.Id, true) == 0))
            {
                throw new InvalidOperationException($"Account with ID '{account.Id}' already exists in group '{dg.Id}'");
            }
            dg.Accounts.Add(account);
            await Task.CompletedTask; // no awaits in this method
            Save();
        }

        public async Task UpdateAccountAsync(Account account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account), "Account cannot be null");
            }
            DomainGroup? dg = FindDomainGroupById(account.ParentGroupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            Account? orgAccount = FindAccountById(account.ParentGroupId, account.Id);
            if (orgAccount == null)
            {
                throw new InvalidOperationException($"Account with ID '{account.Id}' does not exist in group '{dg.Id}'");
            }
            // Only these fields are copied. Id, ParentGroupId and RecNo of the stored account stay
            // as they were, so this method cannot move an account to another group.
            orgAccount.Logins = account.Logins;
            orgAccount.Password = account.Password;
            orgAccount.FirstName = account.FirstName;
            orgAccount.LastName = account.LastName;
            orgAccount.KeepCopies = account.KeepCopies;
            orgAccount.ForwardTo = account.ForwardTo;
            await Task.CompletedTask; // no awaits in this method
            Save();
        }

        public async Task DeleteAccountAsync(string groupId, string userId)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("Group ID and user ID cannot be null or empty");
            }
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            Account? account = FindAccountById(groupId, userId);
            if (account == null)
            {
                throw new InvalidOperationException($"Account with ID '{userId}' does not exist in group '{groupId}'");
            }
            // Removes the instance found in the group by reference, not the caller's strings.
            dg.Accounts.Remove(account);
            await Task.CompletedTask; // no awaits in this method
            Save();
        }

        public async Task AddDomainGroupAsync(string newGroupId)
        {
            if (string.IsNullOrEmpty(newGroupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            // The comparison ignores case, so "Sales" cannot be added while "sales" exists.
            if (DomainGroups.Any(dg => string.Compare(dg.Id, newGroupId, true) == 0))
            {

                throw new InvalidOperationException("Group ID '" + newGroupId + "' already exists");
            }
            DomainGroups.Add(new DomainGroup() { Id = newGroupId });
            await Task.CompletedTask; // no awaits in this method
            Save();
        }

        public async Task DeleteDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            // The default group is protected because empty ids and domain names resolve to it.
            if (String.Compare(groupId, "_default", true) == 0)
            {
                throw new InvalidOperationException("Cannot delete the default group");
            }
            int index = FindDomainGroupIndexByDomainGroupId(groupId);
            if (index < 0)
            {
                throw new Exception("Domain group was not found");
            }
            // The group's domains and accounts are removed together with it.
            DomainGroups.RemoveAt(index);
            await Task.CompletedTask; // no awaits in this method
            Save();
        }
        public async Task<DomainGroup> GetDomainGroupAsync(string groupId)
        {
            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg == null)
            {
                throw new Exception("Domain group was not found");
            }
            await Task.CompletedTask;
            return dg;
        }
        public int GetTotalDomainGroups()
        {
            return DomainGroups.Count;
        }
        public int GetTotalDomains()
        {
            return DomainGroups.Sum(dg => dg.Domains.Count);
        }
        public int GetTotalAccounts()
        {
            return DomainGroups.Sum(dg => dg.Accounts.Count);
        }
        public int GetTotalLogins()
        {
            // Counts login entries across all accounts. For example, accounts with 2 and 3 logins
            // give 5, and the same login under two accounts is counted twice.
            return DomainGroups.Sum(dg => dg.Accounts.Sum(a => a.Logins.Count));
        }
    }
}
