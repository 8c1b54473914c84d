using System.Collections.Generic;
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Requests;

/// <summary>
/// Represents a text-to-dialogue request.
/// </summary>
public sealed class TextToDialogueRequest
{
    /// <summary>
    /// Gets the dialogue inputs.
    /// </summary>
    public required IReadOnlyList<DialogueInput> Inputs { get; init; }

    /// <summary>
    /// Gets the model id.
    /// </summary>
    public string ModelId { get; init; }

    /// <summary>
    /// Gets the language code.
    /// </summary>
    public string LanguageCode { get; init; }

    /// <summary>
    /// Gets the dialogue settings.
    /// </summary>
    public DialogueSettings Settings { get; init; }

    /// <summary>
    /// Gets the pronunciation dictionary locators.
    /// </summary>
    public IReadOnlyList<PronunciationDictionaryLocator> PronunciationDictionaryLocators { get; init; }

    /// <summary>
    /// Gets the seed.
    /// </summary>
    public long? Seed { get; init; }

    /// <summary>
    /// Gets the text normalization mode.
    /// </summary>
    public string ApplyTextNormalization { get; init; }

    /// <summary>
    /// Gets the output format.
    /// </summary>
    public string OutputFormat { get; init; }
}
