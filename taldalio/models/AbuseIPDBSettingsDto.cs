/*
 * Plain settings object whose defaults are disabled, an empty key, a frequency of 3 and a minimum
 * confidence score of 80.
 */
namespace taldalio.models
{

    public class AbuseIPDbSettingsDto
    {
        public bool Enable { get; set; }
        public string Key { get; set; } = "";
        public int UpdateFrequency { get; set; } = 3;
        public int MinConfidenceScore { get; set; } = 80; //80% minimum score
    }
}
