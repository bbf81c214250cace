/*
 * Tests ConnectionList with protocol processors made without their constructors. It checks the
 * per-protocol counts, that GetList returns a snapshot unaffected by a later Remove, and which
 * IMAP sessions GetMatchingImapProcessors returns for an account and folder.
 */
using System.Runtime.CompilerServices;
using taldalio.data;
using taldalio.services;

namespace taldalio.Tests;

public class ConnectionListTests
{
    // The processors' constructors need the whole server; the list only reads these properties.
    private static T Processor<T>(ServerProtocols protocol, Account? account = null, string folder = "") where T : ProtocolProcessorBase
    {
        // No constructor runs, so only the fields set below hold values.
        var p = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        p.ProtocolType = protocol;
        // A null account is stored through the null-forgiving operator, for the no-account case.
        p.Account = account!;
        if (p is ImapProtocolProcessor imap) imap.CurrentFolder = folder;
        return p;
    }

    [Fact]
    public void CountsPerProtocolAndListIsASnapshot()
    {
        var list = new ConnectionList();
        var imap = Processor<ImapProtocolProcessor>(ServerProtocols.Imap);
        list.Add(imap);
        list.Add(Processor<ImapProtocolProcessor>(ServerProtocols.Imap));
        list.Add(Processor<PopProtocolProcessor>(ServerProtocols.Pop));

        // The snapshot is taken before Remove and still holds both IMAP processors afterwards.
        var snapshot = list.GetList(ServerProtocols.Imap);
        list.Remove(imap);

        Assert.Equal(2, snapshot.Count);
        Assert.False(list.Contains(imap));
        // After the removal: one IMAP, one POP and no SMTP processors.
        Assert.Equal(new[] { 1, 1, 0 }, new[] { ServerProtocols.Imap, ServerProtocols.Pop, ServerProtocols.Smtp }.Select(list.GetCount));
    }

    [Fact]
    public void ImapMatchingNeedsSameAccountGroupAndFolder()
    {
        var list = new ConnectionList();
        // "inbox" matches "INBOX", so the folder name is compared regardless of case, at least for
        // INBOX.
        var inbox = Processor<ImapProtocolProcessor>(ServerProtocols.Imap, new Account { Id = "bob", ParentGroupId = "g1" }, "INBOX");
        var lowerInbox = Processor<ImapProtocolProcessor>(ServerProtocols.Imap, new Account { Id = "bob", ParentGroupId = "g1" }, "inbox");
        list.Add(inbox);
        list.Add(lowerInbox);
        list.Add(Processor<ImapProtocolProcessor>(ServerProtocols.Imap, new Account { Id = "bob", ParentGroupId = "g2" }, "INBOX"));
        list.Add(Processor<ImapProtocolProcessor>(ServerProtocols.Imap, new Account { Id = "bob", ParentGroupId = "g1" }, "Sent"));
        // A processor with no account is left out of the match without an error.
        list.Add(Processor<ImapProtocolProcessor>(ServerProtocols.Imap, null, "INBOX"));

        Assert.Equal(new[] { inbox, lowerInbox }, list.GetMatchingImapProcessors(new Account { Id = "bob", ParentGroupId = "g1" }, "INBOX"));
    }
}
