/*
 * Request body for single-voice synthesis of one text, with optional model, voice settings, seed,
 * context and normalization fields. It also holds the locator type that both this request and the
 * dialogue request use to name a pronunciation dictionary version. Only Text is required, and
 * every other property is nullable and init-only.
 */
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class TextToSpeechRequestDto
{
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    [JsonPropertyName("model_id")]
    public string? ModelId { get; init; }

    [JsonPropertyName("language_code")]
    public string? LanguageCode { get; init; }

    [JsonPropertyName("voice_settings")]
    public VoiceSettingsDto? VoiceSettings { get; init; }

    [JsonPropertyName("seed")]
    public long? Seed { get; init; }

    [JsonPropertyName("previous_text")]
    public string? PreviousText { get; init; }

    [JsonPropertyName("next_text")]
    public string? NextText { get; init; }

    [JsonPropertyName("previous_request_ids")]
    public IReadOnlyList<string>? PreviousRequestIds { get; init; }

    [JsonPropertyName("next_request_ids")]
    public IReadOnlyList<string>? NextRequestIds { get; init; }

    [JsonPropertyName("apply_text_normalization")]
    public string? ApplyTextNormalization { get; init; }

    [JsonPropertyName("apply_language_text_normalization")]
    public bool? ApplyLanguageTextNormalization { get; init; }

    [JsonPropertyName("pronunciation_dictionary_locators")]
    public IReadOnlyList<PronunciationDictionaryLocatorDto>? PronunciationDictionaryLocators { get; init; }

    [JsonPropertyName("use_pvc_as_ivc")]
    public bool? UsePvcAsIvc { get; init; }
}

internal sealed class PronunciationDictionaryLocatorDto
{
    /// <summary>
    /// Both members are required, so a locator cannot be built with only a dictionary id. The pair
    /// is sent as given, and nothing here checks that either string is non-empty.
    /// </summary>
    [JsonPropertyName("pronunciation_dictionary_id")]
    public required string PronunciationDictionaryId { get; init; }

    [JsonPropertyName("version_id")]
    public required string VersionId { get; init; }
}
