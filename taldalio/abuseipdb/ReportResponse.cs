namespace taldalio.abuseipdb
{
	public class ReportResponse
	{
		public ReportResponseData data { get; set; }

		/// <summary>
		/// Throws if data is null, which happens when the body lacks a data field.
		/// </summary>
		public override string ToString()
		{
			return $"{data.ipAddress} {data.abuseConfidenceScore}";
		}
	}

	public class ReportResponseData
	{
		public string ipAddress { get; set; }
		public int abuseConfidenceScore { get; set; }
	}
}
