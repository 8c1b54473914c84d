/*
 * Mutable voice options; every property is nullable, so each stays null until a caller assigns it.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed class VoiceSettings
{
    public double? Stability { get; set; }

    public double? SimilarityBoost { get; set; }

    public double? Style { get; set; }

    public bool? UseSpeakerBoost { get; set; }

    public double? Speed { get; set; }
}
