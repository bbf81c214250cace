/*
 * Declares finding a Mailbag for an email address and checking a user against it.
 */
using taldalio.data;
using taldalio.utils;

namespace taldalio.services
{
    public interface IMailbagUtils
    {
        Mailbag FindMailbag(string email);
        bool UserValid(Mailbag mailbag, string email);
    }
}
