namespace SoldaRia.Models;

/// <summary>
/// Operation types within the unified application
/// </summary>
public enum OperationType
{
    /// <summary>No operation</summary>
    None = 0,
        
    /// <summary>Speech-to-Text conversion</summary>
    SpeechToText = 1,
        
    /// <summary>Text-to-Speech synthesis</summary>
    TextToSpeech = 2,
        
    /// <summary>Translation between languages</summary>
    Translation = 3,
        
    /// <summary>File operations (load, save)</summary>
    FileOperation = 4
}
