/*
 * Maps between file names and MIME content types. GetContentType looks the extension up in ASP.NET
 * Core's FileExtensionContentTypeProvider and falls back to application/octet-stream.
 * GetExtensionForContentType returns "bin" for every input.
 */
using Microsoft.AspNetCore.StaticFiles;


namespace taldalio.mime
{
	/// <summary>
	/// Summary description for MimeInfo.
	/// </summary>
	public static class MimeInfo
	{
		public static string GetExtensionForContentType(string contentType)
		{
			return contentType switch
			{
				_ => "bin"
			};
		}

		public static string GetContentType(string fileName)
		{
			var provider = new FileExtensionContentTypeProvider();

			if (!provider.TryGetContentType(fileName, out string? contentType))
			{
				contentType = "application/octet-stream"; // Default MIME type
			}

			return contentType;
		}
	}
}
