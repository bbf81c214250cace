using taldalio.utils;

namespace taldalio.models;

//
// ServerInfoDto.cs
//
// This file contains the ServerInfoDto and ServiceDto model classes which represent
// server information and service configuration data transfer objects for mail server
// management and monitoring.
//
// Purpose:
// - Define server information data structures for monitoring
// - Manage service configuration settings
// - Provide build information and server statistics
// - Track uptime and system status information
//
// Server Information Metrics:
// - Account counts and domain statistics
// - Login activity and authentication stats
// - Service status indicators (Spam, AI, Lockout)
// - Security service status (AbuseIPDB)
// - Server uptime and version tracking
//

/// <summary>
/// Data transfer object containing comprehensive server information and statistics.
/// Used for server monitoring, status display, and system administration.
/// </summary>
public class ServerInfoDto
{
    /// <summary>
    /// Total number of user accounts configured on the server.
    /// </summary>
    public int TotalAccounts { get; set; }
    
    /// <summary>
    /// Total number of domain groups configured.
    /// </summary>
    public int TotalDomainGroups { get; set; }
    
    /// <summary>
    /// Total number of domains handled by the server.
    /// </summary>
    public int TotalDomains { get; set; }
    
    /// <summary>
    /// Total number of successful login attempts.
    /// </summary>
    public int TotalLogins { get; set; }

    /// <summary>
    /// Indicates if SpamAssassin service is enabled and running.
    /// </summary>
    public bool SpamAssassinEnabled { get; set; }
    
    /// <summary>
    /// Indicates if OpenAI integration is enabled and configured.
    /// </summary>
    public bool OpenAIEnabled { get; set; }
    
    /// <summary>
    /// Indicates if automatic account locout protection is enabled.
    /// </summary>
    public bool AutoLockoutEnabled { get; set; }
    
    /// <summary>
    /// Indicates if AbuseIPDB IP reputation checking is enabled.
    /// </summary>
    public bool AbuseIPDbSettingsEnabled { get; set; }
    
    /// <summary>
    /// Current server build version identifier.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    
    /// <summary>
    /// Date and time when the server software was last started/restarted.
    /// </summary>
    public DateTime LastStartDate { get; set; } = DateTime.MinValue;
    
    /// <summary>
    /// Human-readable string showing server uptime (e.g., "3 days, 5 hours").
    /// </summary>
    public string UptimeString { get; set; } = string.Empty;

    /// <summary>
    /// Gets the build date of the server executable in YYYYMMDD format.
    /// </summary>
    /// <returns>Formatted build date string.</returns>
    public string GetBuildDateString()
    {
        // The date comes from the entry assembly file's last write time, not from embedded build
        // metadata, so copying or touching the executable changes it. The "yyyyMMdd" format gives
        // an 8-digit sortable string, e.g. 20240315.
        return StringUtils.GetEntryAssemblyFileLastWriteTime().ToString("yyyyMMdd");
    }
}

/// <summary>
/// Data transfer object for mail server service configuration settings.
/// Controls individual service behavior such as SMTP, IMAP, HTTP, and other mail services.
/// </summary>
public class ServiceDto
{
    /// <summary>
    /// Type of service (SMTP, IMAP, HTTP, etc.).
    /// </summary>
    public string ServiceType { get; set; } = string.Empty;
    
    /// <summary>
    /// Enables or disables the specific service.
    /// </summary>
    public bool Enable { get; set; }
    
    /// <summary>
    /// Greeting message displayed when clients connect to the service.
    /// </summary>
    public string Greeting { get; set; } = string.Empty;
    
    /// <summary>
    /// Maximum number of concurrent connections allowed.
    /// </summary>
    public int Limit { get; set; }

    /// <summary>
    /// The parameterless constructor is kept so serializers and model binding can create the object
    /// and then fill its properties. Without it, only the four-argument constructor would be
    /// available.
    /// </summary>
    public ServiceDto()
    {

    }

    /// <summary>
    /// Initializes a new instance of the ServiceDto class with specified parameters.
    /// </summary>
    /// <param name="serviceType">The type of service (SMTP, IMAP, HTTP, etc.).</param>
    /// <param name="enable">Whether the service is enabled.</param>
    /// <param name="greeting">The greeting message for client connections.</param>
    /// <param name="limit">Maximum concurrent connections allowed.</param>
    public ServiceDto(string serviceType, bool enable, string greeting, int limit)
    {
        // The constructor assigns the values as given and does not check them. A null serviceType
        // or greeting replaces the empty-string defaults, and a zero or negative limit is stored
        // unchanged.
        ServiceType = serviceType;
        Enable = enable;
        Greeting = greeting;
        Limit = limit;
    }
}
