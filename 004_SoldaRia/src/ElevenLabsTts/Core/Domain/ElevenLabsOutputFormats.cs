/*
 * Defines the fixed set of accepted output-format strings and checks caller input against it.
 * IsValid and NormalizeOrThrow both trim the input through TryNormalize. They then require an
 * exact, case-sensitive match in a set built from All. IsValid reports the result as a bool, while
 * NormalizeOrThrow returns the trimmed value or throws.
 */
using System.Collections.Immutable;

namespace ElevenLabsTts.Core.Domain;

public static class ElevenLabsOutputFormats
{
    public const string Mp3_22050_32 = "mp3_22050_32";
    public const string Mp3_24000_48 = "mp3_24000_48";
    public const string Mp3_44100_32 = "mp3_44100_32";
    public const string Mp3_44100_64 = "mp3_44100_64";
    public const string Mp3_44100_96 = "mp3_44100_96";
    public const string Mp3_44100_128 = "mp3_44100_128";
    public const string Mp3_44100_192 = "mp3_44100_192";
    public const string Pcm_8000 = "pcm_8000";
    public const string Pcm_16000 = "pcm_16000";
    public const string Pcm_22050 = "pcm_22050";
    public const string Pcm_24000 = "pcm_24000";
    public const string Pcm_32000 = "pcm_32000";
    public const string Pcm_44100 = "pcm_44100";
    public const string Pcm_48000 = "pcm_48000";
    public const string Wav_8000 = "wav_8000";
    public const string Wav_16000 = "wav_16000";
    public const string Wav_22050 = "wav_22050";
    public const string Wav_24000 = "wav_24000";
    public const string Wav_32000 = "wav_32000";
    public const string Wav_44100 = "wav_44100";
    public const string Wav_48000 = "wav_48000";
    public const string Opus_48000_32 = "opus_48000_32";
    public const string Opus_48000_64 = "opus_48000_64";
    public const string Opus_48000_96 = "opus_48000_96";
    public const string Opus_48000_128 = "opus_48000_128";
    public const string Opus_48000_192 = "opus_48000_192";
    public const string Ulaw_8000 = "ulaw_8000";
    public const string Alaw_8000 = "alaw_8000";

    /// <summary>
    /// Entries are in ordinal alphabetical order, one per constant, and this same sequence is
    /// printed in the NormalizeOrThrow error text; a new constant must be added here as well or it
    /// will never validate.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ImmutableArray.Create(
        Alaw_8000,
        Mp3_22050_32,
        Mp3_24000_48,
        Mp3_44100_128,
        Mp3_44100_192,
        Mp3_44100_32,
        Mp3_44100_64,
        Mp3_44100_96,
        Opus_48000_128,
        Opus_48000_192,
        Opus_48000_32,
        Opus_48000_64,
        Opus_48000_96,
        Pcm_16000,
        Pcm_22050,
        Pcm_24000,
        Pcm_32000,
        Pcm_44100,
        Pcm_48000,
        Pcm_8000,
        Ulaw_8000,
        Wav_16000,
        Wav_22050,
        Wav_24000,
        Wav_32000,
        Wav_44100,
        Wav_48000,
        Wav_8000);

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so 'MP3_44100_128' fails even though
    /// 'mp3_44100_128' passes.
    /// </summary>
    private static readonly HashSet<string> ValidFormats = new(All, StringComparer.Ordinal);

    public static bool IsValid(string outputFormat)
    {
        return TryNormalize(outputFormat, out var normalized)
            && ValidFormats.Contains(normalized);
    }

    /// <summary>
    /// Example: ' pcm_16000 ' returns 'pcm_16000'; null, blank or unknown input throws
    /// ArgumentException with optionName as the parameter name.
    /// </summary>
    public static string NormalizeOrThrow(string outputFormat, string optionName)
    {
        if (TryNormalize(outputFormat, out var normalized)
            && ValidFormats.Contains(normalized))
        {
            return normalized;
        }

        throw new ArgumentException(
            $"Unsupported ElevenLabs output format '{outputFormat}'. Supported formats: {string.Join(", ", All)}.",
            optionName);
    }

    /// <summary>
    /// Null becomes an empty string, so normalized is never null; returns false for null, empty or
    /// whitespace-only input.
    /// </summary>
    private static bool TryNormalize(string outputFormat, out string normalized)
    {
        normalized = outputFormat?.Trim() ?? string.Empty;
        return normalized.Length > 0;
    }
}
