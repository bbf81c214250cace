/*
 * Holds a blacklist download: a generation time and one entry per listed address, which
 * RecreateAbuseDB writes into the abusedb table. ToJsonString and LoadFromFile save a list as
 * indented JSON and read it back from a file.
 */
using System.Text.Json;
namespace taldalio.abuseipdb
{
	public class BlacklistResponse
	{
		public Meta meta { get; set; }
		public BlacklistResponseData[] data { get; set; }


		public string ToJsonString()
		{
			return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
		}

		public static BlacklistResponse LoadFromFile(string fileName)
		{
			using (Stream s = File.OpenRead(fileName))
			{
				// If the file contains the JSON literal null, this returns null; a missing file
				// throws from File.OpenRead.
				BlacklistResponse? blacklist = JsonSerializer.Deserialize<BlacklistResponse>(s);
				return blacklist;
			}
		}
	}

	public class Meta
	{
		public DateTime generatedAt { get; set; }
	}

	public class BlacklistResponseData
	{
		public string ipAddress { get; set; }
		public string countryCode { get; set; }
		public int abuseConfidenceScore { get; set; }
		public DateTime lastReportedAt { get; set; }
	}
}
