/*
 * Serves a gRPC text-to-speech endpoint by turning a text request into audio and streaming it back
 * in byte chunks. Synthesize routes each request either to ElevenLabs through the generation
 * service or to a local TextToSpeechService created for that call, then hands the finished bytes
 * to StreamAudioAsync for chunking and optional real-time pacing. SynthesizeWithStatus wraps the
 * same flow in a combined stream that puts received, completed, failed or cancelled status
 * messages around the audio chunks. GetElevenLabsCatalog checks an API token and reports the
 * account, voices, languages and models, reporting failures in the response rather than as gRPC
 * errors. Engine and ElevenLabs failures become RpcExceptions with localized details from UiText.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using ElevenLabsTts.Core.DependencyInjection;
using ElevenLabsTts.Core.Configuration;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Exceptions;
using ElevenLabsTts.Core.Services;
using SoldaRia.Localization;
using System.Threading;
using SoldaRia.Models;
using SoldaRia.Services.TextToSpeech.ElevenLabs;
using Microsoft.Extensions.Logging;
using System.IO;
using Google.Protobuf;
using TTS;

namespace SoldaRia.Services.gRPC;

/// <summary>
/// gRPC TTS-Service
/// </summary>
public partial class TextToSpeechGrpcServerService
    : TTS.TextToSpeech.TextToSpeechBase,
      IDisposable
{
    /// <summary>
    /// Used only for ElevenLabs requests. Each call passes its own API token in the request, so one
    /// instance serves callers with different tokens.
    /// </summary>
    private readonly IElevenLabsTtsGenerationService _elevenLabsGenerationService;
    private readonly ILogger<TextToSpeechGrpcServerService> _logger;
    /// <summary>
    /// A requested chunk size of zero or less falls back to 4096 bytes, and any result is clamped
    /// to 256..65536 bytes in StreamAudioAsync.
    /// </summary>
    private const int DefaultChunkSize = 4096; // 4 KB
    private const int MinChunkSize = 256;
    private const int MaxChunkSize = 65536; // 64 KB
    /// <summary>
    /// A requested delay of zero or less falls back to 20 ms before clamping. The lower bound of 0
    /// therefore never applies, so a paced stream always waits between 1 and 10000 ms per chunk.
    /// </summary>
    private const int DefaultChunkDelayMs = 20;
    private const int MinChunkDelayMs = 0;
    private const int MaxChunkDelayMs = 10000;

    /// <summary>
    /// The generation service is optional, so the class still works when none is registered for
    /// injection.
    /// </summary>
    public TextToSpeechGrpcServerService(
        ILogger<TextToSpeechGrpcServerService> logger,
        IElevenLabsTtsGenerationService? elevenLabsGenerationService = null)
    {
        _logger = logger;
        // With no injected service, a default ElevenLabsTtsGenerationService is created here.
        _elevenLabsGenerationService = elevenLabsGenerationService ?? new ElevenLabsTtsGenerationService();
    }

    /// <summary>
    /// This class holds nothing that needs releasing here. The local engine is disposed inside
    /// Synthesize through its using declaration.
    /// </summary>
    public void Dispose()
    {
        return;
    }

    /// <summary>
    /// Synthesize from text to audio (streaming)
    /// </summary>
    public override async Task Synthesize(TextRequest request, IServerStreamWriter<AudioChunk> responseStream, ServerCallContext context)
    {
        // Logs only the voice and tuning parameters. The text and API token are never written to
        // the log.
        _logger.LogDebug("Received TTS request mode={Mode} voice={Voice} elevenLabsVoice={ElevenLabsVoice} (speed={Speed},pitch={Pitch},energy={Energy},commaPause={CommaPause}s,periodPause={PeriodPause}s)",
            request.TtsMode, request.VoiceId, request.ElevenLabsVoiceId, request.Speed, request.Pitch, request.Energy, request.CommaPauseSeconds, request.PeriodPauseSeconds);

        try
        {
            // ElevenLabs requests leave here and never reach the local engine. Their exceptions
            // still pass through the catch blocks below.
            if (request.TtsMode == TtsEngineType.ElevenLabsOnline)
            {
                await SynthesizeWithElevenLabsAsync(request, responseStream, context);
                return;
            }

            string textToSpeak = request.Text;
            _logger.LogDebug("Processing text for voice {VoiceId}: length={Length}", request.VoiceId, textToSpeak.Length);


            // A new local engine is built for each call and disposed when Synthesize returns, so
            // no voice settings or generated audio carry over between requests.
            using var ttsService = new TextToSpeechService();

            // Converts the engine's status events into log entries. Errors become warnings, status
            // text containing "Downloading" (matched case-sensitively) is logged as information
            // with its percentage, and everything else is logged as debug.
            ttsService.StatusChanged += (status) =>
            {
                if (status.HasError)
                {
                    _logger.LogWarning("TTS status error: {Error}", status.ErrorMessage);
                }
                else if (status.StatusText.Contains("Downloading"))
                {
                    _logger.LogInformation("TTS download progress: {Progress}% - {Status}", status.ProgressPercentage, status.StatusText);
                }
                else
                {
                    _logger.LogDebug("TTS status: {Status}", status.StatusText);
                }
            };

            // An empty VoiceId leaves the engine's default voice selected.
            if (!string.IsNullOrEmpty(request.VoiceId))
            {
                ttsService.SelectedVoiceId = request.VoiceId;
            }

            // Speed and the two pause lengths change the engine only when positive, so an unset
            // (zero) field keeps the engine's default. Pitch and energy are always assigned,
            // including zero.
            if (request.Speed > 0) ttsService.VoiceSpeed = request.Speed;
            ttsService.VoicePitch = request.Pitch;
            ttsService.VoiceEnergy = request.Energy;
            if (request.CommaPauseSeconds > 0) ttsService.CommaPauseSeconds = request.CommaPauseSeconds;
            if (request.PeriodPauseSeconds > 0) ttsService.PeriodPauseSeconds = request.PeriodPauseSeconds;

            // Start processing asynchronously without blocking the host thread unnecessarily
            await ttsService.StartProcessingAsync(textToSpeak, context.CancellationToken);

            // Grab audio bytes and path before TextToSpeechService is disposed (from `using` above).
            string audioPath;

            // The engine reports failure through CurrentStatus rather than by throwing, so the
            // status has to be checked once processing returns.
            if (ttsService.CurrentStatus.HasError)
            {
                var error = ttsService.CurrentStatus.ErrorMessage ?? "TTS processing failed";
                _logger.LogError("TTS processing failed: {Error}", error);
                throw new RpcException(new Status(Grpc.Core.StatusCode.Internal, error)); // 13 = INTERNAL
            }

                var audioBytes = ttsService.LastGeneratedAudioData;
                audioPath = ttsService.LastGeneratedAudioPath;

                // Fails only when both sources are missing. That means no in-memory bytes and no
                // path that exists on disk. Either source alone is enough to continue.
                if ((audioBytes == null || audioBytes.Length == 0) &&
                    (string.IsNullOrEmpty(audioPath) || !File.Exists(audioPath)))
                {
                    _logger.LogWarning("TTS produced no audio for request");
                    throw new RpcException(new Status(Grpc.Core.StatusCode.Internal, UiText.Get("GrpcTtsProducedNoAudio", "Speech synthesis produced no audio.")));
                }

                _logger.LogDebug(
                    "Streaming offline TTS audio (in-memory: {HasBytes}, path fallback: {HasPath})",
                    audioBytes is { Length: > 0 },
                    !string.IsNullOrEmpty(audioPath) && File.Exists(audioPath));
            
            byte[] audioBytesCopy;
            // In-memory bytes take priority. The file at audioPath is read only when the byte
            // array is null or empty, and the check above guarantees that path exists.
            if (audioBytes is { Length: > 0 })
            {
                audioBytesCopy = audioBytes;
            }
            else
            {
                // File was created without AudioBytes (shouldn't happen, but safety)
                audioBytesCopy = await File.ReadAllBytesAsync(audioPath, context.CancellationToken).ConfigureAwait(false);
            }

            // Stream the audio to the client once TTS has completed.
            await StreamAudioAsync(audioBytesCopy, request, responseStream, context).ConfigureAwait(false);
        }
        catch (ElevenLabsAuthenticationException ex)
        {
            // An HTTP 403 from ElevenLabs maps to PermissionDenied. Every other authentication
            // failure, such as a 401, maps to Unauthenticated.
            var statusCode = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? Grpc.Core.StatusCode.PermissionDenied
                : Grpc.Core.StatusCode.Unauthenticated;
            // The exception's user message is preferred when it is not blank. Otherwise a
            // localized generic text is used.
            var detail = string.IsNullOrWhiteSpace(ex.UserMessage)
                ? UiText.Get("GrpcElevenLabsAuthFailed", "ElevenLabs authentication or authorization failed.")
                : ex.UserMessage;
            throw new RpcException(new Status(statusCode, detail));
        }
        catch (ElevenLabsRateLimitException ex)
        {
            // The retry hint is rounded up to whole seconds. For example, a RetryAfter of 1.2 s
            // gives Math.Ceiling(1.2) = 2, so the message says "Retry in 2 seconds". Without a
            // RetryAfter value the message carries no number.
            var detail = ex.RetryAfter is { } retryAfter
                ? UiText.Format("GrpcElevenLabsRateLimitRetry", "ElevenLabs rate limit reached. Retry in {0} seconds.", (int)Math.Ceiling(retryAfter.TotalSeconds))
                : UiText.Get("GrpcElevenLabsRateLimitReached", "ElevenLabs rate limit reached.");
            throw new RpcException(new Status(Grpc.Core.StatusCode.ResourceExhausted, detail));
        }
        catch (ElevenLabsApiException ex)
        {
            var detail = string.IsNullOrWhiteSpace(ex.UserMessage)
                ? UiText.Get("GrpcElevenLabsGenerationFailed", "ElevenLabs speech generation failed.")
                : ex.UserMessage;
            throw new RpcException(new Status(Grpc.Core.StatusCode.Internal, detail));
        }
        catch (OperationCanceledException)
        {
            // Client cancelled the call; log and return without throwing to avoid unhandled exception noise
            _logger.LogInformation("TTS streaming cancelled");
            // Returning normally ends the gRPC call with an OK status. Callers such as
            // SynthesizeWithStatus therefore do not see cancellation from here as an exception.
            return;
        }
        catch (RpcException)
        {
            // Propagate already-typed RpcExceptions unchanged
            throw;
        }
        catch (Exception ex)
        {
            // Anything not handled above is logged with its details, but the client receives only
            // a generic localized message with status Internal.
            _logger.LogError(ex, "Error while processing TTS request");
            throw new RpcException(new Status(Grpc.Core.StatusCode.Internal, UiText.Get("GrpcTtsProcessingFailed", "Speech synthesis processing failed."))); // 13 = INTERNAL
        }
    }

    /// <summary>
    /// Synthesize from text to audio (streaming) with live progress updates.
    /// </summary>
    public override async Task SynthesizeWithStatus(
        TextRequest request,
        IServerStreamWriter<TtsStreamResponse> responseStream,
        ServerCallContext context)
    {
        try
        {
            // Written before any synthesis work, so the client sees the request acknowledged with
            // progress 0 even if synthesis then fails.
            await WriteStatusAsync(responseStream, "received", UiText.Get("GrpcTtsRequestReceived", "Speech synthesis request received."), 0, context).ConfigureAwait(false);

            // Forward audio chunks and then final completed status.
            await Synthesize(
                    request,
                    new TtsStreamAudioChunkWriter(responseStream),
                    context)
                 .ConfigureAwait(false);

            // Synthesize returns normally on cancellation, so this call is where cancellation
            // surfaces. WriteStatusAsync checks the token first and throws
            // OperationCanceledException, which the handler below turns into a "cancelled" status.
            await WriteStatusAsync(responseStream, "completed", UiText.Get("GrpcTtsRequestCompleted", "Speech synthesis completed."), 100, context).ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            // Forwards the RpcException's detail text as a failed status with progress 100, then
            // rethrows so the call still ends with the original gRPC status code.
            await TryWriteStatusAsync(responseStream, "failed", ex.Status.Detail, 100, true, context).ConfigureAwait(false);
            throw;
        }
        catch (OperationCanceledException)
        {
            // The cancelled status is reported without the error flag. If the token is already
            // cancelled, TryWriteStatusAsync swallows its own cancellation and the original
            // exception is rethrown.
            await TryWriteStatusAsync(responseStream, "cancelled", UiText.Get("GrpcTtsRequestFailed", "Speech synthesis failed."), 100, false, context).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Loads account, selectable voices, and selectable languages from ElevenLabs using the supplied API token.
    /// </summary>
    public override async Task<ElevenLabsCatalogResponse> GetElevenLabsCatalog(
        ElevenLabsCatalogRequest request,
        ServerCallContext context)
    {
        // A blank token is reported as an invalid response without contacting ElevenLabs.
        if (string.IsNullOrWhiteSpace(request.ApiToken))
        {
            return new ElevenLabsCatalogResponse
            {
                IsValid = false,
                FailureReason = UiText.Get("GrpcElevenLabsCatalogApiTokenRequired", "ElevenLabs API token is required.")
            };
        }

        try
        {
            // A separate service provider is built for each call so the client uses this request's
            // token. The provider is disposed asynchronously when the method exits.
            await using var serviceProvider = CreateElevenLabsServiceProvider(request.ApiToken);
            var client = serviceProvider.GetRequiredService<IElevenLabsClient>();

            // A rejected key ends the lookup with IsValid false before any voice or model requests
            // are made.
            var authentication = await client.ValidateApiKeyAsync(context.CancellationToken).ConfigureAwait(false);
            if (!authentication.IsValid)
            {
                return new ElevenLabsCatalogResponse
                {
                    IsValid = false,
                    FailureReason = string.IsNullOrWhiteSpace(authentication.FailureReason)
                        ? UiText.Get("GrpcElevenLabsCatalogInvalidToken", "Invalid ElevenLabs API token.")
                        : authentication.FailureReason
                };
            }

            var user = authentication.User;
            // The subscription is fetched separately only when the validated user carries none or
            // the user is null.
            var subscription = user?.Subscription ?? await client.GetUserSubscriptionAsync(context.CancellationToken).ConfigureAwait(false);
            var voices = await client.GetVoicesAsync(context.CancellationToken).ConfigureAwait(false);
            var models = await client.GetModelsAsync(context.CancellationToken).ConfigureAwait(false);
            // Languages and their voice counts come from VoiceCatalog built on the fetched voices,
            // not from a separate request.
            var catalog = new VoiceCatalog(voices);

            // FirstNonEmpty picks the first non-blank value, trimmed. For example, a FirstName of
            // "  " with a UserId of "u1" gives AccountName "u1". A missing subscription gives zero
            // credits and the fallback name "Subscription".
            var response = new ElevenLabsCatalogResponse
            {
                IsValid = true,
                AccountName = FirstNonEmpty(user?.FirstName, user?.UserId, "ElevenLabs user"),
                SubscriptionName = FirstNonEmpty(subscription?.Tier, subscription?.Status, "Subscription"),
                CreditsUsed = subscription?.CharacterCount ?? 0,
                CreditsLimit = subscription?.CharacterLimit ?? 0
            };

            response.Languages.Add(catalog.Languages.Select(language => new ElevenLabsLanguage
            {
                LanguageId = language.Code,
                DisplayName = language.DisplayName,
                VoiceCount = language.VoiceCount,
                Locales = { language.Locales }
            }));

            // SupportedLanguageIds drops blank codes and merges duplicates regardless of case, so
            // "en", "EN" and "" become "en". VerifiedLanguages keeps one entry per non-blank
            // language and replaces null fields with empty strings, because protobuf string fields
            // do not accept null.
            response.Voices.Add(catalog.Voices.Select(voice => new ElevenLabsVoice
            {
                VoiceId = voice.VoiceId,
                Name = voice.Name,
                Gender = voice.Gender.ToString(),
                SupportedLanguageIds =
                {
                    voice.VerifiedLanguages
                        .Select(language => language.LanguageCode)
                        .Where(languageCode => !string.IsNullOrWhiteSpace(languageCode))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                },
                SupportedModelIds = { voice.SupportedModelIds },
                VerifiedLanguages =
                {
                    voice.VerifiedLanguages
                        .Where(language => !string.IsNullOrWhiteSpace(language.LanguageCode))
                        .Select(language => new ElevenLabsVoiceLanguage
                        {
                        LanguageId = language.LanguageCode,
                        Locale = language.Locale ?? string.Empty,
                        ModelId = language.ModelId ?? string.Empty,
                        Accent = language.Accent ?? string.Empty
                    })
                }
            }));

            // Keeps models whose CanDoTextToSpeech is true or unknown (null).
            // "eleven_multilingual_v2" is listed first, because ordering by the descending boolean
            // puts true before false. The rest follow by name, or by ModelId when the name is
            // null, ignoring case.
            response.Models.Add(models
                .Where(model => model.CanDoTextToSpeech != false)
                .OrderByDescending(model => string.Equals(model.ModelId, "eleven_multilingual_v2", StringComparison.OrdinalIgnoreCase))
                .ThenBy(model => model.Name ?? model.ModelId, StringComparer.CurrentCultureIgnoreCase)
                .Select(model => new ElevenLabsModel
                {
                    ModelId = model.ModelId,
                    Name = string.IsNullOrWhiteSpace(model.Name) ? model.ModelId : model.Name,
                    CanDoTextToSpeech = model.CanDoTextToSpeech != false,
                    MaximumTextLengthPerRequest = model.MaximumTextLengthPerRequest ?? 0
                }));

            return response;
        }
        catch (ElevenLabsAuthenticationException ex)
        {
            // Authentication and API failures become an invalid response instead of an
            // RpcException, so the caller always gets a response message.
            return new ElevenLabsCatalogResponse
            {
                IsValid = false,
                FailureReason = string.IsNullOrWhiteSpace(ex.UserMessage)
                    ? UiText.Get("GrpcElevenLabsCatalogAuthFailed", "ElevenLabs authentication or authorization failed.")
                    : ex.UserMessage
            };
        }
        catch (ElevenLabsApiException ex)
        {
            return new ElevenLabsCatalogResponse
            {
                IsValid = false,
                FailureReason = string.IsNullOrWhiteSpace(ex.UserMessage)
                    ? UiText.Get("GrpcElevenLabsCatalogLoadFailed", "Could not load ElevenLabs catalog.")
                    : ex.UserMessage
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the only failure that leaves this method as an exception, so a
            // cancelled call is not reported as an invalid token.
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged in full but produce only the generic localized failure
            // reason.
            _logger.LogError(ex, "Could not load ElevenLabs catalog");
            return new ElevenLabsCatalogResponse
            {
                IsValid = false,
                FailureReason = UiText.Get("GrpcElevenLabsCatalogLoadFailed", "Could not load ElevenLabs catalog.")
            };
        }
    }

    /// <summary>
    /// Validates the request, calls the generation service once for the whole text, and then
    /// streams the finished audio. Nothing is sent to the client until generation has completed.
    /// </summary>
    private async Task SynthesizeWithElevenLabsAsync(
        TextRequest request,
        IServerStreamWriter<AudioChunk> responseStream,
        ServerCallContext context)
    {
        // The checks run in order: token, then text, then voice. A request missing several of
        // these is rejected with the first matching error.
        if (string.IsNullOrWhiteSpace(request.ApiToken))
        {
            throw new RpcException(new Status(Grpc.Core.StatusCode.Unauthenticated, UiText.Get("GrpcElevenLabsApiTokenRequired", "ElevenLabs API token is required.")));
        }

        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new RpcException(new Status(Grpc.Core.StatusCode.InvalidArgument, UiText.Get("TextCannotBeEmpty", "Text cannot be empty.")));
        }

        // ElevenLabsVoiceId is preferred. VoiceId is used only when it is blank, so a local voice
        // ID can also serve as an ElevenLabs voice ID.
        var voiceId = string.IsNullOrWhiteSpace(request.ElevenLabsVoiceId) ? request.VoiceId : request.ElevenLabsVoiceId;
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            throw new RpcException(new Status(Grpc.Core.StatusCode.InvalidArgument, UiText.Get("GrpcElevenLabsVoiceIdRequired", "ElevenLabs voice ID is required.")));
        }

        // An invalid format is rejected as InvalidArgument here, before any call to ElevenLabs. A
        // blank format stays null.
        var outputFormat = GetValidatedOutputFormatOrNull(request.OutputFormat);

        _logger.LogDebug(
            "ElevenLabs request: voice={Voice}, model={Model}, lang={Lang}, format={Format}",
            voiceId,
            NullIfWhiteSpace(request.ElevenLabsModelId),
            NullIfWhiteSpace(request.ElevenLabsLanguageId),
            outputFormat);

        // Blank model and language IDs are passed as null, and non-blank ones are trimmed.
        var result = await _elevenLabsGenerationService.GenerateAsync(
            new ElevenLabsTtsGenerationRequest
            {
                Text = request.Text,
                ApiToken = request.ApiToken,
                VoiceId = voiceId,
                LanguageCode = NullIfWhiteSpace(request.ElevenLabsLanguageId),
                ModelId = NullIfWhiteSpace(request.ElevenLabsModelId),
                OutputFormat = outputFormat
            },
            context.CancellationToken).ConfigureAwait(false);

        // The source label "ElevenLabs" appears in the streaming logs and in the empty-audio error
        // message.
        await StreamAudioAsync(result.Audio, request, responseStream, context, "ElevenLabs").ConfigureAwait(false);
    }

    /// <summary>
    /// Streams audio to the client in chunks, optionally paced in real time.
    /// </summary>
    private async Task StreamAudioAsync(
        byte[] audioBytes,
        TextRequest request,
        IServerStreamWriter<AudioChunk> responseStream,
        ServerCallContext context,
        string source = "TTS")
    {
        // This is the only empty-audio check on the ElevenLabs path. On the local path the earlier
        // check in Synthesize has already run.
        if (audioBytes.Length == 0)
        {
            throw new RpcException(new Status(Grpc.Core.StatusCode.Internal, $"{source} produced no audio."));
        }

        // Example: a ChunkSize of 100 becomes 256, 0 becomes 4096, and 100000 becomes 65536.
        var chunkSize = Math.Clamp(request.ChunkSize > 0 ? request.ChunkSize : DefaultChunkSize, MinChunkSize, MaxChunkSize);
        var chunkDelayMs = Math.Clamp(
            request.ChunkDelayMs > 0 ?
                request.ChunkDelayMs :
                DefaultChunkDelayMs,
            MinChunkDelayMs,
            MaxChunkDelayMs);

        _logger.LogDebug(
            "{Source} streaming started (size={Size} bytes, chunk={ChunkSize}, delay={DelayMs}ms, realtime={Realtime})",
            source,
            audioBytes.Length,
            chunkSize,
            chunkDelayMs,
            request.Realtime);

        // The read-only MemoryStream wraps the existing array, so the audio is read in place.
        await using var memoryStream = new MemoryStream(audioBytes, writable: false);
        // One buffer is reused for every chunk. This is safe because ByteString.CopyFrom copies
        // the bytes out before the next read overwrites them.
        var buffer = new byte[chunkSize];

        int bytesRead;
        // Each read returns at most chunkSize bytes, and only the last chunk can be shorter. For
        // example, 10000 bytes with a 4096-byte chunk size are sent as 4096, 4096 and 1808 bytes,
        // and the loop stops when ReadAsync returns 0.
        while ((bytesRead = await memoryStream.ReadAsync(buffer.AsMemory(0, buffer.Length), context.CancellationToken).ConfigureAwait(false)) > 0)
        {
            var chunk = new AudioChunk
            {
                Data = ByteString.CopyFrom(buffer, 0, bytesRead)
            };

            // Each chunk is awaited before the next read, so chunks reach the writer in order and
            // one at a time.
            await responseStream.WriteAsync(chunk).ConfigureAwait(false);

            // Optional playback pacing when realtime streaming is requested.
            if (request.Realtime)
            {
                // Non-blocking delay that can be cancelled
                try
                {
                    await Task.Delay(chunkDelayMs, context.CancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Client cancelled - exit gracefully
                    _logger.LogInformation("{Source} streaming cancelled by client during delay", source);
                    // Leaving the loop ends the method normally after the completion log entry, so
                    // a cancellation during pacing does not raise an exception to the caller.
                    break;
                }
            }
        }

        _logger.LogDebug("{Source} streaming completed", source);
    }

    /// <summary>
    /// Returns null for a blank format so the generation service uses its default. Otherwise it
    /// returns the value normalized by ElevenLabsOutputFormats.
    /// </summary>
    private static string? GetValidatedOutputFormatOrNull(string? outputFormat)
    {
        if (string.IsNullOrWhiteSpace(outputFormat))
        {
            return null;
        }

        try
        {
            return ElevenLabsOutputFormats.NormalizeOrThrow(outputFormat, nameof(outputFormat));
        }
        catch (ArgumentException)
        {
            // The error message lists every entry of ElevenLabsOutputFormats.All so the client can
            // correct the request.
            throw new RpcException(new Status(
                Grpc.Core.StatusCode.InvalidArgument,
                UiText.Format("GrpcInvalidOutputFormat", "Invalid output format '{0}'. Supported formats: {1}", outputFormat, string.Join(", ", ElevenLabsOutputFormats.All))));
        }
    }

    private static Task WriteStatusAsync(
        IServerStreamWriter<TtsStreamResponse> responseStream,
        string stage,
        string message,
        double progress,
        ServerCallContext context,
        bool hasError = false)
    {
        // Throws OperationCanceledException instead of writing to a stream whose call has been
        // cancelled. SynthesizeWithStatus and TryWriteStatusAsync depend on this behaviour.
        context.CancellationToken.ThrowIfCancellationRequested();

        return responseStream.WriteAsync(new TtsStreamResponse
        {
            Status = new StatusResponse
            {
                Stage = stage,
                Message = message,
                Progress = progress,
                HasError = hasError
            }
        });
    }

    /// <summary>
    /// Writes a final status line without masking the original exception when the stream is already closed or cancelled.
    /// </summary>
    private static async Task TryWriteStatusAsync(
        IServerStreamWriter<TtsStreamResponse> responseStream,
        string stage,
        string message,
        double progress,
        bool hasError,
        ServerCallContext context)
    {
        // Only cancellation and a closed stream (InvalidOperationException) are swallowed. Any
        // other exception from the write still propagates.
        try
        {
            await WriteStatusAsync(responseStream, stage, message, progress, context, hasError).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when the client disconnects during status reporting.
        }
        catch (InvalidOperationException)
        {
            // Expected when the server stream has already been closed after a cancellation or abort.
        }
    }

    /// <summary>
    /// Trims non-blank values. For example, "  en " becomes "en" and "   " becomes null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The caller owns the returned provider and must dispose it. GetElevenLabsCatalog does this
    /// with await using.
    /// </summary>
    private static ServiceProvider CreateElevenLabsServiceProvider(string apiToken)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddElevenLabsTts(options =>
        {
            options.ApiKey = apiToken;
            // This default format applies only to clients from this provider, which is used just
            // for catalog lookups.
            options.DefaultOutputFormat = "wav_24000";
        });
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Values are checked in argument order. If all are blank or null, the result is an empty
    /// string rather than null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
