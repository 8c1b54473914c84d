/*
 * Contract for choosing an audio output format recommendation from subscription info and a quality
 * preference, defaulting to BestAvailable.
 */
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Services;

public interface IAudioOutputFormatResolver
{
    AudioOutputFormatRecommendation ResolveBestFormat(
        ElevenLabsSubscriptionInfo subscription,
        AudioQualityPreference preference = AudioQualityPreference.BestAvailable);
}
