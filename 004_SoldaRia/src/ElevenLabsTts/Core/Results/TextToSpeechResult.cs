/*
 * Holds the synthesized audio bytes together with the voice, model, format and request metadata of
 * one speech request; the constructor stores every value as given, without checks.
 */
namespace ElevenLabsTts.Core.Results;

using System.IO;

/// <summary>
/// Represents a text-to-speech result.
/// </summary>
public sealed class TextToSpeechResult
{
    public TextToSpeechResult(
        byte[] audio,
        string contentType,
        string outputFormat,
        string voiceId,
        string modelId,
        string requestId,
        long? characterCount = null)
    {
        Audio = audio;
        ContentType = contentType;
        OutputFormat = outputFormat;
        VoiceId = voiceId;
        ModelId = modelId;
        RequestId = requestId;
        CharacterCount = characterCount;
    }

    public byte[] Audio { get; }

    public string ContentType { get; }

    public string OutputFormat { get; }

    public string VoiceId { get; }

    public string ModelId { get; }

    public string RequestId { get; }

    public long? CharacterCount { get; }

    public Stream CreateAudioStream()
    {
        // MemoryStream wraps Audio rather than copying it, so later changes to the array show
        // through, and writable false makes writes throw.
        return new MemoryStream(Audio, writable: false);
    }
}
