/*
 * Immutable record identifying a pronunciation dictionary by dictionary id and version id.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed record PronunciationDictionaryLocator(
    string DictionaryId,
    string VersionId);
