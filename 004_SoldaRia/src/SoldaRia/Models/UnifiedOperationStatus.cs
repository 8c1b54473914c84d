namespace SoldaRia.Models;

/// <summary>
/// Unified operation status model for both Speech-to-Text and Text-to-Speech operations.
/// Provides consistent status reporting across both feature areas with operation-type awareness.
/// </summary>
public class UnifiedOperationStatus
{
    /// <summary>
    /// Gets a properly formatted status text with intelligent defaults
    /// </summary>
    /// <returns>Formatted status text based on current state</returns>
    public string GetFormattedStatusText()
    {
        // Return the explicit StatusText if it's set and meaningful
        if (!string.IsNullOrEmpty(StatusText))
        {
            return StatusText;
        }

        // Generate appropriate status text based on state and operation type
        return (State, OperationType) switch
        {
            (UnifiedOperationState.Validating, OperationType.SpeechToText) => "Validating audio file...",
            (UnifiedOperationState.Validating, OperationType.TextToSpeech) => "Validating text input...",
            (UnifiedOperationState.Initializing, OperationType.SpeechToText) => "Loading AI model...",
            (UnifiedOperationState.Initializing, OperationType.TextToSpeech) => "Initializing TTS engine...",
            (UnifiedOperationState.Processing, OperationType.SpeechToText) => "Processing audio...",
            (UnifiedOperationState.Processing, OperationType.TextToSpeech) => "Generating audio...",
            (UnifiedOperationState.Ready, _) => "Ready",
            (UnifiedOperationState.FileLoaded, _) => $"File loaded: {FileName}",
            (UnifiedOperationState.Translating, _) => "Translating to English...",
            (UnifiedOperationState.Complete, _) => "Operation completed successfully",
            (UnifiedOperationState.Error, _) => ErrorMessage ?? "An error occurred",
            (UnifiedOperationState.Cancelled, _) => "Operation cancelled",
            _ => "Unknown state"
        };
    }

    /// <summary>
    /// Current operation state in the unified state machine
    /// </summary>
    public UnifiedOperationState State { get; set; }

    /// <summary>
    /// Type of operation being performed (SpeechToText or TextToSpeech)
    /// </summary>
    public OperationType OperationType { get; set; }

    /// <summary>
    /// Progress percentage (0-100) for the current operation
    /// </summary>
    public int ProgressPercentage { get; set; }

    /// <summary>
    /// Formatted status text for display in UI (can be set or auto-generated)
    /// </summary>
    public string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// File name for Speech-to-Text operations (empty for TextToSpeech)
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Detected language ID from STT operations
    /// </summary>
    public string? DetectedLanguage { get; set; }

    /// <summary>
    /// Original transcribed text from STT operations
    /// </summary>
    public string? OriginalText { get; set; }

    /// <summary>
    /// Translated text result (STT translation or TTS processed text)
    /// </summary>
    public string? TranslatedText { get; set; }

    /// <summary>
    /// Whether the operation encountered an error
    /// </summary>
    public bool HasError { get; set; }

    /// <summary>
    /// Error message details if HasError is true
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error type for intelligent error handling and UI messaging
    /// </summary>
    public ErrorType ErrorType { get; set; }

    /// <summary>
    /// Error severity for helping UI decide how to display the error.
    /// </summary>
    public ErrorSeverity ErrorSeverity { get; set; }

    /// <summary>
    /// Whether the current operation can be retried after an error
    /// </summary>
    public bool CanRetry { get; set; }

    /// <summary>
    /// Whether the operation can be translated (STT only)
    /// </summary>
    public bool CanTranslate { get; set; }

    /// <summary>
    /// Computed property indicating if operation is complete
    /// </summary>
    public bool IsComplete => State == UnifiedOperationState.Complete;

    /// <summary>
    /// Computed property indicating if operation can be cancelled
    /// </summary>
    public bool CanCancel => State == UnifiedOperationState.Processing || 
                            State == UnifiedOperationState.Initializing || 
                            State == UnifiedOperationState.Translating;

    /// <summary>
    /// Computed property indicating if UI should show progress indicator
    /// </summary>
    public bool ShowProgress => State == UnifiedOperationState.Processing || 
                               State == UnifiedOperationState.Initializing || 
                               State == UnifiedOperationState.Validating ||
                               State == UnifiedOperationState.Translating;

    /// <summary>
    /// Computed property indicating if results should be displayed
    /// </summary>
    public bool ShowResults => State == UnifiedOperationState.Complete && !HasError;

    /// <summary>
    /// Computed property indicating if error state should be displayed
    /// </summary>
    public bool ShowError => HasError;

    /// <summary>
    /// Computed property indicating if file/start controls should be enabled
    /// </summary>
    public bool EnableStartControls => State == UnifiedOperationState.Ready || 
                                      State == UnifiedOperationState.FileLoaded;

    /// <summary>
    /// Computed property indicating if cancel controls should be shown
    /// </summary>
    public bool ShowCancelControls => CanCancel;
}
