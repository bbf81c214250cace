using System.Security.Cryptography;

namespace taldalio.utils
{
	/// <summary>
	/// An RSA key pair in PEM form (public key as SubjectPublicKeyInfo, private key as PKCS#8).
	/// </summary>
	public class KeyPair
	{
		public string PemPublic { get; private set; } = string.Empty;
		public string PemPrivate { get; private set; } = string.Empty;

		public static KeyPair Create(int bits)
		{
			using RSA rsa = RSA.Create(bits);
			return new KeyPair
			{
				PemPublic = rsa.ExportSubjectPublicKeyInfoPem(),
				PemPrivate = rsa.ExportPkcs8PrivateKeyPem()
			};
		}
	}
}
