/*
 * Static helpers for strings, paths, relative times and mail text: they tokenise space-separated
 * lines while honouring quotes or parentheses, split addresses at the first of several separator
 * characters, normalise slashes and line endings, and build Soundex-style codes, message
 * identifiers and wildcard domain checks. The methods hold no shared state. A few build on others:
 * GetFolderAbove chains NormalizePath, RemoveTrailingSlash and AppendTrailingSlash, and two of the
 * splitters pass each token through Unquote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Mail;

using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;

namespace taldalio.utils
{
    public static class StringUtils
	{
        /// <summary>
        /// Returns the folder that holds the entry assembly's file, so the result does not depend
        /// on the current directory.
        /// </summary>
        public static string GetRootPath()
        {
            return System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Null or empty names map to "_Default"; otherwise each space becomes an underscore, so
        /// "Sales Team" gives "Sales_Team".
        /// </summary>
        public static string NormalizeDomainGroupName(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return "_Default";
            return groupName.Replace(' ', '_');
        }

        public static string GetVersionNumber()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no entry assembly or it has no file location, so
        /// callers can test for that value instead of handling an exception.
        /// </summary>
        public static DateTime GetEntryAssemblyFileCreationTime()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
                return DateTime.MinValue;
            var location = assembly.Location;
            if (string.IsNullOrEmpty(location))
                return DateTime.MinValue;
            return File.GetCreationTime(location);
        }
        public static DateTime GetEntryAssemblyFileLastWriteTime()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
                return DateTime.MinValue;
            var location = assembly.Location;
            if (string.IsNullOrEmpty(location))
                return DateTime.MinValue;
            return File.GetLastWriteTime(location);
        }

        /// <summary>
        /// Under a minute it gives whole seconds only; otherwise it joins days, hours and minutes
        /// with commas. Once a minute has passed, minutes are always written, and hours are written
        /// whenever at least an hour has passed even if the hour part is zero: 90 minutes gives "1
        /// hour, 30 minutes ago", and 2 days 5 minutes gives "2 days, 0 hours, 5 minutes ago". A
        /// future time gives a negative second count.
        /// </summary>
        public static string GetAgoString(DateTime dateTime, bool appendAgo = true)
        {
            var ts = DateTime.Now - dateTime;
            if (ts.TotalSeconds < 60)
            {
                return $"{(int)ts.TotalSeconds} seconds{(appendAgo ? " ago" : "")}";
            }
            var sb = new StringBuilder();
            if (ts.Days > 0)
            {
                sb.Append($"{ts.Days} day{(ts.Days > 1 ? "s" : "")}");
            }
            if (ts.TotalHours >= 1)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append($"{ts.Hours} hour{(ts.Hours != 1 ? "s" : "")}");
            }
            if (ts.TotalMinutes > 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append($"{ts.Minutes} minute{(ts.Minutes != 1 ? "s" : "")}");
            }
            if (appendAgo)
            {
                sb.Append(" ago");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compact form of GetAgoString with the same rules, so 1 day, 3 hours and 5 minutes gives
        /// "1d 3h 5m ago".
        /// </summary>
        public static string GetShortAgoString(DateTime dateTime, bool appendAgo = true)
        {
            var ts = DateTime.Now - dateTime;
            if (ts.TotalSeconds < 60)
            {
                return $"{(int)ts.TotalSeconds}s{(appendAgo ? " ago" : "")}";
            }
            var sb = new StringBuilder();
            if (ts.Days > 0)
            {
                sb.Append($"{ts.Days}d");
            }
            if (ts.TotalHours >= 1)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append($"{ts.Hours}h");
            }
            if (ts.TotalMinutes > 0)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append($"{ts.Minutes}m");
            }
            if (appendAgo)
            {
                sb.Append(" ago");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain from outer to inner and joins each Message with " - "; an
        /// outer "Load failed" wrapping "File missing" gives "Load failed - File missing".
        /// </summary>
        public static string GetExtendedExceptionMessage(this Exception ex)
        {
            if (ex == null)
                return string.Empty;
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" - ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A string made of one double quote counts as quoted, because it both starts and ends with
        /// that character.
        /// </summary>
        private static bool IsQuoted(string str)
        {
            return str.StartsWith('"') && str.EndsWith('"');
        }


        /// <summary>
        /// Any conversion failure, such as non-numeric text or a value outside the Int32 range,
        /// returns defaultValue instead of throwing.
        /// </summary>
        public static int ToIntDef(string str, int defaultValue)
        {
            try
            {
                return Convert.ToInt32(str);
            }
            catch { } // Not required - fail silently

			return defaultValue;
		}

		/// <summary>
		/// Strips one outer pair of double quotes; the length check leaves a lone quote unchanged,
		/// and inner quotes are kept.
		/// </summary>
		public static string Unquote(string str)
		{
			if (str.Length >= 2 && str.StartsWith('"') && str.EndsWith('"'))
				return str[1..^1];
            return str;
        }

        /// <summary>
        /// Trims and wraps the string only when it is not already quoted; an already quoted string
        /// comes back untrimmed.
        /// </summary>
        public static string Quote(string str)
		{
			if (IsQuoted(str) == false)
				return "\"" + str.Trim() + "\"";
			return str;
        }

        public static string Unbracket(string str)
		{
			if (str.Length >= 2 && str.StartsWith('(') && str.EndsWith(')'))
				return str[1..^1];
			return str;
        }

        public static string Unbracket(string str, char left, char right)
        {
            if (str.Length >= 2 && str.StartsWith(left) && str.EndsWith(right))
                return str[1..^1];
            return str;
        }

        /// <summary>
        /// Splits on spaces outside double quotes. Each quote flips the quoted state and is kept,
        /// so Unquote can strip the outer pair from the finished token: a "b c" d gives a, b c and
        /// d. Runs of spaces yield no empty entries, and an unclosed quote keeps the rest of the
        /// line as one token.
        /// </summary>
        public static List<string> SplitString(string str)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(str))
                return list;
            bool inQuotes = false;
            var sb = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                var c = str[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    sb.Append(c);
                }
                else if (c == ' ' && !inQuotes)
                {
                    if (sb.Length > 0)
                    {
                        var item = sb.ToString().Trim();
                        if (item.Length > 0)
                        {
                            list.Add(Unquote(item));
                        }
                        sb.Clear();
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Flushes the last token, because the loop only emits a token when it meets a space.
            if (sb.Length > 0)
            {
                var finalItem = sb.ToString().Trim();
                if (finalItem.Length > 0)
                {
                    list.Add(Unquote(finalItem));
                }
            }

            return list;
        }

        /// <summary>
        /// Swaps spaces inside parentheses for a placeholder character, splits on spaces, then
        /// restores those spaces and unquotes each token; "FETCH (A B) C" gives FETCH, (A B) and C.
        /// Nesting is not counted, so the first ')' ends the protected span. Any placeholder
        /// character already in the input also comes back as a space.
        /// </summary>
        public static List<string> SplitStringBracket(string str)
		{
			var list = new List<string>();
            if (str == null)
                return list;
            var masked = "";
			char placeHolder = Convert.ToChar(255);
			bool inBracket = false;
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '(')
					inBracket = true;
				if (str[i] == ')')
					inBracket = false;
				if (inBracket && str[i]==' ')
					masked = masked + placeHolder;
				else
					masked = masked + str[i];
			}
            var arr = masked.Split(' ');
            foreach(var str1 in arr)
            {
                if (str1.Trim() != "")
                    list.Add(Unquote(str1.Trim().Replace(placeHolder, ' ')));
            }
			return list;
		}

        /// <summary>
        /// Uses the same masking as SplitStringBracket but also protects spaces inside double
        /// quotes; tokens keep their quotes because Unquote is not applied.
        /// </summary>
        public static List<string> SplitStringBracketOrQuote(string str)
        {
            var list = new List<string>();
            if (str == null)
                return list;
            string masked = "";
            char placeHolder = Convert.ToChar(255);
            bool inBracket = false;
            bool inQuote = false;
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '"')
                    inQuote = !inQuote;
                if (str[i] == '(')
                    inBracket = true;
                if (str[i] == ')')
                    inBracket = false;
                if ((inBracket || inQuote) && str[i] == ' ')
                    masked = masked + placeHolder;
                else
                    masked = masked + str[i];
            }
            var arr = masked.Split(' ');
            foreach (var str1 in arr)
            {
                if (str1.Trim() != "")
                    list.Add(str1.Trim().Replace(placeHolder, ' '));
            }
            return list;
        }

        /// <summary>
        /// Returns the text after the first '@', '%', '#' or '$', so "joe%site.com" gives
        /// "site.com"; with none of these it returns an empty string.
        /// </summary>
        public static string PickDomain(this string address)
		{
            var chars = new char[] { '@', '%', '#', '$' };
            int i = address.IndexOfAny(chars);
			if (i > -1)
                return address[(i + 1)..];
			return "";
        }

        /// <summary>
        /// Returns the text before the first separator, or the whole address when there is none.
        /// </summary>
        public static string PickUserName(string address)
        {
            char[] chars = new char[] { '@', '%', '#', '$' };
            int i = address.IndexOfAny(chars);
            if (i > -1)
                return address[..i];
            return address;
        }

        /// <summary>
        /// Removes only trailing space characters; tabs and other whitespace stay.
        /// </summary>
        public static string RemoveTrailingBlanks(string str)
		{
            while (str.EndsWith(" ") && str.Length > 0)
            {
				str = str.Remove(str.Length - 1, 1);
            }
			return str;
        }

        public static string GenerateUid()
        {
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Joins a 32-digit hex GUID, the UTC time as yyyyMMddHHmmss and the host name inside angle
        /// brackets; the GUID keeps identifiers from one host distinct within the same second.
        /// </summary>
        public static string GenerateMessageId(string localHost)
        {
            var uid = GenerateUid().ToLowerInvariant();
            var now = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            return $"<{uid}{now}@{localHost}>";
        }

        public static string GenerateMessageId()
        {
            var localHost = Dns.GetHostName();
            return GenerateMessageId(localHost);
        }
        

        /// <summary>
        /// Fills both outputs from a single split at the first separator, giving the same results
        /// as PickUserName and PickDomain.
        /// </summary>
        public static void SplitAddress(string address, out string userName, out string domain)
		{
            var chars = new char[] { '@', '%', '#', '$' };
            int i = address.IndexOfAny(chars);
            if (i > -1)
			{
                userName = address[..i];
                domain = address[(i + 1)..];
			}
			else
			{
				userName = address;
				domain = "";
			}
		}

		/// <summary>
		/// Turns backslashes into slashes and collapses runs of slashes, so "a\b//c" gives
		/// "a/b/c/". With fileName false the result always ends in '/'.
		/// </summary>
		public static string NormalizePath(this string folderName, bool fileName = false)
		{
            if (string.IsNullOrEmpty(folderName))
                return string.Empty;

            // replace backslashes
			var fldr = folderName.Replace("\\", "/");

            // Replace redundant slashes
            fldr = Regex.Replace(fldr, @"/{2,}", "/");

            if (!fileName && !fldr.EndsWith("/"))
                fldr += "/";

            return fldr;
		}

        /// <summary>
        /// Never adds a trailing slash. The loop repeats until no doubled slash remains, so "a///b"
        /// becomes "a/b".
        /// </summary>
        public static string ReplaceBackSlashes(string str)
        {
            str = str.Replace('\\', '/');
            while (str.Contains("//"))
            {
                str = str.Replace("//", "/");
            }
            return str;
        }

        /// <summary>
        /// Lowercases and trims each segment, drops empty ones, and rebuilds the path after the
        /// first "_users" segment, adding a slash after each part: "/Root/_Users/Bob/Inbox" gives
        /// "bob/inbox/". When "_users" is absent the index is -1, so all segments are kept; when it
        /// is the last segment the result is empty.
        /// </summary>
        public static string PickJustFolderName(string folderName)
        {
            var parts = new List<string>();
            foreach (var str in folderName.Split('/'))
			{
                var strLower = str.ToLower().Trim();
				if (strLower != "")
					parts.Add(strLower);
            }
            var index = parts.IndexOf("_users");
            var sb = new StringBuilder();
            for (int i = index + 1; i < parts.Count; i++)
                sb.Append(parts[i] + "/");
            return sb.ToString();
        }

        /// <summary>
        /// Collects lines up to, but not including, the first empty line, ending each with the
        /// environment newline; text with no empty line is returned whole.
        /// </summary>
        public static string GetHeaders(string data)
        {
            using (StringReader sr = new StringReader(data))
            {
                var sb = new StringBuilder();
                bool done = false;
                while (sr.Peek() != -1 && !done)
                {
                    var str = sr.ReadLine();
                    done = (str == "");
                    if (!done)
                        sb.AppendLine(str);
                }
                return sb.ToString();
            }
        }

        public static string IMAPEncode(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            // The multi-character sequence is replaced before single '+' characters, while its '+'
            // is still there to match.
            return Encoding.UTF8.GetString(bytes).Replace("+ACY-", "&-").Replace('+', '&');
        }

        public static string IMAPDecode(string str)
        {
            // "&-" must be expanded before single '&' characters are converted; otherwise it would
            // become "+-" and never match.
            var str1 = str.Replace("&-", "+ACY-");
            str1 = str1.Replace('&', '+');
            // Now do UTF8
            var bytes = Encoding.UTF8.GetBytes(str1);
            return Encoding.UTF8.GetString(bytes);
        }

        public static bool WCDomainMatch(string domainName, string wcDomainName)
        {
            // eg - *.abcd.com
            var chars = new char[1] { '.' };
            var arr = domainName.Split(chars); // eg mail.xyz.abcd.com
            var arrWC = wcDomainName.Split(chars);


            if (arr.Length > arrWC.Length)
                return false; // Wild car domain covers only up to itself

            if (arr.Length != arrWC.Length)
                arr = AdjustLength(arr, arrWC.Length);
            // Now compare portion by portion
            int lenArr = arr.Length;
            for (int i = 0; i < lenArr; i++)
            {
                var str1 = arr[i];
                var str = arrWC[i];
				if (str == "*") // if wild-card - the string "*" is used
					str = str1; // just take actual strings
				if (string.Compare(str1, str, true) != 0)
                    return false;
            }
            return true; // if comparison has got this far - match
        }

        /// <summary>
        /// Pads with filler labels at the front, or drops leading labels, until the array has len
        /// entries, which keeps the rightmost labels aligned with the pattern.
        /// </summary>
        private static string[] AdjustLength(string[] dnArray, int len)
        {
            var lst = dnArray.ToList();
            if (dnArray.Length < len)
            {
                int numAdd = len - dnArray.Length;
                for (int i = 0; i < numAdd; i++)
                {
                    lst.Insert(0, "abc"); // anything... '*' will match
                }
                return lst.ToArray();
            }

            if (dnArray.Length > len)
            {
                int numRem = dnArray.Length - len;
                for (int i = 0; i < numRem; i++)
                {
                    lst.RemoveAt(0); // just drop extra parts of domn
                }
                return lst.ToArray();
            }
            return dnArray;
        }

        /// <summary>
        /// Codes each space-separated word and joins the codes with no separator, so "Robert Smith"
        /// gives "R163S530".
        /// </summary>
        public static string GetSoundexForSentence(string data)
        {
            var words = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (var word in words)
            {
                sb.Append(GetSoundex(word));
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Builds a four-character Soundex-style code. Letters outside a to z are dropped, the
        /// first letter is kept as is, and the later letters map to digit groups, with zeros added
        /// as padding. Tracing "Robert": R; o has no code; b adds 1; e adds nothing; r adds 6; t
        /// adds 3, and reaching length 4 stops the loop, giving "R163".
        /// </summary>
        public static string GetSoundex(string aData)
        {
            if (string.IsNullOrEmpty(aData))
                return "";
            var src = aData.ToLower();
            var letters = new StringBuilder();
            foreach (char chr in src)
            {
                if (chr >= 'a' && chr <= 'z')
                    letters.Append(chr);
            }
			// only keep alpha
            string str = letters.ToString();
            if (str == "")
                return "";

            StringBuilder digitsOut = new StringBuilder();

            // The first letter is not coded and does not set prev, so a next letter from the same
            // group is still written.
            digitsOut.Append(str.Substring(0, 1));
            string prev = "";
            string code = "";
            string c = "";
            for (int i = 1; i < str.Length; i++)
            {
                c = str.Substring(i, 1).ToLower();
                code = "";
                if ("bfpv".IndexOf(c) > -1)
                    code = "1";
                else if ("cgjkqsxz".IndexOf(c) > -1)
                    code = "2";
                else if ("dt".IndexOf(c) > -1)
                    code = "3";
                else if (c == "l")
                    code = "4";
                else if ("mn".IndexOf(c) > -1)
                    code = "5";
                else if (c == "r")
                    code = "6";
                // A digit equal to the last one written is skipped; a letter with no code appends
                // an empty string, which changes nothing.
                if (code != prev)
                    digitsOut.Append(code);
                if (digitsOut.Length == 4)
                    break;
                // Uncoded letters leave prev unchanged, so letters of one group separated by a
                // vowel give one digit: "Tymczak" yields "T520".
                if (code != "")
                    prev = code;
            }
            // Short codes are filled with zeros, so "Lee" gives "L000".
            if (digitsOut.Length < 4)
            {
                digitsOut.Append(new string('0', 4 - digitsOut.Length));
            }
            return digitsOut.ToString().ToUpper();
        }

        public static string AppendTrailingSlash(string str)
        {
            if (str.EndsWith("/"))
                return str;
            return str + "/";
        }

        /// <summary>
        /// Strips every trailing slash, so "a//" gives "a" and "///" gives an empty string; null or
        /// empty input is returned unchanged.
        /// </summary>
        public static string RemoveTrailingSlash(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            int i = str.Length - 1;
            while (i >= 0 && str[i] == '/')
            {
                i--;
            }
            return str[..(i + 1)];
        }

        /// <summary>
        /// CRLF pairs are reduced to LF first, so the last step does not double them; lone CRs also
        /// become LF before every LF becomes CRLF.
        /// </summary>
        public static string NormalizeText(this string str)
		{
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            return str
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "\r\n");
        }

        /// <summary>
        /// Returns the parent folder with a trailing slash, so "a/b/c/" gives "a/b/". A path with
        /// no slash, or with its only slash at the start, gives an empty string: both "a" and "/a/"
        /// return "".
        /// </summary>
        public static string GetFolderAbove(string str)
		{
            str = RemoveTrailingSlash(NormalizePath(str));
            int i = str.LastIndexOf('/');
            if (i <= 0) // If '/' not found or only at first posn, return ""
                return "";

            return AppendTrailingSlash(str[..i]);
        }

        public static string PickFromDomain(string msgText)
        {
            // Pick 1st From: <abc@xyz>
            var line = "";
            using (StringReader sr = new StringReader(msgText))
            {
                while(true)
                {
                    var line1 = sr.ReadLine();
                    if (string.IsNullOrEmpty(line1))
                        break;
                    if (!line1.ToLower().StartsWith("from:"))
                        continue;
                    line = line1;
                    break;
                }
            }
            if (line == "")
                return "";

            int i = line.IndexOf('<');
            if (i == -1)
                return "";
            line = line[(i + 1)..].Replace(">", "");

            i = line.IndexOf('@');
            if (i == -1)
                return "";
            return line[(i + 1)..].Trim();
        }
    }
}
