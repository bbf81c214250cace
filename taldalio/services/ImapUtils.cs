/*
 * Parses the argument strings of IMAP commands and builds response fragments such as FETCH
 * envelopes and body structures. Search criteria take three paths. ParseSearchCommandArgument
 * groups tokens into one string per top-level key and bounds "*" in sequence sets. MakeSqlString
 * turns those keys into a SQL condition on message columns. SearchKeysMatch tests one message in
 * memory, reading its headers and message file when a key needs them. The SQL and in-memory
 * walkers both use flagNames, and each advances a shared index past a key and all of its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using taldalio.data;
using taldalio.mime;
using taldalio.utils;

namespace taldalio.services
{
    /// <summary>
    /// Parsing of IMAP command arguments and formatting of IMAP responses (RFC 3501).
    /// </summary>
    public class ImapUtils : IImapUtils
    {
        // The flags as the columns of the messages table are named
        private static readonly string[] flagNames = { "Seen", "Answered", "Flagged", "Deleted", "Draft" };
        /// <summary>
        /// Lists the search keys that take exactly one argument token, so SkipSearchKey keeps the
        /// key and its argument together. Any key not listed here and not handled as NOT, OR or
        /// HEADER is treated as taking no argument.
        /// </summary>
        private static readonly string[] oneArgumentKeys = { "BCC", "BEFORE", "BODY", "CC", "FROM", "KEYWORD", "LARGER", "ON", "SENTBEFORE", "SENTON", "SENTSINCE",
            "SINCE", "SMALLER", "SUBJECT", "TEXT", "TO", "UID", "UNKEYWORD", "CHARSET", "SAVEDBEFORE", "SAVEDON", "SAVEDSINCE" };
        private readonly IHelpers helpers;
        private readonly ISequenceParser sequenceParser;

        public ImapUtils(IHelpers helpers, ISequenceParser sequenceParser)
        {
            this.helpers = helpers;
            this.sequenceParser = sequenceParser;
        }

        /// <summary>
        /// An empty or null value becomes the NIL atom instead of an empty quoted string. Otherwise
        /// the value is inline-encoded, then backslashes are escaped before double quotes, so the
        /// backslashes added for quotes are not doubled again.
        /// </summary>
        private static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "NIL";
            }

            return "\"" + MimeUtils.InlineEncode(value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Removes the list brackets, drops each flag's leading backslash and matches it
        /// case-insensitively against flagNames, returning the column spelling, so "\flagged"
        /// becomes "Flagged". Flags not among the five names, such as keywords, are dropped.
        /// </summary>
        private static List<string> FlagColumns(string flags)
        {
            return StringUtils.SplitString(StringUtils.Unbracket(flags))
                .Select(flag => flagNames.FirstOrDefault(name => name.Equals(flag.TrimStart('\\'), StringComparison.OrdinalIgnoreCase)))
                .Where(flag => flag != null).ToList();
        }

        /// <summary>
        /// Returns true for BODY[...] and BODY.PEEK[...], and for RFC822, RFC822.HEADER and
        /// RFC822.TEXT, but not for RFC822.SIZE. Bare BODY and BODYSTRUCTURE give false because
        /// they lack the bracket.
        /// </summary>
        private static bool IsLiteralItem(string item)
        {
            return item.StartsWith("BODY[", StringComparison.OrdinalIgnoreCase) || item.StartsWith("BODY.PEEK[", StringComparison.OrdinalIgnoreCase)
                || (item.StartsWith("RFC822", StringComparison.OrdinalIgnoreCase) && !item.Equals("RFC822.SIZE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits the argument at its first space, so "1:5 (FLAGS UID)" gives the sequence "1:5"
        /// and the names "(FLAGS UID)". With no space, the whole argument becomes the sequence and
        /// the names are empty.
        /// </summary>
        public void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames)
        {
            argument = argument.Trim();
            int i = argument.IndexOf(' ');
            sequence = i > -1 ? argument[..i] : argument;
            messageDataNames = i > -1 ? argument[(i + 1)..].Trim() : "";
        }

        /// <summary>
        /// OrderBy is stable and sorts false before true, so the items that are not literals keep
        /// their requested order ahead of the literal items, which also keep their order.
        /// </summary>
        public List<string> FillMessageDataItems(string messageDataNames, bool isUid)
        {
            // A macro is expanded only when the whole list is exactly ALL, FAST or FULL, compared
            // case-insensitively. A list like "(ALL UID)" is left as it is.
            string names = StringUtils.Unbracket(messageDataNames.Trim());
            names = names.ToUpper() switch
            {
                "ALL" => "FLAGS INTERNALDATE RFC822.SIZE ENVELOPE",
                "FAST" => "FLAGS INTERNALDATE RFC822.SIZE",
                "FULL" => "FLAGS INTERNALDATE RFC822.SIZE ENVELOPE BODY",
                _ => names
            };

            // A section in brackets and its <start.length> stay part of their item
            List<string> items = Regex.Matches(names, @"[^\s\[]+(\[[^\]]*\])?(<[^>]*>)?").Select(m => m.Value).ToList();
            // For UID FETCH the response must carry UID, so the item is put first when the client
            // did not ask for it. "FLAGS" then becomes "UID FLAGS".
            if (isUid && !items.Contains("UID", StringComparer.OrdinalIgnoreCase))
            {
                items.Insert(0, "UID");
            }

            // The items answered with a literal go last, as SendFetchData expects
            return items.OrderBy(IsLiteralItem).ToList();
        }

        /// <summary>
        /// For "BODY[1.2.HEADER.FIELDS (From Subject)]&lt;0.100&gt;", group 1 is
        /// "1.2.HEADER.FIELDS", group 2 is "(From Subject)" and groups 3 and 4 are 0 and 100. This
        /// gives parts [1,2], section command HEADER.FIELDS, the two field names, start 0 and
        /// length 100. With no &lt;...&gt; both partial values are -1. "BODY[]" or a failed match
        /// gives no parts and an empty section command.
        /// </summary>
        public void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength)
        {
            // BODY[1.2.HEADER.FIELDS (From Subject)]<0.100>
            Match match = Regex.Match(command, @"\[([^\]\s]*)\s*([^\]]*)\](?:<(\d+)(?:\.(\d+))?>)?");
            List<string> section = match.Groups[1].Value.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
            // TakeWhile stops at the first part that is not all digits, so "1.MIME" gives parts
            // [1] and section command "MIME".
            partNumbers = section.TakeWhile(part => part.All(char.IsDigit)).Select(int.Parse).ToList();
            sectionCmd = string.Join(".", section.Skip(partNumbers.Count)).ToUpper();
            parameters = StringUtils.SplitString(StringUtils.Unbracket(match.Groups[2].Value.Trim()));
            partialStart = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : -1;
            partialLength = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : -1;
        }

        /// <summary>
        /// Expects at least a sequence and a command word, as in "1:3 +FLAGS.SILENT (\Seen)". That
        /// example gives the sequence "1:3", the command "+FLAGS.SILENT" and the flag columns
        /// ["Seen"].
        /// </summary>
        public void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags)
        {
            List<string> arguments = StringUtils.SplitStringBracket(argument);
            sequence = arguments[0];
            cmd = arguments[1];
            flags = FlagColumns(string.Join(" ", arguments.Skip(2)));
        }

        /// <summary>
        /// After the mailbox, a token starting with "(" is the flag list, one starting with "{" is
        /// the literal size, and any other token is read as the internal date. The defaults are no
        /// flags, the current time and -1.
        /// </summary>
        public void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags, out DateTime internalDate, out int literalSize)
        {
            List<string> arguments = StringUtils.SplitStringBracketOrQuote(argument);
            mailboxName = StringUtils.Unquote(arguments[0]);
            flags = new List<string>();
            internalDate = DateTime.Now;
            literalSize = -1;
            foreach (string arg in arguments.Skip(1))
            {
                if (arg.StartsWith('('))
                {
                    flags = FlagColumns(arg);
                }
                else if (arg.StartsWith('{'))
                {
                    // The "+" of a non-synchronizing literal is trimmed, so "{120+}" and "{120}"
                    // both give 120. A size that is not a number gives -1.
                    literalSize = StringUtils.ToIntDef(StringUtils.Unbracket(arg, '{', '}').TrimEnd('+'), -1);
                }
                else
                {
                    internalDate = MimeUtils.ImapDateTimeToDateTime(StringUtils.Unquote(arg));
                }
            }
        }

        /// <summary>
        /// "INBOX (MESSAGES UNSEEN)" gives the mailbox INBOX and the items MESSAGES and UNSEEN. A
        /// quoted mailbox name is unquoted.
        /// </summary>
        public void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems)
        {
            List<string> arguments = StringUtils.SplitStringBracketOrQuote(argument);
            mailboxName = StringUtils.Unquote(arguments[0]);
            statusDataItems = StringUtils.SplitString(StringUtils.Unbracket(arguments[1]));
        }

        public void ParseCopyCommand(string argument, out string sequence, out string destMailboxName)
        {
            List<string> arguments = StringUtils.SplitString(argument);
            sequence = arguments[0];
            destMailboxName = arguments[1];
        }

        public void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName)
        {
            List<string> arguments = StringUtils.SplitString(argument);
            oldMailboxName = arguments[0];
            newMailboxName = arguments[1];
        }

        /// <summary>
        /// Only trims the argument; the sequence is kept in the form the client sent.
        /// </summary>
        public void ParseExpungeCommandArgument(string argument, ref string sequence)
        {
            sequence = argument.Trim();
        }

        // Moves i past one search key and its arguments; a sequence set gets its "*" bounded
        private static void SkipSearchKey(List<string> keys, ref int i, int maxPossible)
        {
            // The index already points past the key when the branches below run. This is why a
            // sequence set is rewritten at keys[i - 1].
            string key = keys[i++].ToUpper();
            if (key == "NOT")
            {
                // NOT owns exactly one following key, which may itself be compound, so the call
                // recurses instead of stepping one token.
                SkipSearchKey(keys, ref i, maxPossible);
            }
            else if (key == "OR")
            {
                SkipSearchKey(keys, ref i, maxPossible);
                SkipSearchKey(keys, ref i, maxPossible);
            }
            else if (key == "HEADER")
            {
                // HEADER takes two tokens: the field name and the value.
                i += 2;
            }
            else if (oneArgumentKeys.Contains(key))
            {
                i++;
            }
            else if (char.IsDigit(key[0]) || key[0] == '*')
            {
                // With maxPossible 12, "5:*" is rewritten in place to "5:12". The argument of UID
                // is skipped above as a plain argument, so its "*" is left unchanged.
                keys[i - 1] = key.Replace("*", maxPossible.ToString());
            }
        }

        /// <summary>
        /// Returns one string per top-level key with its arguments. With maxPossible 7, "NOT SEEN
        /// FROM shop 1:*" gives "NOT SEEN", "FROM shop" and "1:7".
        /// </summary>
        public List<string> ParseSearchCommandArgument(string argument, int maxPossible)
        {
            List<string> keys = StringUtils.SplitStringBracketOrQuote(argument);
            List<string> lines = new List<string>();
            int i = 0;
            while (i < keys.Count)
            {
                int start = i;
                SkipSearchKey(keys, ref i, maxPossible);
                lines.Add(string.Join(" ", keys.GetRange(start, i - start)));
            }

            return lines;
        }

        private static string SqlText(string value)
        {
            // Doubling each single quote keeps the value inside one SQL string literal, so it's
            // becomes 'it''s'.
            return "'" + value.Replace("'", "''") + "'";
        }

        private static string SqlDate(string value)
        {
            // The yyyy-MM-dd text matches what SQLite's date() returns, so the BEFORE, ON and
            // SINCE comparisons below compare day strings that sort in date order.
            return SqlText(MimeUtils.ImapSearchDateToDateTime(StringUtils.Unquote(value)).ToString("yyyy-MM-dd"));
        }

        private string KeyToSql(List<string> keys, ref int i, List<ImapItem> imapItems)
        {
            string key = keys[i++].ToUpper();
            // Matches a flag name or the same name with UN in front, so "UNSEEN" finds "Seen". The
            // switch below is checked first, so only keys it does not handle reach the flag test.
            string flag = flagNames.FirstOrDefault(name => key == name.ToUpper() || key == "UN" + name.ToUpper());
            switch (key)
            {
                case "ALL":
                    return "(1=1)";
                case "NEW":
                    return "(Recent=true AND Seen=false)";
                case "OLD":
                    return "(Recent=false)";
                case "RECENT":
                    return "(Recent=true)";
                case "NOT":
                    return "(NOT " + KeyToSql(keys, ref i, imapItems) + ")";
                case "OR":
                    // C# evaluates the two operands left to right, so the first call consumes OR's
                    // first key before the second call reads the next one.
                    return "(" + KeyToSql(keys, ref i, imapItems) + " OR " + KeyToSql(keys, ref i, imapItems) + ")";
                case "BEFORE":
                    // Wrapping Received in date() drops the time of day, so ON matches any time on
                    // that day.
                    return $"(date(Received)<{SqlDate(keys[i++])})";
                case "ON":
                    return $"(date(Received)={SqlDate(keys[i++])})";
                case "SINCE":
                    return $"(date(Received)>={SqlDate(keys[i++])})";
                case "LARGER":
                    return $"(Size>{int.Parse(keys[i++])})";
                case "SMALLER":
                    return $"(Size<{int.Parse(keys[i++])})";
                case "SUBJECT":
                    // The % wildcards make this a substring match. SQLite's LIKE ignores case for
                    // ASCII letters.
                    return $"(Subject LIKE {SqlText("%" + StringUtils.Unquote(keys[i++]) + "%")})";
                case "FROM":
                    return $"(Headers LIKE {SqlText("%From:%" + StringUtils.Unquote(keys[i++]) + "%")})";
                case "HEADER":
                    // The field name is read before the value because of left-to-right evaluation,
                    // giving a pattern such as "%Subject:%offer%".
                    return $"(Headers LIKE {SqlText("%" + StringUtils.Unquote(keys[i++]) + ":%" + StringUtils.Unquote(keys[i++]) + "%")})";
            }

            if (flag != null)
            {
                // The UN form tests for false, so "UNSEEN" gives "(Seen=false)" and "SEEN" gives
                // "(Seen=true)".
                return $"({flag}={(key.StartsWith("UN") ? "false" : "true")})";
            }

            if (key.StartsWith('('))
            {
                // The parenthesized group is the token just consumed at i - 1. Its contents are
                // split again and joined with AND, as IMAP requires within a list.
                return KeysToSql(StringUtils.SplitStringBracketOrQuote(StringUtils.Unbracket(keys[i - 1])), imapItems);
            }

            // A sequence set holds message numbers, also in UID SEARCH
            return "(" + sequenceParser.SequenceToSql(key, imapItems.Count, imapItems) + ")";
        }

        /// <summary>
        /// KeyToSql advances i itself, so the loop has no step. Top-level keys are joined with AND
        /// because IMAP combines separate search keys that way.
        /// </summary>
        private string KeysToSql(List<string> keys, List<ImapItem> imapItems)
        {
            List<string> conditions = new List<string>();
            for (int i = 0; i < keys.Count;)
            {
                conditions.Add(KeyToSql(keys, ref i, imapItems));
            }

            return "(" + string.Join(" AND ", conditions) + ")";
        }

        public string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems)
        {
            // Rejoins the grouped lines from ParseSearchCommandArgument, where "*" is already
            // bounded, and splits them again into single tokens for the walk.
            return KeysToSql(StringUtils.SplitStringBracketOrQuote(string.Join(" ", searchCommands)), imapItems);
        }

        /// <summary>
        /// For "2,5:*" with value 7 and max 10, the range "2" fails and "5:*" becomes 5 to 10,
        /// which matches. Ends are clamped to max, so "20" matches only 10. Reversed ranges such as
        /// "9:3" are accepted through Min and Max.
        /// </summary>
        private static bool InSequence(string sequence, int value, long max)
        {
            foreach (string range in sequence.Split(','))
            {
                string[] ends = range.Split(':');
                long first = Math.Min(ends[0] == "*" ? max : long.Parse(ends[0]), max);
                long last = Math.Min(ends[^1] == "*" ? max : long.Parse(ends[^1]), max);
                if (value >= Math.Min(first, last) && value <= Math.Max(first, last))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool DateMatches(string key, DateTime date, string value)
        {
            int comparison = date.Date.CompareTo(MimeUtils.ImapSearchDateToDateTime(StringUtils.Unquote(value)));
            // Only the date part is compared. A key ending in BEFORE means earlier, one ending in
            // ON means the same day, and any other key means the same day or later.
            return key.EndsWith("BEFORE") ? comparison < 0 : key.EndsWith("ON") ? comparison == 0 : comparison >= 0;
        }

        /// <summary>
        /// Tests one message against the criteria in memory. Here number is the message's sequence
        /// number and totalItems bounds "*" in plain sequence sets. The headers are parsed once,
        /// and the message file is read only for BODY, TEXT and the SAVED keys.
        /// </summary>
        public bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands)
        {
            MimeHeaders headers = MimeMessage.LoadHeaders(imapItem.Headers ?? "").Headers;
            string FileName() => helpers.GenerateEmailFileName(account, imapItem.Uidl, userFolder);
            bool Contains(string text, string value) => text.Contains(StringUtils.Unquote(value), StringComparison.OrdinalIgnoreCase);
            // A missing header never matches. Encoded words are decoded before the
            // case-insensitive substring test.
            bool HeaderContains(string name, string value) => headers.HeaderExist(name) && Contains(MimeUtils.InlineDecode(headers.GetFieldValue(name)), value);

            bool AllMatch(List<string> keys)
            {
                for (int i = 0; i < keys.Count;)
                {
                    if (!Match(keys, ref i))
                    {
                        return false;
                    }
                }

                return true;
            }

            bool Match(List<string> keys, ref int i)
            {
                string key = keys[i++].ToUpper();
                string flag = flagNames.FirstOrDefault(name => key == name.ToUpper() || key == "UN" + name.ToUpper());
                switch (key)
                {
                    case "ALL":
                    // SAVEDATESUPPORTED always matches, and CHARSET has its argument skipped and
                    // also matches. UNKEYWORD always matches and KEYWORD never does, because no
                    // keyword is ever compared.
                    case "SAVEDATESUPPORTED":
                        return true;
                    case "CHARSET":
                    case "UNKEYWORD":
                        i++;
                        return true;
                    case "KEYWORD":
                        i++;
                        return false;
                    case "NEW":
                        return imapItem.Recent && !imapItem.Seen;
                    case "OLD":
                        return !imapItem.Recent;
                    case "RECENT":
                        return imapItem.Recent;
                    case "NOT":
                        return !Match(keys, ref i);
                    case "OR":
                        // The first result is stored before the second call so both operands are
                        // always consumed. With a short-circuit || the second key's tokens would
                        // be skipped and the index would fall out of step.
                        bool first = Match(keys, ref i);
                        return Match(keys, ref i) || first;
                    case "BEFORE":
                    case "ON":
                    case "SINCE":
                        return DateMatches(key, imapItem.Received, keys[i++]);
                    case "SENTBEFORE":
                    case "SENTON":
                    case "SENTSINCE":
                        // The Date header is used when present; a message without one falls back
                        // to its received date.
                        return DateMatches(key, headers.HeaderExist("Date") ? MimeUtils.Rfc822DateTimeToDateTime(headers.GetFieldValue("Date"), true) : imapItem.Received, keys[i++]);
                    case "SAVEDBEFORE":
                    case "SAVEDON":
                    case "SAVEDSINCE":
                        // SAVED keys use the last-write time of the stored message file.
                        return DateMatches(key, File.GetLastWriteTime(FileName()), keys[i++]);
                    case "LARGER":
                        return imapItem.Size > int.Parse(keys[i++]);
                    case "SMALLER":
                        return imapItem.Size < int.Parse(keys[i++]);
                    case "FROM":
                    case "TO":
                    case "CC":
                    case "BCC":
                    case "SUBJECT":
                        return HeaderContains(key, keys[i++]);
                    case "HEADER":
                        return HeaderContains(StringUtils.Unquote(keys[i++]), keys[i++]);
                    case "BODY":
                        string text = File.ReadAllText(FileName());
                        // The body starts at the first blank line. If none is found, IndexOf gives
                        // -1, Max turns it into 0, and the whole text is searched.
                        return Contains(text[Math.Max(text.IndexOf("\r\n\r\n"), 0)..], keys[i++]);
                    case "TEXT":
                        return Contains(File.ReadAllText(FileName()), keys[i++]);
                    case "UID":
                        // Bounding with int.MaxValue makes "*" cover any UID, so "UID 100:*"
                        // matches every UID from 100 up.
                        return InSequence(keys[i++], uid, int.MaxValue);
                }

                if (flag != null)
                {
                    // The default arm is Draft, since flag can only be one of the five names.
                    bool value = flag switch { "Seen" => imapItem.Seen, "Answered" => imapItem.Answered, "Flagged" => imapItem.Flagged, "Deleted" => imapItem.Deleted, _ => imapItem.Draft };
                    // For "SEEN" this returns the flag's value, and for "UNSEEN" it returns the
                    // inverse.
                    return value != key.StartsWith("UN");
                }

                if (key.StartsWith('('))
                {
                    return AllMatch(StringUtils.SplitStringBracketOrQuote(StringUtils.Unbracket(keys[i - 1])));
                }

                // Any key not handled above is treated as a set of message sequence numbers
                // bounded by totalItems.
                return InSequence(key, number, totalItems);
            }

            return AllMatch(StringUtils.SplitStringBracketOrQuote(string.Join(" ", searchCommands)));
        }

        /// <summary>
        /// Each address becomes (name NIL mailbox host), where the NIL fills the source-route slot
        /// of an IMAP address. Entries without "@" are skipped, and a missing header or no usable
        /// address gives NIL.
        /// </summary>
        private static string MakeAddresses(MimeHeaders headers, string fieldName)
        {
            List<string> addresses = new List<string>();
            if (headers.HeaderExist(fieldName))
            {
                foreach (EmailAddress address in new EmailAddresses(headers.GetFieldValue(fieldName)).Where(address => address.Email.Contains('@')))
                {
                    StringUtils.SplitAddress(address.Email, out string mailbox, out string host);
                    addresses.Add($"({Quote(address.Name)} NIL {Quote(mailbox)} {Quote(host)})");
                }
            }

            return addresses.Count == 0 ? "NIL" : "(" + string.Concat(addresses) + ")";
        }

        /// <summary>
        /// Fields follow the IMAP envelope order: date, subject, from, sender, reply-to, to, cc,
        /// bcc, in-reply-to and message-id. Sender and Reply-To fall back to From, and Date falls
        /// back to the formatted internal date.
        /// </summary>
        public string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset)
        {
            MimeHeaders headers = message.Headers;
            string date = headers.HeaderExist("Date") ? headers.GetFieldValue("Date") : MimeUtils.DateTimeToRfc822DateTime(internalDate);
            string from = MakeAddresses(headers, "From");
            string sender = headers.HeaderExist("Sender") ? MakeAddresses(headers, "Sender") : from;
            string replyTo = headers.HeaderExist("Reply-To") ? MakeAddresses(headers, "Reply-To") : from;
            return $"{Quote(date)} {Quote(headers.GetFieldValue("Subject"))} {from} {sender} {replyTo} {MakeAddresses(headers, "To")} {MakeAddresses(headers, "Cc")} "
                + $"{MakeAddresses(headers, "Bcc")} {Quote(headers.GetFieldValue("In-Reply-To"))} {Quote(headers.GetFieldValue("Message-ID"))}";
        }

        private static string MakeParameters(MimeHeader header)
        {
            if (header == null || header.Parameters.Count == 0)
            {
                return "NIL";
            }

            // Parameter names are upper-cased and values quoted, so charset=utf-8 becomes
            // ("CHARSET" "utf-8"). A missing header or a header with no parameters gives NIL.
            return "(" + string.Join(" ", header.Parameters.Select(p => $"{Quote(p.Key.ToUpper())} {Quote(p.Value)}")) + ")";
        }

        private static string MakeDisposition(MimeHeaders headers)
        {
            MimeHeader disposition = headers.GetHeaderByFieldName("Content-Disposition");
            return disposition == null ? "NIL" : $"({Quote(disposition.FieldValue.ToUpper())} {MakeParameters(disposition)})";
        }

        /// <summary>
        /// Builds the structure recursively. A multipart gives each child in parentheses, with no
        /// separator, followed by its subtype. A single part gives its type, subtype, parameters,
        /// id, description, encoding and size. addExtra appends the extension data that
        /// BODYSTRUCTURE carries and BODY omits.
        /// </summary>
        public string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra)
        {
            MimeHeaders headers = mimeItem.Headers;
            string parameters = MakeParameters(headers.GetHeaderByFieldName("Content-Type"));
            // "text/plain" splits into TEXT and PLAIN. With no slash, type[0] and type[^1] are the
            // same string.
            string[] type = mimeItem.ContentType.ToUpper().Split('/');
            StringBuilder result = new StringBuilder();
            if (mimeItem.IsMultipart)
            {
                foreach (MimeItem item in mimeItem.SubItems)
                {
                    result.Append($"({MakeImapBodyStructure(item, addExtra)})");
                }

                result.Append($" {Quote(type[^1])}");
                if (addExtra)
                {
                    // The extension data here is the parameters, the disposition and NIL for
                    // language.
                    result.Append($" {parameters} {MakeDisposition(headers)} NIL");
                }

                return result.ToString();
            }

            string encoding = headers.GetFieldValue("Content-Transfer-Encoding").ToUpper();
            // The size is the UTF-8 byte count of the content after line-ending normalization, not
            // its character count.
            int size = Encoding.UTF8.GetByteCount(StringUtils.NormalizeText(mimeItem.ContentText));
            result.Append($"{Quote(type[0])} {Quote(type[^1])} {parameters} {Quote(mimeItem.ContentId)} {Quote(headers.GetFieldValue("Content-Description"))} {Quote(encoding == "" ? "7BIT" : encoding)} {size}");
            if (type[0] == "TEXT")
            {
                result.Append($" {mimeItem.ContentLines.Count}");
            }
            else if (type[0] == "MESSAGE" && type[^1] == "RFC822")
            {
                MimeMessage message = new MimeMessage();
                message.Read(new StringReader(mimeItem.ContentText));
                // An embedded message adds its own envelope, its body structure and a line count.
                // It uses the current time as the internal date when it has no Date header.
                result.Append($" ({MakeEnvelope(message, DateTime.Now, "")}) ({MakeImapBodyStructure(message.Content, addExtra)}) {mimeItem.ContentLines.Count}");
            }

            if (addExtra)
            {
                // The extension data here is NIL for MD5, the disposition and NIL for language.
                result.Append($" NIL {MakeDisposition(headers)} NIL");
            }

            return result.ToString();
        }
    }
}
