/*
 * Declares IMAP text helpers. Parsers split the arguments of APPEND, COPY, EXPUNGE, flag, RENAME,
 * SEARCH, STATUS, FETCH and BODY section commands into out parameters. Builders produce ENVELOPE
 * and BODYSTRUCTURE strings from parsed MIME data. A search path either turns parsed search keys
 * into an SQL string or checks them against one message.
 */
using System;
using System.Collections.Generic;
using taldalio.data;
using taldalio.mime;

namespace taldalio.services;

public interface IImapUtils {
    List<string> FillMessageDataItems(string messageDataNames, bool isUid);
    string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset);
    string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra);
    void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags, out DateTime internalDate, out int literalSize);
    void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength);
    void ParseCopyCommand(string argument, out string sequence, out string destMailboxName);
    /// <summary>
    /// This method takes sequence by ref rather than out, so the caller must assign it before the
    /// call and may see it unchanged afterwards.
    /// </summary>
    void ParseExpungeCommandArgument(string argument, ref string sequence);
    void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags);
    void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName);
    List<string> ParseSearchCommandArgument(string argument, int maxPossible);
    void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems);
    void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames);
    string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems);
    bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands);
}
