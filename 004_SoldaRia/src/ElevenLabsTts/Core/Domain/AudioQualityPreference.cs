/*
 * Quality preference options passed to audio output format resolution.
 */
namespace ElevenLabsTts.Core.Domain;

public enum AudioQualityPreference
{
    BestCompressed,
    BestAvailable,
    Compatible
}
