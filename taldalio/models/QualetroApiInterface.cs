/*
 * Admin-facing facade over the mail server's services. Each public method validates its arguments,
 * logs, and hands off to one or more injected services. Settings groups follow one pattern: a Get
 * method copies the current values into a DTO, and the matching Update method writes the DTO's
 * values back onto the same shared object and calls its UpdateAsync to persist them. List-valued
 * settings become comma-joined strings in DTOs and are split back on update. The class keeps no
 * state of its own beyond the injected references, so calls may come in any order.
 */
using taldalio.data;
using taldalio.dkim;
using taldalio.services;
using taldalio.utils;

namespace taldalio.models
{
    /// <summary>
    /// Every dependency comes in through the constructor and is held read-only. Methods only read
    /// the references, never reassign them, but several of the objects behind them are mutated in
    /// place.
    /// </summary>
    public class QualetroApiInterface
    {
        private readonly ILogger<QualetroApiInterface> _logger;
        private readonly IConfiguration _config;
        private readonly IMailHandler _mailHandler;
        private readonly ISpamAssassin _spamAssassin;
        private readonly IDomainKeys _domainKeys;
        private readonly IAccountList _accountList;
        private readonly IAutoLockout _autoLockout;
        /// <summary>
        /// The settings objects from here on are shared instances whose properties the Update
        /// methods overwrite before saving. Other holders of the same instance therefore see new
        /// values as soon as they are assigned, even before UpdateAsync completes.
        /// </summary>
        private readonly IAbuseIPDbSettings _abSettings;
        private readonly ISpamAssassinSettings _saSettings;
        private readonly IOpenAISettings _oaSettings;
        private readonly IOptions _options;
        private readonly IAutoLockoutSettings _alSettings;
        private readonly IServerInfo _serverInfo;
        private readonly IServerStats _serverStats;
        private readonly taldalio.net.IAddressFilters _addressFilters;
        private readonly ISmartServer _smartServer;
        private readonly IMailbagsData _mailbagData;
        private readonly IConnectionStats _connectionStats;
        /// <summary>
        /// Unlike the other dependencies this is a concrete type. It is used only by
        /// RestartServerAsync.
        /// </summary>
        private readonly MailServerCore _msCore;
        private readonly IServices _services;
        private readonly IDeliveryService _deliveryService;
        private readonly IBindings _bindings;
        private readonly ICertificate _certificate;
        /// <summary>
        /// Stores the references as given, with no null checks. GetSpamStatsAsync and the
        /// delivery-service methods test their field for null later; the other methods assume a
        /// non-null reference.
        /// </summary>
        public QualetroApiInterface(
            ILogger<QualetroApiInterface> logger,
            IConfiguration config,
            IMailHandler mailHandler,
            ISpamAssassin spamAssassin,
            IDomainKeys domainKeys,
            IAccountList accountList,
            IAutoLockout autoLockout,
            IAbuseIPDbSettings abSettings,
            ISpamAssassinSettings saSettings,
            IOpenAISettings oaSettings,
            IOptions options,
            IAutoLockoutSettings alSettings,
            IServerInfo serverInfo,
            IServerStats serverStats,
            taldalio.net.IAddressFilters addressFilters,
            ISmartServer smartServer,
            IMailbagsData mailbagData,
            IConnectionStats connectionStats,
            MailServerCore msCore,
            IServices services,
            IDeliveryService deliveryService,
            IBindings bindings,
            ICertificate certificate)
        {
            _logger = logger;
            _config = config;
            _mailHandler = mailHandler;
            _spamAssassin = spamAssassin;
            _domainKeys = domainKeys;
            _accountList = accountList;
            _autoLockout = autoLockout;
            _abSettings = abSettings;
            _saSettings = saSettings;
            _oaSettings = oaSettings;
            _options = options;
            _alSettings = alSettings;
            _serverInfo = serverInfo;
            _serverStats = serverStats;
            _addressFilters = addressFilters;
            _smartServer = smartServer;
            _mailbagData = mailbagData;
            _connectionStats = connectionStats;
            _msCore = msCore;
            _services = services;
            _deliveryService = deliveryService;
            _bindings = bindings;
            _certificate = certificate;

        }

        /// <summary>
        /// Reads the display format from configuration. GetValue returns null when the key is
        /// absent, so the built-in pattern is used in that case.
        /// </summary>
        public string GetDateFormat()
        {
            return _config.GetValue<string>("DateTimeFormats:Date") ?? "yyyy-MM-dd";
        }

        /// <summary>
        /// Falls back in the same way as GetDateFormat. The fallback includes the zzz offset
        /// specifier, so formatted times carry their UTC offset.
        /// </summary>
        public string GetTimeFormat()
        {
            return _config.GetValue<string>("DateTimeFormats:Time") ?? "HH:mm:ss zzz";
        }

        /// <summary>
        /// Combined date-and-time pattern. Its fallback has no offset part, unlike the time-only
        /// fallback above.
        /// </summary>
        public string GetDateTimeFormat()
        {
            return _config.GetValue<string>("DateTimeFormats:DateTime") ?? "yyyy-MM-dd HH:mm:ss";
        }

        /// <summary>
        /// Returns the distinct group IDs straight from the account store. AddDomainToGroupAsync
        /// and AddDomainGroupAsync reuse the same call to build their duplicate checks.
        /// </summary>
        public async Task<List<string>> GetDomainGroupsIds()
        {
            _logger.LogInformation("Fetching domain group IDs");
            return await _accountList.GetDistinctDomainGroupsAsync();
        }
        /// <summary>
        /// Null and empty IDs are rejected before anything is logged. Whether a missing group
        /// yields null or an exception depends on the account store.
        /// </summary>
        public async Task<DomainGroup> GetDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty", nameof(groupId));
            }

            _logger.LogInformation("Fetching domain group for groupId {GroupId}", groupId);
            return await _accountList.GetDomainGroupAsync(groupId);
        }

        /// <summary>
        /// Validates as GetDomainGroupAsync does. The group ID is passed through unnormalized, so
        /// the caller must supply it in the form the store holds.
        /// </summary>
        public async Task<List<string>> GetDomainNamesForGroup(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty", nameof(groupId));
            }
            _logger.LogInformation("Fetching domain names");
            return await _accountList.GetDomainNamesForGroupIdAsync(groupId);
        }

        /// <summary>
        /// Returns the accounts whose parent group matches groupId. The ID is not normalized here
        /// either.
        /// </summary>
        public async Task<List<Account>> GetAccountsForDomainGroup(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty", nameof(groupId));
            }
            _logger.LogInformation("Fetching accounts for domain group: {DomainGroupId}", groupId);
            return await _accountList.GetAccountsForDomainGroupAsync(groupId);
        }

        /// <summary>
        /// The reserved-name check compares the argument exactly as given. Normalization runs
        /// afterwards, so the store receives the normalized name.
        /// </summary>
        public async Task DeleteDomainGroupAsync(string groupId)
        {
            if (groupId == "_default")
            {
                throw new Exception("_default domain group cannot be deleted.");
            }
            _logger.LogInformation("Deleting domain group with ID: {DomainGroupId}", groupId);
            // Same normalization as AddDomainGroupAsync, so a group created from a given input
            // string can be deleted with that same input string.
            groupId = StringUtils.NormalizeDomainGroupName(groupId);
            await _accountList.DeleteDomainGroupAsync(groupId);
        }
        /// <summary>
        /// The log entry is written before validation, so rejected calls still appear in the log.
        /// Both values are passed to the store unchanged.
        /// </summary>
        public async Task DeleteDomainAsync(string groupId, string domainName)
        {
            _logger.LogInformation("Deleting domain: {DomainName} from group: {DomainGroupId}", domainName, groupId);
                              
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty.", nameof(groupId));
            }
            if (string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("domainName cannot be empty.", nameof(domainName));
            }

            await _accountList.DeleteDomainNameAsync(groupId, domainName);
        }

        /// <summary>
        /// Enforces that a domain name belongs to at most one group across the whole system, not
        /// just within the target group.
        /// </summary>
        public async Task AddDomainToGroupAsync(string groupId, string domainName)
        {
            _logger.LogInformation("Adding domain: {DomainName} to group: {DomainGroupId}", domainName, groupId);

            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty.", nameof(groupId));
            }
            if (string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("domainName cannot be empty.", nameof(domainName));
            }

            // get all existing domain names
            var existingDomainNames = new List<string>();
            // Builds the full domain list with one store query per group, so the cost grows with
            // the number of groups.
            var existingGroupIds = await _accountList.GetDistinctDomainGroupsAsync();
            foreach (var existingGroupId in existingGroupIds)
            {
                existingDomainNames.AddRange(await _accountList.GetDomainNamesForGroupIdAsync(existingGroupId));
            }
            // The comparison ignores case. For example, if "Example.com" already exists in any
            // group, adding "example.com" to another group throws. The name is then stored with
            // the casing it was given.
            if (existingDomainNames.Contains(domainName, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception($"Domain name '{domainName}' already exists in the system.");
            }

            // Runs only when no existing group holds the name. The list is read before this
            // insert, so two concurrent adds of the same name could both pass the check.
            await _accountList.AddDomainNameAsync(groupId, domainName);
        }

        /// <summary>
        /// Logs the account's parent group, so the group ID should be set on the Account before the
        /// call. All other checks are left to the account store.
        /// </summary>
        public async Task AddAccountAsync(Account account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account), "account cannot be null.");
            }

            _logger.LogInformation("Adding account to domain group: {DomainGroupId}", account.ParentGroupId);
            await _accountList.AddAccountAsync(account);
        }

        /// <summary>
        /// Only a null account is rejected here. The store uses the Account as supplied, including
        /// its Id.
        /// </summary>
        public async Task UpdateAccountAsync(Account account)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account), "account cannot be null.");
            }
            _logger.LogInformation("Updating account with ID: {AccountId}", account.Id);
            await _accountList.UpdateAccountAsync(account);
        }

        /// <summary>
        /// The emptiness check runs on the raw input, before normalization.
        /// </summary>
        public async Task AddDomainGroupAsync(string newGroupId)
        {
            _logger.LogInformation("Adding domain group {GroupId}", newGroupId);

            if (string.IsNullOrEmpty(newGroupId))
            {
                throw new ArgumentException("GroupId cannot be null.", nameof(newGroupId));
            }
            // Normalizing first makes the duplicate check and the insert use the same form of the
            // name.
            newGroupId = StringUtils.NormalizeDomainGroupName(newGroupId);
            var existingGroupIds = await _accountList.GetDistinctDomainGroupsAsync();
            // The case-insensitive comparison means two inputs that differ only in letter case
            // count as the same group.
            if (existingGroupIds.Contains(newGroupId, StringComparer.OrdinalIgnoreCase))
            {
                throw new Exception($"Group ID '{newGroupId}' already exists.");
            }

            await _accountList.AddDomainGroupAsync(newGroupId);
        }

        /// <summary>
        /// Both keys must be non-empty. The account is removed within the given group, so the same
        /// account ID under another group is not affected by this call.
        /// </summary>
        public async Task DeleteAccountAsync(string groupId, string accountId)
        {
            _logger.LogInformation("Deleting account with ID: {AccountId}", accountId);
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("groupId cannot be empty.", nameof(groupId));
            }
            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentException("AccountId cannot be empty.", nameof(accountId));
            }
            await _accountList.DeleteAccountAsync(groupId, accountId);
        }

        /// <summary>
        /// Returns every domain name from the account store in one call, unlike the per-group loop
        /// in AddDomainToGroupAsync.
        /// </summary>
        public async Task<List<string>> GetAllDomainsAsync()
        {
            _logger.LogInformation("Fetching all domains");
            return await _accountList.GetAllDomainsAsync();
        }

        /// <summary>
        /// Looks up the stored DKIM settings by domain name. GetDnsDkimRecordAsync further down
        /// queries DNS instead.
        /// </summary>
        public async Task<DKIM> GetDkimRecordAsync(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentException("Domain name cannot be empty.", nameof(domain));
            }
            _logger.LogInformation("Fetching DKIM record for domain: {Domain}", domain);
            return await _accountList.FindDKIMByDomainNameAsync(domain);
        }

        /// <summary>
        /// Both arguments are required. The record replaces whatever the store holds for that
        /// domain.
        /// </summary>
        public async Task UpdateDkimRecordAsync(string domain, DKIM dkim)
        {
            _logger.LogInformation("Updating DKIM record for domain: {Domain}", domain);
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentException("Domain cannot be null or empty.", nameof(domain));
            }
            if (dkim == null)
            {
                throw new ArgumentNullException(nameof(dkim), "DKIM record cannot be null.");
            }
            await _accountList.UpdateDKIMForDomainAsync(domain, dkim);
        }
    
        /// <summary>
        /// Takes a point-in-time copy of the four settings. Later changes to the shared object do
        /// not reach a DTO that has already been returned.
        /// </summary>
        public AbuseIPDbSettingsDto GetAbuseIPDbSettings()
        {
            _logger.LogInformation("Getting AbuseIPDb settings");
            return new AbuseIPDbSettingsDto
            {
                Enable = _abSettings.Enable,
                Key = _abSettings.Key,
                UpdateFrequency = _abSettings.UpdateFrequency,
                MinConfidenceScore = _abSettings.MinConfidenceScore
            };
        }
    
        /// <summary>
        /// Assigns all four values to the shared settings object, then persists them with
        /// UpdateAsync. If the save throws, the new values stay on the in-memory object.
        /// </summary>
        public async Task UpdateAbuseIPDbSettingsAsync(AbuseIPDbSettingsDto newAbSettings)
        {
            _logger.LogInformation("Updating AbuseIPDb settings");
            if (newAbSettings == null)
            {
                throw new ArgumentNullException(nameof(newAbSettings), "AbuseIPDbSettings cannot be null");
            }
            // Update the settings
            _abSettings.Enable = newAbSettings.Enable;
            _abSettings.Key = newAbSettings.Key;
            _abSettings.UpdateFrequency = newAbSettings.UpdateFrequency;
            _abSettings.MinConfidenceScore = newAbSettings.MinConfidenceScore;

            //save settings
            await _abSettings.UpdateAsync();
        }
    
        /// <summary>
        /// Copies the five SpamAssassin settings into a new DTO. The DTO does not track later
        /// changes.
        /// </summary>
        public SpamAssassinDto GetSpamAssassinSettings()
        {
            _logger.LogInformation("Getting SpamAssassin settings");
            return new SpamAssassinDto
            {
                Enable = _saSettings.Enable,
                SpamAction = _saSettings.SpamAction,
                Server = _saSettings.Server,
                Port = _saSettings.Port,
                MaxSize = _saSettings.MaxSize
            };
        }
    
        /// <summary>
        /// Same write-then-save order as the other settings updates. Port is stored without a range
        /// check; only CheckSpamAssassinAsync validates ports.
        /// </summary>
        public async Task UpdateSpamAssassinSettingsAsync(SpamAssassinDto newSaSettings)
        {
            _logger.LogInformation("Updating SpamAssassin settings");
            if (newSaSettings == null)
            {
                throw new ArgumentNullException(nameof(newSaSettings), "SmapAssassinSettingsDto cannot be null");
            }

            // Update the settings
            _saSettings.Enable = newSaSettings.Enable;
            _saSettings.SpamAction = newSaSettings.SpamAction;
            _saSettings.Server = newSaSettings.Server;
            _saSettings.Port = newSaSettings.Port;
            _saSettings.MaxSize = newSaSettings.MaxSize;

            // save 
            await _saSettings.UpdateAsync();
        }
        /// <summary>
        /// Copies all six OpenAI settings, including ApiKey, into the DTO exactly as stored.
        /// </summary>
        public OpenAIDto GetOpenAISettings()
        {
            _logger.LogInformation("Getting OpenAI settings");
            return new OpenAIDto
            {
                Enable = _oaSettings.Enable,
                SpamAction = _oaSettings.SpamAction,
                Model = _oaSettings.Model,
                ApiKey = _oaSettings.ApiKey,
                EndPoint = _oaSettings.EndPoint,
                MaxSize = _oaSettings.MaxSize
            };
        }

        /// <summary>
        /// Overwrites all six OpenAI settings, then saves. A DTO with an empty ApiKey clears the
        /// stored key.
        /// </summary>
        public async Task UpdateOpenAISettingsAsync(OpenAIDto newOaSettings)
        {
            _logger.LogInformation("Updating OpenAI settings");
            if (newOaSettings == null)
            {
                throw new ArgumentNullException(nameof(newOaSettings), "OpenAIDto cannot be null");
            }

            // Update the settings
            _oaSettings.Enable = newOaSettings.Enable;
            _oaSettings.SpamAction = newOaSettings.SpamAction;
            _oaSettings.Model = newOaSettings.Model;
            _oaSettings.ApiKey = newOaSettings.ApiKey;
            _oaSettings.EndPoint = newOaSettings.EndPoint;
            _oaSettings.MaxSize = newOaSettings.MaxSize;

            // save 
            await _oaSettings.UpdateAsync();
        }

        /// <summary>
        /// The DnsServers and SslProtocols lists are flattened to ", "-joined strings.
        /// UpdateOptionsAsync splits them back, so the pair round-trips.
        /// </summary>
        public OptionsDto GetOptions()
        {
            _logger.LogInformation("Getting General Options");
            return new OptionsDto
            {
                LocalHost = _options.LocalHost,
                DnsServers = string.Join(", ", _options.DnsServers).Trim(),
                ServerName = _options.ServerName,
                Timeout = _options.Timeout,
                ImapIdleTimeout = _options.ImapIdleTimeout,
                AllowRelay = _options.AllowRelay,
                CheckSpf = _options.CheckSpf,
                CheckDKIM = _options.CheckDKIM,
                CheckDMARC = _options.CheckDMARC,
                BouncesFromName = _options.BouncesFromName,
                BouncesFromEmail = _options.BouncesFromEmail,
                SslProtocols = string.Join(", ", _options.SslProtocols).Trim(),
                SpamFolderName = _options.SpamFolderName,
            };
        }

        /// <summary>
        /// Each scalar option is copied as is, and the two list options are rebuilt from
        /// comma-separated text before the single save call.
        /// </summary>
        public async Task UpdateOptionsAsync(OptionsDto newOptions)
        {
            _logger.LogInformation("Updating Options");
            if (newOptions == null)
            {
                throw new ArgumentNullException(nameof(newOptions), "OptionsDto cannot be null");
            }
            // Update the settings
            _options.LocalHost = newOptions.LocalHost;
            // Splitting with RemoveEmptyEntries and TrimEntries drops blanks. For example, " a ,,
            // b " becomes ["a", "b"]. An empty string gives an empty list, and a null string
            // throws before anything is saved.
            _options.DnsServers = newOptions.DnsServers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _options.ServerName = newOptions.ServerName;
            _options.Timeout = newOptions.Timeout;
            _options.ImapIdleTimeout = newOptions.ImapIdleTimeout;
            _options.AllowRelay = newOptions.AllowRelay;
            _options.CheckSpf = newOptions.CheckSpf;
            _options.CheckDKIM = newOptions.CheckDKIM;
            _options.CheckDMARC = newOptions.CheckDMARC;
            _options.BouncesFromName = newOptions.BouncesFromName;
            _options.BouncesFromEmail = newOptions.BouncesFromEmail;
            // Uses the same split rules as DnsServers. The entries are stored as strings and not
            // checked against known protocol names here.
            _options.SslProtocols = newOptions.SslProtocols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _options.SpamFolderName = newOptions.SpamFolderName;

            // save settings
            await _options.UpdateAsync();
        }

        /// <summary>
        /// Copies the four lockout thresholds. The interpretation of ErrorCount, TimePeriod and
        /// LockOutFor is left to the lockout service.
        /// </summary>
        public AutoLockoutDto GetAutoLockoutSettings()
        {
            _logger.LogInformation("Getting AutoLockout settings");
            return new AutoLockoutDto
            {
                Enable = _alSettings.Enable,
                ErrorCount = _alSettings.ErrorCount,
                TimePeriod = _alSettings.TimePeriod,
                LockOutFor = _alSettings.LockOutFor
            };
        }

        /// <summary>
        /// The new thresholds are written to the shared settings object and then saved. There are
        /// no range checks on the counts or periods.
        /// </summary>
        public async Task UpdateAutoLockoutSettingsAsync(AutoLockoutDto newAlSettings)
        {
            _logger.LogInformation("Updating AutoLockout settings");
            if (newAlSettings == null)
            {
                throw new ArgumentNullException(nameof(newAlSettings), "AlSettings cannot be null");
            }
            // Update the settings
            _alSettings.Enable = newAlSettings.Enable;
            _alSettings.ErrorCount = newAlSettings.ErrorCount;
            _alSettings.TimePeriod = newAlSettings.TimePeriod;
            _alSettings.LockOutFor = newAlSettings.LockOutFor;
            // save settings
            await _alSettings.UpdateAsync();
        }

        /// <summary>
        /// The optional filter is forwarded unchanged, and a null filter goes to the lockout
        /// service as null.
        /// </summary>
        public async Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync(string? filter = null, int page = 1, int pageSize = 1000)
        {
            _logger.LogInformation("Fetching locked out IP addresses");
            // The page and pageSize parameters are not passed on; every call fetches the full
            // list of addresses that contain the filter.
            return await _autoLockout.GetLockedOutIpAddressesAsync(filter);
        }

        /// <summary>
        /// Record numbers start at 1. Zero and negative values are rejected before the lockout
        /// service is called.
        /// </summary>
        public async Task DeleteLockedOutIpAddressAsync(int recNo) 
        {
            _logger.LogInformation("Deleting locked out IP address with record number: {RecNo}", recNo);
            if (recNo <= 0)
            {
                throw new ArgumentException("Record number must be greater than zero.", nameof(recNo));
            }
            await _autoLockout.DeleteLockedOutIpAddressAsync(recNo);
        }

        /// <summary>
        /// Each record number is validated just before its own delete, not all in advance.
        /// </summary>
        public async Task DeleteLockedOutIpAddressesAsync(List<int> recNos)
        {
            _logger.LogInformation("Deleting locked out IP addresses with record numbers: {RecNos}", string.Join(", ", recNos));
            if (recNos == null || recNos.Count == 0)
            {
                throw new ArgumentException("Record numbers cannot be null or empty.", nameof(recNos));
            }
            // Deletes run one at a time in list order. For example, [3, 0, 5] deletes 3, then
            // throws on 0, and leaves 5 in place, because earlier deletes are not rolled back.
            foreach (var recNo in recNos)
            {
                if (recNo <= 0)
                {
                    throw new ArgumentException("Record number must be greater than zero.", nameof(recNo));
                }
                await _autoLockout.DeleteLockedOutIpAddressAsync(recNo);
            }
        }

        /// <summary>
        /// Validates the host and port, then asks the SpamAssassin service to probe that server. It
        /// returns whatever text the service reports.
        /// </summary>
        public async Task<string> CheckSpamAssassinAsync(string server, int port)
        {
            _logger.LogInformation("Checking SpamAssassin server: {Server} on port: {Port}", server, port);
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("Server cannot be null or empty.", nameof(server));
            }
            // MaxPort is 65535, so the accepted range is 1 to 65535 inclusive. For example, 783
            // passes, while 0 or 70000 throw before any network call.
            if (port <= 0 || port > System.Net.IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
            }
            // Call the SpamAssassin service to check the server
            try
            {
                // The bare throw after logging rethrows the original exception with its stack
                // trace intact.
                return await _spamAssassin.CheckServerAsync(server, port);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking SpamAssassin server");
                throw;
            }
        }

        /// <summary>
        /// All three inputs must be non-empty. The check itself and its true/false result come from
        /// the domain-keys service, and the call is synchronous.
        /// </summary>
        public bool TestDomainKeys(string domain, string selector, string privateKey)
        {
            _logger.LogInformation("Checking domain keys for domain: {Domain}", domain);
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentException("Domain cannot be null or empty.", nameof(domain));
            }
            if (string.IsNullOrEmpty(selector))
            {
                throw new ArgumentException("Selector cannot be null or empty.", nameof(selector));
            }
            if (string.IsNullOrEmpty(privateKey))
            {
                throw new ArgumentException("Private key cannot be null or empty.", nameof(privateKey));
            }
            return _domainKeys.TestDomainKeys(domain, selector, privateKey);
        }

        /// <summary>
        /// Finds the folder of the Serilog file sink by scanning the Serilog:WriteTo array in
        /// configuration. It returns null when no file sink with a path is configured.
        /// </summary>
        private string? GetLogPath()
        {
            var logSettings = _config.GetSection("Serilog:WriteTo").GetChildren();
            string? logPath = null;
            // Every entry is scanned without stopping early, so if several sinks are named "File",
            // the last one's path wins.
            foreach (var log in logSettings)
            {
                if (log.GetValue<string>("Name") == "File")
                {
                    // The sink path names a file. Its directory is what the log listing needs.
                    logPath = log.GetSection("Args")["path"];
                }
            }
            if (!string.IsNullOrEmpty(logPath))
            {
                // For example, a configured path of "logs/app.txt" yields "logs".
                logPath = Path.GetDirectoryName(logPath);
            }
            return logPath;
        }

        /// <summary>
        /// Lists the .txt files in the log folder together with their sizes. It uses "logs/" when
        /// no file sink is configured.
        /// </summary>
        public List<LogFileInfo> GetLogFileInfoList()
        {
            _logger.LogInformation("Fetching log file names");
            var logPath = GetLogPath() ?? "logs/"; // Default log path if not specified
            var logFileList = new List<LogFileInfo>();
            // A missing folder is logged as a warning and returns an empty list rather than an
            // error.
            if (!Directory.Exists(logPath))
            {
                _logger.LogWarning("Log folder does not exist: {LogFolder}", logPath);
                return new List<LogFileInfo>(); // Return empty list if folder does not exist
            }
            try
            {
                // Sorts full paths in descending string order. For example, "b.txt" comes before
                // "a.txt". Only the top folder is searched, not subfolders.
                var fileNames = Directory.GetFiles(logPath, "*.txt")
                    .OrderByDescending(name => name)
                    .ToList() ?? new List<string>();
                foreach (var fileName in fileNames)
                {
                    // FileInfo reads the size when Length is accessed. A file deleted between the
                    // listing and this read raises an exception, which the catch below logs and
                    // rethrows.
                    var fileInfo = new FileInfo(fileName);
                    logFileList.Add(new LogFileInfo
                    {
                        FileName = fileName,
                        Size = fileInfo.Length // Size in bytes
                    });
                }
                return logFileList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching log file names from folder: {LogFolder}", logPath);
                throw; // Rethrow the exception to be handled by the caller
            }

        }

        /// <summary>
        /// Builds a snapshot of the server counters and flags. The DTO field
        /// AbuseIPDbSettingsEnabled is filled from the server-info property AbuseIPDbEnabled.
        /// </summary>
        public ServerInfoDto GetServerInfo()
        {
            _logger.LogInformation("Fetching server info");
            return new ServerInfoDto
            {
                Version = _serverInfo.Version,
                LastStartDate = _serverInfo.LastStartDate,
                TotalAccounts = _serverInfo.TotalAccounts,
                TotalDomainGroups = _serverInfo.TotalDomainGroups,
                TotalDomains = _serverInfo.TotalDomains,
                TotalLogins = _serverInfo.TotalLogins,
                SpamAssassinEnabled = _serverInfo.SpamAssassinEnabled,
                OpenAIEnabled = _serverInfo.OpenAIEnabled,
                AutoLockoutEnabled = _serverInfo.AutoLockoutEnabled,
                AbuseIPDbSettingsEnabled = _serverInfo.AbuseIPDbEnabled,
                UptimeString = StringUtils.GetAgoString(_serverInfo.LastStartDate, false)
            };
        }

        /// <summary>
        /// Produces one DTO per entry in the server's spam-stats collection, in that collection's
        /// enumeration order.
        /// </summary>
        public async Task<List<SpamStatsDto>> GetSpamStatsAsync()
        {
            _logger.LogInformation("Fetching spam statistics");
            // When the stats dependency is null, an empty list is returned instead of an
            // exception.
            if (_serverStats == null)
            {
                _logger.LogWarning("Server stats are not initialized.");
                return new List<SpamStatsDto>(); // Return empty stats if not initialized
            }
            var spamStatsList = new List<SpamStatsDto>();
            // Each counter is fetched by its own await, one after another. A service's six values
            // are therefore read at slightly different moments, not as one snapshot.
            foreach (var stat in _serverStats.SpamStats)
            {
                var spamStats = stat.Value;
                spamStatsList.Add(new SpamStatsDto
                {
                    Name = spamStats.Name,
                    Processed = await spamStats.GetProcessedAsync(),
                    Passed = await spamStats.GetPassedAsync(),
                    Rejected = await spamStats.GetRejectedAsync(),
                    Quarantined = await spamStats.GetQuarantinedAsync(),
                    Error = await spamStats.GetErrorAsync(),
                    LastResetDateTime = await spamStats.GetLastResetDateTimeAsync()
                });
            }
            return spamStatsList;
        }

        /// <summary>
        /// Single-service variant. The DTO's Name is set from the argument, not from the stats
        /// object.
        /// </summary>
        public async Task<SpamStatsDto> GetSpamStatsAsync(string serviceName)
        {
            _logger.LogInformation("Fetching spam statistics for {ServiceName}", serviceName);
            if (_serverStats == null)
            {
                _logger.LogWarning("Server stats are not initialized.");
                return new SpamStatsDto(); // Return empty stats if not initialized
            }
            // The service is looked up by name for each of the six reads, so the entry for
            // serviceName must already exist in SpamStats.
            return new SpamStatsDto
            {
                Name = serviceName,
                Processed = await _serverStats.SpamStats[serviceName].GetProcessedAsync(),
                Passed = await _serverStats.SpamStats[serviceName].GetPassedAsync(),
                Rejected = await _serverStats.SpamStats[serviceName].GetRejectedAsync(),
                Quarantined = await _serverStats.SpamStats[serviceName].GetQuarantinedAsync(),
                Error = await _serverStats.SpamStats[serviceName].GetErrorAsync(),
                LastResetDateTime = await _serverStats.SpamStats[serviceName].GetLastResetDateTimeAsync()
            };
        }

        /// <summary>
        /// Resets one service's counters. Unknown names and null entries each raise their own
        /// distinct exception.
        /// </summary>
        public async Task ResetSpamStatsAsync(string serviceName)
        {
            _logger.LogInformation("Resetting spam stats for service: {ServiceName}", serviceName);
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));
            }
            // TryGetValue lets an unknown service name produce a KeyNotFoundException with a
            // message that names the service.
            if (!_serverStats.SpamStats.TryGetValue(serviceName, out var spamStats))
            {
                throw new KeyNotFoundException($"No spam stats found for service '{serviceName}'.");
            }
            // Covers a key that exists but is mapped to null, which TryGetValue reports as found.
            if (spamStats == null)
            {
                throw new Exception($"Spam stats for service '{serviceName}' are not initialized.");
            }
            await spamStats.ResetAsync();
        }

        /// <summary>
        /// Passing true to GetEntriesAsync selects trusted entries. GetBannedAddressesAsync passes
        /// false for the other set.
        /// </summary>
        public async Task<List<taldalio.net.AddressFilter>> GetTrustedAddressesAsync()
        {
            _logger.LogInformation("Fetching trusted addresses");
            return await _addressFilters.GetEntriesAsync(true);
        }

        /// <summary>
        /// Same store query as for trusted entries, with the flag set to false.
        /// </summary>
        public async Task<List<taldalio.net.AddressFilter>> GetBannedAddressesAsync()
        {
            _logger.LogInformation("Fetching trusted addresses");
            return await _addressFilters.GetEntriesAsync(false);
        }

        /// <summary>
        /// One method serves both lists, and isTrusted chooses which one the address joins. The
        /// address text is not parsed or checked here.
        /// </summary>
        public async Task AddAddressFilterAsync (string address, bool isTrusted)
        {
            _logger.LogInformation("Adding address filter: {Address}, trusted: {IsTrusted}", address, isTrusted);
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException("Address cannot be null or empty.", nameof(address));
            }
            await _addressFilters.AddEntryAsync(address, isTrusted);
        }
        /// <summary>
        /// The record number goes to the filter store without a range check, unlike the binding and
        /// lockout deletes.
        /// </summary>
        public async Task RemoveAddressFilterAsync(int recNo)
        {
            _logger.LogInformation("Removing address filter: {RecNo}", recNo);
            await _addressFilters.DeleteEntryAsync(recNo);
        }

        /// <summary>
        /// Joins the domain list with ", " and copies the host credentials, password included, into
        /// the DTO.
        /// </summary>
        public SmartServerDto GetSmartServerSettings()
        {
            _logger.LogInformation("Fetching Smart Server settings");
            return new SmartServerDto
            {
                Enable = _smartServer.Enable,
                Domains = string.Join(", ", _smartServer.Domains).Trim(),
                Host = _smartServer.Host,
                Port = _smartServer.Port,
                UserName = _smartServer.UserName,
                Password = _smartServer.Password
            };
        }

        /// <summary>
        /// Same pattern as the other settings updates: assign every property, then save once.
        /// </summary>
        public async Task UpdateSmartServerSettingsAsync(SmartServerDto newSettings)
        {
            _logger.LogInformation("Updating Smart Server settings");
            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings), "SmartServerDto cannot be null");
            }

            _smartServer.Enable = newSettings.Enable;
            // Splits on commas, trims, and drops blanks. For example, "a.com, ,b.com" becomes
            // ["a.com", "b.com"]. A null Domains string throws before the save.
            _smartServer.Domains = newSettings.Domains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _smartServer.Host = newSettings.Host;
            _smartServer.Port = newSettings.Port;
            _smartServer.UserName = newSettings.UserName;
            _smartServer.Password = newSettings.Password;

            await _smartServer.UpdateAsync();
        }

        /// <summary>
        /// The queue items shown to the admin come from the mail handler as is, with no mapping.
        /// </summary>
        public async Task<List<DisplayDeliveryItem>> GetDisplayDeliveryItemsAsync()
        {
            _logger.LogInformation("Fetching display delivery items");
            return await _mailHandler.GetDisplayDeliveryItemsAsync();
        }

        /// <summary>
        /// Only positive record numbers reach the mail handler. Zero is rejected as well.
        /// </summary>
        public async Task RemoveDisplayDeliveryItemAsync(int recNo)
        {
            _logger.LogInformation("Removing display delivery item with record number: {RecNo}", recNo);
            if (recNo <= 0)
            {
                throw new ArgumentException("Record number must be equal or greater than zero.", nameof(recNo));
            }

            await _mailHandler.DeleteDeliveryItemAsync(recNo);

        }

        /// <summary>
        /// Returns the mailbag IDs without loading the full records.
        /// </summary>
        public async Task<List<string>> GetMailbagIdsAsync()
        {
            _logger.LogInformation($"Fetching mailbag IDs");
            return await _mailbagData.GetMailbagIdsAsync();
    }

        /// <summary>
        /// Maps each mailbag entity to a DTO, turning its Domains and ValidUsers lists into ",
        /// "-joined strings.
        /// </summary>
        public async Task<List<MailbagDto>> GetMailbagsAsync()
        {
            _logger.LogInformation($"Fetching all mailbags");
            var mailbags = await _mailbagData.GetMailbagsAsync();
            // RecNo is carried into each DTO so that a later UpdateMailbagAsync or
            // DeleteMailbagAsync can address the same record.
            return mailbags.Select(mg => new MailbagDto
            {
                RecNo = mg.RecNo,
                Id = mg.Id,
                Domains = string.Join(", ", mg.Domains),
                DestinationServer = mg.DestinationServer,
                DestinationPort = mg.DestinationPort,
                AcceptOnlyIfDown = mg.AcceptOnlyIfDown,
                ValidUsers = string.Join(", ", mg.ValidUsers)
            }).ToList();
        }

        /// <summary>
        /// Returns null instead of throwing for a missing, zero or negative record number. Those
        /// cases are not logged.
        /// </summary>
        public async Task<MailbagDto> GetMailbagByRecNoAsync(int? recNo)
        {
            // Validate input
            if (recNo == null || recNo <= 0) return null;
            _logger.LogInformation("Fetching mailbag by RecNo: {RecNo}", recNo);

            // A record number with no matching mailbag gives null too
            var mailbag = await _mailbagData.GetMailbagByRecNoAsync(recNo);
            // Mapping matches GetMailbagsAsync, so single and list views show the same string
            // format.
            if (mailbag == null) return null;

            // Map the entity to a DTO
            return new MailbagDto
            {
                RecNo = mailbag.RecNo,
                Id = mailbag.Id,
                Domains = string.Join(", ", mailbag.Domains),
                DestinationServer = mailbag.DestinationServer,
                DestinationPort = mailbag.DestinationPort,
                AcceptOnlyIfDown = mailbag.AcceptOnlyIfDown,
                ValidUsers = string.Join(", ", mailbag.ValidUsers)
            };

        }

        /// <summary>
        /// The record number is passed to the data layer without validation.
        /// </summary>
        public async Task DeleteMailbagAsync(int recNo)
        {
            _logger.LogInformation("Deleting mailbag with RecNo: {recNo}", recNo);
            await _mailbagData.DeleteMailbagAsync(recNo);
        }

        /// <summary>
        /// The DTO's RecNo is not copied, so the new record's number is left to the data layer.
        /// </summary>
        public async Task AddMailbagAsync(MailbagDto mailbag)
        {
            _logger.LogInformation("Inserting new mailbag");
            if (mailbag == null)
            {
                throw new ArgumentNullException(nameof(mailbag), "Mailbag cannot be null.");
            }

            // Map the DTO to an entity
            var mailbagEntity = new Mailbag
            {
                Id = mailbag.Id,
                Domains = mailbag.Domains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                DestinationServer = mailbag.DestinationServer,
                DestinationPort = mailbag.DestinationPort,
                AcceptOnlyIfDown = mailbag.AcceptOnlyIfDown,
                ValidUsers = mailbag.ValidUsers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            };

            // Call the data access layer to insert the mailbag
            await _mailbagData.InsertMailbag(mailbagEntity);
        }

        /// <summary>
        /// Returns the data layer's integer result unchanged. The entity carries RecNo, which
        /// identifies the row to update. Domains and ValidUsers are split as in AddMailbagAsync, so
        /// a null string in either throws before the update.
        /// </summary>
        public async Task<int> UpdateMailbagAsync(MailbagDto mailbag)
        {
            _logger.LogInformation("Updating mailbag with ID: {Id}", mailbag?.Id);
            if (mailbag == null)
            {
                throw new ArgumentNullException(nameof(mailbag), "Mailbag cannot be null.");
            }

            // Map the DTO to an entity
            var mailbagEntity = new Mailbag
            {
                RecNo = mailbag.RecNo,
                Id = mailbag.Id,
                Domains = mailbag.Domains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                DestinationServer = mailbag.DestinationServer,
                DestinationPort = mailbag.DestinationPort,
                AcceptOnlyIfDown = mailbag.AcceptOnlyIfDown,
                ValidUsers = mailbag.ValidUsers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            };

            // Call the data access layer to update the mailbag
            return await _mailbagData.UpdateMailbagAsync(mailbagEntity);
        }

        /// <summary>
        /// Refreshes the stats from storage, then looks up the requested protocol.
        /// </summary>
        public async Task<ConnStatsItem> GetConnectionStatsAsync(ServerProtocols protocol)
        {
            _logger.LogInformation("Fetching connection stats for protocol: {Protocol}", protocol);
            // IsDefined rejects values cast from integers that match no named member, for example
            // (ServerProtocols)99.
            if (!Enum.IsDefined(typeof(ServerProtocols), protocol))
            {
                throw new ArgumentException("Invalid protocol specified.", nameof(protocol));
            }
            // Loading first means the returned item reflects stored values rather than a stale
            // in-memory copy.
            await _connectionStats.LoadAsync();
            // A protocol with no stats yet gets a new item with only Protocol set, instead of
            // null.
            return  _connectionStats.ConnStats.TryGetValue(protocol, out var connStats)
                ? connStats
                : new ConnStatsItem { Protocol = protocol }; // Return default if not found
        }

        /// <summary>
        /// Clears stats for every protocol. The overload below clears a single protocol.
        /// </summary>
        public async Task ResetConnectionStatsAsync()
        {
            _logger.LogInformation("Resetting connection stats");
            await _connectionStats.ResetAsync();
        }

        /// <summary>
        /// Validates the protocol the same way GetConnectionStatsAsync does before resetting just
        /// that entry.
        /// </summary>
        public async Task ResetConnectionStatsAsync(ServerProtocols protocol)
        {
            _logger.LogInformation("Resetting connection stats for protocol: {Protocol}", protocol);
            if (!Enum.IsDefined(typeof(ServerProtocols), protocol))
            {
                throw new ArgumentException("Invalid protocol specified.", nameof(protocol));
            }
            await _connectionStats.ResetAsync(protocol);
        }

        /// <summary>
        /// Delegates directly to the server core with no logging or checks. What a restart involves
        /// is up to MailServerCore.
        /// </summary>
        public async Task RestartServerAsync()
        {
            await _msCore.RestartAsync();
        }

        /// <summary>
        /// Returns a DTO with four of the service's settings. A valid protocol with no configured
        /// service throws a generic Exception, not null.
        /// </summary>
        public ServiceDto GetServiceByProtocol(ServerProtocols protocol)
        {
            _logger.LogInformation("Fetching service for protocol: {Protocol}", protocol);
            if (!Enum.IsDefined(typeof(ServerProtocols), protocol))
            {
                throw new ArgumentException("Invalid protocol specified.", nameof(protocol));
            }

            // The lookup is synchronous, with no await, unlike the update path.
            var service =  _services.GetServiceByProtocol(protocol);
            if (service != null)
            {
                return new ServiceDto
                {
                    ServiceType = service.ServiceType,
                    Enable = service.Enable,
                    Greeting = service.Greeting,
                    Limit = service.Limit
                };
            }
            // Reached only when the lookup returned null.
            throw new Exception($"Service for protocol '{protocol}' not found.");
        }

        /// <summary>
        /// Takes the service entity itself rather than a DTO. Only a null service is rejected.
        /// </summary>
        public async Task UpdateServiceAsync(Service service)
        {
            _logger.LogInformation("Updating service: {ServiceType}", service?.ServiceType);
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service), "Service cannot be null.");
            }

            await _services.UpdateServiceAsync(service);
        }

        /// <summary>
        /// Maps every binding for the protocol into a DTO, including RecNo, so that callers can
        /// update or delete a particular binding.
        /// </summary>
        public List<BindingDto> GetBindingsByProtocol(ServerProtocols protocol)
        {
            _logger.LogInformation("Fetching bindings for protocol: {Protocol}", protocol);

            if (!Enum.IsDefined(typeof(ServerProtocols), protocol))
            {
                throw new ArgumentException("Invalid protocol specified.", nameof(protocol));
            }

            // An empty result gives an empty list.
            var bindings =  _bindings.GetBindingsByProtocol(protocol);
            return bindings.Select(b => new BindingDto
            {
                RecNo = b.RecNo,
                ServiceType = b.ServiceType,
                IPAddress = b.IPAddress,
                Port = b.Port,
                DualMode = b.DualMode,
                Secure = b.Secure,
                Secondary = b.Secondary,
            }).ToList();
        }

        /// <summary>
        /// RecNo is left unset on the new entity, so the binding store supplies it.
        /// </summary>
        public async Task AddBindingAsync(BindingDto binding)
        {
            _logger.LogInformation("Adding binding for service: {ServiceType}", binding?.ServiceType);
            if (binding == null)
            {
                throw new ArgumentNullException(nameof(binding), "Binding cannot be null.");
            }
            // Copies each DTO field except RecNo.
            var bindingEntity = new Binding
            {
                ServiceType = binding.ServiceType,
                IPAddress = binding.IPAddress,
                Port = binding.Port,
                DualMode = binding.DualMode,
                Secure = binding.Secure,
                Secondary = binding.Secondary,
            };
            await _bindings.AddBindingAsync(bindingEntity);
        }

        /// <summary>
        /// Record numbers start at 1. Zero and negatives are rejected before the store is called.
        /// </summary>
        public async Task DeleteBindingAsync(int recNo)
        {
            _logger.LogInformation("Deleting binding with record number: {RecNo}", recNo);
            if (recNo <= 0)
            {
                throw new ArgumentException("Record number must be greater than zero.", nameof(recNo));
            }
            await _bindings.DeleteBindingAsync(recNo);
        }

        /// <summary>
        /// Unlike AddBindingAsync, this copies RecNo, which selects the binding to overwrite.
        /// Nothing is logged.
        /// </summary>
        public async Task UpdateBindingAsync(BindingDto binding)
        {
            if (binding == null)
            {
                throw new ArgumentNullException(nameof(binding), "Binding cannot be null.");
            }
            
            // Every field, including RecNo, is taken from the DTO, so omitted fields replace
            // stored values with their defaults.
            var bindingEntity = new Binding
            {
                RecNo = binding.RecNo,
                ServiceType = binding.ServiceType,
                IPAddress = binding.IPAddress,
                Port = binding.Port,
                DualMode = binding.DualMode,
                Secure = binding.Secure,
                Secondary = binding.Secondary
            };
            await _bindings.UpdateBindingAsync(bindingEntity);
        }

        /// <summary>
        /// Throws when the delivery-service dependency is null. The six queue and retry settings
        /// are copied into the DTO.
        /// </summary>
        public DeliveryServiceDto GetDeliveryService()
        {
            _logger.LogInformation("Fetching delivery service settings");
            // The parameter name passed to the exception is the string "deliveryService" because
            // the checked value is a field, not a parameter.
            if (_deliveryService == null)
            {
                throw new ArgumentNullException("deliveryService", "DeliveryService cannot be null.");
            }
            return new DeliveryServiceDto
            {
                Enable = _deliveryService.Enable,
                NextAttempt = _deliveryService.NextAttempt,
                DeliveryQueuePeriod = _deliveryService.DeliveryQueuePeriod,
                MaxDeliveryThreads = _deliveryService.MaxDeliveryThreads,
                MaxDeliveryAttempts = _deliveryService.MaxDeliveryAttempts,
                MaxMailbagDeliveryAttempts = _deliveryService.MaxMailbagDeliveryAttempts
            };
        }

        /// <summary>
        /// Writes the six delivery settings onto the shared service object and then persists them.
        /// </summary>
        public async Task UpdateDeliveryServiceAsync(DeliveryServiceDto deliveryServiceDto)
        {
            _logger.LogInformation("Updating delivery service settings");
            if (_deliveryService == null)
            {
                throw new ArgumentNullException("deliveryService", "DeliveryService cannot be null.");
            }
            // deliveryServiceDto is not null-checked, so a null argument fails on this first
            // property read.
            _deliveryService.Enable = deliveryServiceDto.Enable;
            _deliveryService.NextAttempt = deliveryServiceDto.NextAttempt;
            _deliveryService.DeliveryQueuePeriod = deliveryServiceDto.DeliveryQueuePeriod;
            _deliveryService.MaxDeliveryThreads = deliveryServiceDto.MaxDeliveryThreads;
            _deliveryService.MaxDeliveryAttempts = deliveryServiceDto.MaxDeliveryAttempts;
            _deliveryService.MaxMailbagDeliveryAttempts = deliveryServiceDto.MaxMailbagDeliveryAttempts;
            // Save changes
            await _deliveryService.UpdateAsync();
        }

        /// <summary>
        /// Creates a new key pair of the requested length and returns both halves, in the form
        /// produced by Security.StringifyKey, with the domain and selector. Nothing is stored.
        /// </summary>
        public DkimResult GenerateDkimResult(string domain, string selector, int keyLength)
        {
            _logger.LogInformation("Generating DKIM result for domain: {Domain}, selector: {Selector}, keyLength: {KeyLength}", domain, selector, keyLength);
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentException("Domain cannot be null or empty.", nameof(domain));
            }
            if (string.IsNullOrEmpty(selector))
            {
                throw new ArgumentException("Selector cannot be null or empty.", nameof(selector));
            }
            // keyLength is passed to KeyPair.Create without validation here.
            var keyPair = KeyPair.Create(keyLength);
            return new DkimResult()
            {
                DomainName = domain,
                Selector = selector,
                PublicKey = Security.StringifyKey(keyPair.PemPublic),
                PrivateKey = Security.StringifyKey(keyPair.PemPrivate)
            };
        }

        /// <summary>
        /// Fetches the published DKIM record from DNS for the selector and domain, unlike
        /// GetDkimRecordAsync, which reads the local store.
        /// </summary>
        public async Task<string> GetDnsDkimRecordAsync(string domain, string selector)
        {
            _logger.LogInformation("Fetching DKIM record for domain: {Domain}, selector: {Selector}", domain, selector);
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentException("Domain cannot be null or empty.", nameof(domain));
            }
            if (string.IsNullOrEmpty(selector))
            {
                throw new ArgumentException("Selector cannot be null or empty.", nameof(selector));
            }
            return await _domainKeys.GetDnsDkimRecordAsync(domain, selector);
        }

        /// <summary>
        /// Returns the delivery history text for one queue record. Zero and negatives are rejected
        /// before the mail handler is queried.
        /// </summary>
        public async Task<string> GetDeliveryHistoryAsync(int recNo)
        {
            _logger.LogInformation("Fetching delivery history for record number: {RecNo}", recNo);

            // validate the record number
            if (recNo <= 0)
            {
                throw new ArgumentException("Record number must be greater than zero.", nameof(recNo));
            }
            return await _mailHandler.GetDeliveryHistoryAsync(recNo);
        }

        /// <summary>
        /// Returns a fixed message when no certificate is loaded, instead of throwing.
        /// </summary>
        public string GetCertificateInfo()
        {
            _logger.LogInformation("Fetching certificate info");
            if (_certificate.Cert == null)
            {
                return "No certificate loaded.";
            }
            // Each field after Subject begins on a new line that starts with ", ". For example,
            // the result reads Subject, then ", Issuer" on the next line, then ", Expiration" on
            // the line after.
            return $"Subject: {_certificate.Cert.Subject}\r\n, Issuer: {_certificate.Cert.Issuer}\r\n, " +
                $"Expiration: {_certificate.Cert.GetExpirationDateString()}";
        }

    }

}
