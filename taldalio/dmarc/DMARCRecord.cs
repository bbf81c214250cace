/*
 * Holds the tags of one DMARC TXT record, with defaults for any tag the record leaves out, and
 * converts between record text and object. Parse splits the text on semicolons into tag=value
 * pairs and fills the properties; it returns null and sets error when a pair is malformed, the
 * version is not DMARC1 or a number fails to convert. ToString writes the record back, always
 * emitting v, p and fo and adding other tags only when they differ from the defaults.
 * ToPolicyPublished copies the policy fields for a given domain.
 */
using System.Text;

namespace taldalio.dmarc
{
    // http://www.ietf.org/mail-archive/web/dmarc/current/msg00524.html
    /// <summary>
    /// DMARC Record
    /// </summary>
    public class DMARCRecord
    {
        public string Version { get; set; } = "DMARC1";
        public string ADKIM { get; set; } = "r";
        public string ASPF { get; set; } = "r";
        public string FailureReporting { get; set; } = "0";
        public string Policy { get; set; } = "none";

        /// <summary>
        /// Share of failing messages the policy acts on; DMARCProcessor.FallsInPercents compares it
        /// with a random value from 0 to 99, so 100 always applies, 0 never does, and anything
        /// above 100 behaves like 100.
        /// </summary>
        public int Percentage { get; set; } = 100;

        public string ReportFormat { get; set; } = "afrf";
        /// <summary>
        /// Seconds between aggregate reports, one day by default; ToString writes ri only when it
        /// differs from this.
        /// </summary>
        public int ReportInterval { get; set; } = 86400;
        public List<string> AggregateRecipients { get; set; } = new List<string>();
        public List<string> FailureRecipients { get; set; } = new List<string>();
        public string SubdomainPolicy { get; set; } = "none";
        public string Original { get; set; } = "";

        public PolicyPublished ToPolicyPublished(string domain)
        {
            PolicyPublished pp = new PolicyPublished();
            pp.ADKIM = ADKIM;
            pp.ASPF = ASPF;
            pp.Domain = domain;
            pp.Policy = Policy;
            pp.SubPolicy = SubdomainPolicy;
            pp.Percentage = Percentage;
            return pp;
        }

        public override string ToString()
        {
            string GetMailUris(List<string> list)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string item in list)
                {
                    sb.Append($"mailto:{item},");
                }
                string ret = sb.ToString();
                while (ret.EndsWith(","))
                    ret = ret.Substring(0, ret.Length - 1);
                return ret;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append($"v={Version}; ");
            // Policy is lowercased on output while Parse stores it as given, so p=Reject is
            // written back as p=reject.
            sb.Append($"p={Policy.ToLower()}; ");
            sb.Append($"fo={FailureReporting}; ");
            // Only s is written for adkim and aspf; any other value is left out, so a reader falls
            // back to the relaxed default r.
            if (ADKIM == "s")
                sb.Append($"adkim=s; ");
            if (ASPF == "s")
                sb.Append($"aspf=s; ");
            if (Percentage != 100)
                sb.Append($"pct={Percentage}; ");
            if (ReportFormat != "afrf")
                sb.Append($"rf={ReportFormat}; ");
            if (SubdomainPolicy.ToLower() != "none")
                sb.Append($"sp={SubdomainPolicy.ToLower()}; ");
            if (ReportInterval != 86400)
                sb.Append($"ri={ReportInterval}; ");
            if (AggregateRecipients.Count > 0)
                sb.Append($"rua={GetMailUris(AggregateRecipients)}; ");
            if (FailureRecipients.Count > 0)
                sb.Append($"ruf={GetMailUris(FailureRecipients)}; ");

            // Trim drops the space after the last "; " and the loop strips the final semicolon,
            // giving text such as "v=DMARC1; p=none; fo=0".
            string ret = sb.ToString().Trim();
            while (ret.EndsWith(";"))
                ret = ret.Substring(0, ret.Length - 1);
            return ret;
        }

        public static DMARCRecord? Parse(string inString, ref string error)
        {
            List<string> GetEmails(string inStr)
            {
                List<string> ret = new List<string>();
                var arr = inStr.Split(',', StringSplitOptions.TrimEntries);
                foreach (string item in arr)
                {
                    if (item.ToLower().StartsWith("mailto:"))
                    {
                        string email = item.Replace("mailto:", "").Trim();
                        var sizeIdx = email.IndexOf("!");
                        if (sizeIdx > -1)
                        {
                            email = email.Substring(0, sizeIdx);
                        }
                        ret.Add(email);
                    }
                }
                return ret;
            }
            try
            {
                error = "";
                DMARCRecord ret = new DMARCRecord();
                var arr = inString.Split(';');
                foreach (string item in arr)
                {
                    // Empty segments are skipped, so a trailing semicolon or a doubled ";;" does
                    // not cause an error.
                    if (item.Trim() == "")
                        continue;
                    var arr2 = item.Trim().Split('=');
                    // A segment without "=" or with more than one "=" throws, which the catch
                    // below turns into a null result.
                    if (arr2.Length != 2)
                    {
                        throw new Exception("Error parsing DMARC record");
                    }
                    var tag = arr2[0];
                    var val = arr2[1];
                    // Tags must match exactly; unknown tags are ignored and leave the defaults in
                    // place.
                    switch (tag)
                    {
                        case "v":
                            ret.Version = val;
                            // The version is compared after upper-casing, so "dmarc1" is accepted
                            // as well.
                            if (ret.Version.ToUpper() != "DMARC1")
                                throw new Exception("Unknown DMARC version " + ret.Version);
                            break;
                        case "adkim":
                            ret.ADKIM = val;
                            break;
                        case "aspf":
                            ret.ASPF = val;
                            break;
                        case "fo":
                            ret.FailureReporting = val;
                            break;
                        case "p":
                            ret.Policy = val;
                            break;
                        case "pct":
                            // A non-numeric value makes Convert.ToInt32 throw, so the whole record
                            // parses to null; the range is not checked.
                            ret.Percentage = Convert.ToInt32(val);
                            break;
                        case "rf":
                            ret.ReportFormat = val;
                            break;
                        case "ri":
                            ret.ReportInterval = Convert.ToInt32(val);
                            break;
                        case "rua":
                            ret.AggregateRecipients = GetEmails(val);
                            break;
                        case "ruf":
                            ret.FailureRecipients = GetEmails(val);
                            break;
                        case "sp":
                            ret.SubdomainPolicy = val;
                            break;
                        default:
                            break;
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                // Every failure ends here: the message goes to error and null is returned, and
                // GetDMARCRecord passes that null on.
                error = e.Message;
                return null;
            }
        }


    }
}
