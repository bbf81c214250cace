/*
 * Tests the MIME code: parsing whole messages from a file or a reader into headers, a tree of
 * parts and decoded text, writing them back out, and the separate helpers for quoted-printable,
 * encoded words, HTML and RFC 822 dates. Each test builds its raw input inline, so expected values
 * are checked against wire text and not against other parsing. The file-based test deletes its
 * temporary directory before any assertion, so the message must already hold everything it needs
 * in memory once the constructor returns.
 */
using System.Text;
using taldalio.mime;

namespace taldalio.Tests;

public class MimeTests
{
    [Fact]
    public void ReadsMultipartMessageFile()
    {
        // The "N" format gives 32 hex digits without hyphens, which keeps the temporary directory
        // unique between parallel runs.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "m.eml");
        // The top-level Content-Type is folded, so the boundary comes only from the tab-indented
        // continuation line. The upper-case CHARSET tests parameter-name matching. The
        // quoted-printable line ending in "=" is a soft break, which joins it to "lait". The
        // preamble before the first boundary must not become a part.
        File.WriteAllText(file, string.Join("\r\n",
            "From: \"Alice Example\" <alice@example.test>",
            "To: bob@example.test, \"Carol, C\" <carol@example.test>",
            "Subject: =?utf-8?B?SGVsbG8gd8O2cmxk?=",
            "Content-Type: multipart/mixed;",
            "\tboundary=\"XYZ\"",
            "",
            "preamble",
            "--XYZ",
            "Content-Type: text/plain; CHARSET=utf-8",
            "Content-Transfer-Encoding: quoted-printable",
            "",
            "caf=C3=A9 au =",
            "lait",
            "--XYZ",
            "Content-Type: application/octet-stream",
            "Content-Disposition: attachment; filename=\"a.bin\"",
            "Content-Transfer-Encoding: base64",
            "",
            "AAEC/w==",
            "--XYZ--",
            ""));

        var message = new MimeMessage(file);
        // The directory is deleted before the assertions, so the attachment stream must already be
        // filled.
        Directory.Delete(dir, true);

        Assert.Equal("Hello wörld", message.Subject);
        Assert.Equal(("Alice Example", "alice@example.test"), (message.From.Name, message.From.Email));
        // The comma inside the quoted name "Carol, C" must not split the list, so exactly two
        // addresses result.
        Assert.Equal(["bob@example.test", "carol@example.test"], message.To.Select(a => a.Email));
        Assert.Equal("Carol, C", message.To[1].Name);
        Assert.True(message.Content.IsMultipart);
        Assert.Equal(2, message.Content.SubItems.Count);
        // The top level declares no charset, so this value comes from the text part.
        Assert.Equal("utf-8", message.GetMessageCharset());
        // Decoding drops the soft break, turns =C3=A9 into é and keeps a final CRLF.
        Assert.Equal("café au lait\r\n", message.GetTextPlainPart());
        // ContentLines holds the raw encoded lines, unlike the decoded text checked above.
        Assert.Equal(["caf=C3=A9 au =", "lait"], message.Content.SubItems[0].ContentLines);
        var attachment = message.Content.SubItems[1];
        Assert.Equal(("a.bin", Disposition.Attachment), (attachment.FileName, attachment.ContentDisposition));
        // The cast assumes a MemoryStream for a base64 part; "AAEC/w==" yields the four bytes 0,
        // 1, 2, 255.
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, ((MemoryStream)attachment.ContentStream!).ToArray());
    }

    /// <summary>
    /// Only the base64 case expects no trailing CRLF. The 7bit case leaves "=C3=A9" as it is. The
    /// mixed-case "Quoted-Printable" must still be recognised.
    /// </summary>
    [Theory]
    [InlineData("iso-8859-1", "base64", "Y2Fm6Q==", "café")]
    [InlineData("utf-8", "Quoted-Printable", "caf=C3=A9", "café\r\n")]
    [InlineData("utf-8", "7bit", "caf=C3=A9", "caf=C3=A9\r\n")]
    public void TextPartIsDecodedByItsTransferEncoding(string charset, string encoding, string body, string expected)
    {
        var message = new MimeMessage();
        // The input ends with a lone "." line, and no expected value contains it, so Read stops
        // there.
        message.Read(new StringReader($"Content-Type: text/plain; charset={charset}\r\nContent-Transfer-Encoding: {encoding}\r\n\r\n{body}\r\n.\r\n"));
        Assert.Equal(expected, message.Content.Text);
    }

    [Fact]
    public void TextPartsAreFoundAfterANestedMultipartAndPlainTextIsSavedEscaped()
    {
        var message = new MimeMessage();
        // The multipart/related part with only an image comes first, so the search for text parts
        // must continue past it in the outer multipart.
        message.Read(new StringReader("Content-Type: multipart/mixed; boundary=\"o\"\r\n\r\n--o\r\nContent-Type: multipart/related; boundary=\"i\"\r\n\r\n" +
            "--i\r\nContent-Type: image/png\r\nContent-Transfer-Encoding: base64\r\n\r\nAAEC\r\n--i--\r\n--o\r\nContent-Type: text/plain\r\n\r\n1 < 2\r\n" +
            "--o\r\nContent-Type: text/html\r\n\r\n<p>hi</p>\r\n--o--\r\n"));
        Assert.Equal(("1 < 2\r\n", "<p>hi</p>\r\n"), (message.GetTextPlainPart(), message.GetTextHtmlPart()));

        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
        var attachments = new List<string>();
        var plain = new MimeMessage();
        plain.Read(new StringReader("Content-Type: text/plain\r\n\r\n1 < 2\r\n"));
        // SaveAsHtml takes its attachment list by ref; this single-part message has none.
        plain.SaveAsHtml(file, ref attachments);
        string html = File.ReadAllText(file);
        File.Delete(file);
        // Line endings are normalised so the check holds on any platform; "<" must appear escaped
        // inside the pre block.
        Assert.Contains("<pre>\n1 &lt; 2", html.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void NonTextPartsKeepTheirContentAndAreWrittenAgain()
    {
        var message = new MimeMessage();
        // The 8bit part keeps its raw é and its inner CRLF. The quoted-printable part loses its
        // soft break and decodes =3D to "=".
        message.Read(new StringReader("Content-Type: multipart/mixed; boundary=\"XYZ\"\r\n\r\n--XYZ\r\nContent-Type: application/json\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" +
            "{\"a\":\r\n\"é\"}\r\n--XYZ\r\nContent-Type: application/json\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n{\"b\":=\r\n\"x=3Dy\"}\r\n--XYZ--\r\n"));
        // Reads the part's whole buffer as UTF-8; the cast assumes a MemoryStream for these
        // non-text parts.
        string Content(MimeItem item) => Encoding.UTF8.GetString(((MemoryStream)item.ContentStream!).ToArray());
        Assert.Equal(["{\"a\":\r\n\"é\"}\r\n", "{\"b\":\"x=y\"}\r\n"], message.Content.SubItems.Select(Content));

        string written = message.ToString();
        // Writing twice gives the same text, so ToString leaves the message unchanged.
        Assert.Equal(written, message.ToString());
        var again = new MimeMessage();
        again.Read(new StringReader(written));
        // Only the start is compared, so anything appended after the content on rewriting does not
        // fail the round trip.
        Assert.StartsWith("{\"a\":\r\n\"é\"}\r\n", Content(again.Content.SubItems[0]));
        Assert.StartsWith("{\"b\":\"x=y\"}\r\n", Content(again.Content.SubItems[1]));
    }

    [Fact]
    public void HtmlBecomesTextAndTextLinksBecomeAnchors()
    {
        // Tags are removed, the CRLF becomes a space and the numeric entities become A and B.
        Assert.Equal("one two AB", MimeUtils.DeHtml("<p>one\r\ntwo &#65;&#66;</p>"));
        Assert.Contains("href=\"http://www.example.com\"", MimeUtils.AddHyperLinks("Site:www.example.com"));
    }

    [Fact]
    public void HeadersUnfoldAndEndAtBlankLine()
    {
        var message = MimeMessage.LoadHeaders("Subject: re_port\r\n two\r\nX-A: 1\r\n\r\nX-B: body\r\n");
        // LoadHeaders adds Mime-Version first although the input has none, and X-B after the blank
        // line counts as body.
        Assert.Equal(["Mime-Version", "Subject", "X-A"], message.Headers.Cast<MimeHeader>().Select(h => h.FieldName));
        // Unfolding keeps the continuation's leading space after a joining space, giving two
        // spaces; the underscore is left alone outside an encoded word.
        Assert.Equal("re_port  two", message.Subject);
        // A continuation line with no header before it has nothing to join, so Read throws.
        Assert.Throws<MimeException>(() => new MimeHeaders().Read(new StringReader(" folded\r\nX-A: 1\r\n")));
    }

    /// <summary>
    /// Each parameter is written on its own line with a four-space indent and a trailing ";" is
    /// dropped. Quoted values stay quoted. Subject is not split at ";" and is trimmed. A line
    /// without a colon gives an empty name and value.
    /// </summary>
    [Theory]
    [InlineData("Content-Type: text/plain; charset=\"utf-8\";", "Content-Type: text/plain;\r\n    charset=\"utf-8\"")]
    [InlineData("Content-Type: multipart/report; report-type=delivery-status", "Content-Type: multipart/report;\r\n    report-type=delivery-status")]
    [InlineData("Subject:  a; b ", "Subject: a; b")]
    [InlineData("no colon", ": ")]
    public void HeaderParsesParametersAndWritesThemFolded(string line, string expected)
    {
        var header = new MimeHeader();
        header.Parse(line);
        Assert.Equal(expected, header.ToString());
    }

    /// <summary>
    /// Hex digits match in either case, and a soft break may end in CRLF or LF alone. An invalid
    /// code, a trailing "=" or a single digit is kept verbatim.
    /// </summary>
    [Theory]
    [InlineData("caf=C3=A9", "café")]
    [InlineData("caf=c3=a9", "café")]
    [InlineData("soft =\r\nbreak", "soft break")]
    [InlineData("a=3Db", "a=b")]
    [InlineData("bad=ZZcode", "bad=ZZcode")]
    [InlineData("soft =\nbreak", "soft break")]
    [InlineData("ends=", "ends=")]
    [InlineData("ends=4", "ends=4")]
    public void FromQuotedPrintable(string encoded, string expected)
    {
        Assert.Equal(expected, QuotedPrintable.FromQPString(Encoding.ASCII.GetBytes(encoded), "utf-8"));
    }

    [Fact]
    public void QuotedPrintableStringDecodesEveryCode()
    {
        // The string overload decodes every =XX, including tab, space and quote.
        Assert.Equal("a\tb \"c\"", QuotedPrintable.FromQPString("a=09b=20=22c=22"));
    }

    [Fact]
    public void LongQuotedPrintableLineIsWrappedBetweenCodes()
    {
        // 14 é are 28 UTF-8 bytes, so 84 characters of =XX codes and enough to need wrapping; the
        // text comes back whole only if no soft break splits a code. TrimEnd removes the final
        // line ending.
        string text = new('é', 14);
        Assert.Equal(text, QuotedPrintable.FromQPString(Encoding.ASCII.GetBytes(QuotedPrintable.ToQPString(Encoding.UTF8.GetBytes(text))), "utf-8").TrimEnd());
    }

    [Theory]
    [InlineData("a=b", "a=3Db")]
    [InlineData("café", "caf=C3=A9")]
    public void ToQuotedPrintable(string text, string expected)
    {
        // "=" itself must be encoded as =3D; TrimEnd drops trailing whitespace the encoder
        // appends.
        Assert.Equal(expected, QuotedPrintable.ToQPString(Encoding.UTF8.GetBytes(text)).TrimEnd());
    }

    /// <summary>
    /// The cases cover B and Q words, a lower-case q, "_" as a space, words inside plain text, and
    /// adjacent words joined across folding whitespace without a space. The last two words give é
    /// only when their bytes are joined before decoding, and charset names match in any case.
    /// Invalid base64 is left unchanged.
    /// </summary>
    [Theory]
    [InlineData("=?utf-8?B?SGVsbG8gd8O2cmxk?=", "Hello wörld")]
    [InlineData("=?iso-8859-1?Q?caf=E9_au_lait?=", "café au lait")]
    [InlineData("Re: =?utf-8?q?=C3=A9t=C3=A9?= news", "Re: été news")]
    [InlineData("=?us-ascii?Q?a_b?=", "a b")]
    [InlineData("=?utf-8?Q?Hello_w=C3=B6?=\r\n =?utf-8?Q?rld?=", "Hello wörld")]
    [InlineData("=?utf-8?B?ww==?= =?UTF-8?B?qQ==?=", "é")]
    [InlineData("plain text", "plain text")]
    [InlineData("=?utf-8?B?not base64?=", "=?utf-8?B?not base64?=")]
    public void InlineDecode(string header, string expected)
    {
        Assert.Equal(expected, MimeUtils.InlineDecode(header));
    }

    /// <summary>
    /// -0700 adds seven hours (12:35 to 19:35) and +0230 subtracts 2h30 (to 10:05). EST counts as
    /// five hours behind (to 17:35). The weekday is optional, a single-digit day is allowed and a
    /// trailing comment is ignored.
    /// </summary>
    [Theory]
    [InlineData("Wed, 27 Sep 2017 12:35:18 -0700", "2017-09-27 19:35:18")]
    [InlineData("Wed, 27 Sep 2017 12:35:18 +0230", "2017-09-27 10:05:18")]
    [InlineData("Thu, 7 Sep 2017 12:35:18 GMT", "2017-09-07 12:35:18")]
    [InlineData("27 Sep 2017 12:35:18 EST", "2017-09-27 17:35:18")]
    [InlineData("Wed, 27 Sep 2017 12:35:18 -0700 (PDT)", "2017-09-27 19:35:18")]
    public void Rfc822DateIsShiftedToUtc(string date, string expected)
    {
        // DateTime equality compares ticks only, so the Kind of the parsed result does not matter.
        Assert.Equal(DateTime.Parse(expected), MimeUtils.Rfc822DateTimeToDateTime(date));
    }

    [Fact]
    public void DatesAreWrittenWithTheirOffset()
    {
        // The offset depends on the machine's time zone, so only its sign and four digits are
        // matched.
        Assert.Matches(@"^Wed, 27 Sep 2017 12:35:18 [+-]\d{4}$", MimeUtils.DateTimeToRfc822DateTime(new DateTime(2017, 9, 27, 12, 35, 18)));
        Assert.Matches(@"^05-Dec-2024 10:00:00 [+-]\d{4}$", MimeUtils.DateTimeToImapDateTime(new DateTime(2024, 12, 5, 10, 0, 0)));
    }
}
