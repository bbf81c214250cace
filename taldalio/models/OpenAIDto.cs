using taldalio.data;

namespace taldalio.models;

//
// OpenAIDto.cs
//
// This file contains the OpenAIDto model class which represents
// OpenAI service configuration settings including API authentication,
// endpoints, and content processing limits.
//
// Purpose:
// - Define OpenAI API integration settings
// - Configure GPT model parameters and limits
// - Manage API authentication and access control
// - Set content processing size constraints
//
// API Configuration:
// - Model selection (default: gpt-4)
// - API key management for authentication
// - Endpoint configuration for OpenAI API
// - Content size limits (200KB default)
// - Enable/disable toggle for OpenAI integration
//

/// <summary>
/// Data transfer object for OpenAI API integration configuration settings.
/// Controls AI-powered mail processing, analysis, and content filtering capabilities.
/// </summary>
public class OpenAIDto
{
    /// <summary>
    /// Enables or disables OpenAI integration for mail processing.
    /// </summary>
    public bool Enable { get; set; }
    
    /// <summary>
    /// AI model to use for processing (default: gpt-4).
    /// </summary>
    public string Model { get; set; } = "gpt-4";
    
    /// <summary>
    /// API key for OpenAI service authentication.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    
    /// <summary>
    /// OpenAI API endpoint URL for chat completions.
    /// </summary>
    public string EndPoint { get; set; } = "https://api.openai.com/v1/chat/completions";
    
    /// <summary>
    /// Maximum content size in kilobytes for AI processing.
    /// </summary>
    public int MaxSize { get; set; } = 200;
    
    /// <summary>
    /// Action to take when content is flagged as spam by AI analysis.
    /// </summary>
    public SpamAction SpamAction { get; set; }
}
