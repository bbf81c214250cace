/*
 * Models the JSON returned by the check-block call for a network: its address range, its host
 * count and the addresses within it that have reports. ToJsonString produces an indented copy.
 * Property names keep the JSON's camel case because the default deserializer matches names
 * case-sensitively.
 */
using System.Text.Json;

namespace taldalio.abuseipdb
{
	public class CheckBlockResponse
	{
		public CheckBlockData data { get; set; }


		public string ToJsonString()
		{
			return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
		}


		/*
		 {
			  "data": {
				"networkAddress": "119.98.123.0",
				"netmask": "255.255.255.0",
				"minAddress": "119.98.123.0",
				"maxAddress": "119.98.123.255",
				"numPossibleHosts": 256,
				"addressSpaceDesc": "Public Data Center Infrastructure",
				"reportedAddress": [
				  {
					"ipAddress": "119.98.123.243",
					"numReports": 1,
					"mostRecentReport": "2023-07-20T19:03:18+00:00",
					"abuseConfidenceScore": 0,
					"countryCode": null
				  }
				]
			  }
			}
		*/
	}


	public class CheckBlockData
	{
		public string networkAddress { get; set; }
		public string netmask { get; set; }
		public string minAddress { get; set; }
		public string maxAddress { get; set; }
		public long numPossibleHosts { get; set; }
		public string? addressSpaceDesc { get; set; }
		/// <summary>
		/// The array stays empty when the key is absent from the JSON.
		/// </summary>
		public Reportedaddress[] reportedAddress { get; set; } = [];
	}


	public class Reportedaddress
	{
		public string ipAddress { get; set; }
		public int numReports { get; set; }
		public DateTime mostRecentReport { get; set; }
		public int abuseConfidenceScore { get; set; }
		/// <summary>
		/// Typed as object, so the deserializer keeps whatever arrives as a JsonElement, or null as
		/// in the sample.
		/// </summary>
		public object countryCode { get; set; }
	}

}
