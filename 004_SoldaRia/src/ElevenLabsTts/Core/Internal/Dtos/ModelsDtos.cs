/*
 * Describes one model entry as read from JSON, with ModelRatesDto nested under model_rates. Every
 * property is nullable, so a field missing from the payload stays null rather than failing or
 * taking a default, and callers must check each one before use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class ModelDto
{
    [JsonPropertyName("model_id")]
    public string? ModelId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("can_be_finetuned")]
    public bool? CanBeFinetuned { get; set; }

    [JsonPropertyName("can_do_text_to_speech")]
    public bool? CanDoTextToSpeech { get; set; }

    [JsonPropertyName("can_do_voice_conversion")]
    public bool? CanDoVoiceConversion { get; set; }

    [JsonPropertyName("can_use_style")]
    public bool? CanUseStyle { get; set; }

    [JsonPropertyName("can_use_speaker_boost")]
    public bool? CanUseSpeakerBoost { get; set; }

    [JsonPropertyName("serves_pro_voices")]
    public bool? ServesProVoices { get; set; }

    [JsonPropertyName("token_cost_factor")]
    public double? TokenCostFactor { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("requires_alpha_access")]
    public bool? RequiresAlphaAccess { get; set; }

    [JsonPropertyName("max_characters_request_free_user")]
    public int? MaxCharactersRequestFreeUser { get; set; }

    [JsonPropertyName("max_characters_request_subscribed_user")]
    public int? MaxCharactersRequestSubscribedUser { get; set; }

    [JsonPropertyName("maximum_text_length_per_request")]
    public int? MaximumTextLengthPerRequest { get; set; }

    /// <summary>
    /// Element shape comes from ModelLanguageDto; a missing field leaves this null, which is not
    /// the same as an empty list.
    /// </summary>
    [JsonPropertyName("languages")]
    public List<ModelLanguageDto>? Languages { get; set; }

    [JsonPropertyName("model_rates")]
    public ModelRatesDto? ModelRates { get; set; }

    [JsonPropertyName("concurrency_group")]
    public string? ConcurrencyGroup { get; set; }

    /// <summary>
    /// During deserialization, any JSON property without a matching mapped name is stored here
    /// under its JSON name. New response fields are therefore kept rather than dropped, and the
    /// dictionary stays null when there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

internal sealed class ModelRatesDto
{
    [JsonPropertyName("character_cost_multiplier")]
    public double? CharacterCostMultiplier { get; set; }
}
