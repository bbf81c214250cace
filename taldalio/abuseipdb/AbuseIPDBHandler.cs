/*
 * Decides whether a connecting address is listed as abusive, checking a local SQLite copy of the
 * AbuseIPDB blacklist first and the remote check call second, and wraps the other AbuseIPDB calls
 * for reports, network blocks and reporting. Every HTTP call goes through SendAsync, which
 * attaches the current key, and the API wrappers catch failures, log them and return null.
 * UpdateAbuseDb refreshes the local table once UpdateFrequency days have passed since the stored
 * last-update date: it downloads the blacklist at MinConfidenceScore, and RecreateAbuseDB replaces
 * the table contents inside one transaction. InAbuseIPDB records each outcome in the shared
 * "AbuseIPDb" spam statistics.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.utils;
using System.Data.Common;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace taldalio.abuseipdb
{

	public class AbuseIPDBHandler : IAbuseIPDBHandler
	{

		//https://api.abuseipdb.com/api/v2/check?ipAddress=118.25.6.39&maxAgeInDays=90
		//BaseUrl https://api.abuseipdb.com/api/v2/
		private readonly string baseUrl;

		/// <summary>
		/// The constructor adds a JSON Accept header to this client's default headers, while the
		/// key header goes on each request message, so the key can change without touching the
		/// client.
		/// </summary>
		private readonly HttpClient httpClient;
		private readonly ILogger<AbuseIPDBHandler> logger;
		private readonly IAbuseIPDbSettings abSettings;
		/// <summary>
		/// Used for every query and for the blacklist transaction; no method here opens it, so it
		/// must already be open.
		/// </summary>
		private readonly SqliteConnection conn;
		private readonly IHelpers helpers;
		/// <summary>
		/// Counters taken from the "AbuseIPDb" entry of the server statistics; each InAbuseIPDB
		/// call bumps exactly one of rejected, passed or error.
		/// </summary>
		private readonly SpamStatsItem spamStatsItem;


		public AbuseIPDBHandler(ILogger<AbuseIPDBHandler> logger, IAbuseIPDbSettings abSettings, SqliteConnection conn, IServerStats serverStats, HttpClient httpClient, IHelpers helpers, IConfiguration configuration)
		{
			this.logger = logger;
			// The setting AbuseIPDB:BaseUrl points the handler at another server, such as a stand-in.
			this.baseUrl = configuration["AbuseIPDB:BaseUrl"] ?? "https://api.abuseipdb.com/api/v2/";
			this.abSettings = abSettings;
			this.conn = conn;
			this.spamStatsItem = serverStats.SpamStats["AbuseIPDb"];
			this.httpClient = httpClient;
			//Add an Accept header for JSON format.
			httpClient.DefaultRequestHeaders.Accept.Add(
						new MediaTypeWithQualityHeaderValue("application/json"));
			this.helpers = helpers;
		}

		// The Key header carries the AbuseIPDB API key as it is set now, so a key saved on the
		// AbuseIPDb page is used from the next request on.
		private Task<HttpResponseMessage> SendAsync(HttpMethod method, string requestUrl)
		{
			var request = new HttpRequestMessage(method, requestUrl);
			request.Headers.Add("Key", abSettings.Key);
			return httpClient.SendAsync(request);
		}

		// ------ For some reasone in some cases remote ip address is in some kind of special format
		//  example ::ffff:122.140.205.134
		// need to convert it to pure ip
		public static string AdjustIpAddress(string ipString)
		{
			if (ipString.StartsWith("::ffff:"))
			{
				// If it's an IPv4 address in the IPv6 format, extract the IPv4 part
				return ipString.Replace("::ffff:", string.Empty);
			}
			return ipString;
		}




		private async Task<bool> InLocalDatabase(string ipAddress)
		{
			try
			{
				using (var cmd = conn.CreateCommand())
				{
					// EXISTS yields a single 0 or 1, which the SQLite provider returns boxed as a
					// long, hence the cast below. The match is exact text, so callers pass the
					// address already normalized.
					cmd.CommandText = "SELECT EXISTS (SELECT 1 FROM abusedb WHERE ipaddress=@ipaddress)";
					cmd.Parameters.AddWithValue("@ipaddress", ipAddress);
					var result = await cmd.ExecuteScalarAsync();
					return result != null && (long)result == 1;
				}
			}
			catch (Exception e)
			{
				// Any failure, such as a closed connection or a missing table, counts as not
				// found, so InAbuseIPDB falls through to the remote check instead of failing.
				logger.LogError("Error when checking local AbuseIPDb {error}. Returning 'false'",e.GetExtendedExceptionMessage());
				return false;
			}
		}

		public async Task<bool> InAbuseIPDB(string ipAddress)
		{
			ipAddress = AdjustIpAddress(ipAddress);
			// A hit in the local copy counts as rejected and skips the HTTP call entirely.
			if(await InLocalDatabase(ipAddress))
			{
				logger.LogInformation("Address {ipAddress} was found in the local database", ipAddress);
				await spamStatsItem.IncrementRejectedAsync();
				return true;
			}	
			var r = await GetCheckResponse(ipAddress);
			if (r != null)
			{
				// The comparison is strictly greater: with MinConfidenceScore 80, a score of 80
				// passes and a score of 81 is rejected.
				if (r.data.abuseConfidenceScore > abSettings.MinConfidenceScore)
				{
					await spamStatsItem.IncrementRejectedAsync();
					return true;
				}
				else
				{
					await spamStatsItem.IncrementPassedAsync();
					return false;
				}
			}
			// A null response means the remote check failed in some way (network, HTTP status or
			// JSON); it is counted as an error and the address is let through.
			await spamStatsItem.IncrementErrorAsync();
			return false;
		}

		public async Task UpdateAbuseDb()
		{
			if (abSettings.Enable)
			{
				DateTime lastUpdateDate = await helpers.GetAbuseDbLastUpdateDateAsync();
				// UpdateFrequency is in days. With a frequency of 7, a table last refreshed 8 days
				// ago is reloaded, and one refreshed 6 days ago is not.
				DateTime nextUpdateDate = lastUpdateDate.AddDays(abSettings.UpdateFrequency);
				if (DateTime.Now > nextUpdateDate)
				{
					logger.LogInformation("Updating AbuseIPDB database. It may take some time...");
					try
					{
						// The download uses the same MinConfidenceScore as the live check, so the
						// local table holds the addresses the API lists at that threshold.
						BlacklistResponse blacklistResponse = await GetBlacklist(abSettings.MinConfidenceScore);
						// An empty or failed download leaves the existing table untouched and the
						// last-update date unchanged, so the next call tries again.
						if (blacklistResponse == null || blacklistResponse.data.Length==0)
						{
							logger.LogWarning("No data received from AbuseIPDB. Skipping update.");
							return;
						}

						logger.LogInformation("The AbuseIPDb Blacklist data has been downloaded");

						await RecreateAbuseDB(blacklistResponse);
						
						logger.LogInformation("AbuseIPDB database has been updated");
						
						// The date is stored only after the table has been rebuilt; any exception
						// above skips this line, so a failed refresh is retried on the next call.
						await helpers.SetAbuseDbLastUpdateDateAsync(DateTime.Now);
					}
					catch (Exception e)
					{
						logger.LogError("There was an error updating the database: {error}", e.Message);
					}
				}
				else
				{
					logger.LogInformation("AbuseIPDB is up to date.  Last update: {lastUpdate}. Next - after {nextUpdate}.", lastUpdateDate, nextUpdateDate);
				}
			}
			else
			{
				logger.LogInformation("AbuseIPDB is not enabled");
			}
		}


		public async Task<CheckResponse?> GetCheckResponse(string ipAddress)
		{
			try
			{
				// The address is URL-encoded and the lookup window is fixed at 90 days.
				// EnsureSuccessStatusCode turns a non-2xx status into an exception, which the
				// catch turns into null.
				var requestUrl = baseUrl + "check?ipAddress=" + WebUtility.UrlEncode(ipAddress) + "&maxAgeInDays=90&verbose=";
				var response = await SendAsync(HttpMethod.Get, requestUrl);
				response.EnsureSuccessStatusCode();
				var responseBodyString = await response.Content.ReadAsStringAsync();
				CheckResponse? result = JsonSerializer.Deserialize<CheckResponse>(responseBodyString);
				return result;
			}
			catch (Exception e)
			{
				logger.LogError("Error AbuseIPDb {msg}", e.Message);
				// Handle errors as appropriate for your application.
				return null;
			}
		}

		/// <summary>
		/// Returns null on any failure, including a non-2xx status or unreadable JSON;
		/// UpdateAbuseDb treats that as no data.
		/// </summary>
		public async Task<BlacklistResponse?> GetBlacklist(int confidenceMinimum = 80)
		{
			try
			{
				var requestUrl = $"{baseUrl}blacklist?confidenceMinimum={confidenceMinimum}";
				var response = await SendAsync(HttpMethod.Get, requestUrl);
				response.EnsureSuccessStatusCode();
				var responseBodyString = await response.Content.ReadAsStringAsync();
				BlacklistResponse? result = JsonSerializer.Deserialize<BlacklistResponse>(responseBodyString);
				return result;
			}
			catch (Exception e)
			{
				logger.LogError("Error: {msg}",e.Message);
				return null;
			}
		}


		/// <summary>
		/// Normalizes the address and fetches one page of its reports, with maxAgeInDays, page and
		/// perPage placed straight into the query. Returns null on any failure.
		/// </summary>
		public async Task<ReportsResponse?> GetReports(string ipAddress, int maxAgeInDays = 30, int page = 1, int perPage = 25)
		{
			try
			{
				ipAddress = AdjustIpAddress(ipAddress);
				//https://api.abuseipdb.com/api/v2/reports?ipAddress=118.25.6.39&maxAgeInDays=30&page=1&perPage=25
				var requestUrl = $"{baseUrl}reports?ipAddress={ipAddress}&maxAgeInDays={maxAgeInDays}&page={page}&perPage={perPage}";
				var response = await SendAsync(HttpMethod.Get, requestUrl);
				response.EnsureSuccessStatusCode();
				var responseBodyString = await response.Content.ReadAsStringAsync();
				ReportsResponse? result = JsonSerializer.Deserialize<ReportsResponse>(responseBodyString);
				return result;
			}
			catch (Exception e)
			{
				logger.LogError("Error: {msg}", e.Message);
				return null;
			}
		}


		public async Task<CheckBlockResponse?> CheckBlock(string network, int maxAgeInDays = 30)
		{
			try
			{
				// https://api.abuseipdb.com/api/v2/check-block?network=127.0.0.1/24&maxAgeInDays=30
				var requestUrl = $"{baseUrl}check-block?network={network}&maxAgeInDays={maxAgeInDays}";
				var response = await SendAsync(HttpMethod.Get, requestUrl);
				response.EnsureSuccessStatusCode();
				var responseBodyString = await response.Content.ReadAsStringAsync();
				CheckBlockResponse? result = JsonSerializer.Deserialize<CheckBlockResponse>(responseBodyString);
				return result;
			}
			catch (Exception e)
			{
				logger.LogError("Error: {msg}", e.Message);
				return null;
			}
		}

		/// <summary>
		/// The categories go into the query as given, as a comma-separated list such as "18,22".
		/// The comment is URL-encoded and is left out when it is empty. Any failure is logged and
		/// yields null.
		/// </summary>
		public async Task<ReportResponse?> ReportAddress(string ipAddress, string categories, string comment = "")
		{
			try
			{
				// https://api.abuseipdb.com/api/v2/report?ip=118.25.6.39&categories=18,22 &comment=XYZ
				ipAddress = AdjustIpAddress(ipAddress);

				var requestUrl = $"{baseUrl}report?ip={WebUtility.UrlEncode(ipAddress)}&categories={categories}";
				if (!string.IsNullOrEmpty(comment))
				{
					requestUrl += "&comment=" + WebUtility.UrlEncode(comment);
				}
				var response = await SendAsync(HttpMethod.Post, requestUrl);
				response.EnsureSuccessStatusCode();
				// EnsureSuccessStatusCode has already thrown for non-2xx codes, so the else branch
				// runs only for a 2xx code other than 200. It reads an error body and throws the
				// first error's detail, which the catch logs.
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var responseBodyString = await response.Content.ReadAsStringAsync();
					ReportResponse? result = JsonSerializer.Deserialize<ReportResponse>(responseBodyString);
					return result;
				}
				else
				{
					var responseBodyString = await response.Content.ReadAsStringAsync();
					ReportErrorResponse? result = JsonSerializer.Deserialize<ReportErrorResponse>(responseBodyString);
					if (result.errors.Count > 0)
					{
						throw new Exception(result.errors[0].ToString());
					}
					else
					{
						throw new Exception("Unknown error");
					}
				}
			}
			catch (Exception e)
			{
				logger.LogError("Error reporting: {msg}", e.Message);
				return null;
			}
		}


		/// <summary>
		/// Sends the same request as ReportAddress, but hands back the raw JSON body on 200 instead
		/// of parsing it.
		/// </summary>
		public async Task<string?> ReportAddressStr(string ipAddress, string categories, string comment = "")
		{
			try
			{
				// https://api.abuseipdb.com/api/v2/report?ip=118.25.6.39&categories=18,22 &comment=XYZ
				ipAddress = AdjustIpAddress(ipAddress);

				var requestUrl = $"{baseUrl}report?ip={WebUtility.UrlEncode(ipAddress)}&categories={categories}";
				if (!string.IsNullOrEmpty(comment))
				{
					requestUrl += "&comment=" + WebUtility.UrlEncode(comment);
				}
				var response = await SendAsync(HttpMethod.Post, requestUrl);
				response.EnsureSuccessStatusCode();
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var responseBodyString = await response.Content.ReadAsStringAsync();
					return responseBodyString;
				}
				else
				{
					var responseBodyString = await response.Content.ReadAsStringAsync();
					ReportErrorResponse? result = JsonSerializer.Deserialize<ReportErrorResponse>(responseBodyString);
					if (result.errors.Count > 0)
					{
						throw new Exception(result.errors[0].ToString());
					}
					else
					{
						throw new Exception("Unknown error");
					}
				}
			}
			catch (Exception e)
			{
				logger.LogError("Error reporting: {msg}", e.Message);
				return null;
			}
		}

		
		/// <summary>
		/// Runs the delete, the sequence reset and all inserts in one transaction. If any step
		/// throws, the transaction is disposed without a commit, so the old rows remain and the
		/// exception reaches the caller, where UpdateAbuseDb logs it.
		/// </summary>
		public async Task RecreateAbuseDB(BlacklistResponse blacklistResponse)
		{
			int recordCount = blacklistResponse.data.Length;
			logger.LogInformation("Recreating the table abusedb. Will insert {count} records.", recordCount);
			using (var trans = conn.BeginTransaction())
			{
				await DeleteTableAsync();

				await ResetSequenceAsync();

				foreach (var data in blacklistResponse.data)
				{
					await InsertRecordAsync(data);
				}
				await trans.CommitAsync();
			}
			logger.LogInformation("abusedb table has been updated. {count} records have been added.", recordCount);

		}

		private async Task DeleteTableAsync()
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "DELETE FROM abusedb";
				await cmd.ExecuteNonQueryAsync();
			}
		}

		private async Task ResetSequenceAsync()
		{
			using (var cmd = conn.CreateCommand())
			{
				// Resetting the AUTOINCREMENT counter makes the ids of the new rows start again at
				// 1. If abusedb has no row in sqlite_sequence, nothing changes.
				cmd.CommandText = "UPDATE sqlite_sequence SET seq=0 WHERE name='abusedb'";
				await cmd.ExecuteNonQueryAsync();
			}
		}

		private async Task InsertRecordAsync(BlacklistResponseData data)
		{
			using (var cmd = conn.CreateCommand())
			{
				// Each call runs one parameterized insert, so a list of N addresses means N
				// inserts, all issued while RecreateAbuseDB's transaction is open.
				cmd.CommandText = $"INSERT INTO abusedb (ipaddress,countrycode,abuseconfidencescore,lastreportedat) VALUES (@ipaddress,@countrycode,@abuseconfidencescore,@lastreportedat)";
				cmd.Parameters.AddWithValue("@ipaddress", data.ipAddress);
				cmd.Parameters.AddWithValue("@countrycode", data.countryCode);
				cmd.Parameters.AddWithValue("@abuseconfidencescore", data.abuseConfidenceScore);
				cmd.Parameters.AddWithValue("@lastreportedat", data.lastReportedAt);
				await cmd.ExecuteNonQueryAsync();
			}
		}



	}


}
