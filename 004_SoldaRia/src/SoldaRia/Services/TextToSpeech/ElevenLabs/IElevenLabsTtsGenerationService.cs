/*
 * Contract for cancellable, asynchronous speech generation from a request into a result.
 */
namespace SoldaRia.Services.TextToSpeech.ElevenLabs;

public interface IElevenLabsTtsGenerationService
{
    Task<ElevenLabsTtsGenerationResult> GenerateAsync(
        ElevenLabsTtsGenerationRequest request,
        CancellationToken cancellationToken = default);
}
