/*
 * Holds smart-server settings (host, port, credentials, domain list, enable flag) and an
 * UpdateAsync call.
 */
namespace taldalio.services
{
    public interface ISmartServer
    {
        List<string> Domains { get; set; }
        bool Enable { get; set; }
        string Host { get; set; }
        string Password { get; set; }
        int Port { get; set; }
        string UserName { get; set; }

        Task UpdateAsync();
    }
}
