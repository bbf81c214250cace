/*
 * Manages mailbag records. Asynchronous members list them, look them up by id or record number,
 * and insert, update and delete them. Synchronous checks report through an out parameter the
 * mailbag that matches an address or domain.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace taldalio.data;

public interface IMailbagsData {
    Task<int> DeleteMailbagAsync(int recNo);
    bool DeliveryServerIsUp(Mailbag mailbag);
    Task<List<Mailbag>> GetMailbagsAsync();
    Task<int> InsertMailbag(Mailbag mailbag);
    bool IsMailbagAddress(string email, out Mailbag mailbag);
    bool IsMailbagDomain(string domain, out Mailbag mailbag);
    Task<int> UpdateMailbagAsync(Mailbag mailbag);
    bool UserValid(Mailbag mailbag, string email);
    Task<List<string>> GetMailbagIdsAsync();
    Task<Mailbag> GetMailbagByIdAsync(string id);
    Task<Mailbag> GetMailbagByRecNoAsync(int? recNo);
}
