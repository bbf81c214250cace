/*
 * Holds one mail address as a display name plus an address, and converts it to and from header
 * text. Parse accepts several forms: "name <addr>", a quoted name alone, a name and an address
 * split at the first space, or a bare address. Any exception during parsing sets both parts to
 * "???". The Name getter decodes the stored name through MimeUtils.InlineDecode, while ToString
 * quotes the stored form.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace taldalio.mime
{
	/// <summary>
	/// Summary description for EmailAddress.
	/// </summary>
	[Serializable]
	public class EmailAddress
	{
		private string name = "";
		private string email = "";
		public string Name { get => MimeUtils.InlineDecode(name); set => name = value; }
		public string Email { get => email; set => email = value; }

		#region Methods
		public override string ToString()
		{
			if (name == "")
			{
				return "<" + email + ">";
			}
			return MimeUtils.QuoteString(name) + " <" + email + ">";
		}
		static bool IsQuoted(string str)
		{
			return str.StartsWith('\"') && str.EndsWith('\"');
		}

		static string Unquote(string str)
		{
			if (!str.StartsWith('\"') || !str.EndsWith('\"'))
			{
				return str;
			}
			return str[1..^1];
		}
		public void Parse(string str)
		{
			try
			{
				str = str.Trim();
				// LastIndexOf takes the final '<', so the bracketed part is the last one in the
				// text and anything before it becomes the name.
				int p = str.LastIndexOf('<');
				if (p == -1)
				{
					if (IsQuoted(str))
					{
						name = Unquote(str);
						email = "";
					}
					else if (str.IndexOf(' ') > -1)
					{
						int atPos = str.IndexOf('@');
						if (atPos > -1)
						{
							int spacePos = str.IndexOf(' ');
							if (spacePos > atPos)
							{
								email = str[..spacePos].Trim();
								name = str[spacePos..].Trim();
							}
							else
							{
								email = str[spacePos..].Trim();
								name = str[..spacePos].Trim();
							}
						}
						else
						{
							email = "";
							name = str;
						}
					}
					else
					{
						email = str;
						name = "";
					}
				}
				else
				{
					name = str[..p].Trim();
					name = MimeUtils.UnquoteString(name);
					email = str[(p + 1)..];
					int p2 = email.IndexOf('>');
					if (p2 == -1)
					{
						// A missing '>' is caught just below, so the address becomes "???" and is
						// never left half parsed.
						throw new MimeException("Unbalanced angle brackets");
					}
					email = email[..p2];
				}
			}
			catch
			{
				name = "???";
				email = "???";
			}
		}

		public void Parse(string str, string charSet, MimeEncoding mimeEncoding)
		{
			Parse(str);
			// Stores the inline-encoded form of the parsed name; the Name getter decodes it again.
			name = MimeUtils.InlineEncode(name, charSet, mimeEncoding);
		}

		public void Clear()
		{
			name = "";
			email = "";
		}

		#region Constructors
		public EmailAddress()
		{
		}
		public EmailAddress(string name, string email)
		{
			this.name = name;
			this.email = email;
		}
		public EmailAddress(string str)
		{
			Parse(str);
		}
		#endregion //Constructors

		#endregion //Methods
	}
}
