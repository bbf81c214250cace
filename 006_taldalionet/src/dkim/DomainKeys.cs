// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
namespace taldalio.dkim;
public class DomainKeys : IDomainKeys
{
    public DKIMResult CheckDomainKeysStatus(string msgData, string senderDomain, ref string header) => throw new NotImplementedException();
    public bool TestDomainKeys(string domain, string selector, string privateKey) => throw new NotImplementedException();
    public Task<string> GetDnsDkimRecordAsync(string domain, string selector) => throw new NotImplementedException();
}
