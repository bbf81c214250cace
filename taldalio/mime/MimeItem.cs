/*
 * Models one MIME entity: its headers, plus either text, a content stream, or child entities when
 * it is multipart. Read fills the headers first. For multipart it then reads a new MimeItem per
 * part until a part reports the closing boundary; text parts collect their lines, and other parts
 * decode their lines into a MemoryStream. Write emits the headers, a blank line, then either the
 * parts between boundary lines or the body in its transfer encoding. Content type, charset,
 * transfer encoding, disposition and file name are read from and written to the headers, so those
 * headers should be set before assigning Text, which encodes according to them.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace taldalio.mime
{
	/// <summary>
	/// Summary description for MimeItem.
	/// </summary>
	[Serializable]
	public class MimeItem
	{
		private System.IO.Stream? contentStream = null;
		private bool readOnlyHeaders = false;
		public MimeItems SubItems;
		public List<string> ContentLines { get; } = new();

		/// <summary>
		/// The setter copies each header into the existing collection instead of replacing the
		/// reference.
		/// </summary>
		public MimeHeaders Headers { get => headers; set {
				headers.Clear();
				foreach(MimeHeader h in value)
					headers.Add(h.FieldName, h.FieldValue, h.Parameters);
			}
		}
		/// <summary>
		/// Text stores the value already encoded for the current ItemEncoding and drops any stream,
		/// so Write then uses the text.
		/// </summary>
		public string Text { get => GetContentAsText(); set { SetContentAsText(value); contentStream = null; } }
		public string UTF8Text { get => GetTextAsUTF8(); } 
		/// <summary>
		/// Rebuilds the raw body lines as read, each ended by Environment.NewLine.
		/// </summary>
		public string ContentText { get {
				var stb = new StringBuilder();	
				foreach(var l in ContentLines)
					stb.AppendLine(l);
				return stb.ToString();
			}
		}

		/// <summary>
		/// Setting a stream clears the text, because Write prefers text over the stream.
		/// </summary>
		public System.IO.Stream? ContentStream { get => contentStream; set { contentStream = value; text = ""; } }
		public string Boundary { get => GetBoundary(); }
		public bool ReadOnlyHeaders { get => readOnlyHeaders; set => readOnlyHeaders = value; }
		public string ContentType { get {
				string ct = headers.GetFieldValue("Content-Type");
				if(ct == "")
					ct = "text/plain";
				return ct;
			} 
			set {
				// Each assignment of a multipart type generates a fresh boundary and writes it as
				// the boundary parameter; any other type leaves only the field's boundary cleared.
				headers.SetFieldValue("Content-Type", value);
				if(value.IndexOf("multipart") > -1) {
					boundary = MakeBoundary();	
					headers.SetParameterValue("Content-Type", "boundary", boundary);
				}else{
					boundary = "";
				}
			}
		}

		private string boundary = "";

		private string defaultCharSet = Encoding.Default.BodyName;
		public string DefaultCharSet { get => defaultCharSet; set => defaultCharSet = value; }
		
		/// <summary>
		/// The lookup order is the "charset" parameter, then "CharSet", then DefaultCharSet. A name
		/// that Encoding.GetEncoding rejects falls back to "us-ascii".
		/// </summary>
		public string CharSet { get {
				string cs = headers.GetParameterValue("Content-Type", "charset");
				if(cs == "")
					cs = headers.GetParameterValue("Content-Type", "CharSet");
				if(cs == "")
					cs = defaultCharSet;
				try {
					Encoding.GetEncoding(cs);
				}
				catch {
					cs = "us-ascii";
				}
				return cs;
			} 
			set {
				headers.SetParameterValue("Content-Type", "charset", value);
			}
		}
		public MimeEncoding ItemEncoding { get {
				// Missing or unrecognised transfer encodings read as SevenBit.
				string str = headers.GetFieldValue("Content-Transfer-Encoding").ToLower();
				return str switch
				{
					"7bit" => MimeEncoding.SevenBit,
					"8bit" => MimeEncoding.EightBit,
					"base64" => MimeEncoding.Base64,
					"quoted-printable" => MimeEncoding.QuotedPrintable,
					_ => MimeEncoding.SevenBit,
				};
			} 
			set {
				string str = "";
				str = value switch
				{
					MimeEncoding.SevenBit => "7bit",
					MimeEncoding.EightBit => "8bit",
					MimeEncoding.Base64 => "base64",
					MimeEncoding.QuotedPrintable => "quoted-printable",
					_ => "7bit",
				};
				if(str != "")
					headers.SetFieldValue("Content-Transfer-Encoding", str);
			}
		}
		public bool IsMultipart {
			get {
				// Any content type containing "multipart" in any case counts, for example
				// "Multipart/Mixed".
				return ContentType.IndexOf("multipart", StringComparison.CurrentCultureIgnoreCase) > -1;
			}
		}
		
		public string FileName { get{
				// Content-Type's name parameter is checked first, then Content-Disposition's
				// filename.
				string fn = headers.GetParameterValue("Content-Type", "name");
				if(fn == "" && headers.HeaderExist("Content-Disposition"))
					fn = headers.GetParameterValue("Content-Disposition", "filename");
				return fn;
			} 
			set {
				headers.SetParameterValue("Content-Type", "name", value);
				// The filename parameter is written only when a Content-Disposition header already
				// exists.
				if(headers.HeaderExist("Content-Disposition"))
					headers.SetParameterValue("Content-Disposition", "filename", value);
			}
		}
		public Disposition ContentDisposition { get { 
				string str = headers.GetFieldValue("Content-Disposition");
				if(string.Compare(str, "inline", true) == 0)
					return Disposition.Inline;
				if(string.Compare(str, "attachment", true) == 0)
					return Disposition.Attachment;
				return Disposition.None;
			} 
			set { 
				if(value == Disposition.Inline)
					headers.SetFieldValue("Content-Disposition", "inline");
				else if(value == Disposition.Attachment)
					headers.SetFieldValue("Content-Disposition", "attachment");
				else {
					// Disposition.None removes the header instead of writing a value.
					int i = headers.IndexOf("Content-Disposition");
					if(i > -1)
						headers.Remove(i);
				}
			}
		}
		public string ContentId { 
			get { return headers.GetFieldValue("Content-ID");} 
			set { headers.SetFieldValue("Content-ID", value);} 
		}

		public bool IsText {
			get { return ContentType.ToLower().IndexOf("text") > -1 || ContentType == "";}
		}
		public bool IsTextPlain {
			get { return ContentType.ToLower().IndexOf("text/plain") > -1 || ContentType == "";}
		}
		public bool IsTextHtml {
			get { return ContentType.ToLower().IndexOf("text/html") > -1 || ContentType == "";}
		}

		private MimeHeaders headers = new();
		private string text = "";
		public string GetBoundary()
		{
			return headers.GetParameterValue("content-type", "boundary");
		}

		/// <summary>
		/// The line breaks of the body are joined away before decoding, and the bytes are then read
		/// in CharSet.
		/// </summary>
		private string Base64DecodeText(string s)
		{
			string s1 = "";
			StringReader sr = new(s);
			using(sr) {
				string base64 = "";
				do {
					s1 = sr.ReadLine();
					if(s1 != null)
						base64 += s1;
				}while(s1 != null);
				
				s1 = Encoding.GetEncoding(CharSet).GetString(Convert.FromBase64String(base64));
			}
					
			return s1;
		}
		private string Base64EncodeText(string s)
		{
			return Convert.ToBase64String(Encoding.GetEncoding(CharSet).GetBytes(s));
		}

		private string GetContentAsText()
		{
			// The stored text is decoded by transfer encoding. A quoted-printable body is first
			// turned into bytes in CharSet, while 7bit and 8bit text is returned as stored.
			if(!IsMultipart) {
				if(ItemEncoding == MimeEncoding.QuotedPrintable)
					return QuotedPrintable.FromQPString(Encoding.GetEncoding(CharSet).GetBytes(text), CharSet);
				if(ItemEncoding == MimeEncoding.EightBit)
					return text;
				if(ItemEncoding == MimeEncoding.Base64)
					return Base64DecodeText(text);
				return text;
			} 
			return GetMultipartContent();
		}

		private void SetContentAsText(string value)
		{
			if(IsMultipart) 
				throw new NotImplementedException();

			if(ItemEncoding == MimeEncoding.Base64)
				text =  Base64EncodeText(value);
			else if(ItemEncoding == MimeEncoding.QuotedPrintable)
				text = QuotedPrintable.ToQPString(value);
			else 
				text = value;
		}

		private string GetTextAsUTF8()
		{
			return GetContentAsText();
		}

		private string GetMultipartContent()
		{
			throw new NotImplementedException();
		}

		private string MakeBoundary()
		{
			// Format "N" gives 32 hex digits without hyphens.
			return Guid.NewGuid().ToString("N");
		}
		public void Write(TextWriter sw)
		{
			headers.Write(sw);
			sw.WriteLine();
			if(this.IsMultipart) {
				// Each part is preceded by "--boundary", and the closing "--boundary--" comes
				// after an extra line break.
				boundary = MimeUtils.UnquoteString(GetBoundary());
				foreach(MimeItem item in SubItems)
				{
					sw.WriteLine("--" + boundary);
					item.Write(sw);
				}
				sw.WriteLine("\r\n--" + boundary + "--");
			} else {
				if(text != "")
					WriteText(sw);
				else if(contentStream != null)
					WriteStream(sw);
			}
		}
		private void WriteText(TextWriter sw)
		{
			var encoding = Encoding.GetEncoding(CharSet);
			// Text returns the decoded body, which is then re-encoded into bytes in CharSet for
			// the chosen transfer encoding.
			var b = encoding.GetBytes(this.Text);

			if(this.ItemEncoding == MimeEncoding.Base64) {
				int start = 0;
				do {
					// 57 bytes encode to exactly 76 base64 characters per line; 130 bytes give
					// lines of 57, 57 and 16 bytes, and an empty body writes one empty line.
					int count = 57;
					if(start + count > b.Length)
						count = b.Length - start;
					sw.WriteLine(Convert.ToBase64String(b, start, count));		
					start += 57;
				}while(start < b.Length);
			} 
			else if(this.ItemEncoding == MimeEncoding.QuotedPrintable) {
				sw.WriteLine(QuotedPrintable.ToQPString(b));
			} 
			else {
				sw.WriteLine(this.Text);
			}
		}
		private void WriteBase64Stream(TextWriter sw)
		{
			contentStream.Seek(0, SeekOrigin.Begin);
			// Up to 57 bytes are read per line. The loop ends only after a read returns 0, which
			// also writes one empty line.
			byte[] buffer = new byte[70];
			int count;
			do {	
				count = contentStream.Read(buffer, 0, 57);
				sw.WriteLine(Convert.ToBase64String(buffer , 0, count));
			}while(count != 0);
		}

		private void WriteQuotedPrintableStream(TextWriter sw)
		{
			if(contentStream != null)
			{
				contentStream?.Seek(0, SeekOrigin.Begin);
				// The stream is left open, so the item can be written or saved again.
				using(TextReader tr = new StreamReader(contentStream, leaveOpen: true))
				{
					string? s;
					// Each line is encoded separately, so line breaks in the stream stay hard line
					// breaks.
					while((s = tr.ReadLine()) != null)
						sw.WriteLine(QuotedPrintable.ToQPString(s));
				}
			}
		}

		private void WriteStream(TextWriter sw)
		{
			if(ItemEncoding == MimeEncoding.QuotedPrintable)
				WriteQuotedPrintableStream(sw);
			else if(ItemEncoding == MimeEncoding.Base64)
				WriteBase64Stream(sw);
			else {
				// 7bit and 8bit content is written as it is, as the header says.
				contentStream.Seek(0, SeekOrigin.Begin);
				// The stream is decoded as UTF-8 and left open for later writes.
				using(TextReader tr = new StreamReader(contentStream, Encoding.UTF8, leaveOpen: true))
					sw.Write(tr.ReadToEnd());
			}
		}

		public void Read(TextReader sr)
		{
			bool lastPart = false;
			bool eos = false;
			// An empty endBoundary means reading continues to the end of the reader or, for
			// non-text bodies, to a lone ".".
			Read(sr, "", ref lastPart, ref eos);
		}
	
		/// <summary>
		/// Main method for reading a email stream (usualy a network stream)
		/// This generates the structure needed for editing the email.
		/// After you got the email structure you can generate plain text rfc 822 compliant
		/// email sream again.
		/// </summary>
		/// <param name="sr">Stream to read from</param>
		/// <param name="endBoundary">End whit this boundary</param>
		/// <param name="lastPart">Is this last part, set this to true if end boundary is the last one, if it is only part boundary then this is not last part</param>
		/// <param name="eos">End of stream reached</param>
		public void Read(TextReader sr, string endBoundary, ref bool lastPart, ref bool eos)
		{
			ContentLines.Clear();
			headers.Read(sr);
			

			// With ReadOnlyHeaders set, the body is left unread in the reader.
			if(readOnlyHeaders)
				return;

			string line = null;


			//Is this multipart mime sream?
			if(IsMultipart)
			{	
				bool last = false;
				
				// Lines before the first line containing the boundary are skipped as preamble.
				string bnd = MimeUtils.UnquoteString(GetBoundary());

				//seek begining of boundary
				do{
					line = sr.ReadLine();
				}while(line != null && line.IndexOf(bnd) == -1 );
				
				if(line == null) 
					throw new System.Exception("Can not find declared boundary");

				do{
					MimeItem newItem = new();
					// The child reads up to the next line containing bnd and sets last when that
					// line is "--bnd--" or input runs out.
					newItem.Read(sr, bnd , ref last, ref eos);
					// Parts with neither headers nor lines are dropped.
					if(!(newItem.Headers.Count == 0 && newItem.ContentLines.Count == 0))
						SubItems.Add(newItem);
				}while(!last);
			}
			else if(IsText)
			{
				StringBuilder stb = new();
				
				bool last = false;
				do {
					line = sr.ReadLine();
					if(line != null)
					{
						// Matching is a substring test against the bare boundary, so both "--bnd"
						// and "--bnd--" stop the part.
						if(endBoundary != "")
							last = line.IndexOf(endBoundary) > -1;
						// A lone "." is dropped from a text body, but reading continues until a
						// boundary or the end of input.
						if(!last && line != ".")
						{
							stb.Append(line + "\r\n");
							ContentLines.Add(line);
						}
					}
					last = last || line == null;
				}while(!last);

				// Text is appended to any existing text, with each line ended by CRLF.
				text = text + stb.ToString();
				lastPart = string.Compare(line, "--" + endBoundary + "--") == 0 || line == null;
			}
			else 
			{
				bool last = false;
				contentStream = new MemoryStream();
				do {
					line = sr.ReadLine();
					if(line != null)
					{
						if(endBoundary != "")
							last = line.IndexOf(endBoundary) > -1;

						if(!last && line != ".")
						{
							if(ItemEncoding == MimeEncoding.Base64) {
								// Each line is decoded on its own, so every base64 line must be a
								// complete group of four characters or FromBase64String throws.
								byte[] decodedBytes = Convert.FromBase64String(line);
								contentStream.Write(decodedBytes, 0, decodedBytes.Length);
							} else {
								// Each line keeps its line break and its UTF-8 bytes; quoted-printable
								// lines are decoded, byte for byte, as base64 lines are.
								byte[] lineBytes = Encoding.UTF8.GetBytes(line + "\r\n");
								if(ItemEncoding == MimeEncoding.QuotedPrintable)
									lineBytes = Encoding.Latin1.GetBytes(QuotedPrintable.FromQPString(lineBytes, "iso-8859-1"));
								contentStream.Write(lineBytes, 0, lineBytes.Length);
							}
							ContentLines.Add(line);
						}
					}

					// Unlike text, a lone "." ends a non-text body.
					last = last || line == null || line == ".";
				}while(!last);

				if(line == null)
					lastPart = true;
				else
					lastPart = string.Compare(line, "--" + endBoundary + "--") == 0 || line == ".";

				// The stream is rewound so that callers read from the first byte.
				contentStream.Position = 0;
			}
			// Signals the enclosing reader that no more input follows.
			eos = line == "." || line == null;
		}

		public void SaveContentStream(string fileName)
		{
			//is text content?
			if(ContentType.Contains("text/")) {
				using StreamWriter sw = new StreamWriter(fileName);
				sw.Write(Text);
			}
			else  {
				byte[] dataBlock = new byte[4096];
				
				if(contentStream is null)
					return;
				contentStream?.Seek(0, SeekOrigin.Begin);
				int readBytes;
				using (FileStream fs = new(fileName, FileMode.Create, FileAccess.Write))
				{
					do {
						readBytes = contentStream.Read(dataBlock,0,4096);
						if(readBytes > 0)
							fs.Write(dataBlock,0,readBytes);							
					}while(readBytes > 0);
				}
			}
		}

		public void Clear()
		{
			Headers.Clear();
			SubItems.Clear();
			Text = "";
		}
		public MimeItem? GetSubPart(string contentType)
		{
			// The search is depth first and returns the first non-multipart part whose ContentType
			// matches ignoring case; a multipart container itself is never returned.
			if(this.IsMultipart) {
				for(int i = 0;i < SubItems.Count;i++) {
					var part = SubItems[i].GetSubPart(contentType);
					if(part != null)
						return part;
				}
				return null;
			}
			
			if(string.Compare(this.ContentType, contentType, true) == 0)
				return this;
			return null;
		}

		public MimeItem()
		{
			// Each item owns its sub-item list, which holds a reference back to this item.
			SubItems = new MimeItems(this);
		}
	}

	public class MimeItems : List<MimeItem>
	{
		private MimeItem parentItem;
		public MimeItems(MimeItem item)
		{
			this.parentItem = item;
		}
	}
}
