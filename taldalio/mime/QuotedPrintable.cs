using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace taldalio.mime
{
    public class QuotedPrintable
	{
        /// <summary>
        /// Hard-splits each line every pos characters and adds a soft break "=". A split that would
        /// fall inside an "=XX" escape moves back to before its '='.
        /// </summary>
        private static string WrapText(string s, int pos)
        {
            StringBuilder sb = new StringBuilder(s.Length + (s.Length / pos) * 3);
            string[] lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string txt = line;
                while (txt.Length > pos)
                {
                    int cut = txt[pos - 1] == '=' ? pos - 1 : txt[pos - 2] == '=' ? pos - 2 : pos;
                    sb.AppendLine(txt.Substring(0, cut) + "=");
                    txt = txt.Substring(cut);
                }
                // AppendLine adds a break after the last line as well, so the output always ends
                // with a newline.
                sb.AppendLine(txt);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Encodes string as Quoted Printable string.
        /// </summary>
        /// <param name="s">String which to encode.</param>
        /// <returns>The encoded string.</returns>
        public static string ToQPString(string s)
		{
			// '=' is escaped first so that the "=XX" codes added below are not escaped again.
			string tmp = s.Replace("=","=3D");
			for(int i=128;i<256;i++)
			{
				// "X" gives two digits for 128 to 255, so each code is exactly "=XX".
				string hex = "=" + i.ToString("X");
				string oneChar = new string((char)i,1);
				tmp = tmp.Replace(oneChar,hex);
			}
			return QuotedPrintable.WrapText(tmp,70);
		}

		/// <summary>
		/// Converts byte array to Quoted Printable string.
		/// </summary>
		public static string ToQPString(byte[] buf)
		{
			StringBuilder sb = new StringBuilder(buf.Length);
			foreach(byte b in buf)
			{
				if(b > 0x7F || b == '=')  //> 127 or '='
				{
					// "{0:X}" has no padding, but only bytes of 0x3D and up reach this line, so
					// the hex always has two digits.
					sb.AppendFormat("={0:X}",b);
				}
				else
				{
					sb.Append((char)b);
				}
			}
			return QuotedPrintable.WrapText(sb.ToString(),80);
		}

		/// <summary>
		/// Converts Quoted Printable string to string.
		/// </summary>
		public static string FromQPString(byte[] buf,string CharSet)
		{
			ArrayList bytes = new ArrayList();
			for(int i=0;i<buf.Length;)
			{
				byte b = buf[i];
				if(b == '=' && i + 1 < buf.Length && buf[i + 1] == '\n')
				{
					// A soft line break ending in a bare LF adds no byte either.
					i += 2;
				}
				else if(b == '=' && i + 2 < buf.Length)
				{
					string s = "";
					i++;
					s += (char)buf[i];
					i++;
					s += (char)buf[i];
					// "=\r\n" is a soft line break and adds no byte.
					if(s != "\r\n")  // quoted line break. rfc 2045 6.7 (5)
					{
						try
						{
							byte bb = byte.Parse(s, NumberStyles.AllowHexSpecifier);
							bytes.Add(bb);
						}
						catch(FormatException)
						{
							// Not an escape: the '=' is kept, and the two bytes after it are read again.
							bytes.Add(b);
							i -= 2;
						}
					}
					i++;
				}
				else
				{
					bytes.Add(b);
					i++;
				}
			}
			Type t = Type.GetType("System.Byte");
			if(t == null)
			{
				return "";
			}
			byte[] qpbuf = (byte[])bytes.ToArray(t);
            return Encoding.GetEncoding(CharSet).GetString(qpbuf);
		}

		/// <summary>
		/// Converts Quoted Printable string to string.
		/// </summary>
		public static string FromQPString(string s)
		{
            string x = s.Replace("=\r\n", "");   // quoted line break. rfc 2045 6.7 (5)
            // Every code from 00 to FF is written as one char per byte, so the result is
            // effectively Latin-1 whatever the charset. Lower-case codes are replaced before
            // upper-case ones, and "=3D" after all others, so the '=' it gives never starts a code.
            for (int i = 0; i < 256; i++)
			{
				if (i == '=')
					continue;
				string up = "=" + i.ToString("X2");
				string low = "=" + i.ToString("x2");
				string oneChar = new string((char)i,1);
				x = x.Replace(low,oneChar);
				x = x.Replace(up,oneChar);
			}
			x = x.Replace("=2E", ".");
            x = x.Replace("=2e", ".");
            x = x.Replace("=20", " ");
            x = x.Replace("=3F", "?");
            x = x.Replace("=3f", "?");
			x = x.Replace("=3D","=");
			x = x.Replace("=3d", "=");
			return x;
		}
	}
}
