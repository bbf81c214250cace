/*
 * Stores mail accounts, domains, domain groups and DKIM settings in SQLite tables, and answers
 * lookups and password checks against them, all over one connection passed in by the caller. An
 * address is resolved in three steps: the domain maps to a group id through the domains table, the
 * login and group id map to an account id through the logins table, and the account row is then
 * read from accounts with its password decrypted. Writes keep accounts and logins in step: adding
 * or updating an account rewrites its login rows. Deleting an account or group removes rows from
 * several tables and then calls the helpers object. Passwords are stored as a '#' marker followed
 * by Security.Encrypt output, and reads strip the marker and decrypt.
 */
#region

using Microsoft.Data.Sqlite;
using taldalio.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#endregion
namespace taldalio.data
{
    /// <summary>
    ///     DB version of AccountList: use Account records instead of
    ///     host-based mailboxes.
    /// </summary>
    public class DbAccountList: IAccountList
    {
        /// <summary>
        /// Every query in the class runs on this connection. The class never opens or closes it, so
        /// the caller must open it before any call and keep it open for as long as the list is
        /// used.
        /// </summary>
        private SqliteConnection connection;
        /// <summary>
        /// Called after database work when accounts and groups are added or deleted, through
        /// AddDirectoriesForNewAccount, AddDirectoryForNewDomainGroup, WipeAccount and
        /// WipeDomainGroup.
        /// </summary>
        IHelpers helpers;

        /// <summary>
        /// Both dependencies are stored without checks. A null connection only fails when the first
        /// command runs on it.
        /// </summary>
        public DbAccountList(SqliteConnection conn, IHelpers helpers)
        {
            this.connection = conn;
            this.helpers = helpers;
        }

        /// <summary>
        /// Maps a domain name to its group id. A null or empty domain maps to the literal group
        /// "_default" without a query. A domain with no row, or with a NULL GroupId, yields an
        /// empty string, and callers treat that as an unknown domain.
        /// </summary>
        private string FindDomainGroupIdByDomainName(string domainName)
        {
            if (string.IsNullOrEmpty(domainName))
            {
                return "_default";
            }

            using (SqliteCommand command = new SqliteCommand("SELECT GroupId FROM domains WHERE DomainName=@domainName", connection))
            {
                command.Parameters.AddWithValue("@domainName", domainName);
                // ExecuteScalar returns the first column of the first row, so if one domain name
                // appears in several rows, only the first row returned is used.
                object? result = command.ExecuteScalar();
                return result?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns the AccountId that owns a login inside one group, or an empty string when no
        /// logins row matches. The key is the pair (Login, GroupId), so the same login name can
        /// belong to different accounts in different groups.
        /// </summary>
        private string FindAccountIdByLoginNameAndDomainGroupId(string login, string groupId)
        {
            using (SqliteCommand command = new SqliteCommand("SELECT AccountId FROM logins WHERE Login=@login AND GroupId=@groupId", connection))
            {
                command.Parameters.AddWithValue("@login", login);
                command.Parameters.AddWithValue("@groupId", groupId);
                object? result = command.ExecuteScalar();
                return result?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Splits a full address into login and domain with StringUtils.SplitAddress, then
        /// delegates to the three-argument overload. It returns whatever that overload returns,
        /// including null.
        /// </summary>
        public Account AuthenticateAccount(string login, string password)
        {
            StringUtils.SplitAddress(login, out string loginName, out string domainName);
            return AuthenticateAccount(loginName, domainName, password);
        }

        /// <summary>
        /// Loads the account through FindAccount and compares the supplied password with the
        /// decrypted stored one, using ordinal, case-sensitive string equality. A null result
        /// covers both an unknown login or domain and a wrong password; the caller cannot tell the
        /// two apart.
        /// </summary>
        public Account? AuthenticateAccount(string loginName, string domainName, string password)
        {
            Account? account = FindAccount(loginName, domainName);
            if (account == null)
            {
                return null;
            }

            // Plain comparison: Account.Password already holds the decrypted password.

            return account.Password == password ? account : null;
        }

        /// <summary>
        ///  Find an Account with the given login name and domainName.
        ///  If none found, then the account does not exist.
        /// </summary>
        /// <param name="login">login name prefix of e-mail address</param>
        /// <param name="domainName">domain name of e-mail address</param>
        /// <returns>
        ///  the Account with its decrypted password, or null if not found.
        /// </returns>
        public Account? FindAccount(string login, string domainName)
        {
            // An empty group id means the domain has no row in domains, so the lookup ends before
            // any account query runs.
            string groupId = FindDomainGroupIdByDomainName(domainName);
            if (string.IsNullOrEmpty(groupId))
            {
                return null;
            }

            // Find accountId by logins table
            string accountId = FindAccountIdByLoginNameAndDomainGroupId(login, groupId);

            // When the login was not found, accountId is an empty string, so this query matches
            // only a row with an empty AccountId. GroupId is part of the condition because account
            // ids are only kept unique within a group, as GenerateAccountId checks them per group.
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM accounts WHERE AccountId=@accountId AND groupId = @groupId", connection))
            {
                command.Parameters.AddWithValue("@accountId", accountId);
                command.Parameters.AddWithValue("@groupId", groupId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The Logins column holds a comma-joined list, written that way by
                        // AddAccountAsync and UpdateAccountAsync, and Split(',') turns it back
                        // into a list. ParentGroupId is taken from the resolved group id, not read
                        // from the row.
                        return new Account
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            Id = reader["AccountId"].ToString(),
                            Logins = reader["Logins"].ToString().Split(',').ToList(),
                            ParentGroupId = groupId,
                            Password = DecryptPassword(reader["Password"].ToString()),
                            FirstName = reader["FirstName"].ToString(),
                            LastName = reader["LastName"].ToString(),
                            KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                            ForwardTo = reader["ForwardTo"].ToString()
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same address split as AuthenticateAccount but checks no password. It returns
        /// the account or null.
        /// </summary>
        public Account? FindAccountByEmailAddress(string address)
        {
            StringUtils.SplitAddress(address, out string login, out string domainName);
            return FindAccount(login, domainName);
        }

        /// <summary>
        /// Decrypts an encrypted password if it's encrypted. Encrypted passwords
        /// start with a '#'.
        /// </summary>
        /// <param name="encryptedPassword">The password to potentially decrypt</param>
        /// <returns>The decrypted password or original password if not encrypted</returns>
        private static string DecryptPassword(string encryptedPassword)
        {
            // Null, empty and unmarked values come back unchanged, so a row that stores a
            // plain-text password still compares correctly in AuthenticateAccount.
            if (string.IsNullOrEmpty(encryptedPassword) || !encryptedPassword.StartsWith('#'))
            {
                return encryptedPassword;
            }

            string password = encryptedPassword;
            // Removes only the single leading marker character, so "#xyz" becomes "xyz", and
            // passes the rest to Security.Decrypt.
            password = password.Substring(1, password.Length - 1);
            return Security.Decrypt(password);
        }

        /// <summary>
        /// Reads an account directly by id within a group, without going through the logins table.
        /// It maps columns the same way as FindAccount and returns null when no row matches.
        /// GenerateAccountId uses it to test whether a candidate id is already taken.
        /// </summary>
        public Account? FindAccountById(string groupId, string accountId)
        {
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM accounts WHERE AccountId=@AccountId AND GroupId = @GroupId", connection))
            {
                command.Parameters.AddWithValue("@AccountId", accountId);
                command.Parameters.AddWithValue("@GroupId", groupId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new Account
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            Id = reader["AccountId"].ToString(),
                            Logins = reader["Logins"].ToString().Split(',').ToList(),
                            ParentGroupId = groupId,
                            Password = DecryptPassword(reader["Password"].ToString()), // Decrypt the stored password
                            FirstName = reader["FirstName"].ToString(),
                            LastName = reader["LastName"].ToString(),
                            KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                            ForwardTo = reader["ForwardTo"].ToString()
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the DKIM row whose DomainName matches exactly. When there is no row it returns a
        /// new, empty DKIM object, so this method never returns null.
        /// </summary>
        public async Task<DKIM> FindDKIMByDomainNameAsync(string domainName)
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM dkim WHERE DomainName=@domainName", connection))
            {
                cmd.Parameters.AddWithValue("@domainName", domainName);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        return new DKIM
                        {
                            Enable = Convert.ToBoolean(reader["Enable"]),
                            DomainName = reader["DomainName"].ToString(),
                            Selector = reader["Selector"].ToString(),
                            PrivateKey = reader["PrivateKey"].ToString(),
                            Algorithm = reader["Algorithm"].ToString(),
                            Canonicalization = reader["Canonicalization"].ToString()
                        };
                    }
                }
            }
            return new DKIM();
        }

        /// <summary>
        ///  find if address is local or else the verb "RelayClient" is
        ///  necessary for SMTP session
        /// </summary>
        /// <param name="address">email address to check</param>
        /// <returns>true if address is local, above</returns>
        public bool IsLocalAddress(string address)
        {
            // A string with no '@' is treated as a bare local login and counts as local without
            // any lookup.
            if (!address.Contains('@'))
                // it may be a local login
                return true;

            string domainName = StringUtils.PickDomain(address);
            string groupId = FindDomainGroupIdByDomainName(domainName);
            return !string.IsNullOrEmpty(groupId);
        }

        /// <summary>
        /// Checks if DKIM configuration exists for the specified domain.
        /// </summary>
        /// <param name="domainName">The domain name to check.</param>
        /// <returns>True if DKIM configuration exists for the domain, otherwise false.</returns>
        private async Task<bool> DKIMExistsAsync(string domainName)
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM dkim WHERE DomainName=@domainName", connection))
            {
                cmd.Parameters.AddWithValue("@domainName", domainName);
                // SQLite returns COUNT(*) as a 64-bit integer, which is why the result is cast to
                // long.
                long count = (long)await cmd.ExecuteScalarAsync();
                return count > 0;
            }
        }

        /// <summary>
        /// Upserts by domain name: one existence check, then either an UPDATE or an INSERT with the
        /// same six parameters. The DomainName value always comes from the argument, not from
        /// dkim.DomainName.
        /// </summary>
        public async Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim)
        {
            if (await DKIMExistsAsync(domainName))
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE dkim SET Enable=@Enable, Selector=@Selector, PrivateKey=@PrivateKey, Algorithm=@Algorithm, Canonicalization=@Canonicalization WHERE DomainName=@DomainName";
                    cmd.Parameters.AddWithValue("@Enable", dkim.Enable);
                    cmd.Parameters.AddWithValue("@Selector", dkim.Selector);
                    cmd.Parameters.AddWithValue("@PrivateKey", dkim.PrivateKey);
                    cmd.Parameters.AddWithValue("@Algorithm", dkim.Algorithm);
                    cmd.Parameters.AddWithValue("@Canonicalization", dkim.Canonicalization);
                    cmd.Parameters.AddWithValue("@DomainName", domainName);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            else
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO dkim (DomainName, Enable, Selector, PrivateKey, Algorithm, Canonicalization) VALUES (@DomainName, @Enable, @Selector, @PrivateKey, @Algorithm, @Canonicalization)";
                    cmd.Parameters.AddWithValue("@Enable", dkim.Enable);
                    cmd.Parameters.AddWithValue("@Selector", dkim.Selector);
                    cmd.Parameters.AddWithValue("@PrivateKey", dkim.PrivateKey);
                    cmd.Parameters.AddWithValue("@Algorithm", dkim.Algorithm);
                    cmd.Parameters.AddWithValue("@Canonicalization", dkim.Canonicalization);
                    cmd.Parameters.AddWithValue("@DomainName", domainName);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Lists every account across all groups. Unlike the per-group readers, it reads
        /// ParentGroupId from each row's GroupId column.
        /// </summary>
        public async Task<List<Account>> GetAllAccountsAsync()
        {
            List<Account> accounts = new List<Account>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM accounts", connection))
            {
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        accounts.Add(new Account
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            Id = reader["AccountId"].ToString(),
                            Logins = reader["Logins"].ToString().Split(',').ToList(),
                            ParentGroupId = reader["GroupId"].ToString(),
                            Password = DecryptPassword(reader["Password"].ToString()), // Decrypt the stored password
                            FirstName = reader["FirstName"].ToString(),
                            LastName = reader["LastName"].ToString(),
                            KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                            ForwardTo = reader["ForwardTo"].ToString()
                        });
                    }
                }
            }
            return accounts;
        }

        /// <summary>
        /// Returns the domain names of all groups, sorted by the SQL ORDER BY.
        /// </summary>
        public async Task<List<string>> GetAllDomainsAsync()
        {
            List<string> domains = new List<string>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT DomainName FROM domains ORDER BY DomainName", connection))
            {
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        domains.Add(reader["DomainName"].ToString());
                    }
                }
            }
            return domains;
        }
        /// <summary>
        /// Returns the accounts of one group in the order SQLite returns them. An unknown group
        /// gives an empty list, not null.
        /// </summary>
        public async Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId)
        {
            List<Account> accounts = new List<Account>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM accounts WHERE GroupId=@groupId", connection))
            {
                cmd.Parameters.AddWithValue("@groupId", groupId);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        accounts.Add(new Account
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            Id = reader["AccountId"].ToString(),
                            Logins = reader["Logins"].ToString().Split(',').ToList(),
                            ParentGroupId = groupId,
                            Password = DecryptPassword(reader["Password"].ToString()), // Decrypt the stored password
                            FirstName = reader["FirstName"].ToString(),
                            LastName = reader["LastName"].ToString(),
                            KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                            ForwardTo = reader["ForwardTo"].ToString()
                        });
                    }
                }
            }
            return accounts;
        }

        /// <summary>
        /// Blocks on the async group list, then compares ids case-insensitively, so "Main" matches
        /// "main". The position follows the order SELECT DISTINCT returns, because the query has no
        /// ORDER BY.
        /// </summary>
        public int FindDomainGroupIndexByDomainGroupId(string id)
        {
            // The index is the group's position in the list of domain groups, or -1 when not found.
            return GetDistinctDomainGroupsAsync().GetAwaiter().GetResult().FindIndex(g => String.Compare(g, id, true) == 0);
        }

        /// <summary>
        /// Group ids come from the domaingroups table, not from domains, so a group with no domains
        /// still appears in the list.
        /// </summary>
        public async Task<List<string>> GetDistinctDomainGroupsAsync()
        {
            List<string> domainGroups = new List<string>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT DISTINCT GroupId FROM domaingroups", connection))
            {
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        domainGroups.Add(reader["GroupId"].ToString());
                    }
                }
            }
            return domainGroups;
        }

        /// <summary>
        /// Matches GroupId exactly. DeleteDomainGroupAsync and GetDomainsForDomainGroupAsync use it
        /// to find a group's domains.
        /// </summary>
        public async Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId)
        {
            List<string> domainNames = new List<string>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT DomainName FROM domains WHERE GroupId=@groupId", connection))
            {
                cmd.Parameters.AddWithValue("@groupId", groupId);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        domainNames.Add(reader["DomainName"].ToString());
                    }
                }
            }
            return domainNames;
        }

        /// <summary>
        /// Both values are required, and an ArgumentException is thrown before any query when
        /// either is missing. Once this row exists, IsLocalAddress and FindAccount resolve
        /// addresses in the domain to this group.
        /// </summary>
        public async Task AddDomainNameAsync(string groupId, string domainName)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO domains (GroupId, DomainName) VALUES (@groupId, @domainName)";
                cmd.Parameters.AddWithValue("@groupId", groupId);
                cmd.Parameters.AddWithValue("@domainName", domainName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Removes the domain's row for this group, then its DKIM settings. The same null or empty
        /// check runs first.
        /// </summary>
        public async Task DeleteDomainNameAsync(string groupId, string domainName)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM domains WHERE GroupId=@groupId AND DomainName=@domainName";
                cmd.Parameters.AddWithValue("@groupId", groupId);
                cmd.Parameters.AddWithValue("@domainName", domainName);
                await cmd.ExecuteNonQueryAsync();
            }
            // dkim rows carry no group id, so this delete matches on the domain name alone.
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM dkim WHERE DomainName=@domainName";
                cmd.Parameters.AddWithValue("@domainName", domainName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Checks if a login exists within the specified group.
        /// </summary>
        /// <param name="groupId">The group ID to check in.</param>
        /// <param name="login">The login to check for.</param>
        /// <returns>True if the login exists in the group, otherwise false.</returns>
        public bool LoginExists(string groupId, string login)
        {
            // Returns false when either value is null or empty, without running a query.
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(login))
            {
                return false;
            }

            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM logins WHERE GroupId=@groupId AND Login=@login", connection))
            {
                cmd.Parameters.AddWithValue("@groupId", groupId);
                cmd.Parameters.AddWithValue("@login", login);
                long count = (long)cmd.ExecuteScalar();
                return count > 0;
            }
        }

        /// <summary>
        /// Generates an AccountId based on the account's logins.
        /// Uses the first login as the AccountId, or generates a new GUID if no logins exist.
        /// If the generated ID already exists, appends a unique suffix.
        /// </summary>
        private string GenerateAccountId(string groupId, List<string> logins)
        {
            // An empty group id or an empty login list falls back to a GUID in "n" format, which
            // is 32 hex digits with no dashes. That path skips the uniqueness loop below.
            if (string.IsNullOrEmpty(groupId) || logins.Count == 0)
            {
                return Guid.NewGuid().ToString("n"); // Fallback to GUID
            }

            // Use the first login as the AccountId
            string baseId = logins.FirstOrDefault();

            // A null or empty first login also falls back to a GUID.
            if (string.IsNullOrEmpty(baseId))
            {
                return Guid.NewGuid().ToString("n"); // Fallback to GUID
            }

            string accountId = baseId;
            // Uniqueness is checked against both the logins and the accounts tables, since an
            // account keeps its id after the login it came from is dropped. A taken base
            // gets an 8-hex-digit suffix, e.g. "alice" becomes "alice_1a2b3c4d". If that is also
            // taken, another suffix is appended to the already-suffixed value.
            while (this.LoginExists(groupId, accountId) || this.FindAccountById(groupId, accountId) != null)
            {
                accountId = accountId + "_" + Guid.NewGuid().ToString("n").Substring(0, 8);
            }
            return accountId;
        }

        /// <summary>
        /// Runs in this order: validate the account, fill in a missing Id, insert the accounts row,
        /// insert one logins row per login, then call helpers. The Id must be set before both
        /// inserts because the logins rows store it. An Id supplied by the caller is used as is and
        /// is not checked for uniqueness.
        /// </summary>
        public async Task AddAccountAsync(Account account)
        {
            ArgumentNullException.ThrowIfNull(account);
            if (account.Logins == null || account.Logins.Count == 0)
            {
                throw new ArgumentException("Account must have at least one login");
            }

            // Generate AccountId based on logins if not provided
            if (string.IsNullOrEmpty(account.Id))
            {
                account.Id = GenerateAccountId(account.ParentGroupId, account.Logins);
            }

            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO accounts (AccountId, GroupId, Logins, Password, FirstName, LastName, KeepCopies, ForwardTo) VALUES (@AccountId, @GroupId, @Logins, @Password, @FirstName, @LastName, @KeepCopies, @ForwardTo)";
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                // The logins are stored comma-joined in one column, the same format the readers
                // split apart.
                cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                // The stored value is the '#' marker followed by the Security.Encrypt output,
                // which is the form DecryptPassword recognises and reverses on read.
                cmd.Parameters.AddWithValue("@Password", "#" + Security.Encrypt(account.Password));
                cmd.Parameters.AddWithValue("@FirstName", account.FirstName);
                cmd.Parameters.AddWithValue("@LastName", account.LastName);
                cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo);
                await cmd.ExecuteNonQueryAsync();
            }

            // Add logins to the logins table
            foreach (string login in account.Logins)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO logins (Login, GroupId, AccountId) VALUES (@Login, @GroupId, @AccountId)";
                    cmd.Parameters.AddWithValue("@Login", login);
                    cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@AccountId", account.Id);
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            // Reached only after every insert has completed.
            this.helpers.AddDirectoriesForNewAccount(account);
        }

        /// <summary>
        /// The row to update is selected by both Id and ParentGroupId, so ParentGroupId picks the
        /// row and cannot move an account to another group.
        /// </summary>
        public async Task UpdateAccountAsync(Account account)
        {
            ArgumentNullException.ThrowIfNull(account);
            if (string.IsNullOrEmpty(account.Id))
            {
                throw new ArgumentException("Account ID cannot be null or empty");
            }

            using (SqliteCommand cmd = connection.CreateCommand())
            {
                // An empty Password means the stored one is kept: this branch leaves the Password
                // column out of the SET list. Any other value is encrypted and stored with the '#'
                // marker, as in AddAccountAsync.
                if (string.IsNullOrEmpty(account.Password))
                {
                    cmd.CommandText = "UPDATE accounts SET Logins=@Logins, FirstName=@FirstName, LastName=@LastName, KeepCopies=@KeepCopies, ForwardTo=@ForwardTo WHERE AccountId=@AccountId AND GroupId=@GroupId";
                    cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                    cmd.Parameters.AddWithValue("@FirstName", account.FirstName);
                    cmd.Parameters.AddWithValue("@LastName", account.LastName);
                    cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                    cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo);
                    cmd.Parameters.AddWithValue("@AccountId", account.Id);
                    cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                }
                else
                {
                    cmd.CommandText = "UPDATE accounts SET Logins=@Logins, Password=@Password, FirstName=@FirstName, LastName=@LastName, KeepCopies=@KeepCopies, ForwardTo=@ForwardTo WHERE AccountId=@AccountId AND GroupId=@GroupId";
                    cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                    cmd.Parameters.AddWithValue("@Password", "#" + Security.Encrypt(account.Password));
                    cmd.Parameters.AddWithValue("@FirstName", account.FirstName);
                    cmd.Parameters.AddWithValue("@LastName", account.LastName);
                    cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                    cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo);
                    cmd.Parameters.AddWithValue("@AccountId", account.Id);
                    cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                }
                await cmd.ExecuteNonQueryAsync();

                // Update logins in the logins table
                using (SqliteCommand deleteCmd = connection.CreateCommand())
                {
                    // Login rows are replaced as a whole. Every row for this account in this group
                    // is deleted, then one row is inserted per current login, so removed logins
                    // stop resolving in FindAccount and new ones start to.
                    deleteCmd.CommandText = "DELETE FROM logins WHERE AccountId=@AccountId AND GroupId=@GroupId";
                    deleteCmd.Parameters.AddWithValue("@AccountId", account.Id);
                    deleteCmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                    await deleteCmd.ExecuteNonQueryAsync();
                }
                foreach (string login in account.Logins)
                {
                    using (SqliteCommand insertCmd = connection.CreateCommand())
                    {
                        insertCmd.CommandText = "INSERT INTO logins (Login, GroupId, AccountId) VALUES (@Login, @GroupId, @AccountId)";
                        insertCmd.Parameters.AddWithValue("@Login", login);
                        insertCmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                        insertCmd.Parameters.AddWithValue("@AccountId", account.Id);
                        await insertCmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes from accounts, then logins, then messages, using the same group and account id,
        /// and then calls helpers.WipeAccount. Each delete is a separate statement with no
        /// transaction, so a failure part way leaves the earlier deletes in place. An id that
        /// matches no rows raises no error.
        /// </summary>
        public async Task DeleteAccountAsync(string groupId, string userId)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("Group ID and user ID cannot be null or empty");
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM accounts WHERE AccountId=@AccountId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@AccountId", userId);
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }

            // Delete from logins table
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM logins WHERE AccountId=@AccountId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@AccountId", userId);
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }

            // Delete messages associated with the user
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                // The messages table keys its rows by a UserId column, which is filled here with
                // the account id.
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                cmd.Parameters.AddWithValue("@UserId", userId);
                await cmd.ExecuteNonQueryAsync();
            }

            this.helpers.WipeAccount(groupId, userId);
        }

        /// <summary>
        /// Inserts only the domaingroups row; domains and accounts are added separately through
        /// AddDomainNameAsync and AddAccountAsync. The helpers call runs after the insert, so an
        /// insert that throws leads to no directory call.
        /// </summary>
        public async Task AddDomainGroupAsync(string newGroupId)
        {
            if (string.IsNullOrEmpty(newGroupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO domaingroups (GroupId) VALUES (@GroupId)";
                cmd.Parameters.AddWithValue("@GroupId", newGroupId);
                await cmd.ExecuteNonQueryAsync();
            }
            this.helpers.AddDirectoryForNewDomainGroup(newGroupId);
        }

        /// <summary>
        /// Deletes the group row, then the DKIM rows of its domains, then its domains, accounts,
        /// logins and messages, and finally calls helpers.WipeDomainGroup.
        /// </summary>
        public async Task DeleteDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }

            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM domaingroups WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }

            // The group's domain names must be read before the domains rows are deleted below.
            // dkim rows are keyed only by domain name, so once domains is cleared there would be
            // nothing left to find them by.
            List<string> domainNames = await this.GetDomainNamesForGroupIdAsync(groupId);
            foreach (string domainName in domainNames)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM dkim WHERE DomainName=@DomainName";
                    cmd.Parameters.AddWithValue("@DomainName", domainName);
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM domains WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM accounts WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM logins WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }

            // Delete messages associated with the domain group
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }

            this.helpers.WipeDomainGroup(groupId);
        }

        /// <summary>
        /// For each domain name in the group, rereads its domains row and builds a Domain that
        /// carries the stored DKIM settings, or an empty DKIM when none is stored.
        /// </summary>
        private async Task<List<Domain>> GetDomainsForDomainGroupAsync(string groupId)
        {
            List<string> domainNames = await GetDomainNamesForGroupIdAsync(groupId);
            List<Domain> domains = new List<Domain>();
            foreach (string domainName in domainNames)
            {
                using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM domains WHERE DomainName=@domainName", connection))
                {
                    cmd.Parameters.AddWithValue("@domainName", domainName);
                    using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            domains.Add(new Domain
                            {
                                Name = reader["DomainName"].ToString(),
                                DKIM = await FindDKIMByDomainNameAsync(reader["DomainName"].ToString()) ?? new DKIM()
                            });
                        }
                    }
                }
            }
            return domains;
        }

        /// <summary>
        /// Builds a whole group: its id from domaingroups, its domains with their DKIM settings,
        /// and its accounts with decrypted passwords. Returns null when the group row is missing.
        /// The nested queries run while the outer reader is still open on the same connection.
        /// </summary>
        public async Task<DomainGroup> GetDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }

            using (SqliteCommand cmd = new SqliteCommand("SELECT * FROM domaingroups WHERE GroupId=@groupId", connection))
            {
                cmd.Parameters.AddWithValue("@groupId", groupId);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        return new DomainGroup
                        {
                            Id = reader["GroupId"].ToString(),
                            Domains = await GetDomainsForDomainGroupAsync(groupId),
                            Accounts = await GetAccountsForDomainGroupAsync(groupId)
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs one COUNT(*) and converts the 64-bit result with Convert.ToInt32, which throws
        /// OverflowException above int.MaxValue. The other count methods below work the same way.
        /// </summary>
        public int GetTotalDomainGroups()
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM domaingroups", connection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts domain rows across all groups.
        /// </summary>
        public int GetTotalDomains()
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM domains", connection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts account rows across all groups.
        /// </summary>
        public int GetTotalAccounts()
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM accounts", connection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts login rows across all groups. This can exceed the account count, because one
        /// account can have several logins.
        /// </summary>
        public int GetTotalLogins()
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM logins", connection))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
