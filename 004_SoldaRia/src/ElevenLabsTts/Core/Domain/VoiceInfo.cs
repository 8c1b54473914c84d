namespace ElevenLabsTts.Core.Domain;

/// <summary>
/// Represents information about an available ElevenLabs voice.
/// </summary>
public sealed class VoiceInfo
{
    /// <summary>
    /// Initializes a new <see cref="VoiceInfo"/> instance.
    /// </summary>
    public VoiceInfo(
        string voiceId,
        string name,
        VoiceGender gender,
        string? accent = null,
        string? category = null,
        string? description = null,
        string? previewUrl = null,
        IReadOnlyDictionary<string, string>? labels = null,
        IReadOnlyList<string>? supportedModelIds = null,
        IReadOnlyList<VoiceLanguageSupport>? verifiedLanguages = null)
    {
        labels ??= new Dictionary<string, string>();
        supportedModelIds ??= Array.Empty<string>();
        verifiedLanguages ??= Array.Empty<VoiceLanguageSupport>();

        VoiceId = string.IsNullOrWhiteSpace(voiceId) ? throw new ArgumentException("Voice ID is required.", nameof(voiceId)) : voiceId.Trim();
        Name = string.IsNullOrWhiteSpace(name) ? VoiceId : name.Trim();
        Gender = gender;
        Accent = NullIfWhiteSpace(accent);
        Category = NullIfWhiteSpace(category);
        Description = NullIfWhiteSpace(description);
        PreviewUrl = NullIfWhiteSpace(previewUrl);
        Labels = labels
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => new KeyValuePair<string, string>(pair.Key.Trim(), pair.Value.Trim()))
            .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        SupportedModelIds = supportedModelIds
            .Where(static modelId => !string.IsNullOrWhiteSpace(modelId))
            .Select(static modelId => modelId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static modelId => modelId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        VerifiedLanguages = verifiedLanguages
            .Where(static language => !string.IsNullOrWhiteSpace(language.LanguageCode))
            .Select(static language => new VoiceLanguageSupport(
                language.LanguageCode.Trim(),
                NullIfWhiteSpace(language.Locale),
                NullIfWhiteSpace(language.ModelId),
                NullIfWhiteSpace(language.Accent),
                NullIfWhiteSpace(language.PreviewUrl)))
            .DistinctBy(static language => $"{language.LanguageCode}|{language.Locale}|{language.ModelId}", StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gets the voice ID.
    /// </summary>
    public string VoiceId { get; }

    /// <summary>
    /// Gets the user-visible voice name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the gender label.
    /// </summary>
    public VoiceGender Gender { get; }

    /// <summary>
    /// Gets the accent, when known.
    /// </summary>
    public string? Accent { get; }

    /// <summary>
    /// Gets the voice category returned by the API.
    /// </summary>
    public string? Category { get; }

    /// <summary>
    /// Gets the voice description.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Gets the sample preview URL.
    /// </summary>
    public string? PreviewUrl { get; }

    /// <summary>
    /// Gets the raw metadata labels from the voice catalog.
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels { get; }

    /// <summary>
    /// Gets model IDs reported as supported by the voice catalog.
    /// </summary>
    public IReadOnlyList<string> SupportedModelIds { get; }

    /// <summary>
    /// Gets verified language/locale rows reported by the voice catalog.
    /// </summary>
    /// <remarks>
    /// Only <c>verified_languages</c> entries are exposed as speakability evidence. Raw
    /// <c>labels</c> are metadata and must not be used as evidence that a model can speak a language.
    /// </remarks>
    public IReadOnlyList<VoiceLanguageSupport> VerifiedLanguages { get; }

    /// <summary>
    /// Determines whether the voice explicitly reports support for a base language code.
    /// </summary>
    /// <param name="languageCode">Base language code such as <c>en</c> or <c>ja</c>.</param>
    /// <returns>True when a verified language row matches the normalized language code.</returns>
    public bool SupportsLanguage(string? languageCode)
    {
        var normalized = NullIfWhiteSpace(languageCode);
        return normalized is not null
            && VerifiedLanguages.Any(language => string.Equals(language.LanguageCode, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Determines whether the voice explicitly reports support for a locale.
    /// </summary>
    /// <param name="locale">Locale such as <c>en-US</c> or <c>zh-CN</c>.</param>
    /// <returns>True when a verified language row matches the locale exactly.</returns>
    public bool SupportsLocale(string? locale)
    {
        var normalized = NullIfWhiteSpace(locale);
        return normalized is not null
            && VerifiedLanguages.Any(language => string.Equals(language.Locale, normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}

/// <summary>
/// Represents one verified language/locale row returned by the ElevenLabs voice catalog.
/// </summary>
/// <param name="LanguageCode">The base language code associated with this row.</param>
/// <param name="Locale">The exact locale associated with this row, when present.</param>
/// <param name="ModelId">The model ID associated with this row, when present.</param>
/// <param name="Accent">The accent associated with this row, when present.</param>
/// <param name="PreviewUrl">The row-specific preview URL, when present.</param>
public sealed record VoiceLanguageSupport(
    string LanguageCode,
    string? Locale,
    string? ModelId,
    string? Accent,
    string? PreviewUrl);
