namespace taldalio.dkim
{
    /// <summary>
    /// A generated DKIM key pair for a domain and selector; the keys as the DKIM page shows them.
    /// </summary>
    public class DkimResult
    {
        public string DomainName { get; set; } = string.Empty;
        public string Selector { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
    }
}
