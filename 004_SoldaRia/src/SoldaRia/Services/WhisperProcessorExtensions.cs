using SoldaRia.Utilities;
using Whisper.net;

namespace SoldaRia.Services;

public static class WhisperProcessorExtensions
{
    // Ranking stops at the first language below this probability: WhisperLanguageResolver takes no language
    // under it in place of the raw detection, so the languages after it cannot change the result.
    private const float MinimumRankedProbability = 0.15f;

    /// <summary>
    /// Detects the spoken language of the samples and returns the likeliest languages, best first.
    /// </summary>
    public static List<LanguageProbability> DetectLanguageProbabilities(this WhisperProcessor processor, float[] samples)
    {
        var remaining = WhisperFactory.GetSupportedLanguages().ToList();
        var candidates = new List<LanguageProbability>();

        while (remaining.Count > 0)
        {
            var (language, probability) = processor.DetectLanguageWithProbability(samples, remaining.ToArray());
            if (string.IsNullOrEmpty(language) || !remaining.Remove(language))
            {
                break;
            }

            candidates.Add(new LanguageProbability(language, probability));
            if (probability < MinimumRankedProbability)
            {
                break;
            }
        }

        return candidates;
    }
}
