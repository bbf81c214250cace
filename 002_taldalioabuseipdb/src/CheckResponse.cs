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



}
