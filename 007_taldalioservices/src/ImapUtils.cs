// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
using taldalio.data;
using taldalio.mime;
namespace taldalio.services;
public class ImapUtils : IImapUtils
{
    public List<string> FillMessageDataItems(string messageDataNames, bool isUid) => throw new NotImplementedException();
    public string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset) => throw new NotImplementedException();
    public string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra) => throw new NotImplementedException();
    public void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags, out DateTime internalDate, out int literalSize) => throw new NotImplementedException();
    public void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength) => throw new NotImplementedException();
    public void ParseCopyCommand(string argument, out string sequence, out string destMailboxName) => throw new NotImplementedException();
    public void ParseExpungeCommandArgument(string argument, ref string sequence) => throw new NotImplementedException();
    public void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags) => throw new NotImplementedException();
    public void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName) => throw new NotImplementedException();
    public List<string> ParseSearchCommandArgument(string argument, int maxPossible) => throw new NotImplementedException();
    public void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems) => throw new NotImplementedException();
    public void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames) => throw new NotImplementedException();
    public string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems) => throw new NotImplementedException();
    public bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands) => throw new NotImplementedException();
}
