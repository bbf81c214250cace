/*
 * Provides static helpers for mail text. They strip HTML to plain text, quote strings, convert
 * dates between RFC 822 strings, IMAP strings and DateTime, wrap text, turn addresses and URLs in
 * plain text into anchors, and encode or decode MIME encoded words. Date parsing runs preProcess,
 * then TryToConvert on everything before the last space, then GetOffset on the last token to shift
 * the time; the IMAP path first rewrites its input into that form and turns the shift off.
 * Encoding picks a charset and calls QuotedPrintable.ToQPString or base64, while InlineDecode
 * merges neighbouring encoded words in DecodeQBStrings and decodes each one with DecodeString.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace taldalio.mime
{
	/// <summary>
	/// Holds no fields, so no call leaves state behind for a later one.
	/// </summary>
	public static class MimeUtils
	{
        /// <summary>
        /// Removes the HTML tags from a string.
        /// </summary>
        public static string DeHtml(string str)
        {
            // Tags are removed before entities are decoded, so "&lt;b&gt;" becomes "<b>" in the
            // output and is not stripped as a tag.
            while (str.Contains("<"))
            {
                // s1 is the first '<' left; s2 is the first '>' at or after it, or -1 when none
                // follows.
                var s1 = str.IndexOf('<');
                var s2 = str.IndexOf('>', s1);
                if (s2 > s1)
                {
                    // The whole tag with its brackets; for "a<br>b" this is "<br>".
                    var remove = str.Substring(s1, s2 - s1 + 1);
                    // Replace drops every copy of this exact tag at once, so "<br>x<br>" loses
                    // both in one pass; different tags need further passes.
                    str = str.Replace(remove, "");
                }
                else
                {
                    // A '<' with no later '>' is dropped on its own so the loop still ends: "a <
                    // b" becomes "a  b", and the double space is collapsed below.
                    str = str.Remove(s1,1);
                }
            }
            // Soft line breaks are removed before plain CRLFs, so a "=" at the end of a line never
            // survives as a stray character. A plain CRLF separates words, so it becomes a space.
            str = str.Replace("=\r\n", "");
            str = str.Replace("\r\n", " ");
            // Repeated because one Replace pass turns three spaces into two. Spaces produced by
            // the entity replacements below are not collapsed.
            while (str.Contains("  "))
                str = str.Replace("  ", " ");
            str = str.Replace("&nbsp;", " ");
            str = str.Replace("&gt;", ">");
            str = str.Replace("&lt;", "<");
            // &amp; is decoded after &gt; and &lt;, so "&amp;lt;" ends as the text "&lt;" rather
            // than "<".
            str = str.Replace("&amp;", "&");
            str = str.Replace("&quot;", "\"");
            // These three entities are removed, not turned into a character.
            str = str.Replace("&zwnj;", "");
            str = str.Replace("&trade;", "");
            str = str.Replace("&reg;", "");
            // Only decimal references from 32 to 254 are matched, with their trailing ';' first and
            // then without it, so "&#65;" and "&#65" both become "A".
            for (var c = 32; c < 255; c++)
            {
                // For c = 65, what is "&#65" and by is "A"; the cast gives the char with that
                // code.
                var what = "&#" + c.ToString();
                var by = new string(new[] { (char)c });
                str = str.Replace(what + ";", by);
                // Shorter numbers are replaced first, so "&#100" is matched as "&#10" plus "0".
                // Since 10 is below 32, it is "&#32" to "&#99" that can split longer numbers this
                // way.
                str = str.Replace(what, by);
            }
            return str;
        }

		/// <summary>
		/// Returns null for null and an empty string unchanged. Any other value not starting with
		/// '"' is trimmed and wrapped, so " a b " becomes "\"a b\"". A value starting with '"' is
		/// returned as is, even with no closing quote.
		/// </summary>
		public static string QuoteString(string str)
		{
			if(str == null)
			{
				return null;
			}
  
			string str2 = str;
			if( str2.Length > 0  &&  str2[0] != '\"' )
			{
				str2 = "\"" + str2.Trim() + "\"";
			}
 
			return str2;
		}

		/// <summary>
		/// Removes one pair of enclosing quotes only when both the first and the last character are
		/// '"'; inner quotes are left alone. A null input throws at the Length check.
		/// </summary>
		public static string UnquoteString(string str)
		{
			if(str.Length>0)
			{
				if(str[0]=='\"' && str[str.Length-1]=='\"')
				{
					return str.Substring(1,str.Length-2);					
				}
				return str;
			}
			return str;
		}

		/// <summary>
		/// Gives text such as "Wed, 27 Sep 2017 12:35:18 -0700". The en-US culture keeps day and
		/// month names in English whatever the machine culture.
		/// </summary>
		public static string DateTimeToRfc822DateTime(DateTime dateTime)
		{
			string ss = dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss",new System.Globalization.CultureInfo("en-US"));
			// For a DateTime, "zzz" prints the local system zone's offset, such as "-07:00", not
			// one taken from dateTime; removing the colon gives "-0700".
			string tz =  dateTime.ToString("zzz",new System.Globalization.CultureInfo("en-US"));
			tz = tz.Replace(":","");
			return ss + " " + tz;
		}

        /// <summary>
        /// The "r" pattern labels the value GMT but does not convert it, so the caller has to pass
        /// a time already in UTC.
        /// </summary>
        public static string DateTimeToRfc822DateTimeGMT(DateTime dateTime)
        {
            return dateTime.ToString("r", new CultureInfo("en-US"));
        }

 
		/// <summary>
		/// Turns a zone token into the hours and minutes to add to a parsed time to reach UTC. Only
		/// GMT and the listed abbreviations are known, and case matters.
		/// </summary>
		private static void GetOffset(string tz, ref int hours,ref int mins)
		{
			try
			{
                // -5:00 or +5:00
                string tz1 = tz;
                // Named zones become numeric strings first, so the same sign and digit handling
                // applies: "PDT" becomes "-0700".
                if (tz1 == "GMT")
                    tz1 = "0000";
                else if (tz1 == "EST")
                    tz1 = "-0500";
                else if (tz1 == "CST")
                    tz1 = "-0600";
                else if (tz1 == "MST")
                    tz1 = "-0700";
                else if (tz1 == "PST")
                    tz1 = "-0800";
                else if (tz1 == "EDT")
                    tz1 = "-0400";
                else if (tz1 == "CDT")
                    tz1 = "-0500";
                else if (tz1 == "MDT")
                    tz1 = "-0600";
                else if (tz1 == "PDT")
                    tz1 = "-0700";

                // firstMinus is true for a leading '-'. Negative zones therefore
                // come out positive and the rest negative, so "-0700" gives +7 and +0, which moves
                // the time toward UTC.
                bool firstMinus = (tz1[0] == '-');

                // 0500
                if (tz1[0] == '-' || tz1[0] == '+')
                    tz1 = tz1.Substring(1);

                // Anything other than four characters after the sign means no offset. "+05:30"
                // leaves "05:30", which has five characters, so it gives 0 and 0; "UT" does the
                // same.
                if (tz1.Length != 4)
                    tz1 = "0000";

                // Hours and minutes are split here and both get the same sign below, so "+0530"
                // ends as -5 and -30.
                hours = Convert.ToInt32(tz1.Substring(0, 2));
                mins = Convert.ToInt32(tz1.Substring(2));

                if (!firstMinus)
                {
                    hours = -hours;
                    mins = -mins;
                }
            }
            catch
            {
                // An empty token fails at tz1[0] and four non-digits fail in Convert.ToInt32; both
                // end here as no shift.
                hours = 0;
                mins = 0;
            }
		}

        /// <summary>
        /// Tries four exact English patterns in turn and returns DateTime.MinValue when none match,
        /// which callers treat as failure. The text must hold no zone: "Wed, 27 Sep 2017 12:35:18"
        /// matches the first pattern and "27 Sep 2017 12:35:18" only the last. The first handler
        /// takes only FormatException, so a null string throws.
        /// </summary>
        public static DateTime TryToConvert(string str)
        {
            IFormatProvider iFormat = new CultureInfo("en-US");
            try
            {
                return DateTime.ParseExact(str, "ddd, dd MMM yyyy HH:mm:ss", iFormat);
            }
            catch (FormatException)
            {
                try
                {
                    return DateTime.ParseExact(str, "ddd, DD MMM yyyy HH:mm:ss", iFormat);
                }
                catch (FormatException)
                {
                    try
                    {
                        // Matches a two-digit year, as in "Wed, 27 Sep 17 12:35:18".
                        return DateTime.ParseExact(str, "ddd, dd MMM yy HH:mm:ss", iFormat);
                    }
                    catch (FormatException)
                    {
                        try
                        {
                            return DateTime.ParseExact(str, "dd MMM yyyy HH:mm:ss", iFormat);
                        }
                        catch
                        {
                            return DateTime.MinValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops a trailing zone comment such as "(PDT)" and pads a one-character second field with
        /// a leading zero, so "Wed, 7 Sep" becomes "Wed, 07 Sep" and matches "dd". Any exception
        /// returns the input unchanged.
        /// </summary>
        public static string preProcess(string str)
        {
            try
            {
                string res = str.Trim();
                // comment > 0 needs text before " (", so "Wed, 27 Sep 2017 12:35:18 -0700 (PDT)"
                // becomes "... -0700", while a string that is only a comment is kept whole.
                int comment = res.LastIndexOf(" (");
                if (comment > 0 && res.EndsWith(")"))
                    res = res.Substring(0, comment).TrimEnd();
                // This is a single pass, so a run of three spaces still leaves two.
                res = res.Replace("  "," ");
                string[] ss = res.Split(' ');
                // ss[1] is the day in "Wed, 7 Sep ...". A date without a weekday, such as "7 Sep
                // 2017 ...", has "Sep" here and is not padded. A string with no space throws here,
                // and the catch returns the original untrimmed input.
                if (ss[1].Length == 1)
                {
                    // The first space comes right before ss[1], so inserting after it puts the
                    // zero in front of the day.
                    int a = res.IndexOf(' ');
                    res = res.Insert(a + 1, "0");
                    return res;
                }
                return res;
            }catch
            {
                return str;
            }
        }


		/// <summary>
		/// Rewrites an IMAP date-time into the weekday-less layout that the last pattern of
		/// TryToConvert reads: "7-May-2006 21:00:08 -0700" becomes "07 May 2006 21:00:08 -0700".
		/// </summary>
		public static string ImapDateTimeToRfc822DateTime(string ss)
		{
			ss = ss.Trim();
			// A one-digit day puts '-' at index 1; the leading zero gives the two digits that "dd"
			// needs.
			if(ss[1] == '-')
				ss = '0' + ss;
			// 19-May-2006 21:00:08 -0700
			int a = ss.LastIndexOf(' ');
			// The offset is cut off before the hyphens are replaced, so its '-' sign survives.
			string offset = ss.Substring(a + 1);
			ss = ss.Substring(0,a);
			ss = ss.Replace('-',' ');
			ss = ss + " " + offset;
			return ss;
		}

        /// <summary>
        /// Parses an RFC 822 date and shifts it by its zone, so "Wed, 27 Sep 2017 12:35:18 -0700"
        /// gives 19:35:18 on the same day, with an unspecified Kind.
        /// </summary>
        public static DateTime Rfc822DateTimeToDateTime(string dateStr)
        {
            string newstr = preProcess(dateStr);
            // The last space splits off the zone. Without a zone, "Wed, 27 Sep 2017 12:35:18"
            // sends "12:35:18" to GetOffset, which reads it as no offset, and "Wed, 27 Sep 2017"
            // to TryToConvert, which fails, so the current time is returned. A string with no
            // space throws in Substring.
            int x = newstr.LastIndexOf(' ');
            string offset = newstr.Substring(x + 1);
            DateTime dt = TryToConvert(newstr.Substring(0, x));
            if (dt == DateTime.MinValue)  //we cannot parse
                dt = DateTime.Now;      //so return current time
            int hrs = 0;
            int mins = 0;
            // The offset is applied even to the DateTime.Now fallback.
            GetOffset(offset, ref hrs, ref mins);
            dt = dt.AddHours(hrs);
            dt = dt.AddMinutes(mins);
            return dt;
        }

        /// <summary>
        /// Skips preProcess and zone removal, so only a zone-less form such as "Wed, 27 Sep 2017
        /// 12:35:18" returns true; the same text ending in "-0700" returns false.
        /// </summary>
        public static bool IsValidRfc822DateTime(string dateStr)
        {
            return TryToConvert(dateStr) != DateTime.MinValue;
        }

        /// <summary>
        /// "d-MMM-yyyy" takes a one- or two-digit day, as in "7-May-2006", and no time; other input
        /// throws FormatException. Culture names match regardless of case, so "en-Us" is en-US.
        /// </summary>
        public static DateTime ImapSearchDateToDateTime(string dateStr)
        {
            return DateTime.ParseExact(dateStr, "d-MMM-yyyy", new CultureInfo("en-Us"));
        }

        /// <summary>
        /// When noTimeZoneAdjustment is true, the clock time is returned as written and the zone
        /// token is ignored; false gives the same result as the one-argument overload.
        /// </summary>
        public static DateTime Rfc822DateTimeToDateTime(string dateStr, bool noTimeZoneAdjustment)
        {
            // ss  :  "Wed, 27 Sep 2017 12:35:18 -0700";
            string newstr = preProcess(dateStr);
            int x = newstr.LastIndexOf(' ');
            string offset = newstr.Substring(x + 1);
            DateTime dt = TryToConvert(newstr.Substring(0, x));
            if (dt == DateTime.MinValue)  //we cannot parse
                dt = DateTime.Now;      //so return current time
            if (!noTimeZoneAdjustment)
            {
                int hrs = 0;
                int mins = 0;
                GetOffset(offset, ref hrs, ref mins);
                dt = dt.AddHours(hrs);
                dt = dt.AddMinutes(mins);
            }
            return dt;
        }

        /// <summary>
        /// IMAP times keep the clock time written in the string, because the shift to UTC is turned
        /// off.
        /// </summary>
        public static DateTime ImapDateTimeToDateTime(string dateStr)
        {
            return Rfc822DateTimeToDateTime(ImapDateTimeToRfc822DateTime(dateStr), true);
        }

        public static string DateTimeToImapDateTime(DateTime dateTime)
        {
            // Gives text such as "07-May-2006 21:00:08", with hyphens between day, month and year.
            string ss = dateTime.ToString("dd-MMM-yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));
            // The offset is the local zone's at dateTime, so dates on the other side of a DST change
            // get their own offset.
            TimeSpan tz = TimeZoneInfo.Local.GetUtcOffset(dateTime);
            // A positive TimeSpan prints without a '+', so one is added: "05:00:00" becomes "+0500".
            string t = (tz < TimeSpan.Zero ? "" : "+") + tz.ToString();
            //   -05:00:00  -> -0500
            t = t.Replace(":", "");
            // Drops the seconds digits, so "+053000" becomes "+0530" and "-050000" becomes
            // "-0500".
            t = t.Substring(0, t.Length - 2);
            return ss + " " + t;
        }

        /// <summary>
        /// The "r" pattern needs the exact "Wed, 27 Sep 2017 12:35:18 GMT" form. preProcess only
        /// strips a trailing comment and pads the day, and any other zone text throws
        /// FormatException.
        /// </summary>
        public static DateTime Rfc822DateTimeToDateTimeGMT(string dateStr)
        {
            return DateTime.ParseExact(preProcess(dateStr), "r", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Shifts a UTC time into the given zone, the opposite direction from GetOffset: 12:00 with
        /// "-07:00" gives 05:00. The character between hours and minutes is not checked.
        /// </summary>
        public static DateTime ToUserLocalTime(DateTime dateTime, string timeZone)
        {
            if (timeZone.Length != 6)
                throw new ArgumentException("timeZone has to be in +HH:MM or -HH:MM format", "timeZone");
            char c = timeZone[0];
            switch (c)
            {
                case '-':
                case '+':
                    {
                        // Digits are read at fixed positions, and non-digits make Convert.ToInt32
                        // throw FormatException.
                        int hours = Convert.ToInt32(timeZone.Substring(1, 2));
                        int minutes = Convert.ToInt32(timeZone.Substring(4, 2));
                        if (c == '+')
                        {
                            dateTime = dateTime.AddHours(hours);
                            dateTime = dateTime.AddMinutes(minutes);
                        }
                        else
                        {
                            dateTime = dateTime.AddHours(-hours);
                            dateTime = dateTime.AddMinutes(-minutes);
                        }
                        break;
                    }
                default:
                    throw new ArgumentException("timeZone has to be in +HH:MM or -HH:MM format", "timeZone");
            }
            return dateTime;
        }

        /// <summary>
        /// Converts a string to a byte (octet) array.
        /// </summary>
        public static byte[] ToBytesArray(string s)
		{
            // One byte per char: codes up to 255 keep their value, and in the default unchecked
            // context a higher code keeps only its low 8 bits.
            byte[] b = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
				b[i] = (byte)s[i];
            return b;
        }

        public static byte[] UTFToBytes(string s)
        {
            return System.Text.Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Joins the lines of each paragraph and keeps one blank line between paragraphs. Empty
        /// lines become a marker and other lines get a leading space; a marker followed by text
        /// becomes "\r\n\r\n" and other markers are dropped, so "a\r\nb\r\n\r\n\r\nc" gives "a
        /// b\r\n\r\nc\r\n".
        /// </summary>
        private static string PrepareText(string s)
        {
            string[] lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                if (line == "")
                    sb.Append("&&**&&");
                else
                    sb.Append(" " + line);
            }
            return sb.ToString().Replace("&&**&& ", "\r\n\r\n").Replace("&&**&&", "").Trim() + "\r\n";
        }

        /// <summary>
        /// Breaks text into lines of about pos characters, breaking at an existing CRLF or at the
        /// last space in range; joinLines first unwraps paragraphs with PrepareText. With pos 10,
        /// "hello world again" gives "hello \r\nworld \r\nagain".
        /// </summary>
        public static string WrapText(string s, int pos, bool joinLines)
        {
            string text;
            if (joinLines)
                text = PrepareText(s);
            else
                text = s;

            string result;
            ArrayList lines = new ArrayList();
            bool isLastLine;

            do
            {
                // Text shorter than pos is the last line and is added whole, CRLFs included; text
                // of exactly pos characters still goes through splitting.
                isLastLine = text.Length < pos;
                if (!isLastLine)
                {
                    int firstOne = text.IndexOf("\r\n");
                    // A CRLF at or before pos ends the line there and is consumed.
                    if (firstOne != -1 && firstOne <= pos)
                    {
                        result = text.Substring(0, firstOne);
                        lines.Add(result.Trim());
                        text = text.Substring(firstOne + 2);
                    }
                    else
                    {
                        result = text.Substring(0, pos);
                        firstOne = result.LastIndexOf(" ");
                        // With no space in the first pos characters, the long word is kept whole
                        // up to the next space or CRLF, so this line is longer than pos.
                        if (firstOne == -1)
                        {
                            int nextSpace = text.IndexOf(" ");
                            int nextBreak = text.IndexOf("\r\n");
                            // int.MaxValue marks a separator that is absent, so the comparison
                            // below picks whichever separator comes first.
                            if (nextSpace == -1)
                                nextSpace = int.MaxValue;
                            if (nextBreak == -1)
                                nextBreak = int.MaxValue;
                            if (nextSpace < nextBreak)
                            {
                                result = text.Substring(0, nextSpace);
                                lines.Add(result.Trim());
                                text = text.Substring(nextSpace + 1);
                            }
                            else if (nextSpace > nextBreak)
                            {
                                result = text.Substring(0, nextBreak);
                                lines.Add(result.Trim());
                                text = text.Substring(nextBreak + 2);
                            }
                            else
                            {
                                // With no space or CRLF left, the rest becomes one line. The next
                                // pass sees the empty text as the last line and adds an empty
                                // line, so the result ends in CRLF.
                                result = text;
                                lines.Add(result.Trim());
                                text = "";
                            }
                        }
                        else
                        {
                            // The space stays at the end of this line untrimmed, unlike in the
                            // other branches.
                            lines.Add(text.Substring(0, firstOne + 1));
                            text = text.Substring(firstOne + 1);
                        }
                    }
                }
                else
                    lines.Add(text);
            } while (!isLastLine);

            string x = "";
            // Lines are joined with CRLF, and none follows the last one.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i] != null)
                {
                    if (i < lines.Count - 1)
                        x += lines[i] + "\r\n";
                    else
                        x += lines[i]?.ToString() ?? "";
                }
            }

            return x;
        }

        public static string AddHyperLinks(string msgBody)
        {
            if (msgBody.ToLower().IndexOf("<a ") == -1)
            {
                var holder = new List<string>();
                bool end = false;
                while (!end)
                {
                    if (msgBody.IndexOf('@') > -1)  //find email
                    {
                        string em = PickStringAroundPosition(msgBody.IndexOf('@'), msgBody);
                        holder.Add(em);
                        msgBody = msgBody.Replace(em, String.Format("___{0:d3}___", holder.Count - 1));
                    }
                    else if (msgBody.ToLower().IndexOf("http://") > -1)
                    {
                        string link = PickStringAroundPosition(msgBody.IndexOf("http://", StringComparison.OrdinalIgnoreCase), msgBody);
                        holder.Add(link);
                        msgBody = msgBody.Replace(link, String.Format("___{0:d3}___", holder.Count - 1));
                    }
                    else if (msgBody.ToLower().IndexOf("www") > -1)
                    {
                        string link = PickStringAroundPosition(msgBody.IndexOf("www", StringComparison.OrdinalIgnoreCase), msgBody);
                        holder.Add(link);
                        msgBody = msgBody.Replace(link, String.Format("___{0:d3}___", holder.Count - 1));
                    }
                    else
                        end = true;
                }
                if (holder.Count > 0)
                {
                    for (int i = 0; i < holder.Count; i++)
                    {
                        string inTxt = String.Format("___{0:d3}___", i);
                        if (msgBody.IndexOf(inTxt) > -1)
                        {
                            string dlink = holder[i];
                            // The visible text is HTML-encoded, so a '<' or '&' in the token shows
                            // as text.
                            string shown = WebUtility.HtmlEncode(dlink);
                            if (dlink.Contains("@"))
                                msgBody = msgBody.Replace(inTxt, String.Format("<a href=\"mailto:{0}\">{0}</a>", shown));
                            else if (dlink.ToLower().StartsWith("www"))
                                msgBody = msgBody.Replace(inTxt, String.Format("<a href=\"http://{0}\" target=\"_blank\">{0}</a>", shown));
                            else
                            {
                                int httpPos = dlink.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
                                string href = httpPos > 0 ? dlink.Substring(httpPos) : dlink;
                                // A "www" token with no http:// or https:// at its start links to http:// and its www part.
                                if (httpPos == -1 && !dlink.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                    href = "http://" + dlink.Substring(dlink.IndexOf("www", StringComparison.OrdinalIgnoreCase));
                                // The href is encoded as well, so a '"' in it stays inside the
                                // attribute value.
                                msgBody = msgBody.Replace(inTxt, String.Format("<a href=\"{0}\" target=\"_blank\">{1}</a>", WebUtility.HtmlEncode(href), shown));
                            }
                        }
                    }
                }
            }
            return msgBody;
        }

        private static string PickStringAroundPosition(int i, string msgBody)
        {
            int lastSpace = msgBody.LastIndexOf(' ', i);
            if (lastSpace == -1)
            {
                lastSpace = 0;
            }
            // st can point at the space or at the '\r' itself; Trim removes either.
            int lastBreak = msgBody.LastIndexOf("\r\n", i);
            if (lastBreak == -1)
            {
                lastBreak = 0;
            }
            int st = Math.Max(lastSpace, lastBreak);
            int nextSpace = msgBody.IndexOf(' ', i);
            if (nextSpace == -1)
            {
                nextSpace = msgBody.Length;
            }
            int nextBreak = msgBody.IndexOf("\r\n", i);
            if (nextBreak == -1)
            {
                nextBreak = msgBody.Length;
            }
            int end = Math.Min(nextSpace, nextBreak);
            string inbtw = msgBody.Substring(st, end - st).Trim();
            while (inbtw.EndsWith("."))  //remove crap at the end
            {
                inbtw = inbtw.Remove(inbtw.Length - 1);
            }
            return inbtw;
        }

        /// <summary>
        /// A charset name that is unknown or null falls back to UTF-8 instead of throwing.
        /// </summary>
        private static Encoding GetAnEncoding(string charSet)
        {
            Encoding result;
            try
            {
                result = System.Text.Encoding.GetEncoding(charSet);
            }
            catch
            {
                result = System.Text.Encoding.UTF8;
            }
            return result;
        }

        /// <summary>
        /// Anything above 'z' counts, so '{', '|', '}', '~' and DEL start encoding just as
        /// non-ASCII chars do.
        /// </summary>
        private static bool ContainsHighChars(string str)	// above ascii z
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] > 'z')
                    return true;
            }
            return false;
        }

        private static bool ContainsUnicodeChars(string str)	// above ascii 255
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] > 255)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Encodes using the specified charSet, or UTF-8 and base64 for characters above 255.
        /// </summary>
        public static string InlineEncode(string s, string charSet, MimeEncoding mimeEncoding)
        {
            string result;
            // Only text with a char above 'z' is encoded; anything else, empty text included, is
            // returned unchanged.
            if (ContainsHighChars(s))
            {
                Encoding encoding;
                result = "";
                if (ContainsUnicodeChars(s))
                {
                    encoding = System.Text.Encoding.UTF8;
                    charSet = "UTF-8";
                    mimeEncoding = MimeEncoding.Base64;
                }
                else
                {
                    encoding = GetAnEncoding(charSet);
                }
                byte[] bytes = encoding.GetBytes(s);
                // Only QuotedPrintable selects Q; None, SevenBit, EightBit and Base64 all give B.
                if (mimeEncoding == MimeEncoding.QuotedPrintable)
                {
                    string quoted = QuotedPrintable.ToQPString(bytes);
                    // In Q encoding '_' stands for a space, so spaces become underscores after the
                    // bytes are escaped.
                    quoted = quoted.Replace(' ', '_');
                    result = string.Format("=?{0}?Q?{1}?=", charSet, quoted);
                }
                else
                {
                    // Base64 of the whole byte array, so "é" in UTF-8 gives "=?UTF-8?B?w6k=?=".
                    string based = Convert.ToBase64String(bytes);
                    result = string.Format("=?{0}?B?{1}?=", charSet, based);
                }
            }
            else
                result = s;
            return result;
        }

        /// <summary>
        /// Decoding the UTF-8 bytes as ASCII turns each byte above 127 into '?', so the round trip
        /// matches only when every char is below 128.
        /// </summary>
        public static string InlineEncode(string str)
        {
            byte[] tmp = Encoding.UTF8.GetBytes(str);
            var tmp1 = Encoding.ASCII.GetString(tmp);
            if(str == tmp1)
            {
                return str;
            }
            // Non-ASCII text always has a char above 'z', so the other overload does encode it.
            return MimeUtils.InlineEncode(str, "UTF-8", MimeEncoding.Base64);
        }

        /// <summary>
        /// Decodes the inside of one encoded word, "charset?Q?text" or "charset?B?text", without
        /// its "=?" and "?=". Anything that does not split into three parts on '?' is returned
        /// unchanged, and an unknown charset throws from GetEncoding.
        /// </summary>
        private static string DecodeString(string str)
		{
            string[] ss = str.Split(new char[] { '?' });
            if (ss.Length != 3)
                return str;
            // =?charset?spec?BinStr?=
            Encoding encoding = System.Text.Encoding.GetEncoding(ss[0]);
            if (ss[1].ToUpper() == "Q")
            {
                // Splitting on '=' makes each piece after the first start with two hex digits,
                // while the first piece is literal unless the text began with '='. "caf=C3=A9"
                // gives the pieces "caf", "C3" and "A9", hence the bytes 63 61 66 C3 A9, which
                // UTF-8 decodes as "café".
                bool startsWithEquals = ss[2].StartsWith("=");
                string[] strings = ss[2].Split(new char[] { '=' });
                if (strings.Length > 1)
                {
                    List<byte> bAll = new List<byte>();
                    for (int i = 0; i < strings.Length; i++)
                    {
                        string s = strings[i];
                        // Empty pieces, from a leading '=' or from "==", add nothing.
                        if (s != "")
                        {
                            if (i == 0 && !startsWithEquals)
                            {
                                //only first characters are not quoted, others are ALWAYS quoted
                                for (int x = 0; x < s.Length; x++)
                                {
                                    char c = s[x];
                                    bAll.Add((byte)c);
                                }
                            }
                            else
                            {
                                if (s.Length > 2)
                                {
                                    //quoted
                                    byte b = byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                                    bAll.Add(b);
                                    //the rest after quoted MUST NOT be quoted !!! only one encoded character
                                    //for windows-1251 - with one =A8, =B8 encoding
                                    //for UTF-8 only with two such characters =xx=yy if byte encoded
                                    string sq = s.Substring(2);
                                    for (int x = 0; x < sq.Length; x++)
                                    {
                                        char c = sq[x];
                                        bAll.Add((byte)c);
                                    }
                                }
                                else
                                {
                                    byte b = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                                    bAll.Add(b);
                                }
                            }
                        }
                    }
                    //replace _ with " ";
                    return encoding.GetString(bAll.ToArray()).Replace('_', ' ');
                }
                else
                    return ss[2].Replace('_', ' ');
            }
            else if (ss[1].ToUpper() == "B")
            {
                // Invalid base64 throws FormatException, which InlineDecode catches.
                byte[] b = Convert.FromBase64String(ss[2]);
                return encoding.GetString(b);
            }
            else
                return str;
        }

        /// <summary>
        /// Decodes every encoded word in turn. Line breaks become spaces, and a space is added at
        /// the end. The space between two encoded words is dropped, and adjacent words of the same
        /// charset and encoding are joined first, so a character split between them decodes whole.
        /// </summary>
        private static string DecodeQBStrings(string str)
        {
            // Whitespace between "?=" and "=?" is removed, so "=?a?Q?x?= =?a?Q?y?=" becomes
            // "=?a?Q?x?==?a?Q?y?=" before merging.
            str = Regex.Replace(str.Replace("\r\n", " ") + " ", @"\?=\s+=\?", "?==?");
            string joined;
            // Repeats until nothing merges: each pass joins non-overlapping pairs, so a run of
            // three words needs a second pass.
            do
            {
                joined = str;
                // \1 and \2 require the same charset and encoding letter, ignoring case. Q texts
                // are simply concatenated, while the B halves are decoded, their bytes joined and
                // encoded again, because a padded base64 string cannot just be appended to
                // another.
                str = Regex.Replace(str, @"=\?([^?]+)\?([BQ])\?([^?]*)\?==\?\1\?\2\?([^?]*)\?=", m => "=?" + m.Groups[1].Value + "?" + m.Groups[2].Value + "?" +
                    (m.Groups[2].Value.ToUpper() == "Q" ? m.Groups[3].Value + m.Groups[4].Value
                    : Convert.ToBase64String(Convert.FromBase64String(m.Groups[3].Value).Concat(Convert.FromBase64String(m.Groups[4].Value)).ToArray())) + "?=", RegexOptions.IgnoreCase);
            } while (str != joined);
            while (str.Contains("=?"))
            {
                int first = str.IndexOf("=?");
                // A Q text that starts with an escape, as in "=?utf-8?Q?=C3=A9?=", contains
                // "?Q?=", which would otherwise be found as the closing "?=". The mask keeps the
                // length, so first stays valid, and it is undone right after the search.
                str = str.Replace("?Q?=", "XXXX");
                str = str.Replace("?q?=", "XXXX");
                // last counts from first. A "=?" with no later "?=" gives -1, Substring then
                // throws, and InlineDecode returns its input.
                int last = str.Substring(first).IndexOf("?=");
                str = str.Replace("XXXX", "?Q?=");
                string innerText = str.Substring(first + 2, last - 2);
                string encodedWord = str.Substring(first, last + 2);
                string decodedWord = DecodeString(innerText);
                // Replace swaps every identical copy of this encoded word at once.
                str = str.Replace(encodedWord, decodedWord);
            }
            return str;
        }

        /// <summary>
        /// Decodes the base64 and quoted printable encoded words in the specified string
        /// and returns the decoded string.
        /// </summary>
        public static string InlineDecode(string str)
        {
            // Any exception while decoding returns the input untouched and untrimmed; otherwise
            // Trim removes the space that DecodeQBStrings appended.
            try
            {
                return DecodeQBStrings(str).Trim();
            }
            catch
            {
                return str; 
            }
        }

        /// <summary>
        /// Checks if the given data is Unicode.
        /// </summary>
        /// <param name="data">Mime data to check.</param>
        public static bool IsUnicode(string data)
        {
            // Lower-casing first makes the test case-insensitive, but only these four spellings
            // are recognised, so "charset= utf-8" or "charset=utf8" gives false.
            string s = data.ToLower();
            return s.Contains("charset=utf-8") || s.Contains("charset = utf-8")
                || s.Contains("charset=\"utf-8\"") || s.Contains("charset = \"utf-8\"");
        }

        /// <summary>
        /// Tries to get message charset of a Mime message.
        /// </summary>
        /// <param name="data">Mime message.</param>
        /// <returns>Message charset or empty string (if no charset is defined or this is not MIME message).</returns>
        public static string TryToGetCharset(string data)
        {
            try
            {
                // Any exception from reading the message or asking for its charset gives the empty
                // string.
                MimeMessage message = new MimeMessage();
                StringReader reader = new StringReader(data);
                message.Read(reader);
                return message.GetMessageCharset();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Gets message encoding from the Mime data.
        /// </summary>
        public static System.Text.Encoding TryToGetEncoding(string data)
        {
            string cs = TryToGetCharset(data);
            System.Text.Encoding res = Encoding.UTF8;
            // An empty result or any spelling of utf-8 keeps UTF-8, and a name that GetEncoding
            // rejects also leaves UTF-8 in place.
            if (cs != "" && string.Compare(cs, "utf-8", true) != 0)
            {
                try
                {
                    res = System.Text.Encoding.GetEncoding(cs);
                }
                catch
                {
                }
            }
            return res;
        }

    }

    public enum Disposition
    {
        None = 0,
        Inline = 1,
        Attachment = 2
    }

    public enum MimeEncoding
	{
		None = 0,
		SevenBit = 1,
		Base64 = 2,
		QuotedPrintable = 3,
		EightBit = 4
	}

    public class MimeException : ApplicationException
    {
        public MimeException(string message) : base(message)
        {
        }
    }

}
