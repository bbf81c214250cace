namespace taldalio.dmarc
{
    /// <summary>
    /// Possible DMARC results.
    /// </summary>
    public enum DMARCResult
    {
        /// <summary>
        /// No result, no policy applies
        /// </summary>
        None,

        /// <summary>
        /// DMARC policy is passed. DMARC policy consists of both SPF and DKIM policies.
        /// </summary>
        Pass,

        /// <summary>
        /// DMARC policy failed.
        /// </summary>
        Fail
    }
}
