/*
 * Describes a mail domain by name together with its DKIM signing settings; each Domain starts with
 * its own DKIM object, disabled, with rsa-sha256 and relaxed/relaxed defaults.
 */
namespace taldalio.data
{
    public class Domain
    {
        public string Name { get; set; } = default!;
        public DKIM DKIM { get; set; } = new DKIM();
    }

    public class DKIM
    {
        public bool Enable { get; set; }
        public string DomainName { get; set; } = string.Empty;
        public string Algorithm { get; set; } = "rsa-sha256";
        public string Canonicalization { get; set; } = "relaxed/relaxed";
        public string PrivateKey { get; set; } = string.Empty;
        public string Selector { get; set; } = string.Empty;
    }
}
