/*
 * Request bodies for multi-voice dialogue: each DialogueInputDto pairs one text segment with the
 * voice that speaks it. The outer object adds optional model, language, settings, dictionary, seed
 * and normalization choices, and its init-only properties fix a request once it is built.
 */
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class TextToDialogueRequestDto
{
    /// <summary>
    /// Marked required, so an initializer that leaves it out does not compile; list order is kept
    /// in the JSON array.
    /// </summary>
    [JsonPropertyName("inputs")]
    public required IReadOnlyList<DialogueInputDto> Inputs { get; init; }

    [JsonPropertyName("model_id")]
    public string? ModelId { get; init; }

    [JsonPropertyName("language_code")]
    public string? LanguageCode { get; init; }

    [JsonPropertyName("settings")]
    public DialogueSettingsDto? Settings { get; init; }

    [JsonPropertyName("pronunciation_dictionary_locators")]
    public IReadOnlyList<PronunciationDictionaryLocatorDto>? PronunciationDictionaryLocators { get; init; }

    [JsonPropertyName("seed")]
    public long? Seed { get; init; }

    [JsonPropertyName("apply_text_normalization")]
    public string? ApplyTextNormalization { get; init; }
}

internal sealed class DialogueInputDto
{
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    [JsonPropertyName("voice_id")]
    public required string VoiceId { get; init; }
}

internal sealed class DialogueSettingsDto
{
    [JsonPropertyName("stability")]
    public double? Stability { get; init; }
}
