namespace taldalio.models;

//
// LogFileInfo.cs
//
// This file contains the LogFileInfo model class which represents
// metadata information about application log files including file size
// and name information.
//
// Purpose:
// - Store log file metadata for display and management
// - Track file size and name information
// - Support log file listing and analysis functionality
//
// Properties:
// - File size in bytes for storage management
// - File name for identification and access
// - Used in log viewer interfaces and file management operations
//

/// <summary>
/// Data transfer object containing log file metadata information.
/// Used for displaying log file lists and managing log file storage.
/// </summary>
public class LogFileInfo
{
    /// <summary>
    /// Size of the log file in bytes.
    /// </summary>
    public long Size { get; set; }
    
    /// <summary>
    /// Name of the log file including extension.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}
