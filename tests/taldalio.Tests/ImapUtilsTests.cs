/*
 * Unit tests of ImapUtils' parsing and formatting: FETCH arguments, BODY sections, STORE flags,
 * APPEND arguments, SEARCH keys turned into SQL or matched in memory, and ENVELOPE and
 * BODYSTRUCTURE strings. A shared ImapUtils with null helpers serves the tests that read no file.
 * SearchKeysMatchInMemory builds its own Helpers over a temporary data folder because a BODY
 * search reads the stored message. Results are joined with "|" or ".", so a single string
 * comparison checks their order as well as their content.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using taldalio.data;
using taldalio.mime;
using taldalio.services;

namespace taldalio.Tests;

public class ImapUtilsTests
{
    /// <summary>
    /// The shared instance has null! helpers, so every method called through it must not use them.
    /// </summary>
    private static readonly ImapUtils utils = new(null!, new SequenceParser());

    /// <summary>
    /// FAST expands to FLAGS, INTERNALDATE and RFC822.SIZE, with UID put first for a UID FETCH.
    /// Items that return literals go last: for example, "FLAGS BODY.PEEK[...] UID" becomes
    /// FLAGS|UID|BODY.PEEK[...].
    /// </summary>
    [Theory]
    [InlineData("1:* (FLAGS BODY.PEEK[HEADER.FIELDS (From Subject)]<0.100> UID)", false, "1:*", "FLAGS|UID|BODY.PEEK[HEADER.FIELDS (From Subject)]<0.100>")]
    [InlineData("5:7 FAST", true, "5:7", "UID|FLAGS|INTERNALDATE|RFC822.SIZE")]
    [InlineData("2 (RFC822.HEADER RFC822.SIZE)", false, "2", "RFC822.SIZE|RFC822.HEADER")]
    public void FetchArgumentsGiveItemsWithLiteralsLast(string argument, bool isUid, string sequence, string items)
    {
        utils.SplitFetchCommandArguments(argument, out string seq, out string names);
        Assert.Equal(sequence, seq);
        Assert.Equal(items, string.Join("|", utils.FillMessageDataItems(names, isUid)));
    }

    /// <summary>
    /// -1 marks a missing partial range. "1.2.MIME" splits into the parts 1 and 2 with the section
    /// MIME, and "&lt;10.5&gt;" gives start 10 and length 5.
    /// </summary>
    [Theory]
    [InlineData("BODY[HEADER.FIELDS (From Subject)]<0.100>", "HEADER.FIELDS", "", "From|Subject", 0, 100)]
    [InlineData("BODY[HEADER.FIELDS.NOT (Received)]", "HEADER.FIELDS.NOT", "", "Received", -1, -1)]
    [InlineData("BODY[1.2.MIME]", "MIME", "1.2", "", -1, -1)]
    [InlineData("BODY[2]<10.5>", "", "2", "", 10, 5)]
    public void ParseBodyCommandSplitsTheSection(string command, string section, string parts, string fields, int start, int length)
    {
        utils.ParseBodyCommand(command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength);
        Assert.Equal((section, parts, fields, start, length), (sectionCmd, string.Join(".", partNumbers), string.Join("|", parameters), partialStart, partialLength));
    }

    [Fact]
    public void StoreFlagsBecomeColumnNames()
    {
        // Backslashes are stripped, and the keyword $Junk is dropped, so only the system flags
        // that map to columns remain.
        utils.ParseFlagsCommandArgument(@"1:3 +FLAGS.SILENT (\Seen \Deleted $Junk)", out string sequence, out string cmd, out List<string> flags);
        Assert.Equal(("1:3", "+FLAGS.SILENT", "Seen|Deleted"), (sequence, cmd, string.Join("|", flags)));
    }

    /// <summary>
    /// "{12+}" is a non-synchronizing literal and still yields size 12. No literal gives -1, and no
    /// date gives today's date, which the test marks with the year 0.
    /// </summary>
    [Theory]
    [InlineData(@"""Sent Items"" (\Seen \Draft) ""05-Dec-2024 10:00:00 +0000"" {310}", "Sent Items", "Seen|Draft", 2024, 310)]
    [InlineData("INBOX {12+}", "INBOX", "", 0, 12)]
    [InlineData("INBOX", "INBOX", "", 0, -1)]
    public void ParseAppendArgument(string argument, string mailbox, string flagList, int year, int size)
    {
        utils.ParseAppendCommandArgument(argument, out string mailboxName, out List<string> flags, out DateTime date, out int literalSize);
        Assert.Equal((mailbox, flagList, size), (mailboxName, string.Join("|", flags), literalSize));
        // Only the Date part is compared, so the current time of day and any time-zone shift
        // within the day do not matter.
        Assert.Equal(year == 0 ? DateTime.Now.Date : new DateTime(2024, 12, 5), date.Date);
    }

    [Fact]
    public void SearchKeysAreSplitAndTurnedIntoSql()
    {
        // Each top-level key becomes one line: OR takes two operands, each of which may carry NOT,
        // so "OR FROM alice NOT SEEN" stays together. With 3 messages, "2:*" resolves to "2:3".
        List<string> lines = utils.ParseSearchCommandArgument(@"OR FROM alice NOT SEEN SINCE 1-Feb-2024 SUBJECT ""it's here"" 2:*", 3);
        Assert.Equal(new[] { "OR FROM alice NOT SEEN", "SINCE 1-Feb-2024", @"SUBJECT ""it's here""", "2:3" }, lines);
        // The sequence numbers 2:3 pick the second and third items, RecNo 12 and 13, which gives
        // "RecNo BETWEEN 12 AND 13".
        List<ImapItem> items = new() { new ImapItem { RecNo = 11 }, new ImapItem { RecNo = 12 }, new ImapItem { RecNo = 13 } };
        // "NOT FLAGGED" stands in for the OR line. The quote in "it's" is doubled for SQL, and
        // SINCE becomes an ISO date compared with date(Received).
        Assert.Equal("((NOT (Flagged=true)) AND (date(Received)>='2024-02-01') AND (Subject LIKE '%it''s here%') AND ((RecNo BETWEEN 12 AND 13)))",
            utils.MakeSqlString(lines.Skip(1).Prepend("NOT FLAGGED").ToList(), false, 3, items));
    }

    /// <summary>
    /// The item has UID 7 and is Seen, and its Date is 2 Dec 2024. SENTBEFORE is strict, so the
    /// same day fails. There is no To header, so "TO carol" fails, while "BODY invoice" matches
    /// text read from the file.
    /// </summary>
    [Theory]
    [InlineData("OR FROM bob SUBJECT hello", true)]
    [InlineData("NOT SEEN", false)]
    [InlineData("UID 5:* 2:3", true)]
    [InlineData("SENTBEFORE 2-Dec-2024", false)]
    [InlineData("BODY invoice TO carol", false)]
    [InlineData("BODY invoice", true)]
    public void SearchKeysMatchInMemory(string argument, bool expected)
    {
        // A unique temporary folder keeps parallel runs apart.
        string dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Storage:Data"] = dataFolder }).Build();
        // Only the configuration is given; the other two dependencies are null!, so building the
        // file name must need nothing else.
        Helpers helpers = new(NullLogger<IHelpers>.Instance, config, null!, null!);
        Account account = new();
        string headers = "From: Alice <alice@example.com>\r\nSubject: Hello world\r\nDate: Mon, 02 Dec 2024 10:00:00 +0000\r\n";
        // The message is written at the path Helpers derives, so the BODY search reads this body.
        File.WriteAllText(helpers.GenerateEmailFileName(account, "u1", "INBOX"), headers + "\r\nYour invoice\r\n");
        ImapItem item = new() { Uid = 7, Uidl = "u1", Seen = true, Headers = headers };
        ImapUtils imapUtils = new(helpers, new SequenceParser());
        Assert.Equal(expected, imapUtils.SearchKeysMatch(account, 3, 7, 2, "INBOX", item, imapUtils.ParseSearchCommandArgument(argument, 3)));
        Directory.Delete(dataFolder, true);
    }

    /// <summary>
    /// A two-part message with a quoted display name, two To addresses, quotes in the Subject and a
    /// base64 attachment.
    /// </summary>
    private const string Multipart = "From: \"Alice Smith\" <alice@example.com>\r\nTo: bob@example.org, Carol <carol@example.net>\r\n" +
        "Subject: Report \"Q1\"\r\nDate: Mon, 02 Dec 2024 10:00:00 +0000\r\nMessage-ID: <m1@example.com>\r\nMIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello Bob\r\nSee attached.\r\n" +
        "--b1\r\nContent-Type: application/pdf; name=\"r.pdf\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"r.pdf\"\r\n\r\n" +
        "JVBERi0xLjQK\r\n--b1--\r\n";

    [Fact]
    public void EnvelopeOfMultipartMessage()
    {
        MimeMessage message = new();
        message.Read(new StringReader(Multipart));
        // Each address is written as (name adl mailbox host). The message has no Sender or
        // Reply-To header, so From is repeated for both.
        string alice = "((\"Alice Smith\" NIL \"alice\" \"example.com\"))";
        // The fields run in this order: date, subject with escaped quotes, from, sender, reply-to,
        // to, then cc, bcc and in-reply-to as NIL, and message-id.
        Assert.Equal($"\"Mon, 02 Dec 2024 10:00:00 +0000\" \"Report \\\"Q1\\\"\" {alice} {alice} {alice} " +
            "((NIL NIL \"bob\" \"example.org\")(\"Carol\" NIL \"carol\" \"example.net\")) NIL NIL NIL \"<m1@example.com>\"",
            utils.MakeEnvelope(message, DateTime.Now, "UTF8"));
    }

    /// <summary>
    /// The text part is 26 bytes over 2 lines: "Hello Bob" (9) plus CRLF gives 11, and "See
    /// attached." (13) plus CRLF gives 15. The attachment's 12 base64 characters plus CRLF give 14.
    /// The extended form adds MD5, disposition and language to each part, and the boundary
    /// parameter to the multipart.
    /// </summary>
    [Theory]
    [InlineData(false, "(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 26 2)(\"APPLICATION\" \"PDF\" (\"NAME\" \"r.pdf\") NIL NIL \"BASE64\" 14) \"MIXED\"")]
    [InlineData(true, "(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 26 2 NIL NIL NIL)(\"APPLICATION\" \"PDF\" (\"NAME\" \"r.pdf\") NIL NIL \"BASE64\" 14 NIL " +
        "(\"ATTACHMENT\" (\"FILENAME\" \"r.pdf\")) NIL) \"MIXED\" (\"BOUNDARY\" \"b1\") NIL NIL")]
    public void BodyStructureOfMultipartMessage(bool addExtra, string expected)
    {
        MimeMessage message = new();
        message.Read(new StringReader(Multipart));
        Assert.Equal(expected, utils.MakeImapBodyStructure(message.Content, addExtra));
    }
}
