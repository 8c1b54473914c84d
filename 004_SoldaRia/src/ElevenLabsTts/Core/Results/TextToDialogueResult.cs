/*
 * Holds the audio bytes and metadata returned for one dialogue request, and hands the bytes out as
 * read-only streams.
 */
namespace ElevenLabsTts.Core.Results;

using System.IO;

/// <summary>
/// Represents a text-to-dialogue result.
/// </summary>
public sealed class TextToDialogueResult
{
    public TextToDialogueResult(
        byte[] audio,
        string contentType,
        string outputFormat,
        string modelId,
        string requestId,
        long? characterCount = null)
    {
        Audio = audio;
        ContentType = contentType;
        OutputFormat = outputFormat;
        ModelId = modelId;
        RequestId = requestId;
        CharacterCount = characterCount;
    }

    public byte[] Audio { get; }

    public string ContentType { get; }

    public string OutputFormat { get; }

    public string ModelId { get; }

    public string RequestId { get; }

    public long? CharacterCount { get; }

    public Stream CreateAudioStream()
    {
        // Each call wraps the same array in a new stream starting at position zero, so reads are
        // independent; writes throw, and a null Audio makes this throw.
        return new MemoryStream(Audio, writable: false);
    }
}
