using System;
using System.Collections.Generic;

namespace taldalio.data
{
    public class DomainGroup
    {
        /// <summary>
        /// Find an account in this grouop based on its login name.
        /// </summary>
        /// <param name="loginName"></param>
        /// <returns></returns>
        public Account? FindAccount(string loginName)
        {
            // Scans every login of every account in list order, ignoring case. The first match
            // wins, and null means no login matched.
            foreach (var account in Accounts)
            {
                foreach (var login in account.Logins)
                {
                    if (string.Compare(login, loginName, StringComparison.OrdinalIgnoreCase) == 0)
                        return account;
                }
            }
            return null;
        }

        /// <summary>
        /// Unique Id for this domaingroup
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("n");

        /// <summary>
        /// List of domains in this group (typically only one)
        /// </summary>
        public List<Domain> Domains { get; set; } = new List<Domain>();

        /// <summary>
        /// List of accounts (users) in this group
        /// </summary>
        public List<Account> Accounts { get; set; } = new List<Account>();
    }
}
