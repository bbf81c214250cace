using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.utils;

namespace taldalio.dkim
{
    /// <summary>
    /// Signs outgoing mail with a DKIM-Signature header (RFC 6376). The static members are the
    /// canonicalization and hashing that DomainKeys verifies with.
    /// </summary>
    public class DKIMSigner : IDKIMSigner
    {
        // The message headers that are signed when present; the server's own Received and
        // Authentication-Results are left out
        private static readonly string[] signedHeaders = ["from", "sender", "reply-to", "to", "cc", "subject", "date", "message-id",
            "in-reply-to", "references", "mime-version", "content-type", "content-transfer-encoding"];

        private readonly ILogger<DKIMSigner> logger;

        public DKIMSigner(ILogger<DKIMSigner> logger)
        {
            this.logger = logger;
        }

        public string InsertDKIMSignature(string msgData, string senderDomain, DKIM dkim)
        {
            SplitMessage(msgData, out List<string> headers, out string body);
            string[] canon = dkim.Canonicalization.Split('/');
            string bodyCanon = canon.Length > 1 ? canon[1] : "simple";
            List<string> names = headers.Select(HeaderName).Where(n => signedHeaders.Contains(n)).ToList();

            string signature = $"DKIM-Signature: v=1; a={dkim.Algorithm}; c={canon[0]}/{bodyCanon}; d={senderDomain}; s={dkim.Selector};\r\n" +
                $"\th={string.Join(':', names)};\r\n\tbh={BodyHash(body, bodyCanon, dkim.Algorithm, -1)};\r\n\tb=";
            using RSA rsa = ImportPrivateKey(dkim.PrivateKey);
            byte[] data = Encoding.UTF8.GetBytes(HeaderHashInput(headers, names, signature, canon[0]));
            signature += Convert.ToBase64String(rsa.SignData(data, HashName(dkim.Algorithm), RSASignaturePadding.Pkcs1));

            logger.LogDebug("DKIM signature for {domain} with selector {selector} signs {headers}", senderDomain, dkim.Selector, names);
            return signature + "\r\n" + msgData;
        }

        /// <summary>
        /// The key as the DKIM page stores it: a whole PEM, or its base64 body (PKCS#8 or PKCS#1).
        /// </summary>
        public static RSA ImportPrivateKey(string key)
        {
            RSA rsa = RSA.Create();
            if (key.Contains("-----BEGIN"))
            {
                rsa.ImportFromPem(key);
                return rsa;
            }
            byte[] der = Convert.FromBase64String(key);
            try
            {
                rsa.ImportPkcs8PrivateKey(der, out _);
            }
            catch (CryptographicException)
            {
                rsa.ImportRSAPrivateKey(der, out _);
            }
            return rsa;
        }

        /// <summary>
        /// Splits the message into its headers (folded lines kept, without the final CRLF) and its body.
        /// </summary>
        public static void SplitMessage(string msgData, out List<string> headers, out string body)
        {
            string text = msgData.NormalizeText();
            int ix = text.IndexOf("\r\n\r\n");
            body = ix < 0 ? "" : text[(ix + 4)..];
            headers = [];
            foreach (string line in (ix < 0 ? text : text[..ix]).Split("\r\n"))
            {
                if (headers.Count > 0 && (line.StartsWith(' ') || line.StartsWith('\t')))
                    headers[^1] += "\r\n" + line;
                else if (line != "")
                    headers.Add(line);
            }
        }

        public static string HeaderName(string header) => header.Split(':')[0].Trim().ToLowerInvariant();

        public static HashAlgorithmName HashName(string algorithm) => algorithm == "rsa-sha1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;

        /// <summary>
        /// The base64 hash of the canonicalized body, of its first length octets when length is not -1.
        /// </summary>
        public static string BodyHash(string body, string canonicalization, string algorithm, long length)
        {
            List<string> lines = [.. body.Split("\r\n")];
            if (canonicalization == "relaxed")
                lines = lines.Select(l => Regex.Replace(l, "[ \t]+", " ").TrimEnd(' ')).ToList();
            while (lines.Count > 0 && lines[^1] == "")
                lines.RemoveAt(lines.Count - 1);
            // An empty body is one CRLF when simple, nothing when relaxed
            string canonical = lines.Count == 0 && canonicalization != "relaxed" ? "\r\n" : string.Concat(lines.Select(l => l + "\r\n"));

            byte[] data = Encoding.UTF8.GetBytes(canonical);
            if (length >= 0 && length < data.Length)
                data = data[..(int)length];
            return Convert.ToBase64String(HashName(algorithm) == HashAlgorithmName.SHA1 ? SHA1.HashData(data) : SHA256.HashData(data));
        }

        /// <summary>
        /// The text that b= signs: the headers named in h= (the last unused instance of a name
        /// first), then the DKIM-Signature header with an empty b= and without a final CRLF.
        /// </summary>
        public static string HeaderHashInput(List<string> headers, List<string> names, string signature, string canonicalization)
        {
            StringBuilder sb = new();
            List<string> unused = [.. headers];
            foreach (string name in names)
            {
                int ix = unused.FindLastIndex(h => HeaderName(h) == name);
                if (ix >= 0)
                {
                    sb.Append(CanonicalizeHeader(unused[ix], canonicalization) + "\r\n");
                    unused.RemoveAt(ix);
                }
            }
            sb.Append(CanonicalizeHeader(Regex.Replace(signature, @"(?<=[:;]\s*b\s*=)[^;]*", ""), canonicalization));
            return sb.ToString();
        }

        private static string CanonicalizeHeader(string header, string canonicalization)
        {
            if (canonicalization != "relaxed")
                return header;
            int ix = header.IndexOf(':');
            return HeaderName(header) + ":" + Regex.Replace(header[(ix + 1)..].Replace("\r\n", ""), "[ \t]+", " ").Trim();
        }
    }
}
