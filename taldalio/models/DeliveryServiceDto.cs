namespace taldalio.models;

//
// DeliveryServiceDto.cs
//
// This file contains the DeliveryServiceDto model class which represents
// SMTP delivery configuration settings including queue management and
// retry logic for outbound mail delivery.
//
// Purpose:
// - Define SMTP delivery settings and parameters
// - Configure delivery queue and thread management
// - Control retry attempts and delivery timing
// - Track mailbag delivery settings separately
//
// Delivery Configuration:
// - Next attempt timing (10 minutes default)
// - Delivery queue period (3 seconds default)
// - Thread management (3 max threads)
// - Retry limits (10 max, 50 mailbag max)
// - Enable/disable toggle for delivery service
//

/// <summary>
/// Data transfer object for SMTP delivery configuration settings.
/// Controls outbound mail delivery behavior including threading, retries, and queue management.
/// </summary>
public class DeliveryServiceDto
{
    /// <summary>
    /// Enables or disables the SMTP delivery service.
    /// </summary>
    public bool Enable { get; set; }
    
    /// <summary>
    /// Minutes to wait before next delivery attempt for failed messages.
    /// </summary>
    public int NextAttempt { get; set; } = 10;
    
    /// <summary>
    /// Seconds between delivery queue processing cycles.
    /// </summary>
    public int DeliveryQueuePeriod { get; set; } = 3;
    
    /// <summary>
    /// Maximum number of concurrent delivery threads.
    /// </summary>
    public int MaxDeliveryThreads { get; set; } = 3;
    
    /// <summary>
    /// Maximum delivery attempts for regular messages.
    /// </summary>
    public int MaxDeliveryAttempts { get; set; } = 10;
    
    /// <summary>
    /// Maximum delivery attempts for mailbag messages.
    /// </summary>
    public int MaxMailbagDeliveryAttempts { get; set; } = 50;
}
