/*
 * Immutable record pairing an output format with its extension, description, tier and reason.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed record AudioOutputFormatRecommendation(
    string OutputFormat,
    string FileExtension,
    string Description,
    string RequiredTier,
    string Reason);
