/*
 * Declares the asynchronous operations of a client for the ElevenLabs speech service: reading the
 * user, subscription, models and voices, checking the API key, and turning request objects into
 * speech or dialogue results. Every call takes an optional cancellation token, which defaults to
 * none.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Requests;
using ElevenLabsTts.Core.Results;

namespace ElevenLabsTts.Core.Services;

public interface IElevenLabsClient
{
    Task<ElevenLabsUserInfo> GetUserAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The subscription result is nullable, so callers must handle the case where no value comes
    /// back.
    /// </summary>
    Task<ElevenLabsSubscriptionInfo?> GetUserSubscriptionAsync(CancellationToken cancellationToken = default);
    Task<ApiKeyValidationResult> ValidateApiKeyAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ElevenLabsModelInfo>> GetModelsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VoiceInfo>> GetVoicesAsync(CancellationToken cancellationToken = default);
    Task<TextToSpeechResult> GenerateSpeechAsync(TextToSpeechRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GenerateSpeechAsync, this takes a quality preference, which defaults to BestAvailable
    /// when omitted.
    /// </summary>
    Task<TextToSpeechResult> GenerateSpeechWithBestQualityAsync(TextToSpeechRequest request, AudioQualityPreference preference = AudioQualityPreference.BestAvailable, CancellationToken cancellationToken = default);
    Task<TextToDialogueResult> GenerateDialogueAsync(TextToDialogueRequest request, CancellationToken cancellationToken = default);
}
