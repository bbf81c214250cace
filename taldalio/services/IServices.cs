/*
 * Holds the IMAP, POP and SMTP Service records, with lookup by protocol and an async update.
 */
using taldalio.data;

namespace taldalio.services
{
    public interface IServices
    {
        Service Imap { get; set; }
        Service Pop { get; set; }
        Service Smtp { get; set; }

        Service GetServiceByProtocol(ServerProtocols protocol);
        Task UpdateServiceAsync(Service service); 
    }
}
