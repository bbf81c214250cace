// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
using taldalio.data;
namespace taldalio.dkim;
public class DKIMSigner : IDKIMSigner
{
    public string InsertDKIMSignature(string msgData, string senderDomain, DKIM dkim) => throw new NotImplementedException();
}
