/*
 * Holds an email message as a root MimeItem (Content) plus From/To/CC/BCC address objects, and
 * reads and writes it through streams, text readers and writers, or files. Reading hands the text
 * to Content.Read and then fills the address objects from the parsed headers. Writing does the
 * reverse: address lines come from the properties, then Content writes its own headers and body.
 * Subject, Date and DefaultCharSet read and change Content's headers and settings, so they share
 * state with Headers. SaveAsHtml renders the HTML part, or else the plain part, as a page. It
 * saves "cid:" images and the top-level parts of a multipart/mixed message into an att_ folder
 * next to the page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
namespace taldalio.mime {
    public class MimeMessage {

        /// <summary>
        /// When true (the default), Write leaves the BCC line out even if BCC has entries.
        /// </summary>
        public bool SkipBCC { get; set; } = true;
        /// <summary>
        /// When true, Write emits only Content's output and no address lines built from the
        /// properties.
        /// </summary>
        public bool SkipWriteAddresses { get; set; } = false;
        public EmailAddress From { get; set; } = new EmailAddress();
        public EmailAddresses To { get; set; } = new EmailAddresses();
        public EmailAddresses CC { get; set; } = new EmailAddresses();
        public EmailAddresses BCC { get; set; } = new EmailAddresses();
        public String Subject {
            // The getter decodes encoded words through InlineDecode, while the setter stores the
            // value unchanged.
            get { return MimeUtils.InlineDecode(Headers.GetFieldValue("Subject")); }
            set { Headers.AddOrReplace("Subject", value); }
        }

        public DateTime Date {
            get {
                string val = Headers.GetFieldValue("Date");
                // A missing Date header gives an empty string, and the getter then returns the
                // current local time, so repeated reads differ.
                if (val != "") {                   
                    return MimeUtils.Rfc822DateTimeToDateTime(val);
                }
                return DateTime.Now;
            }
            set { Headers.AddOrReplace("Date", MimeUtils.DateTimeToRfc822DateTime(value)); }
        }

        public string DefaultCharSet {
            get { return Content.DefaultCharSet; }
            set { Content.DefaultCharSet = value; }
        }

        /// <summary>
        /// The root part; Headers, Subject, Date and DefaultCharSet all act on it, so replacing it
        /// replaces all of them.
        /// </summary>
        public MimeItem Content = new MimeItem();
        /// <summary>
        /// Used only by the Stream and file overloads of Read and Write; the TextReader and
        /// TextWriter overloads use the caller's encoding.
        /// </summary>
        public System.Text.Encoding ReadWriteEncoding { get; set; } = System.Text.Encoding.UTF8;

        public MimeHeaders Headers {
            get { return Content.Headers; }
        }

        public MimeMessage()
        {
            // Only the constructors that start an empty message add this header; file-loading
            // constructors take it from the file, and GetAddresses trims duplicates after a read.
            Headers.Add(new MimeHeader("Mime-Version", "1.0"));
        }

        public MimeMessage(System.Text.Encoding readWriteEncoding)
        {
            Headers.Add(new MimeHeader("Mime-Version", "1.0"));
            this.ReadWriteEncoding = readWriteEncoding;
        }

        public MimeMessage(String fileName, string defaultCharSet)
        {
            // Set before Read so that the charset is already in place while the parts are parsed.
            Content.DefaultCharSet = defaultCharSet;
            Read(fileName);
        }

        public MimeMessage(String fileName)
        {
            Read(fileName);
        }

        public MimeMessage(String fileName, System.Text.Encoding readWriteEncoding)
        {
            this.ReadWriteEncoding = readWriteEncoding;
            Read(fileName);
        }


        private void WriteAddresses(TextWriter sw) {
            // From is written when either its address or its name is non-empty; the lists are
            // written only when they hold entries.
            if (From.Email != "" || From.Name != "") sw.WriteLine("From: " + From.ToString());
            if (To.Count > 0) sw.WriteLine("To: " + To.ToString());
            if (CC.Count > 0) sw.WriteLine("CC: " + CC.ToString());
            if (!SkipBCC && BCC.Count > 0) sw.WriteLine("BCC: " + BCC.ToString());
        }

        /// <summary>
        /// Parse runs only for headers that are present, so an absent header leaves the matching
        /// property as it was. The loop then removes Mime-Version headers until one remains; for
        /// example, three copies lead to two removals.
        /// </summary>
        private void GetAddresses()
        {
            String val;
            if (Headers.IndexOf("From") > -1) {
                val = Headers.GetFieldValue("From");
                From.Parse(val);
            }

            if (Headers.IndexOf("To") > -1) {
                val = Headers.GetFieldValue("To");
                To.Parse(val);
            }

            if (Headers.IndexOf("CC") > -1) {
                val = Headers.GetFieldValue("CC");
                CC.Parse(val);
            }

            if (Headers.IndexOf("BCC") > -1) {
                val = Headers.GetFieldValue("BCC");
                BCC.Parse(val);
            }

            while ( Headers.HeadersCount("Mime-Version") > 1 ) {
                Headers.Remove("Mime-Version");
            }

        }

        public void Write(Stream stream) {
            // The writer is flushed but not disposed, so the caller's stream stays open after all
            // bytes are written.
            StreamWriter sw = new StreamWriter(stream, ReadWriteEncoding);
            Write(sw);
            sw.Flush();
        }

        public void Read(Stream stream) {
            // The reader is not disposed, which leaves the caller's stream open.
            StreamReader sr = new StreamReader(stream, ReadWriteEncoding);
            Read(sr);
        }

        public void Write(TextWriter sw) {
            if ( !SkipWriteAddresses )
                WriteAddresses(sw);
            Content.Write(sw);
        }

        public void Read(TextReader sr) {

            // The root part has no enclosing boundary, so it is read with an empty one; lastPart
            // and eos come back from Content.Read.
            String boundary = "";
            bool lastPart = false;
            bool eos = false;

            Content.Read(sr, boundary, ref lastPart, ref eos);

            // In header-only mode the remaining lines are left unread. Otherwise, if the stream
            // was not exhausted, lines are consumed up to a lone "." (the end marker of a
            // dot-terminated mail transfer) or the end of the stream.
            if ( !Content.ReadOnlyHeaders )
            {
                if (!eos)
                {
                    // just discard end of line
                    String line;
                    do
                    {
                        line = sr.ReadLine();
                    }
                    while (line != null && !line.Equals("."));
                }
            }
            // Runs in header-only mode too, so LoadHeaders still fills the address objects.
            GetAddresses();
        }

        public void Write(string fileName) {
            // FileMode.Create truncates any existing file before writing.
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write)) {
                Write(fs);
            }
        }

        public void Read(string fileName) {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                Read(fs);
            }
        }

        public void Clear() {
            From.Clear();
            To.Clear();
            CC.Clear();
            BCC.Clear();
            Content.Clear();
            // Subject is assigned after Content.Clear, so it goes into the cleared header set.
            Subject = "";
        }


        /// <summary>
        /// Rendering goes through Write, so SkipBCC and SkipWriteAddresses shape the result.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            Write(sw);
            return sb.ToString();
        }

        /// <summary>
        /// Searches depth-first in document order. A nested multipart child is searched completely
        /// before its later siblings, and the first text/plain part found is returned, or null if
        /// there is none.
        /// </summary>
        public MimeItem FindTextPlainPart(MimeItem mimeItem) {
            if (!mimeItem.IsMultipart) {
                if (mimeItem.IsTextPlain) return mimeItem;
                return null;
            }

            foreach (var item in mimeItem.SubItems) {
                if (item.IsTextPlain) return item;
                if (item.IsMultipart) {
                    var part = FindTextPlainPart(item);
                    if (part != null) return part;
                }
            }
            return null;
        }

        public string GetTextPlainPart() {
            var item = FindTextPlainPart(Content);
            if (item == null) return "";
            // Returns "" when no text/plain part exists.
            return item.UTF8Text;
        }
        
        public string GetMessageCharset() {
            return GetCharset(Content);
        }

        /// <summary>
        /// Looks only one level deep. For a multipart item it returns the first direct child with a
        /// non-empty charset and ignores grandchildren; when none qualifies it returns "".
        /// </summary>
        static string GetCharset(MimeItem mimeItem) {
            if (!mimeItem.IsMultipart) {
                return mimeItem.CharSet;
            }

            foreach (var item in mimeItem.SubItems) {
                if (!String.IsNullOrEmpty(item.CharSet))
                {
                    return item.CharSet;
                }
            }

            return "";

        }

        /// <summary>
        /// Works like FindTextPlainPart but matches text/html parts.
        /// </summary>
        public MimeItem FindTextHtmlPart(MimeItem mimeItem) {
            if (!mimeItem.IsMultipart) {
                if (mimeItem.IsTextHtml) return mimeItem;
                return null;
            }

            foreach (var item in mimeItem.SubItems) {
                if (item.IsTextHtml) return item;
                if (item.IsMultipart) {
                    var part = FindTextHtmlPart(item);
                    if (part != null) return part;
                }
            }
            return null;
        }

        public string GetTextHtmlPart() {
            var item = FindTextHtmlPart(Content);
            if (item == null) return "";
            return item.UTF8Text;
        }

        /// <summary>
        /// Only the exact texts "&lt;a " and "&lt;A " with a single space match, and target is
        /// added without checking for an existing one.
        /// </summary>
        static string InsertBlankTargets(string str) {
            StringBuilder sb = new StringBuilder(str);
            sb.Replace("<a ", "<a target=\"_blank\" ");
            sb.Replace("<A ", "<A target=\"_blank\" ");
            return sb.ToString();
        }

        /// <summary>
        /// A null SubItems returns null before the leaf check runs. Multipart items are searched
        /// child by child, and a leaf matches when its ContentId equals the cid either bare or in
        /// angle brackets, so "img1" matches "&lt;img1&gt;".
        /// </summary>
        static MimeItem GetCid(MimeItem item, string cid) {
            if (item == null) {
                return null;
            }

            if (item.SubItems == null) {
                return null;
            }

            if (item.IsMultipart) {
                for (int t = 0; t < item.SubItems?.Count; t++) {
                    MimeItem v = GetCid(item.SubItems[t], cid);
                    if (v != null) return v;
                }
                return null;
            }


            if (item.ContentId == "<" + cid + ">" || item.ContentId == cid) {
                return item;
            }

            return null;
        }

        /// <summary>
        /// The content type is lowercased before the lookup, and whatever extension MimeInfo
        /// returns is appended as is; with no known type, "img1" becomes "img1.bin".
        /// </summary>
        static string MakeCidFileName(string cid, string contentType) {
            contentType = contentType.ToLower();

            var ext = MimeInfo.GetExtensionForContentType(contentType);
            if (!(ext is null)) return cid + ext;
                        
            return cid + ".bin";
        }


        /// <summary>
        /// Each pass finds a "CID: reference case-insensitively and saves the matching part under
        /// attDirName. It then replaces the reference with a path relative to the page. Trace for
        /// src="cid:img1": Substring(pos + 4) starts at the colon, the text up to the next quote
        /// minus that colon gives "img1", and cidPrefix keeps the source's own casing of "cid:".
        /// </summary>
        static string ProcessCids(string attDirName, string attPart, string str, MimeItem mimeItem, bool iFrame, ref bool processed) {

            processed = false;

            int pos = -1;
            for (; (pos = str.ToUpper().IndexOf("\"CID:")) > -1;) {
                string cid = str.Substring(pos + 4);
                int finalIndex = cid.IndexOf('"');

                if (finalIndex > -1) cid = cid.Substring(1, finalIndex - 1);

                var item = GetCid(mimeItem, cid);

                // Stops at the first reference that has no matching part, which leaves it and any
                // later references unchanged; the replaced text would otherwise be found again on
                // the next pass.
                if (item == null) break;

                string cidFileName = item.FileName;
                // Parts with no file name, or a name without an extension, are named from the cid
                // and content type.
                if (cidFileName == "" || Path.GetExtension(cidFileName) == "") {
                    cidFileName = MakeCidFileName(cid, item.ContentType);
                }
                cidFileName = EnsureNameValidity(cidFileName);

                if (!Directory.Exists(attDirName)) {
                    Directory.CreateDirectory(attDirName);
                }

                // attDirName ends with "/" after NormalizePath, so plain concatenation forms the
                // path.
                string fileName = attDirName + cidFileName;
                item.SaveContentStream(fileName);

                string cidPrefix = str.Substring(pos + 1, 4);
                // Every occurrence of this reference is replaced, for example "cid:img1" becomes
                // "att_My_Msg/img1.bin".
                str = str.Replace(cidPrefix + cid, attPart + cidFileName);
                processed = true;
            }

            return str;
        }

        static string MakeSafe(string str) {
            return str;
        }

        /// <summary>
        /// Removes each opening tag and its closing form "/tag".
        /// </summary>
        string RemoveTags(string str, string[] tags) {
            foreach (var tag in tags) {
                str = RemoveTag(str, tag);
                str = RemoveTag(str, "/" + tag);
            }
            return str;
        }


        /// <summary>
        /// Searches case-insensitively for "&lt;" + tag and deletes through the next '&gt;'.
        /// Prefixes also match: tag "b" removes "&lt;br&gt;" as well, and "a&lt;b x&gt;c" becomes
        /// "ac".
        /// </summary>
        static string RemoveTag(string str, string tag) {

            int pos = -1;
            while ((pos = str.ToUpper().IndexOf("<" + tag.ToUpper())) > -1) {
                bool found = false;

                int finalIndex = pos;
                do {
                    found = (str[finalIndex] == '>');
                    if (!found) finalIndex++;
                } while (!found && finalIndex <= str.Length);

                if (found) str = str.Remove(pos, finalIndex - pos + 1);
            }

            return str;
        }

        /// <summary>
        /// Turns path separators and reserved characters into '_', so "a/b:c.png" becomes
        /// "a_b_c.png".
        /// </summary>
        static string EnsureNameValidity(string str) {
            StringBuilder sb = new StringBuilder(str);
            sb.Replace('/', '_');
            sb.Replace('\\', '_');
            sb.Replace('*', '_');
            sb.Replace(':', '_');
            sb.Replace('?', '_');
            sb.Replace('<', '_');
            sb.Replace('>', '_');
            sb.Replace('|', '_');
            return sb.ToString();
        }

        /// <summary>
        /// Turns "=2E" into "." and drops a trailing "?=" left from an encoded word, so
        /// "report=2Epdf?=" becomes "report.pdf".
        /// </summary>
        string DecodeAndReadjust(string str) {
            string res = str.Replace("=2E", ".");
            if (res.EndsWith("?=")) {
                res = res.Substring(0, res.Length - 2);
            }

            res = EnsureNameValidity(res);
            return res;
        }

        /// <summary>
        /// Replaces spaces with '_', replaces a leading '#' with "No", and keeps only the text
        /// after the last slash. For example, "#1 dir/my file.txt" becomes "No1_dir/my_file.txt"
        /// and then "my_file.txt".
        /// </summary>
        static string SubstituteSpaces(string fileName) {
            StringBuilder sb = new StringBuilder(fileName);
            sb.Replace(' ', '_');

            if (fileName.StartsWith("#")) {
                sb.Remove(0, 1);
                sb.Insert(0, "No");
            }
            string result = sb.ToString();

            int lastSlash = result.LastIndexOfAny(new char[] { '\\', '/' });
            if (lastSlash > -1) result = result.Substring(lastSlash + 1);

            return result;
        }

        /// <summary>
        /// Converts backslashes to '/', collapses runs of slashes, and adds a trailing '/' for
        /// directories, so "C:\out\\att_x" becomes "C:/out/att_x/".
        /// </summary>
        static String NormalizePath(String path, bool isFileName = false) {
            String normalized = path.Replace("\\", "/");
            while (normalized.Contains("//")) {
                normalized = normalized.Replace("//", "/");
            }

            if (!isFileName && !normalized.EndsWith("/"))
                normalized = normalized + "/";

            return normalized;
        }

        /// <summary>
        /// attPart is the link prefix relative to the page, and attDirName is the directory on
        /// disk. For "C:\mail\My Msg.html" they are "att_My_Msg/" and "C:/mail/att_My_Msg/". The
        /// attachments list is emptied first and then receives "attPart|file" entries.
        /// </summary>
        public void SaveAsHtml(String fileName, ref List<String> attachments) {
            bool processed = false;
            attachments.Clear();
            string myDir = Path.GetDirectoryName(fileName);
            string attPart = String.Format("att_{0}/", Path.GetFileNameWithoutExtension(fileName).Replace(' ', '_'));

            string attDirName = NormalizePath(myDir + "/" + attPart);

            // The page is overwritten, and the finally block closes it even if rendering throws.
            StreamWriter sw = new StreamWriter(fileName);
            try {
                var htmlItem = this.FindTextHtmlPart(Content);
                var plainItem = this.FindTextPlainPart(Content);
                
                if (htmlItem != null) {
                    sw.WriteLine("<head>");
                    sw.WriteLine("<meta HTTP-EQUIV=\"Cache-Control\" CONTENT=\"no-cache\">");
                    sw.WriteLine("<meta HTTP-EQUIV=\"Expires\" CONTENT=\"-1\">");
                    sw.WriteLine("<meta HTTP-EQUIV=\"Pragma\" CONTENT=\"no-cache\">");
                    sw.WriteLine("</head>");
                    
                    // The cid images are saved to disk while the page is still being written.
                    string html = ProcessCids(attDirName, attPart, MakeSafe(htmlItem.UTF8Text), Content, true, ref processed);

                    // add target blanks

                    html = InsertBlankTargets(html);

                    sw.WriteLine(html);
                }
                else if (plainItem != null) {
                    sw.WriteLine("<html>");
                    sw.WriteLine("<body>");
                    sw.WriteLine("<pre>");
                    // The plain part's Text is HTML-encoded so that it shows literally inside the
                    // pre element.
                    sw.WriteLine(System.Net.WebUtility.HtmlEncode(plainItem.Text));
                    sw.WriteLine("</pre>");
                    sw.WriteLine("</body>");
                    sw.WriteLine("</html>");

                }
                else {
                    sw.WriteLine("<html>");
                    sw.WriteLine("<body>");
                    sw.WriteLine("<pre>");
                    sw.WriteLine("This message does not have any content.");
                    sw.WriteLine("</pre>");
                    sw.WriteLine("</body>");
                    sw.WriteLine("</html>");
                }
            }
            finally {
                sw.Close();
            }
                        
            // The added separator is collapsed again by NormalizePath, so the directory still ends
            // with a single '/'.
            attDirName += "\\";

            attDirName = NormalizePath(attDirName);

            // Parts are saved only when the root is multipart/mixed (compared case-insensitively),
            // and only its direct children are checked.
            if (string.Compare(Content.ContentType, "multipart/mixed", true) == 0) {
                foreach (var nextItem in Content.SubItems) {
                    // A part counts when it is an attachment, is inline, or carries a file name.
                    if (nextItem.ContentDisposition == Disposition.Attachment || 
                        nextItem.ContentDisposition == Disposition.Inline ||
                        nextItem.FileName != "") {

                        // The default name is written back onto the part itself, so the message
                        // changes.
                        if (nextItem.FileName == "") nextItem.FileName = "unknown.bin";

                        // The name is built in order by decoding encoded words, replacing spaces
                        // and dropping any directory, restoring dots and cleaning characters, and
                        // then prefixing the directory.
                        string itemName = NormalizePath(attDirName + DecodeAndReadjust(SubstituteSpaces(MimeUtils.InlineDecode(nextItem.FileName))), true);

                        // Parts with a content stream are saved through it; the others have their
                        // text content written.
                        if (nextItem.ContentStream != null) {
                            if (!Directory.Exists(attDirName)) {
                                Directory.CreateDirectory(attDirName);
                            }

                            nextItem.SaveContentStream(itemName);
                        } else {

                            if (!Directory.Exists(attDirName)) {
                                Directory.CreateDirectory(attDirName);
                            }

                            File.WriteAllText(itemName, nextItem.ContentText);
                        }

                        // An entry looks like "att_My_Msg/|report.pdf".
                        string attEntry = NormalizePath(string.Format("{0}|{1}", attPart, Path.GetFileName(itemName)), true);
                        attachments.Add(attEntry);

                    }
                }
            }

        }

        public static MimeMessage LoadHeaders(String headers) {
            MimeMessage mimeMessage = new MimeMessage();
            // Set before Read so that only the headers are parsed and the trailing-line skip is
            // bypassed; the duplicate Mime-Version from the constructor is trimmed by
            // GetAddresses.
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            return mimeMessage;
        }


    }
}
