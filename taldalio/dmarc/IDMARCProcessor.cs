/*
 * Declares the DMARC operations DMARCProcessor implements: checking a sender's policy against SPF
 * and DKIM results, fetching records, pct sampling, and reporting authorization.
 */
using taldalio.dkim;
using taldalio.spf;

namespace taldalio.dmarc
{
    public interface IDMARCProcessor
    {
        bool AuthorizedForReporting(string originalDomain, string externalEmail);
        DMARCRecord? GetDMARCRecord(string domain, out string error);
        void CheckDMARC(SPFResult spfResult, DKIMResult dkimResult, string fromDomain, out string response, out string header);
        bool FallsInPercents(int perc);
    }
}
