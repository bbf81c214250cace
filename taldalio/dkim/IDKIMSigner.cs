using taldalio.data;

namespace taldalio.dkim
{
    public interface IDKIMSigner
    {
        /// <summary>
        /// Returns the message with a DKIM-Signature header for the sender's domain on top.
        /// </summary>
        string InsertDKIMSignature(string msgData, string senderDomain, DKIM dkim);
    }
}
