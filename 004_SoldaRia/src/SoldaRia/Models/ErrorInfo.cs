using System;

namespace SoldaRia.Models;

/// <summary>
/// Error information for display and handling
/// </summary>
public class ErrorInfo
{
    public ErrorType ErrorType { get; set; }
    public ErrorSeverity Severity { get; set; }

    /// <summary>
    /// Alias for Severity property - used by MainWindow for error handling
    /// </summary>
    public ErrorSeverity ErrorSeverity => Severity;
    public string UserMessage { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string SuggestedAction { get; set; } = string.Empty;
    public string TechnicalMessage { get; set; } = string.Empty;
    public bool CanRetry { get; set; } = true;
    public bool CanAutoRecover { get; set; }
    public string? FilePath { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
