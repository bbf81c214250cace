/*
 * Holds one nullable X509Certificate2, so consumers must handle a missing certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace taldalio.data;

public interface ICertificate {
	X509Certificate2? Cert { get; set; }
}
