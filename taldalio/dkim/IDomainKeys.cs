namespace taldalio.dkim
{
    /// <summary>
    /// Results of a DKIM check, as written to the dkim= part of Authentication-Results (RFC 8601)
    /// </summary>
    public enum DKIMResult
    {
        None,
        Pass,
        Fail,
        /// <summary>
        /// A good signature, but not by the sender's domain
        /// </summary>
        Policy,
        TempError,
        PermError
    }

    public interface IDomainKeys
    {
        DKIMResult CheckDomainKeysStatus(string msgData, string senderDomain, ref string header);
        bool TestDomainKeys(string domain, string selector, string privateKey);
        Task<string> GetDnsDkimRecordAsync(string domain, string selector);
    }
}
