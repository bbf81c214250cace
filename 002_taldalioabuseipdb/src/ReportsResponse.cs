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
}
