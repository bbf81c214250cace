namespace taldalio.models;

//
// SpamStatsDto.cs
//
// This file contains the SpamStatsDto model class which represents
// spam filter statistics and processing metrics for monitoring
// and reporting spam detection effectiveness.
//
// Purpose:
// - Define spam filter performance statistics
// - Track message processing outcomes and metrics
// - Monitor spam detection effectiveness
// - Support reporting and analytics functionality
//
// Statistics Tracked:
// - Total messages processed
// - Messages passed (clean mail)
// - Messages rejected (spam blocked)
// - Messages quarantined (suspicious content)
// - Processing errors and failures
// - Filter name and reset timestamp tracking
//

/// <summary>
/// Data transfer object containing spam filter processing statistics and metrics.
/// Used for monitoring spam detection performance and generating reports.
/// </summary>
public class SpamStatsDto
{
    /// <summary>
    /// Total number of messages processed by the spam filter.
    /// </summary>
    public int Processed { get; set; }
    
    /// <summary>
    /// Number of messages that passed spam detection (clean mail).
    /// </summary>
    public int Passed { get; set; }
    
    /// <summary>
    /// Number of messages rejected as spam.
    /// </summary>
    public int Rejected { get; set; }
    
    /// <summary>
    /// Number of messages quarantined for review.
    /// </summary>
    public int Quarantined { get; set; }
    
    /// <summary>
    /// Number of processing errors encountered.
    /// </summary>
    public int Error { get; set; }
    
    /// <summary>
    /// Name of the spam filter or service being tracked.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Date and time when the statistics were last reset.
    /// </summary>
    public DateTime LastResetDateTime { get; set; } = DateTime.Now;
}
