/*
 * Immutable record describing one locale with its language code, display name, region and voice
 * count.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed record SupportedLocale(
    string Locale,
    string LanguageCode,
    string DisplayName,
    string CountryOrRegion,
    int VoiceCount);
