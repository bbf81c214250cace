using taldalio.data;

namespace taldalio.services;

/// <summary>
/// The live protocol sessions of all listeners. Shared by every connection, so each member locks.
/// </summary>
public class ConnectionList
{
    private readonly List<IProtocolProcessor> list = new List<IProtocolProcessor>();

    public void Add(IProtocolProcessor processor)
    {
        lock (list)
        {
            list.Add(processor);
        }
    }

    public bool Contains(IProtocolProcessor processor)
    {
        lock (list)
        {
            return list.Contains(processor);
        }
    }

    public void Remove(IProtocolProcessor processor)
    {
        lock (list)
        {
            list.Remove(processor);
        }
    }

    public int GetCount(ServerProtocols protocol)
    {
        lock (list)
        {
            return list.Count(p => p.ProtocolType == protocol);
        }
    }

    /// <summary>
    /// A snapshot of the sessions of one protocol; it may be enumerated while others change the list.
    /// </summary>
    public List<IProtocolProcessor> GetList(ServerProtocols protocol)
    {
        lock (list)
        {
            return list.Where(p => p.ProtocolType == protocol).ToList();
        }
    }

    /// <summary>
    /// The IMAP sessions signed in to the same account that have the given folder selected.
    /// </summary>
    public List<ImapProtocolProcessor> GetMatchingImapProcessors(Account account, string folder)
    {
        lock (list)
        {
            return list.OfType<ImapProtocolProcessor>()
                .Where(p => p.Account != null && p.Account.Id == account.Id && p.Account.ParentGroupId == account.ParentGroupId
                    && string.Equals(p.CurrentFolder, folder, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
