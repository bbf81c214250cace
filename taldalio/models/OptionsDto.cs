namespace taldalio.models;

//
// OptionsDto.cs
//
// This file contains the OptionsDto model class which represents
// SMTP server configuration options including security features,
// timeout settings, and protocol configurations.
//
// Purpose:
// - Define SMTP server configuration options and parameters
// - Configure security features (SPF, DKIM, DMARC)
// - Set timeout and protocol settings
// - Control relay and network access behavior
//
// Configuration Categories:
// - Network settings (hostname, DNS servers, timeouts)
// - Security features (SPF, DKIM, DMARC validation)
// - Mail handling (relay control, bounce settings)
// - SSL/TLS configuration and protocol support
// - IMAP idle timeout for mail client sessions
// - Spam folder configuration
//

/// <summary>
/// Data transfer object for SMTP server configuration options and security settings.
/// Controls server behavior including network settings, security features, and protocol configurations.
/// </summary>
public class OptionsDto
{
    /// <summary>
    /// SMTP server hostname for HELO/EHLO commands.
    /// </summary>
    public string LocalHost { get; set; } = string.Empty;
    
    /// <summary>
    /// Comma-separated list of DNS servers for lookups.
    /// </summary>
    public string DnsServers { get; set; } = "8.8.8.8, 8.8.4.4, 2001:4860:4860::8888, 2001:4860:4860::8844";

    /// <summary>
    /// Enables relay mode (accepts mail for any destination).
    /// </summary>
    public bool AllowRelay { get; set; }

    /// <summary>
    /// Enables SPF (Sender Policy Framework) validation.
    /// </summary>
    public bool CheckSpf { get; set; }
    
    /// <summary>
    /// Enables DKIM (DomainKeys Identified Mail) validation.
    /// </summary>
    public bool CheckDKIM { get; set; }

    /// <summary>
    /// Enables DMARC (Domain-based Message Authentication, Reporting and Conformance) validation.
    /// </summary>
    public bool CheckDMARC { get; set; }
    
    /// <summary>
    /// Server name used in SMTP greeting and headers.
    /// </summary>
    public string ServerName { get; set; } = "taldalio";
    
    /// <summary>
    /// Connection timeout in seconds.
    /// </summary>
    public int Timeout { get; set; } = 30;
    
    /// <summary>
    /// IMAP idle timeout in seconds (default: 30 minutes).
    /// </summary>
    public int ImapIdleTimeout { get; set; } = 30*60;

    /// <summary>
    /// Display name for bounce message sender.
    /// </summary>
    public string BouncesFromName { get; set; } = "Bounced message";
    
    /// <summary>
    /// Email address for bounce message sender.
    /// </summary>
    public string BouncesFromEmail { get; set; } = "bounce@mail.com";

    /// <summary>
    /// Comma-separated list of supported SSL/TLS protocols.
    /// </summary>
    public string SslProtocols { get; set; } = "Tls11, Tls12, Tls13";

    /// <summary>
    /// Name of the folder for spam messages.
    /// </summary>
    public string SpamFolderName { get; set; } = "Spam";
}
