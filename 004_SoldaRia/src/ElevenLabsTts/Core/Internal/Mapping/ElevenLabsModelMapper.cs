/*
 * Converts a model DTO into the immutable ElevenLabsModelInfo domain object, or returns null when
 * the DTO is absent or has a blank ModelId. Text fields are trimmed and blank ones become null.
 * Null language lists become empty arrays. Unmapped JSON properties are copied into a detached,
 * case-insensitive dictionary.
 */
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Internal.Dtos;

namespace ElevenLabsTts.Core.Internal.Mapping;

internal static class ElevenLabsModelMapper
{
    public static ElevenLabsModelInfo? ToDomain(ModelDto? dto)
    {
        // A blank id rejects the whole model; for example, a ModelId of "  " yields null rather
        // than a model with an empty id.
        if (dto is null || string.IsNullOrWhiteSpace(dto.ModelId))
        {
            return null;
        }

        return new ElevenLabsModelInfo(
            dto.ModelId,
            NullIfWhiteSpace(dto.Name),
            NullIfWhiteSpace(dto.Description),
            dto.CanBeFinetuned,
            dto.CanDoTextToSpeech,
            dto.CanDoVoiceConversion,
            dto.CanUseStyle,
            dto.CanUseSpeakerBoost,
            dto.ServesProVoices,
            dto.RequiresAlphaAccess,
            dto.TokenCostFactor,
            dto.MaxCharactersRequestFreeUser,
            dto.MaxCharactersRequestSubscribedUser,
            dto.MaximumTextLengthPerRequest,
            dto.Languages?
                .Where(language => language is not null && !string.IsNullOrWhiteSpace(language.LanguageId))
                .Select(language => new ElevenLabsModelLanguage(language.LanguageId, NullIfWhiteSpace(language.Name)))
                .ToArray() ?? [],
            dto.ModelRates is null ? null : new ElevenLabsModelRates(dto.ModelRates.CharacterCostMultiplier),
            NullIfWhiteSpace(dto.ConcurrencyGroup),
            CloneExtensionData(dto.ExtensionData));
    }

    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> CloneExtensionData(
        Dictionary<string, System.Text.Json.JsonElement>? extensionData)
    {
        if (extensionData is null || extensionData.Count == 0)
        {
            return new Dictionary<string, System.Text.Json.JsonElement>();
        }

        // JsonElement.Clone detaches each value from its source JsonDocument, so the result stays
        // readable after that document is disposed. Keys that differ only by case collide under
        // this comparer, and ToDictionary throws on such a collision.
        return extensionData.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: " Eleven " becomes "Eleven", while "", "   " and null all become null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
