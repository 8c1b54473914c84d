/*
 * Turns a VoiceDto into the domain VoiceInfo, filling gaps from secondary sources. Labels are
 * merged first, then used to derive languages, and the languages in turn feed model ids, accent
 * and preview URL. Label lookups ignore case because the merged dictionary uses KeyComparer, and
 * strings taken from the DTO are trimmed, with blank values treated as missing.
 */
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Internal.Dtos;

namespace ElevenLabsTts.Core.Internal.Mapping;

internal static class ElevenLabsVoiceMapper
{
    private static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;

    public static VoiceInfo? ToDomain(VoiceDto dto)
    {
        // A missing or blank id yields null instead of a half-built voice, so callers mapping a
        // list must skip nulls.
        if (dto is null || string.IsNullOrWhiteSpace(dto.VoiceId))
        {
            return null;
        }

        // Order matters: languages read the merged labels for their fallback code, and model ids,
        // accent and preview URL all read those languages.
        var labels = MergeLabels(dto.Labels, dto.Sharing?.Labels);
        var languages = MapVerifiedLanguages(dto.VerifiedLanguages, labels);
        var supportedModelIds = GetSupportedModelIds(dto.HighQualityBaseModelIds, languages);
        var accent = TryGetLabel(labels, "accent") ?? languages.FirstOrDefault()?.Accent;
        var previewUrl = NullIfWhiteSpace(dto.PreviewUrl) ?? languages.FirstOrDefault()?.PreviewUrl;

        return new VoiceInfo(
            dto.VoiceId,
            NullIfWhiteSpace(dto.Name) ?? dto.VoiceId,
            ParseGender(TryGetLabel(labels, "gender")),
            accent,
            NullIfWhiteSpace(dto.Category) ?? NullIfWhiteSpace(dto.Sharing?.Category),
            NullIfWhiteSpace(dto.Description) ?? NullIfWhiteSpace(dto.Sharing?.Description),
            previewUrl,
            labels,
            supportedModelIds,
            languages);
    }

    private static IReadOnlyDictionary<string, string> MergeLabels(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? primary,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? secondary)
    {
        var labels = new Dictionary<string, string>(KeyComparer);
        // Secondary labels go in first and primary second, so on a shared key the voice's own
        // label overwrites the sharing label.
        AddLabels(secondary, labels);
        AddLabels(primary, labels);
        return labels;
    }

    private static void AddLabels(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? source,
        IDictionary<string, string> target)
    {
        if (source is null)
        {
            return;
        }

        foreach (var (key, value) in source)
        {
            var labelValue = GetLabelValue(value);
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(labelValue))
            {
                // Trimming the key means ' gender ' and 'Gender' hit the same case-insensitive
                // entry, and the later source replaces the earlier one.
                target[key.Trim()] = labelValue.Trim();
            }
        }
    }

    /// <summary>
    /// Only scalar values become labels: numbers keep their raw JSON text, so 1.50 stays '1.50',
    /// while null, objects and arrays yield null and are skipped.
    /// </summary>
    private static string? GetLabelValue(System.Text.Json.JsonElement value) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => value.GetString(),
        System.Text.Json.JsonValueKind.Number => value.GetRawText(),
        System.Text.Json.JsonValueKind.True => "true",
        System.Text.Json.JsonValueKind.False => "false",
        _ => null,
    };

    private static IReadOnlyList<VoiceLanguageSupport> MapVerifiedLanguages(
        IReadOnlyList<VerifiedLanguageDto>? languages,
        IReadOnlyDictionary<string, string> labels)
    {
        // Entries with the same code, locale and model id are dropped ignoring case, keeping the
        // first; a null locale or model id becomes an empty segment of the key.
        var values = languages?
            .Where(language => language is not null)
            .Select(language =>
            {
                // The code comes from Language, else from the part of Locale before its first
                // hyphen, else from the voice's language label; an entry with none of these is
                // dropped.
                var languageCode = NullIfWhiteSpace(language.Language)
                    ?? ExtractLanguageCode(language.Locale)
                    ?? TryGetLabel(labels, "language");

                return string.IsNullOrWhiteSpace(languageCode)
                    ? null
                    : new VoiceLanguageSupport(
                        languageCode,
                        NullIfWhiteSpace(language.Locale),
                        NullIfWhiteSpace(language.ModelId),
                        NullIfWhiteSpace(language.Accent),
                        NullIfWhiteSpace(language.PreviewUrl));
            })
            .Where(language => language is not null)!
            .DistinctBy(language => $"{language.LanguageCode}|{language.Locale}|{language.ModelId}", KeyComparer)
            .ToArray();

        // When no entry survives, for example with a null list or all-blank codes, a single entry
        // is built from the language and accent labels, or an empty array is returned if there is
        // no language label.
        if (values is { Length: > 0 })
        {
            return values;
        }

        var fallbackLanguage = TryGetLabel(labels, "language");
        return string.IsNullOrWhiteSpace(fallbackLanguage)
            ? Array.Empty<VoiceLanguageSupport>()
            : [new VoiceLanguageSupport(fallbackLanguage, null, null, TryGetLabel(labels, "accent"), null)];
    }

    private static IReadOnlyList<string> GetSupportedModelIds(
        IReadOnlyList<string>? highQualityBaseModelIds,
        IReadOnlyList<VoiceLanguageSupport> verifiedLanguages)
    {
        // Base model ids come first, then each language's model id. Blanks are dropped, duplicates
        // are removed ignoring case with the first spelling kept, and the rest is sorted ignoring
        // case, so ['m2','M1'] plus a language model 'm1' gives ['M1','m2'].
        return highQualityBaseModelIds
            .OrEmpty()
            .Concat(verifiedLanguages.Select(language => language.ModelId))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(KeyComparer)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The value is trimmed and lower-cased first, so ' Female ' matches; null or any unlisted word
    /// maps to Unknown.
    /// </summary>
    private static VoiceGender ParseGender(string? gender) => gender?.Trim().ToLowerInvariant() switch
    {
        "male" or "man" or "masculine" => VoiceGender.Male,
        "female" or "woman" or "feminine" => VoiceGender.Female,
        _ => VoiceGender.Unknown,
    };

    private static string? TryGetLabel(IReadOnlyDictionary<string, string> labels, string key)
    {
        return labels.TryGetValue(key, out var value) ? NullIfWhiteSpace(value) : null;
    }

    private static string? ExtractLanguageCode(string? locale)
    {
        locale = NullIfWhiteSpace(locale);
        if (locale is null)
        {
            return null;
        }

        var separatorIndex = locale.IndexOf('-', StringComparison.Ordinal);
        // A hyphen at index 0 does not count as a separator, so '-x' is returned whole, while
        // 'en-US' gives 'en'; underscores are not split.
        return separatorIndex > 0 ? locale[..separatorIndex] : locale;
    }

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static IEnumerable<T> OrEmpty<T>(this IEnumerable<T>? source) => source ?? Array.Empty<T>();
}
