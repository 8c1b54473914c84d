/*
 * Builds a read-only voice index once, in the constructor. It drops voices with a blank id,
 * removes duplicate ids case-insensitively, sorts by name under the current culture, and then
 * derives a case-insensitive id lookup plus language and locale summaries from each voice's
 * verified languages. Query methods filter that sorted list and return new arrays, so their
 * results keep name order. Blank inputs return null or an empty array instead of throwing. Display
 * names come from .NET culture data and fall back to the raw code when the culture is unknown.
 */
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Domain;

public sealed class VoiceCatalog
{
    private readonly IReadOnlyDictionary<string, VoiceInfo> _voicesById;
    private static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;

    public VoiceCatalog(IEnumerable<VoiceInfo> voices)
    {
        ArgumentNullException.ThrowIfNull(voices);

        // DistinctBy keeps the first occurrence in input order before sorting, so of two entries
        // sharing an id the earlier one wins. That deduplication is what lets the ToDictionary
        // below build without a duplicate-key exception.
        Voices = voices
            .Where(voice => !string.IsNullOrWhiteSpace(voice.VoiceId))
            .DistinctBy(voice => voice.VoiceId, KeyComparer)
            .OrderBy(voice => voice.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Uses the same ignore-case comparer as the deduplication, so "AbC" and "abc" resolve to
        // the same voice.
        _voicesById = Voices.ToDictionary(voice => voice.VoiceId, KeyComparer);
        Languages = BuildLanguages(Voices);
        Locales = BuildLocales(Voices);
    }

    public IReadOnlyList<SupportedLanguage> Languages { get; }

    public IReadOnlyList<SupportedLocale> Locales { get; }

    public IReadOnlyList<VoiceInfo> Voices { get; }

    public VoiceInfo? GetVoiceById(string? voiceId)
    {
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            return null;
        }

        return _voicesById.GetValueOrDefault(voiceId);
    }

    public string? GetVoiceIdBySpeakerName(string? speakerName)
    {
        if (string.IsNullOrWhiteSpace(speakerName))
        {
            return null;
        }

        // Names are not deduplicated, so when several voices match ignoring case, the first in
        // sorted order is returned. OrderBy is stable, so ties keep their input order.
        return Voices.FirstOrDefault(voice =>
            string.Equals(voice.Name, speakerName, StringComparison.OrdinalIgnoreCase))?.VoiceId;
    }

    public IReadOnlyList<VoiceInfo> GetVoicesForLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return Array.Empty<VoiceInfo>();
        }

        return Voices.Where(voice => voice.SupportsLanguage(languageCode)).ToArray();
    }

    public IReadOnlyList<VoiceInfo> GetVoicesForLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return Array.Empty<VoiceInfo>();
        }

        return Voices.Where(voice => voice.SupportsLocale(locale)).ToArray();
    }

    /// <summary>
    /// Needs no blank-input guard because the gender is an enum value.
    /// </summary>
    public IReadOnlyList<VoiceInfo> GetVoicesByGender(VoiceGender gender)
    {
        return Voices.Where(voice => voice.Gender == gender).ToArray();
    }

    public IReadOnlyList<VoiceInfo> GetVoicesForLanguageByGender(string? languageCode, VoiceGender gender)
    {
        return GetVoicesForLanguage(languageCode).Where(voice => voice.Gender == gender).ToArray();
    }

    public IReadOnlyList<VoiceInfo> GetVoicesForLocaleByGender(string? locale, VoiceGender gender)
    {
        return GetVoicesForLocale(locale).Where(voice => voice.Gender == gender).ToArray();
    }

    /// <summary>
    /// Groups verified-language entries by code, ignoring case, so the group key is the first
    /// spelling met. Each group's non-blank locales are deduplicated and sorted ordinally. The
    /// voice count asks each voice's SupportsLanguage rather than counting entries, so one voice
    /// listing a code twice still counts once. The result is ordered by display name, then by code.
    /// </summary>
    private static IReadOnlyList<SupportedLanguage> BuildLanguages(IEnumerable<VoiceInfo> voices)
    {
        return voices
            .SelectMany(voice => voice.VerifiedLanguages)
            .Where(language => !string.IsNullOrWhiteSpace(language.LanguageCode))
            .GroupBy(language => language.LanguageCode, KeyComparer)
            .Select(group =>
            {
                var code = group.Key;
                var locales = group
                    .Select(language => language.Locale)
                    .Where(locale => !string.IsNullOrWhiteSpace(locale))
                    .Select(locale => locale!)
                    .Distinct(KeyComparer)
                    .OrderBy(locale => locale, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var voicesCount = voices.Count(voice => voice.SupportsLanguage(code));
                return new SupportedLanguage(code, GetLanguageDisplayName(code), locales, voicesCount);
            })
            .OrderBy(language => language.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(language => language.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<SupportedLocale> BuildLocales(IEnumerable<VoiceInfo> voices)
    {
        return voices
            .SelectMany(voice => voice.VerifiedLanguages)
            .Where(language => !string.IsNullOrWhiteSpace(language.Locale))
            .GroupBy(language => language.Locale, KeyComparer)
            .Select(group =>
            {
                var locale = group.Key;
                // Takes the first non-blank language code recorded for this locale and falls back
                // to the text before the hyphen only when every entry lacks one.
                var languageCode = group
                    .Select(language => language.LanguageCode)
                    .FirstOrDefault(code => !string.IsNullOrWhiteSpace(code))
                    ?? ExtractLanguageCode(locale);
                var voicesCount = voices.Count(voice => voice.SupportsLocale(locale));
                return new SupportedLocale(
                    locale,
                    languageCode,
                    GetLocaleDisplayName(locale),
                    GetCountryOrRegion(locale),
                    voicesCount);
            })
            .OrderBy(locale => locale.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(locale => locale.Locale, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string ExtractLanguageCode(string locale)
    {
        // For "pt-BR" the index is 2, giving "pt". "en" has no hyphen and stays "en", and "-x" has
        // its hyphen at 0, so it is returned whole.
        var separatorIndex = locale.IndexOf('-', StringComparison.Ordinal);
        return separatorIndex > 0 ? locale[..separatorIndex] : locale;
    }

    private static string GetLanguageDisplayName(string languageCode)
    {
        try
        {
            // GetCultureInfo throws CultureNotFoundException for an unknown name; falling back to
            // the code keeps the entry listed, and "en" becomes "English".
            return System.Globalization.CultureInfo.GetCultureInfo(languageCode).EnglishName;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return languageCode;
        }
    }

    private static string GetLocaleDisplayName(string locale)
    {
        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(locale).EnglishName;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return locale;
        }
    }

    private static string? GetCountryOrRegion(string locale)
    {
        try
        {
            // "en-US" gives "United States". A neutral name such as "en" or an unknown one throws
            // ArgumentException (CultureNotFoundException derives from it), so the locale simply
            // has no region.
            return new System.Globalization.RegionInfo(locale).EnglishName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
