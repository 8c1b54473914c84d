namespace SoldaRia.Models;

/// <summary>
/// Application operation modes.
/// </summary>
public enum ApplicationMode
{
    /// <summary>
    /// Speech-to-Text conversion mode.
    /// </summary>
    SpeechToText,
        
    /// <summary>
    /// Text-to-Speech synthesis mode.
    /// </summary>
    TextToSpeech
}
