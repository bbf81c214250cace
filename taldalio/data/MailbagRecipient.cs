/*
 * Pairs an email address string with a Mailbag object.
 */
namespace taldalio.data
{
    public class MailbagRecipient
    {
        public string EmailAddress { get; set; }
        public Mailbag Mailbag { get; set; }
    }
}
