/*
 * Holds the policy fields of one domain's DMARC record; DMARCRecord.ToPolicyPublished fills it,
 * leaving out version and reporting tags.
 */
namespace taldalio.dmarc
{
    public class PolicyPublished
    {
        public string Domain { get; set; } = "";
        public string ADKIM { get; set; } = "r";
        public string ASPF { get; set; } = "r";
        public string Policy { get; set; } = "none";
        public string SubPolicy { get; set; } = "none";
        public int Percentage { get; set; } = 100;
    }
}
