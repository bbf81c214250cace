using System.Security.Cryptography;
using System.Text;

namespace taldalio.utils
{
	/// <summary>
	/// Reversible encryption of stored passwords, and the text form of PEM keys.
	/// </summary>
	public static class Security
	{
		// The class's own key. Encrypt is deterministic: the nonce is derived from the text, so the
		// same password always gives the same stored value and can be compared as stored.
		private static readonly byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("taldalio.utils.Security stored password key"));

		private const int NonceSize = 12;
		private const int TagSize = 16;

		public static string Encrypt(string text)
		{
			byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
			byte[] nonce = HMACSHA256.HashData(key, plain)[..NonceSize];
			byte[] cipher = new byte[plain.Length];
			byte[] tag = new byte[TagSize];
			using (var aes = new AesGcm(key, TagSize))
			{
				aes.Encrypt(nonce, plain, cipher, tag);
			}
			return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
		}

		/// <summary>
		/// Returns null for a value that this class did not make.
		/// </summary>
		public static string? Decrypt(string text)
		{
			try
			{
				byte[] data = Convert.FromBase64String(text);
				if (data.Length < NonceSize + TagSize)
				{
					return null;
				}
				byte[] plain = new byte[data.Length - NonceSize - TagSize];
				using (var aes = new AesGcm(key, TagSize))
				{
					aes.Decrypt(data[..NonceSize], data[(NonceSize + TagSize)..], data[NonceSize..(NonceSize + TagSize)], plain);
				}
				return Encoding.UTF8.GetString(plain);
			}
			catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// The body of a PEM key on one line, as the DNS p= tag and the DKIM page show it.
		/// </summary>
		public static string StringifyKey(string pem)
		{
			var lines = pem.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			return string.Concat(lines.Where(l => !l.StartsWith("-----")));
		}
	}
}
