/*
 * Verifies the DKIM-Signature headers of incoming mail by reusing DKIMSigner's message splitting,
 * body hashing and header canonicalization, and fetches each signer's public key as a DNS TXT
 * record through the resolver. CheckDomainKeysStatus passes the signature headers one at a time,
 * in message order, to Verify. Verify returns a result together with an Authentication-Results
 * style text, and that text is handed back through the ref parameter. TestDomainKeys and
 * GetDnsDkimRecordAsync serve the key check by comparing the published p= value with the public
 * key derived from a stored private key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.net;

namespace taldalio.dkim
{
    /// <summary>
    /// Verifies the DKIM signatures of incoming mail (RFC 6376) with the keys published in the DNS
    /// at selector._domainkey.domain, and checks keys for the DKIM page.
    /// </summary>
    public class DomainKeys : IDomainKeys
    {
        private readonly ILogger<DomainKeys> logger;
        private readonly IOptions options;
        private readonly IDnsResolver dnsResolver;

        public DomainKeys(ILogger<DomainKeys> logger, IOptions options, IDnsResolver dnsResolver)
        {
            this.logger = logger;
            this.options = options;
            this.dnsResolver = dnsResolver;
        }

        /// <summary>
        /// Pass only for a good signature by the sender's domain; when there are several
        /// signatures, the first that passes or else the first one gives the result.
        /// </summary>
        public DKIMResult CheckDomainKeysStatus(string msgData, string senderDomain, ref string header)
        {
            // When the option is off, the header text stays as the caller passed it.
            if (!options.CheckDKIM)
                return DKIMResult.None;

            DKIMSigner.SplitMessage(msgData, out List<string> headers, out string body);
            // None also means that no signature has been seen yet. Verify never returns None, so
            // the first signature's result is always taken, and a later one replaces it only when
            // it passes.
            DKIMResult result = DKIMResult.None;
            foreach (string signature in headers.Where(h => DKIMSigner.HeaderName(h) == "dkim-signature"))
            {
                var (verified, text) = Verify(signature, headers, body, senderDomain);
                if (result == DKIMResult.None || verified == DKIMResult.Pass)
                {
                    result = verified;
                    header = text;
                }
                // For example, signatures that give Fail, then Pass, then Fail yield Pass with the
                // second signature's text, and the third is never checked.
                if (result == DKIMResult.Pass)
                    break;
            }
            logger.LogDebug("DKIM result={result} Status={header}", result, header);
            return result;
        }

        private (DKIMResult, string) Verify(string signature, List<string> headers, string body, string senderDomain)
        {
            // d and s start empty so that Result can still build its text when parsing fails
            // early; the local function reads their values at the time it is called.
            string d = "", s = "";
            (DKIMResult, string) Result(DKIMResult result, string reason) => (result, $"dkim={result.ToString().ToLowerInvariant()} ({reason}) header.d={d} header.s={s}");
            try
            {
                // The tags are taken from everything after the header's first colon, folded lines
                // included. A missing required tag throws, and the catch turns that into
                // PermError.
                Dictionary<string, string> tags = ParseTags(signature[(signature.IndexOf(':') + 1)..]);
                d = tags["d"];
                s = tags["s"];
                string a = tags["a"];
                // Without c= both headers and body use simple; c=relaxed alone means relaxed
                // headers with a simple body.
                string[] canon = tags.GetValueOrDefault("c", "simple").Split('/');
                // Only version 1, RSA with SHA-256 or SHA-1, and signatures whose h= covers From
                // are accepted.
                if (tags["v"] != "1" || (a != "rsa-sha256" && a != "rsa-sha1") || !tags["h"].Split(':').Contains("from", StringComparer.OrdinalIgnoreCase))
                    return Result(DKIMResult.PermError, "unsupported signature");
                // The body hash is checked before any DNS lookup. l= limits the hash to the first
                // l octets of the canonical body, and a non-numeric l throws into the catch.
                if (DKIMSigner.BodyHash(body, canon.Length > 1 ? canon[1] : "simple", a, tags.TryGetValue("l", out string? l) ? long.Parse(l) : -1) != tags["bh"])
                    return Result(DKIMResult.Fail, "body hash did not verify");

                List<string> records;
                try
                {
                    // A lookup that throws gives TempError rather than PermError, since the key
                    // may be found on a later try.
                    records = dnsResolver.GetTXTRecords($"{s}._domainkey.{d}");
                }
                catch (Exception ex)
                {
                    logger.LogWarning("DKIM key lookup for {selector}._domainkey.{domain} failed: {message}", s, d, ex.Message);
                    return Result(DKIMResult.TempError, "key lookup failed");
                }
                // Only the first TXT record is read. A record without p=, or with an empty p=,
                // gives PermError.
                string key = records.Count == 0 ? "" : ParseTags(records[0]).GetValueOrDefault("p", "");
                if (key == "")
                    return Result(DKIMResult.PermError, "no key");

                using RSA rsa = RSA.Create();
                // p= must be a base64 SubjectPublicKeyInfo; bad base64 or a bad key throws and
                // becomes PermError.
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                // h= is lowercased to match HeaderName, and HeaderHashInput adds the signature
                // header itself with its b= value emptied.
                byte[] data = Encoding.UTF8.GetBytes(DKIMSigner.HeaderHashInput(headers, [.. tags["h"].ToLowerInvariant().Split(':')], signature, canon[0]));
                if (!rsa.VerifyData(data, Convert.FromBase64String(tags["b"]), DKIMSigner.HashName(a), RSASignaturePadding.Pkcs1))
                    return Result(DKIMResult.Fail, "signature did not verify");
                // The domain is compared only after the cryptographic check, so a valid signature
                // by another domain is Policy, not Fail.
                if (!d.Equals(senderDomain, StringComparison.OrdinalIgnoreCase))
                    return Result(DKIMResult.Policy, "signing domain is not the sender's domain");
                return Result(DKIMResult.Pass, "good signature");
            }
            catch (Exception ex)
            {
                logger.LogWarning("DKIM signature by {domain} could not be checked: {message}", d, ex.Message);
                return Result(DKIMResult.PermError, "malformed signature or key");
            }
        }

        /// <summary>
        /// True when the key published in the DNS is the public half of the private key.
        /// </summary>
        public bool TestDomainKeys(string domain, string selector, string privateKey)
        {
            // This blocks on the async lookup and throws when no record exists.
            string record = GetDnsDkimRecordAsync(domain, selector).GetAwaiter().GetResult();
            using RSA rsa = DKIMSigner.ImportPrivateKey(privateKey);
            // The base64 strings must match exactly. ParseTags has already stripped whitespace
            // from p=, and a missing p= gives null, which never matches.
            return ParseTags(record).GetValueOrDefault("p") == Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        }

        public async Task<string> GetDnsDkimRecordAsync(string domain, string selector)
        {
            List<string> records = await dnsResolver.GetTXTRecordsAsync($"{selector}._domainkey.{domain}");
            return records.FirstOrDefault() ?? throw new Exception($"No DKIM record found at {selector}._domainkey.{domain}");
        }

        /// <summary>
        /// The tag=value list of a signature or key record; whitespace inside values is dropped.
        /// </summary>
        private static Dictionary<string, string> ParseTags(string text)
        {
            // Keys are trimmed but keep their case, and values lose all whitespace. A value keeps
            // everything after the first '=', and a repeated tag name makes ToDictionary throw.
            return text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToDictionary(t => t.Split('=')[0].Trim(), t => Regex.Replace(t[(t.IndexOf('=') + 1)..], @"\s+", ""));
        }
    }
}
