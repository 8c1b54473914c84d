/*
 * Internal JSON shape of voice settings that maps each property to a snake_case name through
 * JsonPropertyName; init-only setters fix each value once the object is built.
 */
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class VoiceSettingsDto
{
    [JsonPropertyName("stability")]
    public double? Stability { get; init; }

    [JsonPropertyName("similarity_boost")]
    public double? SimilarityBoost { get; init; }

    [JsonPropertyName("style")]
    public double? Style { get; init; }

    [JsonPropertyName("use_speaker_boost")]
    public bool? UseSpeakerBoost { get; init; }

    [JsonPropertyName("speed")]
    public double? Speed { get; init; }
}
