/*
 * Represents one header field as a name, a main value and semicolon-separated "key=value"
 * parameters. Parse splits the text at the first colon and then at the first semicolon, and
 * ToString writes the parts back with each parameter on its own folded line. MimeHeaderParams is a
 * case-insensitive dictionary whose Add keeps the first value given for a repeated key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace taldalio.mime
{
	/// <summary>
	/// Summary description for Mime EmailHeader.
	/// </summary>
	[Serializable]
	public class MimeHeader
	{
		public string FieldName { get; set; } = string.Empty;
		public string FieldValue { get; set; } = string.Empty;
		public MimeHeaderParams Parameters = new();

		public override string ToString()
		{
			string ret = FieldName + ": " + FieldValue;
			if (Parameters.Count > 0)
			{
				var list = new List<string>();

				foreach (string key in Parameters.Keys)
				{
					string value = Parameters[key];

					// Only the value "delivery-status" is written bare; every other value goes
					// through QuoteString.
					if (string.Equals(value, "delivery-status", StringComparison.OrdinalIgnoreCase))
					{
						list.Add($"{key}={value}");
					}
					else
					{
						list.Add($"{key}={MimeUtils.QuoteString(value)}");
					}
				}

				foreach (string param in list)
				{
					ret += ";\r\n    " + param;
				}
			}
			return ret;
		}

		public void Parse(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
			{
				throw new ArgumentException("Input string cannot be null or empty.", nameof(str));
			}

			FieldName = string.Empty;
			FieldValue = string.Empty;
			Parameters.Clear();

			// Trailing semicolons are trimmed, so "Content-Type: text/plain;" yields no empty
			// parameter.
			str = str.TrimEnd(';');
			int p = str.IndexOf(':');
			// With no colon, or a colon at position 0, the header is left with an empty name and
			// value and no error is raised.
			if (p <= 0)
			{
				return;
			}
			FieldName = str[..p].Trim();
			string valueAndParams = str[(p + 1)..].Trim();
			int p2 = valueAndParams.IndexOf(';');
			if (p2 < 0)
			{
				FieldValue = valueAndParams;
				return;
			}


			FieldValue = valueAndParams[..p2].Trim();
			string[] allParams = valueAndParams[(p2 + 1)..].Trim().Split(';', StringSplitOptions.RemoveEmptyEntries);
			foreach (string curParam in allParams)
			{
				string curParameter = curParam.Trim();
				p = curParameter.IndexOf('=');
				// A parameter without '=' makes the whole remainder the value: "X: a; b" ends with
				// FieldValue "a; b" and no parameters.
				if (p == -1)
				{
					Parameters.Clear();
					FieldValue = valueAndParams.Trim();
					break;
				}
				string head = curParameter[..p].Trim();
				string tail = curParameter[(p + 1)..].Trim();
				// Because Add skips existing keys, the first of two "charset=" parameters wins.
				Parameters.Add(head, MimeUtils.UnquoteString(tail));
			}
		}

		public MimeHeader()
		{
		}
		public MimeHeader(string fieldName, string fieldValue)
		{
			FieldName = fieldName;
			FieldValue = fieldValue;
		}
	}

	[Serializable]
	public class MimeHeaderParams : Dictionary<string, string>
	{
		/// <summary>
		/// Keys compare case-insensitively, so "Charset" and "charset" name the same parameter.
		/// </summary>
		public MimeHeaderParams() : base(StringComparer.OrdinalIgnoreCase)
		{

		}

		public new string this[string key]
		{
			get => base[key];
			set => base[key] = value;
		}

		public new ICollection<string> Keys => base.Keys;

		public new ICollection<string> Values => base.Values;

		// Ignores duplicate keys
		public new void Add(string key, string value)
		{
			if (!ContainsKey(key))
			{
				base.Add(key, value);
			}
		}

		public bool Contains(string key)
		{
			return ContainsKey(key);
		}

		public new void Remove(string key)
		{
			base.Remove(key);
		}
	}
}
