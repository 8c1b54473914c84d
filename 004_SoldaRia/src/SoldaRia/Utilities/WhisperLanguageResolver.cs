/*
 * Picks the transcription language when the selection is "auto". It takes the top detection
 * candidate and, if that code is outside a preferred set, may switch to the first preferred
 * candidate that passes two thresholds. WhisperLanguageResolution keeps the raw, preferred and
 * resolved candidates with the numbers behind the choice. ResolveLanguage expects candidates
 * ordered best-first, while FormatCandidates sorts by probability itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Whisper.net;

namespace SoldaRia.Utilities;

public sealed record WhisperLanguageResolution(
    LanguageProbability RawCandidate,
    LanguageProbability? AutoCandidate,
    LanguageProbability ResolvedCandidate,
    bool WasAdjusted,
    float Delta,
    float RelativeProbability)
{
    internal static WhisperLanguageResolution Explicit(string selectedLanguage)
    {
        // A null language becomes an empty string, and all probabilities are zero because no
        // detection result is involved.
        var candidate = new LanguageProbability(selectedLanguage ?? string.Empty, 0f);
        return new WhisperLanguageResolution(candidate, null, candidate, false, 0f, 0f);
    }

    internal static WhisperLanguageResolution Fallback()
    {
        // Used when detection gave nothing usable, so the result stays at the automatic code.
        var candidate = new LanguageProbability("auto", 0f);
        return new WhisperLanguageResolution(candidate, null, candidate, false, 0f, 0f);
    }

    internal static WhisperLanguageResolution Unchanged(
        LanguageProbability rawCandidate,
        LanguageProbability? autoCandidate = null,
        float delta = 0f,
        float relativeProbability = 0f)
    {
        return new WhisperLanguageResolution(
            rawCandidate,
            autoCandidate,
            rawCandidate,
            false,
            delta,
            relativeProbability);
    }

    public string Language => ResolvedCandidate.Language;
}

public static class WhisperLanguageResolver
{
    private const string AutomaticLanguageCode = "auto";
    private const float MinimumAutoLanguageProbability = 0.15f;
    private const float MinimumRelativeProbability = 0.2f;

    private static readonly HashSet<string> AutoLanguageCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "de",
        "en",
        "es",
        "fr",
        "it",
        "ja",
        "ko",
        "nl",
        "pl",
        "pt",
        "ru",
        "uk",
        "zh"
    };

    public static bool ShouldResolve(string language)
    {
        return string.Equals(language, AutomaticLanguageCode, StringComparison.OrdinalIgnoreCase);
    }

    public static WhisperLanguageResolution ResolveLanguage(
        string selectedLanguage,
        IReadOnlyList<LanguageProbability> candidates)
    {
        if (!ShouldResolve(selectedLanguage))
            return WhisperLanguageResolution.Explicit(selectedLanguage);

        // Only the first entry's language is checked here; blank entries further down are filtered
        // out below.
        if (candidates is null || candidates.Count == 0 || string.IsNullOrWhiteSpace(candidates[0].Language))
            return WhisperLanguageResolution.Fallback();

        LanguageProbability rawCandidate = candidates[0];

        // A top candidate already in the preferred set is kept and also recorded as the auto
        // candidate.
        if (AutoLanguageCodes.Contains(rawCandidate.Language))
            return WhisperLanguageResolution.Unchanged(rawCandidate, rawCandidate);

        // Takes the first preferred code in list order, not the highest probability, so the result
        // depends on the list being ordered best-first.
        LanguageProbability? fallbackCandidate = candidates
            .Where(candidate =>
                !string.IsNullOrWhiteSpace(candidate.Language) &&
                AutoLanguageCodes.Contains(candidate.Language))
            .Select(candidate => (LanguageProbability?)candidate)
            .FirstOrDefault();

        if (fallbackCandidate is null)
            return WhisperLanguageResolution.Unchanged(rawCandidate);

        // Example: raw "sv" at 0.60 and preferred "de" at 0.20 give delta 0.40 and relative 0.333;
        // both checks pass (0.20 ≥ 0.15, 0.333 ≥ 0.2), so "de" is chosen. With "de" at 0.10 the
        // absolute floor fails and "sv" stays.
        float delta = rawCandidate.Probability - fallbackCandidate.Value.Probability;
        // A raw probability of zero or less gives 0, which is below the relative threshold, so the
        // result then stays unchanged.
        float relativeProbability = rawCandidate.Probability <= 0f
            ? 0f
            : fallbackCandidate.Value.Probability / rawCandidate.Probability;

        if (fallbackCandidate.Value.Probability < MinimumAutoLanguageProbability ||
            relativeProbability < MinimumRelativeProbability)
        {
            return WhisperLanguageResolution.Unchanged(
                rawCandidate,
                fallbackCandidate,
                delta,
                relativeProbability);
        }

        return new WhisperLanguageResolution(
            rawCandidate,
            fallbackCandidate,
            fallbackCandidate.Value,
            true,
            delta,
            relativeProbability);
    }

    public static string FormatCandidates(IReadOnlyList<LanguageProbability> candidates, int count = 3)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // Numbering starts at 1 after the sort; an empty list or a count of 0 gives an empty
        // string.
        return string.Join(", ", candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Language))
            .OrderByDescending(candidate => candidate.Probability)
            .Take(count)
            .Select((candidate, index) => $"{index + 1}. {candidate.Language} = {candidate.Probability:F3}"));
    }
}
