/*
 * One page of voice search results, with the voice entries plus HasMore, TotalCount and
 * NextPageToken, each null when absent; unmapped fields land in ExtensionData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class VoiceSearchResponseDto
{
    [JsonPropertyName("voices")]
    public List<VoiceDto>? Voices { get; set; }

    [JsonPropertyName("has_more")]
    public bool? HasMore { get; set; }

    [JsonPropertyName("total_count")]
    public int? TotalCount { get; set; }

    [JsonPropertyName("next_page_token")]
    public string? NextPageToken { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
