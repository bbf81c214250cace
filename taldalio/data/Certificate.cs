/*
 * Chooses and loads the server's X.509 certificate once, at construction. Each of path, key path
 * and password is taken from its environment variable when that is non-empty, and otherwise from
 * configuration. A .pfx path is opened with the password. Any other path is read as a PEM
 * certificate combined with a separate PEM private key file. When no path is set, the key path is
 * missing or loading throws, Cert is left null despite its non-nullable type, so users of Cert
 * must check for null.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace taldalio.data
{
    public class Certificate : ICertificate
    {
        public Certificate(ILogger<ICertificate> logger, IConfiguration config)
        {
            try
            {
                // Check for environment variables first
                var certPath = Environment.GetEnvironmentVariable("CERT_PATH");
                var certKeyPath = Environment.GetEnvironmentVariable("CERT_KEY_PATH");
                var password = Environment.GetEnvironmentVariable("CERT_PASSWORD");

                logger.LogDebug("CERT_PATH: {CertPath}", certPath);
                logger.LogDebug("CERT_KEY_PATH: {CertKeyPath}", certKeyPath);
                // Only whether a password is set is logged, never its value.
                logger.LogDebug("CERT_PASSWORD: {CertPasswordSet}", !string.IsNullOrEmpty(password) ? "set" : "not set");

                // Use environment variables if available, otherwise fall back to config
                var path = !string.IsNullOrEmpty(certPath) ? certPath : config.GetValue<string>("Certificate:Path") ?? "";
                var keyPath = !string.IsNullOrEmpty(certKeyPath) ? certKeyPath : config.GetValue<string>("Certificate:KeyPath") ?? "";
                var passwordToUse = !string.IsNullOrEmpty(password) ? password : config.GetValue<string>("Certificate:Password") ?? "";

                // A missing path leaves Cert null without the warning that a missing key path
                // produces.
                if (string.IsNullOrEmpty(path))
                {
                    Cert = null!;
                    return;
                }

                // The extension test ignores case, so ".PFX" also works, and the key path is not
                // used for this format.
                if (path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
                {
                    Cert = new X509Certificate2(path, passwordToUse);
                    logger.LogInformation("The following certificate will be used: {Subject}, expires {Expires}", Cert.Subject, Cert.GetExpirationDateString());
                    return;
                }
            
                // The path is known to be non-empty here, so this branch is taken only when the
                // key path is missing.
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(keyPath))
                {
                    logger.LogWarning("No certificate configured");
                    Cert = null!;
                    return;
                }

                // CreateFromPem pairs the certificate with its private key. An unreadable file or
                // a key that does not match throws and ends in the catch below.
                Cert = X509Certificate2.CreateFromPem(File.ReadAllText(path), File.ReadAllText(keyPath));
                logger.LogInformation("The following certificate will be used: {Subject}, expires {Expires}", Cert.Subject, Cert.GetExpirationDateString());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load certificate");
                Cert = null!; // bit of a hack ... but means we should always have an instance even if errors are logged
            }
        }

        /// <summary>
        /// This is null whenever no certificate was loaded.
        /// </summary>
        public X509Certificate2 Cert { get; set; }
    }

}
