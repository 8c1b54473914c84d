using System;

namespace SoldaRia.Models;

/// <summary>
/// Configuration for TTS UI panel visibility based on current state.
/// NOTE: This is maintained for backward compatibility - consider using UnifiedOperationState directly.
/// </summary>
[Obsolete("Use UnifiedOperationStatus for unified state and UI management. This will be removed in a future version.")]
public class TextToSpeechUIState
{
    public TextToSpeechState CurrentState { get; set; }
    
    /// <summary>
    /// Whether input area should be visible and editable.
    /// </summary>
    public bool ShowInputPanel => true; // Always enabled for all states
    
    /// <summary>
    /// Whether voice settings panel should be visible and editable.
    /// </summary>
    public bool ShowVoiceSettingsPanel => CurrentState != TextToSpeechState.Processing;
    
    /// <summary>
    /// Whether progress panel should be visible.
    /// </summary>
    public bool ShowProgressPanel => CurrentState != TextToSpeechState.Ready;
    
    /// <summary>
    /// Whether result panel with wave marker should be visible.
    /// </summary>
    public bool ShowResultPanel => CurrentState == TextToSpeechState.Complete;
    
    /// <summary>
    /// Whether footer buttons should be visible.
    /// </summary>
    public bool ShowFooterPanel => true; // Always enabled for all states
    
    /// <summary>
    /// Whether preview button should be enabled.
    /// </summary>
    public bool EnablePreviewButton => CurrentState == TextToSpeechState.Ready;
    
    /// <summary>
    /// Whether generate button should be enabled.
    /// </summary>
    public bool EnableGenerateButton => CurrentState == TextToSpeechState.Ready;
    
    /// <summary>
    /// Whether cancel button should be enabled.
    /// </summary>
    public bool EnableCancelButton => CurrentState == TextToSpeechState.Processing || CurrentState == TextToSpeechState.Initializing;
    
    /// <summary>
    /// Status text to display based on current state.
    /// </summary>
    public string StatusText => CurrentState switch
    {
        TextToSpeechState.Ready => "Ready",
        TextToSpeechState.Validating => "Validating input...",
        TextToSpeechState.Initializing => "Initializing TTS engine...",
        TextToSpeechState.Processing => "Generating audio...",
        TextToSpeechState.Complete => "Audio generation complete",
        TextToSpeechState.Error => "Error occurred",
        TextToSpeechState.Cancelled => "Cancelled",
        _ => "Unknown state"
    };
    
    /// <summary>
    /// Process state text to display based on current state.
    /// </summary>
    public string ProcessStateText => CurrentState switch
    {
        TextToSpeechState.Ready => "Ready",
        TextToSpeechState.Validating => "Validating",
        TextToSpeechState.Initializing => "Initializing",
        TextToSpeechState.Processing => "Processing",
        TextToSpeechState.Complete => "Complete",
        TextToSpeechState.Error => "Error",
        TextToSpeechState.Cancelled => "Cancelled",
        _ => "Unknown"
    };
}
