/*
 * Keeps an ordered list of EmailAddress entries, parsed from and written to a comma-separated
 * header value. ToString joins the entries with a comma and a folded line break followed by three
 * spaces of indent. Parse splits the input on commas that are outside double quotes and builds
 * each entry through EmailAddress's string constructor. SortByEmails orders the list by address,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace taldalio.mime
{
	/// <summary>
	/// Summary description for EmailAddresses.
	/// </summary>
	[Serializable]
	public class EmailAddresses : List<EmailAddress>
	{
		public override string ToString()
		{
			string ret = "";
			for (int i = 0; i < Count; i++)
			{
				if (i > 0)
				{
					ret = ret + ",\r\n   " + this[i].ToString();
				}
				else
				{
					ret = this[i].ToString();
				}
			}
			return ret;
		}
		/// <summary>
		/// Commas inside double quotes are masked as '\0' so they do not split the list, then
		/// restored. An empty input still yields one entry.
		/// </summary>
		public void Parse(string str)
		{
			Clear();
			bool inQuotes = false;
			StringBuilder stb = new StringBuilder();
			foreach (char c in str)
			{
				if (c == '\"')
				{
					// The quote toggles before the comma test and is itself kept, so EmailAddress
					// still sees the quoted name.
					inQuotes = !inQuotes;
				}
				if (c == ',' && inQuotes)
				{
					stb.Append('\0');
				}
				else
				{
					stb.Append(c);
				}
			}
			// Empty input gives one empty string here, which EmailAddress parses to an empty name
			// and an empty address.
			string[] allAddr = stb.ToString().Split(',');
			foreach (string s in allAddr)
			{
				Add(new EmailAddress(s.Replace('\0', ',').Trim()));
			}
		}
		public void Parse(string str, string charSet, MimeEncoding mimeEncoding)
		{
			Parse(str);
			foreach (EmailAddress emailAddress in this)
			{
				// Name returns the decoded name, so each name is encoded afresh in the given
				// charset and encoding.
				emailAddress.Name = MimeUtils.InlineEncode(emailAddress.Name, charSet, mimeEncoding);
			}
		}

		public void SortByEmails()
		{
			Sort(new EmailAddressComparer());
		}

		#region Constructors
		public EmailAddresses()
		{
		}
		public EmailAddresses(string str)
		{
			Parse(str);
		}
		#endregion //Constructors
	}

	#region Comparers
	class EmailAddressComparer : IComparer<EmailAddress>
	{
		public int Compare(EmailAddress? addr1, EmailAddress? addr2)
		{
			// The third argument makes the comparison case-insensitive.
			return string.Compare(addr1.Email, addr2.Email, true);
		}
	}
	#endregion //Comparers
}
