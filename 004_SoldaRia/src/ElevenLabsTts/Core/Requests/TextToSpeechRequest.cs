using System.Collections.Generic;
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Requests;

/// <summary>
/// Represents a text-to-speech request.
/// </summary>
public sealed class TextToSpeechRequest
{
    /// <summary>
    /// Gets the text.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Gets the voice id.
    /// </summary>
    public required string VoiceId { get; init; }

    /// <summary>
    /// Gets the model id.
    /// </summary>
    public string ModelId { get; init; }

    /// <summary>
    /// Gets the voice settings.
    /// </summary>
    public VoiceSettings VoiceSettings { get; init; }

    /// <summary>
    /// Gets the output format.
    /// </summary>
    public string OutputFormat { get; init; }

    /// <summary>
    /// Gets the language code.
    /// </summary>
    public string LanguageCode { get; init; }

    /// <summary>
    /// Gets the whether to enable logging.
    /// </summary>
    public bool? EnableLogging { get; init; }

    /// <summary>
    /// Gets the optimize streaming latency.
    /// </summary>
    public int? OptimizeStreamingLatency { get; init; }

    /// <summary>
    /// Gets the seed.
    /// </summary>
    public long? Seed { get; init; }

    /// <summary>
    /// Gets the previous text.
    /// </summary>
    public string PreviousText { get; init; }

    /// <summary>
    /// Gets the next text.
    /// </summary>
    public string NextText { get; init; }

    /// <summary>
    /// Gets the previous request ids.
    /// </summary>
    public IReadOnlyList<string> PreviousRequestIds { get; init; }

    /// <summary>
    /// Gets the next request ids.
    /// </summary>
    public IReadOnlyList<string> NextRequestIds { get; init; }

    /// <summary>
    /// Gets the text normalization mode.
    /// </summary>
    public string ApplyTextNormalization { get; init; }

    /// <summary>
    /// Gets whether to apply language-level text normalization.
    /// </summary>
    public bool? ApplyLanguageTextNormalization { get; init; }

    /// <summary>
    /// Gets the pronunciation dictionary locators.
    /// </summary>
    public IReadOnlyList<PronunciationDictionaryLocator> PronunciationDictionaryLocators { get; init; }

    /// <summary>
    /// Gets the use pvc as ivc flag.
    /// </summary>
    public bool? UsePvcAsIvc { get; init; }
}
