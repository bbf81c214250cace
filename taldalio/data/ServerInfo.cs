/*
 * Presents a read-only summary of the server: version, last start time, account counts and which
 * spam checks are enabled. Each property reads from the injected services at the moment it is
 * accessed. Nothing is cached, so repeated reads can give different results.
 */
using System;
using taldalio.utils;

namespace taldalio.data
{
    public class ServerInfo : IServerInfo
    {

        private IHelpers helpers;
        private IAccountList accountList;
        private ISpamAssassinSettings sa;
        private IOpenAISettings oa;
        private IAutoLockoutSettings al;
        private IAbuseIPDbSettings abSettings;

        public string Version
        {
            get { return StringUtils.GetVersionNumber(); }
        }

        public DateTime LastStartDate
        {
            get
            {
                // Blocks on the async call with .Result, and runs the lookup again on every
                // access.
                return helpers.GetLastServerStartDateTimeAsync().Result;
            }
        }

        public int TotalDomainGroups
        {
            get
            {
                return accountList.GetTotalDomainGroups();
            }
        }

        public int TotalDomains
        {
            get
            {
                return accountList.GetTotalDomains();
            }
        }

        public int TotalAccounts
        {
            get
            {
                return accountList.GetTotalAccounts();
            }
        }

        public int TotalLogins
        {
            get
            {
                return accountList.GetTotalLogins();
            }
        }

        public bool SpamAssassinEnabled
        {
            get
            {
                return sa.Enable;
            }
        }

        public bool OpenAIEnabled
        {
            get
            {
                return oa.Enable;
            }
        }

        public bool AutoLockoutEnabled
        {
            get
            {
                return al.Enable;
            }
        }

        public bool AbuseIPDbEnabled
        {
            get
            {
                return abSettings.Enable;
            }
        }
        public string GetUptimeString()
        {
            // DateTime.MinValue is taken to mean that no start has been recorded.
            if (LastStartDate == DateTime.MinValue)
            {
                return "Server has not started yet.";
            }
            // LastStartDate is read twice in this method, so it triggers two lookups. Seconds are
            // dropped and unit words stay plural: 1 day, 2 hours, 3 minutes and 40 seconds prints
            // as "1 days, 2 hours, 3 minutes".
            var ts = DateTime.Now - LastStartDate;
            return $"{ts.Days} days, {ts.Hours} hours, {ts.Minutes} minutes";
        }

        public ServerInfo(IHelpers helpers, IAccountList accountList, ISpamAssassinSettings sa, IOpenAISettings oa, IAutoLockoutSettings al, IAbuseIPDbSettings abSettings)
        {
            this.helpers = helpers;
            this.accountList = accountList;
            this.sa = sa;
            this.oa = oa;
            this.al = al;
            this.abSettings = abSettings;
        }
    }
}
