/*
 * Maps the JSON body of the paged reports call, as parsed by GetReports, with paging counts and a
 * ReportItem array; ToJsonString writes it back out indented.
 */
using System.Text.Json;

namespace taldalio.abuseipdb
{
	/// <summary>
	/// Holds the paged reports list; ToJsonString writes it indented for display.
	/// </summary>
	public class ReportsResponse
	{
		public ReportsResponseData data { get; set; }
		public string ToJsonString()
		{
			return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
		}
	}

	public class ReportsResponseData
	{
		public int total { get; set; }
		public int page { get; set; }
		public int count { get; set; }
		public int perPage { get; set; }
		public int lastPage { get; set; }
		public string? nextPageUrl { get; set; }
		public string? previousPageUrl { get; set; }
		/// <summary>
		/// Starts as an empty array, so a body with no results key leaves it empty rather than
		/// null.
		/// </summary>
		public ReportItem[] results { get; set; } = [];
	}
}
