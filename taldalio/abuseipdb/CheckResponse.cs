namespace taldalio.abuseipdb
{
	/// <summary>
	/// Property names are lowercase to match the JSON keys exactly; the sample below shows the full
	/// payload, of which CheckResponseData maps what is needed.
	/// </summary>
	public class CheckResponse
	{
		public CheckResponseData data { get; set; }

		/*
		 {
		  "data": {
		    "ipAddress": "118.25.6.39",
		    "isPublic": true,
		    "ipVersion": 4,
		    "isWhitelisted": null,
		    "abuseConfidenceScore": 100,
		    "countryCode": "CN",
		    "usageType": "Data Center/Web Hosting/Transit",
		    "isp": "Tencent Building, Kejizhongyi Avenue",
		    "domain": "tencent.com",
		    "hostnames": [],
		    "isTor": false,
		    "totalReports": 32,
		    "numDistinctUsers": 30,
		    "lastReportedAt": "2018-12-20T20:55:14+00:00",
		    "reports": [
		      {
		        "reportedAt": "2018-12-20T20:55:14+00:00",
		        "comment": "Dec 20 20:55:14 srv206 sshd[13937]: Invalid user oracle from 118.25.6.39",
		        "categories": [
		          18,
		          22
		        ],
		        "reporterId": 1,
		        "reporterCountryCode": "US",
		        "reporterCountryName": "United States"
		      }
		    ]
		  }
		}
		*/
	}

	public class CheckResponseData
	{
		public string ipAddress { get; set; }
		public bool isPublic { get; set; }
		public int ipVersion { get; set; }
		public bool? isWhitelisted { get; set; }
		public int abuseConfidenceScore { get; set; }
		public string? countryCode { get; set; }
		public string? usageType { get; set; }
		public string? isp { get; set; }
		public string? domain { get; set; }
		public string[] hostnames { get; set; } = [];
		public bool isTor { get; set; }
		public int totalReports { get; set; }
		public int numDistinctUsers { get; set; }
		public DateTime? lastReportedAt { get; set; }
		public ReportItem[] reports { get; set; } = [];
	}

	/// <summary>
	/// One report, as listed by the check and reports calls.
	/// </summary>
	public class ReportItem
	{
		public DateTime reportedAt { get; set; }
		public string? comment { get; set; }
		public int[] categories { get; set; } = [];
		public int reporterId { get; set; }
		public string? reporterCountryCode { get; set; }
		public string? reporterCountryName { get; set; }
	}
}
