namespace SoldaRia.Models;

public enum UnifiedOperationState
{
    /// <summary>
    /// Ready - waiting for user input (file load for STT, text input for TTS)
    /// </summary>
    Ready,
        
    /// <summary>
    /// File Loaded - file selected, ready to start processing/generation
    /// </summary>
    FileLoaded,
        
    /// <summary>
    /// Validating - validating input (file for STT, text/parameters for TTS)
    /// </summary>
    Validating,
        
    /// <summary>
    /// Initializing - preparing processing environment (engine, models)
    /// </summary>
    Initializing,
        
    /// <summary>
    /// Processing/Generating - actively processing (STT) or generating (TTS)
    /// </summary>
    Processing,
        
    /// <summary>
    /// Translating - translating content between languages
    /// </summary>
    Translating,

    /// <summary>
    /// Complete - operation completed successfully
    /// </summary>
    Complete,
        
    /// <summary>
    /// Error - an error has occurred during processing
    /// </summary>
    Error,
        
    /// <summary>
    /// Cancelled - operation was cancelled by user
    /// </summary>
    Cancelled,
        
    /// <summary>
    /// Show All - special state for displaying all available options/actions
    /// </summary>
    ShowAll
}
