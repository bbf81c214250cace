using Microsoft.Extensions.Logging;
using taldalio.net;
using taldalio.data;
using taldalio.dkim;
using taldalio.spf;
using taldalio.utils;

namespace taldalio.dmarc
{
    /// <summary>
    /// Applies a sender domain's published DMARC policy to SPF and DKIM results and counts the
    /// outcomes under the "DMARC" spam stats entry.
    /// </summary>
    public class DMARCProcessor : IDMARCProcessor
    {
        private ILogger<IDMARCProcessor> log;
        private IOptions options;
        private IDnsResolver dnsResolver;
        private readonly Random rnd;
        private readonly SpamStatsItem spamStatsItem;

        public DMARCProcessor(ILogger<IDMARCProcessor> logger, IOptions options, IDnsResolver dnsProcessor, IServerStats serverStats)
        {
            log = logger;
            this.options = options;
            dnsResolver = dnsProcessor;
            rnd = new Random();
            this.spamStatsItem = serverStats.SpamStats["DMARC"];
        }

        /// <summary>
        /// Returns only the first TXT record, or null when there is none or the lookup throws. A
        /// DNS failure is therefore handled the same as a missing record.
        /// </summary>
        private string? GetDMARCString(string domainName)
        {
            // Try to get the record from DNS.
            try
            {
                var query = dnsResolver.GetTXTRecords(domainName);
                if (query == null)
                    return null;
                else if (query.Count == 0)
                    return null;
                else
                    return query[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets header to an authentication-results fragment and response to an SMTP reply. An
        /// empty response means the message is not rejected. Both stay empty when DMARC is off,
        /// when SPF and DKIM checks are both off, or when no record is found.
        /// </summary>
        public void CheckDMARC(SPFResult spfResult, DKIMResult dkimResult, string fromDomain, out string response, out string header)
        {
            response = "";
            header = "";
            if (options.CheckDMARC)
            {
                if (!options.CheckSpf && !options.CheckDKIM)
                    return;

                DMARCRecord? dmarcRecord;
                string error;
                dmarcRecord = GetDMARCRecord(fromDomain, out error);

                if (dmarcRecord == null)
                {
                    log.LogDebug("DMARC record for domain {senderDomain} was not found. {error}", fromDomain, error);
                    return;
                }

                DMARCResult dmarcResult;
                string disposition = "none";

                // A pass from either DKIM or SPF is enough. The domains they checked are not
                // compared with fromDomain here.
                if (dkimResult == DKIMResult.Pass || spfResult == SPFResult.Pass)
                {
                    header = "dmarc=pass";
                    dmarcResult = DMARCResult.Pass;
                    log.LogDebug("{dmarcRecord} for domain {fromDomain} PASS", dmarcRecord, fromDomain);
                    // Blocks until the stats counter is updated.
                    spamStatsItem.IncrementPassedAsync().Wait();
                }
                else
                {
                    header = "dmarc=fail";
                    dmarcResult = DMARCResult.Fail;
                    log.LogDebug("{dmarcRecord} for domain {fromDomain} FAIL", dmarcRecord, fromDomain);
                }

                if (dmarcResult == DMARCResult.Fail)
                {
                    // Policy names compare case-insensitively. Any other value, including "none",
                    // leads to no action.
                    if (dmarcRecord.Policy.Equals("reject", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The disposition is recorded even when the message falls outside the pct
                        // sample, so the header still shows the published action.
                        disposition = "reject";
                        if (FallsInPercents(dmarcRecord.Percentage))
                        {
                            log.LogInformation("{dmarcRecord} for domain {fromDomain} REJECT", dmarcRecord, fromDomain);
                            response = "554 Rejecting according by DMARC policy for domain " + fromDomain;
                            spamStatsItem.IncrementRejectedAsync().Wait();
                            return;
                        }
                        else
                        {
                            log.LogInformation("{dmarcRecord} for domain {fromDomain} REJECT, but did not fall in pct", dmarcRecord, fromDomain);
                            log.LogInformation("Disposition is 'reject'. No action. Did not fall in pct {dmarcRecord.Percentage} according to DMARC policy for domain {fromDomain}", dmarcRecord.Percentage, fromDomain);
                        }
                    }
                    else if (dmarcRecord.Policy.Equals("quarantine", StringComparison.CurrentCultureIgnoreCase))
                    {
                        disposition = "quarantine";
                        if (FallsInPercents(dmarcRecord.Percentage))
                        {
                            log.LogInformation("{dmarcRecord} for domain {fromDomain} QUARANTINE", dmarcRecord, fromDomain);

                            // Quarantine only counts the message. The response stays empty, so
                            // delivery continues.
                            spamStatsItem.IncrementQuarantinedAsync().Wait();
                        }
                        else
                        {
                            log.LogInformation("{dmarcRecord} for domain {fromDomain} QUARANTINE, but did not fall in pct", dmarcRecord, fromDomain);
                        }
                    }
                    else
                    {
                        log.LogInformation("{dmarcRecord} for domain {fromDomain} No action", dmarcRecord, fromDomain);
                    }
                }
                else
                {
                    disposition = "none";
                    log.LogDebug("DMARC result is PASS");
                }

                // https://tools.ietf.org/html/rfc7001#section-2.8.2
                header = header + " (p=" + dmarcRecord.Policy + " dis=" + disposition + ") header.from=" + fromDomain;
            }
        }

        /// <summary>
        /// Gets the DMARC record for the senders's domain.
        /// </summary>
        /// <param name="domain">The domain of the sender</param>
        /// <param name="error">Error message if any</param>
        /// <returns>The DMARC record. Null if no record was found for the domain</returns>
        public DMARCRecord? GetDMARCRecord(string domain, out string error)
        {
            error = "";
            // Store DMARC on DNS as TXT record, use _dmarc.domain as the host 
            string dmarcDomain = "_dmarc." + domain;

            // Try to get the record from DNS.
            string? strRec = GetDMARCString(dmarcDomain);

            // If not found, log the result and return null
            if (strRec == null)
            {
                log.LogError("DMARC record for {domain} not found", domain);
                return null;
            }

            // Returns null, with error set, when the text cannot be parsed.
            return DMARCRecord.Parse(strRec, ref error);
        }

        /// <summary>
        /// Returns true if the DMARC record falls in percents (affected by policy action)
        /// </summary>
        public bool FallsInPercents(int perc)
        {
            // The default pct of 100 skips the random draw.
            if (perc == 100)
                return true;

            // Next(100) yields 0 to 99. So pct 0 never applies, 30 applies about 30% of the time,
            // and anything above 100 always applies.
            return (rnd.Next(100) < perc);
        }

        private bool AuthorizedBy(string lookupDomain)
        {
            // Try to get the record from DNS.
            string? strRec = GetDMARCString(lookupDomain);
            if (strRec == null)
            {
                return false;
            }
            try
            {
                // Only checks that the version tag appears somewhere in the text, ignoring case.
                // The rest of the record is not parsed.
                return strRec.Contains("V=DMARC1", StringComparison.CurrentCultureIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Indicates that an email address is authorized for DMARC reporting.
        /// </summary>
        /// <param name="originalDomain">The original email domain</param>
        /// <param name="externalEmail">The email adress of the external party</param>
        public bool AuthorizedForReporting(string originalDomain, string externalEmail)
        {
            // DMARC uses a reverse-DNS convention to indicate that a mail receiver accepts reports for a target domain.  It is only accepted if the DMARC record is in the DNS zone for the receiving domain.

            string externalDomain = StringUtils.PickDomain(externalEmail);

            // Is it the same domain?
            if (String.Compare(externalDomain, originalDomain, true) == 0)
                return true;

            return AuthorizedBy(originalDomain + "._report._dmarc." + externalDomain) || AuthorizedBy("*._report._dmarc." + externalDomain);
        }
    }
}
