/*
 * Declares the possible SPF outcomes and the contract for a checker: evaluating a connecting
 * address against a domain's policy, fetching the raw record, describing a result and building an
 * authentication header.
 */
namespace taldalio.spf
{
    /// <summary>
    /// Results of an SPF check
    /// </summary>
    public enum SPFResult
    {
        Neutral,
        Pass,
        Fail,
        SoftFail,
        None,
        TempError,
        PermError
    }

    public interface ISpfHandler
    {
        string LastError { get; }
        string LastExceptionStack { get; }
        SPFResult Check_host(string ipAddress, string domain, string sender);
        string GetResultString(SPFResult spfResult);
        string GetSpfRecord(string domain);
        SPFResult  CheckSpfStatus(string peer, string senderDomain, string mailFrom, ref string header);
    }
}
