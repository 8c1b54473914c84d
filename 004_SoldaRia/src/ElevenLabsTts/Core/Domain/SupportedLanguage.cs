/*
 * Immutable record describing a language by code, display name, locales and voice count.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed record SupportedLanguage(
    string Code,
    string DisplayName,
    IReadOnlyList<string> Locales,
    int VoiceCount);
