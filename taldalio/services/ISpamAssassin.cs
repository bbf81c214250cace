using taldalio.data;

namespace taldalio.services
{

    /// <summary>
    /// Interface between us and spam assassin
    /// </summary>
    public interface ISpamAssassin
    {
        /// <summary>
        /// data is passed by ref because the spam check can replace it with the daemon's rewritten
        /// message.
        /// </summary>
        bool IsSpam(ref string data, out string score);

        Task<string> CheckServerAsync(string server, int port);

    }
}
