namespace SoldaRia.Models;

[Obsolete("Use UnifiedOperationState with OperationType.TextToSpeech instead. This will be removed in a future version.")]
public enum TextToSpeechState
{
    /// <summary>
    /// Ready - waiting for TTS generation to start
    /// </summary>
    Ready,
        
    /// <summary>
    /// Validating - validating TTS generation parameters and input
    /// </summary>
    Validating,
        
    /// <summary>
    /// Initializing - initializing TTS engine and loading models
    /// </summary>
    Initializing,
        
    /// <summary>
    /// Processing - actively generating audio from text
    /// </summary>
    Processing,
        
    /// <summary>
    /// Complete - TTS generation completed successfully
    /// </summary>
    Complete,
        
    /// <summary>
    /// Error - an error has occurred during TTS generation
    /// </summary>
    Error,
        
    /// <summary>
    /// Cancelled - TTS generation was cancelled by user
    /// </summary>
    Cancelled
}
