namespace taldalio.models;

//
// MailbagDto.cs
//
// This file contains the MailbagDto model class which represents
// mailbag server configuration including domains, destination servers,
// and delivery policies.
//
// Purpose:
// - Define mailbag server configuration parameters
// - Configure domain handling and destination routing
// - Control delivery port and user validation settings
// - Enable primary/backup server delivery policies
//
// Configuration Options:
// - Unique record number and ID for mailbag identification
// - Domain list for mail handling and routing
// - Primary delivery server configuration
// - Fallback server settings (conditional delivery based on primary failure)
// - Destination port configuration (25 default)
// - Valid user list
//

/// <summary>
/// Data transfer object for mailbag SMTP server configuration settings.
/// Controls mail handling behavior, delivery routing, domain management, and backup server policies.
/// </summary>
public class MailbagDto
{
    /// <summary>
    /// Unique record number in the database.
    /// </summary>
    public int RecNo { get; set; }
    
    /// <summary>
    /// Unique identifier for the mailbag configuration.
    /// </summary>
    public string Id { get; set; } = String.Empty;
    
    /// <summary>
    /// List of domains handled by this mailbag server.
    /// </summary>
    public string Domains { get; set; }  = String.Empty;
    
    /// <summary>
    /// Primary destination server for mail delivery.
    /// </summary>
    public string DestinationServer { get; set; }  = "mail.xyz.com";
    
    /// <summary>
    /// Whether this mailbag only accepts mail when primary server is down.
    /// </summary>
    public bool AcceptOnlyIfDown { get; set; }
    
    /// <summary>
    /// Port number for mail delivery (typically 25).
    /// </summary>
    public int DestinationPort { get; set; } = 25;
    
    /// <summary>
    /// List of valid users that can be registered
    /// </summary>
    public string ValidUsers { get; set; } = String.Empty;
}
