namespace taldalio.abuseipdb
{
	/// <summary>
	/// Body returned by the report call on failure; the sample below shows a 422 error for an
	/// invalid address.
	/// </summary>
	public class ReportErrorResponse
	{
		public List<Error> errors { get; set; }
	}


	public class Error
	{
		public string detail { get; set; }
		public int status { get; set; }
		public Source source { get; set; }
		/// <summary>
		/// Returns only the detail text, which ReportAddress uses as the exception message.
		/// </summary>
		public override string ToString()
		{
			return detail;
		}
	}

	public class Source
	{
		public string parameter { get; set; }
	}

	/*
	 {
	  "errors": [
	    {
	      "detail": "The IP address you supplied \"xxxxx\" is not a valid IPv4 or IPv6 address.",
	      "status": 422,
	      "source": {
	        "parameter": "ip"
	      }
	    }
	  ]
	}
	*/
}
