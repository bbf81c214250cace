/*
 * Sets up and maintains the server's SQLite database through one shared connection built from
 * configuration. CreateOrUpdateDatabaseAsync runs a bundled SQL script and, if a legacy accounts
 * file is present, copies its domain groups, domains, DKIM keys, accounts and logins into tables
 * in one transaction. InsertDefaultsAsync seeds each listed table that has no rows, and
 * VacuumDatabaseAsync compacts the file at most once per seven days, keeping the time of the last
 * run in the serverdata table. The public methods that open the connection also close it in a
 * finally block, and the helper methods they call expect it to be open already.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.utils;
using System.Data;

namespace taldalio.models
{
	public class DbManager
	{
		/// <summary>
		/// One connection shared by every method. OpenAsync on an already open SqliteConnection
		/// throws, so calls to the methods that open it must not overlap.
		/// </summary>
		private readonly SqliteConnection conn;
		private readonly ILogger<DbManager>? logger;
		private readonly IConfiguration config;
		/// <summary>
		/// Folder where the legacy accounts.json file is looked for. It is created at construction
		/// so later file checks have a folder to look in.
		/// </summary>
		private readonly string dataFolder;

		public DbManager(ILogger<DbManager>? logger, IConfiguration config)
		{
			this.logger = logger;
			this.config = config;
			// The Storage:Data setting wins, with "data/" as the fallback, and the result goes
			// through NormalizePath before use.
			dataFolder = (config.GetValue<string>("Storage:Data") ?? "data/").NormalizePath(false);
			if (!Directory.Exists(dataFolder))
			{
				Directory.CreateDirectory(dataFolder);
			}
			// The fallback connection string names a fixed relative file and does not follow
			// Storage:Data. The connection is only built here; it is opened by the methods that
			// use it.
			var connectionString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
			conn = new SqliteConnection(connectionString);
		}

		/// <summary>
		/// Opens the connection, runs the script, optionally migrates legacy accounts, then closes
		/// the connection even when a step throws. Exceptions are not caught here, so they reach
		/// the caller.
		/// </summary>
		public async Task CreateOrUpdateDatabaseAsync()
		{
			await conn.OpenAsync();
			try
			{
				logger?.LogInformation("Applying the script to the database.");
				// The script is read from the application's base directory, not from the data
				// folder. Its whole text is sent as one command, and Microsoft.Data.Sqlite runs
				// each statement in it in turn.
				var dbScript = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dbscript.sql"));
				using var cmd = conn.CreateCommand();
				cmd.CommandText = dbScript;
				await cmd.ExecuteNonQueryAsync();
				logger?.LogInformation("Script has been applied.");
				string accountsFileName = Path.Combine(dataFolder, "accounts.json");
				// Migration runs only while the legacy file exists. The file is renamed only after
				// MoveAccountListToDb returns, so if the move throws, the file stays and the next
				// start tries again.
				if (File.Exists(accountsFileName))
				{
					logger?.LogInformation("Moving accounts from {accountsFileName} to the database", accountsFileName);
					await MoveAccountListToDb();
					// The true argument overwrites any earlier .bak file, so a second migration
					// replaces the older backup.
					File.Move(accountsFileName, accountsFileName + ".bak", true);
				}
			}
			finally
			{
				await conn.CloseAsync();
			}
		}

		/// <summary>
		/// Needs an open connection. Reads the single LastVacuumDate row; when there is none, it
		/// stores the current time and returns it. As a result, on a new database the first
		/// VacuumDatabaseAsync call records now and then skips, because now plus 7 days is later
		/// than now.
		/// </summary>
		public async Task<DateTime> GetLastVacuumDateAsync()
		{
			using var cmd = conn.CreateCommand();
			// The literal 'LastVacuumDate' must match nameof(ServerData.LastVacuumDate) used by
			// SetLastVacuumDateAsync, or the stored value will never be found.
			cmd.CommandText = "SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastVacuumDate' LIMIT 1";
			var result = await cmd.ExecuteScalarAsync();
			if (result != null && result != DBNull.Value)
			{
				return Convert.ToDateTime(result);
			}
			logger?.LogWarning("Last vacuum date not found in the database, returning current date.");
			await SetLastVacuumDateAsync(DateTime.Now);
			return DateTime.Now;
		}

		/// <summary>
		/// Counts serverdata rows for the service type and reports true when there is at least one,
		/// so duplicate rows also count as present.
		/// </summary>
		private async Task<bool> DataEntryExistsAsync(string serviceType)
		{
			using var cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT COUNT(*) FROM serverdata WHERE ServiceType=@ServiceType";
			cmd.Parameters.AddWithValue("@ServiceType", serviceType);
			var result = await cmd.ExecuteScalarAsync();
			if (result == null || result == DBNull.Value)
			{
				logger?.LogWarning("Service type {serviceType} not found in the database.", serviceType);
				return false;
			}
			return Convert.ToInt32(result) > 0;
		}

		/// <summary>
		/// Needs an open connection. Inserts the row the first time and updates it afterwards, so
		/// repeated calls keep one row per service type. The update changes every row with that
		/// ServiceType.
		/// </summary>
		public async Task SetLastVacuumDateAsync(DateTime date)
		{
			using var cmd = conn.CreateCommand();
			// nameof yields the member name "LastVacuumDate", which is the same key that
			// GetLastVacuumDateAsync reads.
			var recordExists = await DataEntryExistsAsync(nameof(ServerData.LastVacuumDate));
			if (!recordExists)
			{
				logger?.LogDebug("Last vacuum cleanup date entry does not exist, creating a new one.");
				cmd.CommandText = $"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('{nameof(ServerData.LastVacuumDate)}',@DateTimeValue)";
			}
			else
			{
				logger?.LogDebug("Last autolockout cleanup date entry does exist, updating.");
				cmd.CommandText = $"UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='{nameof(ServerData.LastVacuumDate)}'";
			}
			// The date is sent as a parameter in both branches, so whichever statement was chosen
			// receives it.
			cmd.Parameters.AddWithValue("@DateTimeValue", date);
			// ExecuteScalarAsync runs the INSERT or UPDATE. Its result is not used.
			await cmd.ExecuteScalarAsync();
			logger?.LogInformation("Last vacuum date set to {date}", date);
		}

		/// <summary>
		/// Catches and logs every exception, so callers never see a failure. The connection is
		/// closed afterwards in all cases.
		/// </summary>
		public async Task VacuumDatabaseAsync()
		{
			await conn.OpenAsync();
			try
			{
				var lastVacuumDate = await GetLastVacuumDateAsync();
				// Example: last vacuum on day 1 at 10:00 means every call is skipped until day 8
				// at 10:00. Comparing against local time keeps the check consistent with the value
				// stored by SetLastVacuumDateAsync.
				if (lastVacuumDate.AddDays(7) > DateTime.Now)
				{
					logger?.LogInformation("Skipping vacuuming, last vacuum date is within 7 days.");
					return;
				}
				logger?.LogInformation("Vacuuming the database.");
				using var cmd = conn.CreateCommand();
				// SQLite rejects VACUUM while a transaction is open on the connection. None is
				// opened in this method.
				cmd.CommandText = "VACUUM";
				await cmd.ExecuteNonQueryAsync();
				logger?.LogInformation("Database vacuumed successfully.");
				// The date is recorded only after VACUUM succeeds, so a failed run leaves the old
				// date and the next call tries again.
				await SetLastVacuumDateAsync(DateTime.Now);
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "Error while vacuuming the database.");
			}
			finally
			{
				await conn.CloseAsync();
			}
		}

		/// <summary>
		/// The table name is placed directly into the SQL text because identifiers cannot be bound
		/// as parameters. Callers here pass fixed names only. If the table does not exist, the
		/// query throws instead of returning true.
		/// </summary>
		private async Task<bool> IsTableEmptyAsync(string tableName)
		{
			using var cmd = conn.CreateCommand();
			cmd.CommandText = $"SELECT COUNT(*) FROM {tableName}";
			var result = await cmd.ExecuteScalarAsync();
			if (result == null || result == DBNull.Value)
			{
				return true;
			}
			return Convert.ToInt32(result) == 0;
		}

		/// <summary>
		/// Uses the machine's DNS host name; any exception from the lookup falls back to
		/// "localhost".
		/// </summary>
		private static string GetLocalhost()
		{
			try
			{
				return System.Net.Dns.GetHostName();
			}
			catch
			{
				return "localhost";
			}
		}

		/// <summary>
		/// Each table is checked and seeded on its own, so a table that already has rows keeps them
		/// while empty ones get defaults. Each insert block has its own try/catch, so one failed
		/// insert is logged and the next table is still processed. The emptiness checks sit outside
		/// those blocks, so a missing table throws out of the method after the connection is
		/// closed.
		/// </summary>
		public async Task InsertDefaultsAsync()
		{
			await conn.OpenAsync();
			try
			{
				bool isEmpty = await IsTableEmptyAsync("domaingroups");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation("Table {TableName} is empty, inserting default values.", "domaingroups");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = "INSERT INTO domaingroups (GroupId) VALUES ('_default')";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the domaingroups table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("domains");
				if (isEmpty)
				{
					try
					{
						// The doubled braces inside the interpolated string produce a literal
						// {TableName} placeholder, so the table name is still passed as a
						// structured log argument, as in the plain-string call above.
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "domains");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO domains (GroupId, DomainName) VALUES ('_default', 'example.com')";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the domains table.");
					}
				}
				// The seeded account and domain use the '_default' group inserted above. The
				// account's Logins text lists the same three names that are added to the logins
				// table below.
				isEmpty = await IsTableEmptyAsync("accounts");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "accounts");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO accounts (AccountId, GroupId, Logins, Password, FirstName, LastName, KeepCopies, ForwardTo) VALUES ('admin', '_default', 'admin, postmaster, root', '#7itbFPRltQBMCDMSclY3vg==', '', '', 0, '')";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the accounts table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("logins");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "logins");
						// The rows are not wrapped in a transaction. If a later insert fails,
						// earlier rows stay, and the table is then not empty, so later runs skip
						// it.
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO logins (Login, GroupId, AccountId) VALUES (@Login, '_default', 'admin')";
							cmd.Parameters.AddWithValue("@Login", "admin");
							await cmd.ExecuteNonQueryAsync();
							// One command is reused for all three logins. The parameters are
							// cleared before each new value is added so that @Login is bound only
							// once.
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@Login", "postmaster");
							await cmd.ExecuteNonQueryAsync();
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@Login", "root");
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the accounts table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("options");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} table is empty, inserting default values.", "options");
						using (var cmd = conn.CreateCommand())
						{
							// A new OptionsDto supplies the defaults. Spaces are removed from
							// DnsServers and SslProtocols before they are stored, so for example
							// "a, b" becomes "a,b".
							var dto = new OptionsDto();
							// RecNo 1 makes this the single settings row. The other settings
							// tables below are seeded the same way.
							cmd.CommandText = @"INSERT INTO options (RecNo, Localhost, ServerName, DnsServers, Timeout, ImapIdleTimeout, AllowRelay, CheckSpf, CheckDKIM, CheckDMARC, BouncesFromName, BouncesFromEmail, SslProtocols, SpamFolderName) VALUES (1, @Localhost, 'taldalio', @DnsServers, @Timeout, @ImapIdleTimeout, @AllowRelay, @CheckSpf, @CheckDKIM, @CheckDMARC, @BouncesFromName, @BouncesFromEmail, @SslProtocols, 'Spam')";
							cmd.Parameters.AddWithValue("@Localhost", GetLocalhost());
							cmd.Parameters.AddWithValue("@DnsServers", dto.DnsServers.Replace(" ", ""));
							cmd.Parameters.AddWithValue("@Timeout", dto.Timeout);
							cmd.Parameters.AddWithValue("@ImapIdleTimeout", dto.ImapIdleTimeout);
							cmd.Parameters.AddWithValue("@AllowRelay", dto.AllowRelay);
							cmd.Parameters.AddWithValue("@CheckSpf", dto.CheckSpf);
							cmd.Parameters.AddWithValue("@CheckDKIM", dto.CheckDKIM);
							cmd.Parameters.AddWithValue("@CheckDMARC", dto.CheckDMARC);
							cmd.Parameters.AddWithValue("@BouncesFromName", dto.BouncesFromName);
							cmd.Parameters.AddWithValue("@BouncesFromEmail", dto.BouncesFromEmail);
							cmd.Parameters.AddWithValue("@SslProtocols", dto.SslProtocols.Replace(" ", ""));
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the options table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("abuseip");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "abuseip");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO abuseip (RecNo, Enable, Key, UpdateFrequency, MinConfidenceScore) VALUES (1, 0, '', 3, 80)";
							cmd.Parameters.AddWithValue("@ApiKey", string.Empty);
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the abuseip table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("autolockoutsettings");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "autolockoutsettings");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO autolockoutsettings (RecNo, Enable, ErrorCount, TimePeriod, LockOutFor) VALUES (1, 0, 5, 10, 180)";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the autolockoutsettings table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("openai");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "openai");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO openai (RecNo, Enable, Model, ApiKey, EndPoint, MaxSize) VALUES (1, 0,'gpt-4', '', 'https://api.openai.com/v1/chat/completions', 200)";
							cmd.Parameters.AddWithValue("@ApiKey", string.Empty);
							cmd.Parameters.AddWithValue("@Model", "gpt-3.5-turbo");
							cmd.Parameters.AddWithValue("@MaxTokens", 1000);
							cmd.Parameters.AddWithValue("@Temperature", 0.7);
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the openai table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("smartserver");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "smartserver");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO smartserver (RecNo, Enable, Domains, Host, Port, UserName, Password) VALUES (1, 0, '', '', 587, '', '')";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the smartserver table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("spamassassin");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "spamassassin");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO spamassassin (RecNo, Enable, SpamAction, Server, Port, MaxSize) VALUES (1, 0, 0, 'localhost', 783, 200)";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the spamassassin table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("connectionstats");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "connectionstats");
						using (var cmd = conn.CreateCommand())
						{
							// DATETIME('now','localtime') stores the reset time in local time, one
							// row per protocol.
							cmd.CommandText = @"INSERT INTO connectionstats (Protocol, Total, Successful, LastReset) VALUES ('Pop', 0, 0, DATETIME('now','localtime'))";
							await cmd.ExecuteNonQueryAsync();
							cmd.CommandText = @"INSERT INTO connectionstats (Protocol, Total, Successful, LastReset) VALUES ('Smtp', 0, 0, DATETIME('now','localtime'))";
							await cmd.ExecuteNonQueryAsync();
							cmd.CommandText = @"INSERT INTO connectionstats (Protocol, Total, Successful, LastReset) VALUES ('Imap', 0, 0, DATETIME('now','localtime'))";
							await cmd.ExecuteNonQueryAsync();

						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the connectionstats table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("services");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "services");
						using (var cmd = conn.CreateCommand())
						{
							// The verbatim strings keep the {localhost}, {servername}, {version}
							// and {datetime} placeholders as literal text in the stored greeting.
							cmd.CommandText = @"INSERT INTO services (ServiceType, Enable, Greeting, LimitConnections) VALUES ('smtp', 1, '{localhost} {servername} SMTP service v{version} is ready at {datetime}', 0)";
							await cmd.ExecuteNonQueryAsync();
							cmd.CommandText = @"INSERT INTO services (ServiceType, Enable, Greeting, LimitConnections) VALUES ('imap', 1, '{servername} IMAP service v{version} is ready at {datetime}', 0)";
							await cmd.ExecuteNonQueryAsync();
							cmd.CommandText = @"INSERT INTO services (ServiceType, Enable, Greeting, LimitConnections) VALUES ('pop3', 1, '{servername} POP3 service v{version} is ready at {datetime}', 0)";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the services table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("bindings");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "bindings");
						using (var cmd = conn.CreateCommand())
						{
							// '::' with DualMode 1 binds to the IPv6 any-address. Port 587 is the
							// one SMTP row marked Secondary.
							cmd.CommandText = @"INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('smtp', '::', 25, false, 1, 0)";
							await cmd.ExecuteNonQueryAsync();

							cmd.CommandText = @"INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('smtp', '::', 587, false, 1, 1)";
							await cmd.ExecuteNonQueryAsync();

							cmd.CommandText = @"INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('pop3', '::', 110, false, 1, 0)";
							await cmd.ExecuteNonQueryAsync();

							cmd.CommandText = @"INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('imap', '::', 143, false, 1, 0)";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the bindings table.");
					}
				}
				isEmpty = await IsTableEmptyAsync("delivery");
				if (isEmpty)
				{
					try
					{
						logger?.LogInformation($"Table {{TableName}} is empty, inserting default values.", "delivery");
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT INTO delivery (RecNo, Enable, NextAttempt, DeliveryQueuePeriod, MaxDeliveryThreads, MaxDeliveryAttempts, MaxMailbagDeliveryAttempts) VALUES (1, 0, 10, 5, 3, 10, 50)";
							await cmd.ExecuteNonQueryAsync();
						}
					}
					catch (Exception ex)
					{
						logger?.LogError(ex, "Error inserting default values into the delivery table.");
					}
				}
			}
			finally
			{
				await conn.CloseAsync();
			}
		}

		/// <summary>
		/// Needs an open connection; CreateOrUpdateDatabaseAsync calls it while the connection is
		/// open. It reads the list through AccountList.Load(config) and writes every group, domain,
		/// DKIM entry, account and login inside one transaction.
		/// </summary>
		public async Task MoveAccountListToDb()
		{
			var accountList = (AccountList)AccountList.Load(config);

			logger?.LogInformation("Moving the domain groups to the database.");

			// If any insert throws, the transaction is disposed without being committed, which
			// rolls it back, so none of the migrated rows remain.
			using var transaction = (SqliteTransaction)await conn.BeginTransactionAsync();
			foreach (var dg in accountList.DomainGroups)
			{
				// Insert DomainGroup
				using (var cmd = conn.CreateCommand())
				{
					// INSERT OR REPLACE replaces a row that conflicts with a uniqueness constraint
					// instead of failing. A rerun after a partial earlier import therefore
					// overwrites rows rather than stopping.
					cmd.CommandText = @"INSERT OR REPLACE INTO domaingroups (GroupId) VALUES (@GroupId)";
					cmd.Parameters.AddWithValue("@GroupId", dg.Id);
					await cmd.ExecuteNonQueryAsync();
				}
				logger?.LogInformation("Moving the domains for {groupId} to the database.", dg.Id);
				// Insert Domains
				foreach (var domain in dg.Domains)
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = @"INSERT OR REPLACE INTO domains (GroupId, DomainName) VALUES (@GroupId, @DomainName)";
						cmd.Parameters.AddWithValue("@GroupId", dg.Id);
						cmd.Parameters.AddWithValue("@DomainName", domain.Name);
						await cmd.ExecuteNonQueryAsync();
					}
					// A DKIM row is written only for a domain whose private key is neither null
					// nor empty. Other domains get no dkim entry.
					if (!String.IsNullOrEmpty(domain.DKIM.PrivateKey))
					{
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = @"INSERT OR REPLACE INTO dkim (DomainName,Enable, Algorithm, Canonicalization, PrivateKey, Selector) VALUES (@DomainName, @Enable, @Algorithm, @Canonicalization, @PrivateKey, @Selector)";
							cmd.Parameters.AddWithValue("@DomainName", domain.Name);
							cmd.Parameters.AddWithValue("@Enable", domain.DKIM.Enable);
							cmd.Parameters.AddWithValue("@Algorithm", domain.DKIM.Algorithm);
							cmd.Parameters.AddWithValue("@Canonicalization", domain.DKIM.Canonicalization);
							cmd.Parameters.AddWithValue("@PrivateKey", domain.DKIM.PrivateKey);
							cmd.Parameters.AddWithValue("@Selector", domain.DKIM.Selector);
							await cmd.ExecuteNonQueryAsync();
						}
					}
				}
				logger?.LogInformation("Domains for {groupId} have been moved.", dg.Id);

				logger?.LogInformation("Moving accounts for {groupId} to the database.", dg.Id);
				// Insert Accounts and Logins
				foreach (var account in dg.Accounts)
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = @"
                        INSERT OR REPLACE INTO accounts (AccountId, GroupId, Logins, Password, FirstName, LastName, KeepCopies, ForwardTo) 
                        VALUES (@AccountId, @GroupId, @Logins, @Password, @FirstName, @LastName, @KeepCopies, @ForwardTo)";
						cmd.Parameters.AddWithValue("@AccountId", account.Id);
						cmd.Parameters.AddWithValue("@GroupId", dg.Id);
						// Logins are joined with a bare comma, so ["admin","root"] is stored as
						// "admin,root". Each login is also written as its own row in the logins
						// table below.
						cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
						// Null text fields are stored as empty strings rather than NULL.
						cmd.Parameters.AddWithValue("@Password", account.Password ?? "");
						cmd.Parameters.AddWithValue("@FirstName", account.FirstName ?? "");
						cmd.Parameters.AddWithValue("@LastName", account.LastName ?? "");
						cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
						cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo ?? "");
						await cmd.ExecuteNonQueryAsync();
					}
					logger?.LogInformation("Moving logins for account {account.Id} at group {groupId} to the database.", account.Id, dg.Id);
					foreach (var login in account.Logins)
					{
						using var cmd = conn.CreateCommand();
						cmd.CommandText = @"INSERT OR REPLACE INTO logins (AccountId, GroupId, Login) VALUES (@AccountId, @GroupId, @Login)";
						cmd.Parameters.AddWithValue("@AccountId", account.Id);
						cmd.Parameters.AddWithValue("@GroupId", dg.Id);
						cmd.Parameters.AddWithValue("@Login", login);
						await cmd.ExecuteNonQueryAsync();
					}
					logger?.LogInformation("Logins for account {account.Id} at group {groupId} have been moved.", account.Id, dg.Id);
				}
				logger?.LogInformation("Domains for {groupId} have been moved.", dg.Id);
			}

			// Nothing is written until this commit succeeds. Only after this call returns does the
			// caller rename the legacy file.
			await transaction.CommitAsync();
			logger?.LogInformation("Domain groups have been moved to the database.");
		}
	}
}
