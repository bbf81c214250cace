/*
 * Numbers the three served protocols with explicit values: Pop 0, Smtp 1, Imap 2.
 */
using taldalio.data;

namespace taldalio.services
{
    public enum ServerProtocols
    {
        Pop = 0,
        Smtp = 1,
        Imap = 2
    }
}
