/*
 * Receives a client's audio as a gRPC stream of chunks, buffers all of it in memory, then
 * transcribes it and streams back one response per word plus bracketed control markers.
 * StreamAudio gathers the chunks and the first language, model type and alignment choice. Holding
 * a one-slot semaphore, it has InitializeWhisperAsync reuse or rebuild the shared Whisper
 * processor before ProcessAudioWithWhisper runs. That pipeline converts the audio to a 16 kHz mono
 * temporary file, splits it with voice activity detection, transcribes each segment, times its
 * words, merges fragments and emits them. Progress, errors and markers share one response message
 * type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf;
using Whisper;
using Whisper.net;
using Whisper.net.Ggml;
using SoldaRia.Utilities;
using SoldaRia.Wav2Vec2;
using VadSharp;
using NAudio.Wave;
using Microsoft.Extensions.Logging;
using SoldaRia.Models;
using SoldaRia.Configuration;
using Whisper.net.LibraryLoader;

namespace SoldaRia.Services.gRPC;

/// <summary>
/// The Whisper factory and processor, their language, model type and acceleration mode, and the
/// Wav2Vec2 paths are instance state used by every call on this instance. The work that reads or
/// replaces them runs inside _whisperGate.
/// </summary>
public class WhisperGrpcServerService : AudioStream.AudioStreamBase, IDisposable
{
    private readonly ILogger<WhisperGrpcServerService> _logger;
    private readonly string _modelsDirectory;
    private readonly string _vadModelPath;
    /// <summary>
    /// Reset by SetWav2Vec2ModelsPath for every segment from that segment's language, together with
    /// _vocabDictPath; a null value means no alignment model is available for that language.
    /// </summary>
    private string _wav2vec2ModelPath;
    private string _vocabDictPath;
    private WhisperFactory? _whisperFactory;
    private WhisperProcessor? _whisperProcessor;
    /// <summary>
    /// Holds Cpu when the factory fell back to CPU, otherwise the configured mode;
    /// InitializeWhisperAsync compares it with the requested mode to decide whether the current
    /// processor can be reused.
    /// </summary>
    private WhisperAccelerationMode _whisperActiveAccelerationMode;
    /// <summary>
    /// Lets ProcessSegmentWithWhisperAsync retry a failed segment on CPU, but only while a GPU
    /// runtime is loaded.
    /// </summary>
    private bool _whisperUsingGpu;
    /// <summary>
    /// Keeps the enum's default value until the first successful initialization, and is what a
    /// request without a model type falls back to.
    /// </summary>
    private GgmlType _whisperModelType;

    /// <summary>
    /// The one rate used for the format check, the conversion target and the VAD detector, so
    /// segment sample offsets and second positions all refer to the same 16 kHz timeline.
    /// </summary>
    private const int SampleRate = 16000;
    private const float VadThreshold = 0.5f;
    private const int MinSpeechDurationMs = 250;
    /// <summary>
    /// Passed to the detector as the maximum speech duration, so no finite limit is given.
    /// </summary>
    private const float MaxSpeechDurationSeconds = float.PositiveInfinity;
    private const int MinSilenceDurationMs = 100;
    private const int SpeechPadMs = 30;

    /// <summary>
    /// One slot: only one session at a time can initialize or run the shared Whisper processor.
    /// Chunks are received before WaitAsync, so other sessions can still buffer their uploads while
    /// one is being transcribed.
    /// </summary>
    private readonly SemaphoreSlim _whisperGate = new(1, 1);
    /// <summary>
    /// Language the current processor was built with, after unrecognized codes were turned into
    /// auto. Per-segment language detection changes the processor's language but never this field.
    /// </summary>
    private string _whisperProcessorLanguage = "auto";

    /// <summary>
    /// Only resolves paths and makes sure the models directory exists; no model is loaded here, so
    /// the first StreamAudio call pays for loading or downloading Whisper.
    /// </summary>
    public WhisperGrpcServerService(ILogger<WhisperGrpcServerService> logger)
    {
        _logger = logger;
        _modelsDirectory = AppConfig.Paths.ModelsDirectory;
        if (!Directory.Exists(_modelsDirectory))
        {
            _logger.LogWarning(
                "Models directory does not exist and will be created: {ModelsDir}",
                _modelsDirectory);
            Directory.CreateDirectory(_modelsDirectory);
        }

        _vadModelPath = AppConfig.Paths.SileroVadModelPath;
    }

    /// <summary>
    /// The request side is read to the end before anything is transcribed, so apart from chunk
    /// errors no response is sent until the client completes its stream. Cancellation while reading
    /// or while waiting for the gate reaches the OperationCanceledException handler. During
    /// initialization, cancellation is wrapped into InvalidOperationException and ends as
    /// [_CRITICAL_ERROR_] plus an Internal RpcException.
    /// </summary>
    public override async Task StreamAudio(
        IAsyncStreamReader<AudioChunk> requestStream,
        IServerStreamWriter<StreamingWordsResponse> responseStream,
        ServerCallContext context)
    {
        _logger.LogInformation("New gRPC audio streaming session started from {Peer}", context.Peer);

        try
        {
            // The whole upload accumulates here and is held in memory until processing ends.
            var audioBuffer = new MemoryStream();
            var totalBytesReceived = 0;
            string? requestedLanguage = null;
            string? requestedModelType = null;
            bool? requestedWordAlignment = null;
            
            _logger.LogInformation("Starting to receive audio chunks...");
            await foreach (var audioChunk in requestStream.ReadAllAsync(context.CancellationToken))
            {
                try
                {
                    var chunkData = audioChunk.Data.ToByteArray();
                    await audioBuffer.WriteAsync(chunkData, context.CancellationToken);
                    totalBytesReceived += chunkData.Length;

                    // The first chunk carrying a non-blank language or model type fixes that value
                    // for the session; later chunks cannot change it.
                    if (!string.IsNullOrWhiteSpace(audioChunk.Language) && requestedLanguage == null)
                    {
                        requestedLanguage = audioChunk.Language;
                        _logger.LogDebug("Received requested language from client: {Lang}", requestedLanguage);
                    }
                    if (!string.IsNullOrWhiteSpace(audioChunk.ModelType) && requestedModelType == null)
                    {
                        requestedModelType = audioChunk.ModelType;
                        _logger.LogDebug("Received requested model type from client: {ModelType}", requestedModelType);
                    }
                    // Once a value has been stored, HasValue is true and later chunks no longer
                    // change the alignment choice.
                    if (!requestedWordAlignment.HasValue)
                    {
                        requestedWordAlignment = audioChunk.WordAlignment;
                        _logger.LogDebug("Received requested word alignment from client: {WordAlignment}", requestedWordAlignment);
                    }

                    _logger.LogDebug("Received audio chunk: {ChunkSize} bytes, Total: {Total} bytes",
                        chunkData.Length, totalBytesReceived);
                }
                catch (Exception ex)
                {
                    // A failing chunk is reported as [_CHUNK_ERROR_] with the exception message in
                    // EndTime, and reading continues, so transcription may run on a buffer lacking
                    // that chunk.
                    _logger.LogError(ex, "Error processing audio chunk");
                    var errorResponse = new StreamingWordsResponse
                    {
                        Word = "[_CHUNK_ERROR_]",
                        StartTime = "0.000",
                        EndTime = ex.Message
                    };
                    await responseStream.WriteAsync(errorResponse);
                }
            }
            _logger.LogInformation("Received complete audio file: {TotalBytes} bytes", totalBytesReceived);

            // An empty upload ends the call with [_NO_DATA_] alone; neither [_BEG_] nor [_END_] is
            // sent.
            if (audioBuffer.Length == 0)
            {
                _logger.LogWarning("No audio data received from client");
                var noDataResponse = new StreamingWordsResponse
                {
                    Word = "[_NO_DATA_]",
                    StartTime = "0.000",
                    EndTime = "No audio data received"
                };
                await responseStream.WriteAsync(noDataResponse);
                return;
            }

            audioBuffer.Position = 0;

            // Waiting uses the call's token, so a client that cancels while queued behind another
            // session leaves through the cancellation handler without touching Whisper.
            await _whisperGate.WaitAsync(context.CancellationToken);
            try
            {
                // Must run before processing: this is where a different model type, language or
                // acceleration mode rebuilds the shared processor that ProcessAudioWithWhisper
                // reads.
                await InitializeWhisperAsync(
                    requestedLanguage,
                    requestedModelType,
                    responseStream,
                    context.CancellationToken);

                await ProcessAudioWithWhisper(audioBuffer,
                    responseStream,
                    requestedWordAlignment, context.CancellationToken);
            }
            finally
            {
                // Released in finally so that a failing or cancelled session cannot leave later
                // sessions blocked on the gate.
                _whisperGate.Release();
            }

            _logger.LogInformation("gRPC streaming session completed successfully");
        }
        catch (OperationCanceledException)
        {
            // Writing to the response after the client cancelled can itself fail, so that write is
            // wrapped and its failure only logged.
            _logger.LogInformation("gRPC streaming session was cancelled by client");
            try
            {
                var cancelResponse = new StreamingWordsResponse
                {
                    Word = "[_CANCELLED_]",
                    StartTime = "0.000",
                    EndTime = "Session cancelled"
                };
                await responseStream.WriteAsync(cancelResponse);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending cancellation response");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical error during gRPC audio streaming session");
            try
            {
                var errorResponse = new StreamingWordsResponse
                {
                    Word = "[_CRITICAL_ERROR_]",
                    StartTime = "0.000",
                    EndTime = ex.Message
                };
                await responseStream.WriteAsync(errorResponse);
            }
            catch (Exception finalEx)
            {
                _logger.LogError(finalEx, "Failed to send error response to client");
            }
            // After the in-band [_CRITICAL_ERROR_] message, the call also ends with a gRPC
            // Internal status carrying the same exception message.
            throw new RpcException(
                new Status(StatusCode.Internal, "Server processing error: " + ex.Message));
        }
    }
    /// <summary>
    /// Reuses the current processor when model type, language (compared case-insensitively) and
    /// acceleration mode all match. Otherwise it finds or downloads the model file, disposes the
    /// old processor and factory, and builds new ones. Example: a processor built for Base with
    /// auto, then a request for small with no language, parses to Small, mismatches and is rebuilt
    /// with auto.
    /// </summary>
    private async Task InitializeWhisperAsync(string? language = null,
        string? modelTypeStr = null,
        IServerStreamWriter<StreamingWordsResponse>? responseStream = null,
        CancellationToken cancellationToken = default,
        WhisperAccelerationMode? accelerationModeOverride = null)
    {
        // A blank model type keeps the current one; any other text goes through ParseModelType,
        // where unrecognized names become Tiny.
        var desiredModelType = !string.IsNullOrWhiteSpace(modelTypeStr)
            ? ParseModelType(modelTypeStr)
            : _whisperModelType;

        var requestedLanguageCode = !string.IsNullOrWhiteSpace(language)
            ? language
            : "auto";

        // The override is used by the CPU retry path; without it the configured mode string is
        // parsed on every call.
        var requestedAcceleration = ResolveWhisperAccelerationMode(accelerationModeOverride);

        if (_whisperProcessor != null &&
            desiredModelType == _whisperModelType &&
            string.Equals(requestedLanguageCode, _whisperProcessorLanguage, StringComparison.OrdinalIgnoreCase) &&
            requestedAcceleration == _whisperActiveAccelerationMode)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Initializing Whisper.NET for server processing...");

            Directory.CreateDirectory(_modelsDirectory);
            _logger.LogInformation("Models directory: {Directory}", _modelsDirectory);

            // The file name depends only on the model type and is looked up in the Whisper models
            // directory, so a file already present skips the download.
            var modelFileName = GetModelFileName(desiredModelType);
            var existingModelPath = AppConfig.Paths.WhisperDirectory;

            if (!Directory.Exists(existingModelPath))
            {
                _logger.LogInformation(
                    "Creating directory for model: {ModelPath}", existingModelPath);
                Directory.CreateDirectory(existingModelPath);
            }

            existingModelPath = Path.Combine(existingModelPath, modelFileName);
            _logger.LogInformation(
                "Looking for model: {ModelPath}", existingModelPath);

            if (!File.Exists(existingModelPath))
            {
                _logger.LogInformation(
                    "Downloading Whisper model: {ModelType}", desiredModelType);

                // Download progress uses 5 to 55 on the client's scale: 5 before, at most 50 from
                // the handler, 55 after completion. The pipeline's own progress later restarts at
                // 0.
                await SendProgressUpdate(
                    responseStream!,
                    5,
                    $"Downloading Whisper model: {desiredModelType}");
                try
                {
                    // The returned stream is disposed at the end of this try block by await using.
                    // The code after the download expects the model at existingModelPath.
                    await using var downloadStream = await HuggingFaceDownloader.GetWhisperModelAsync(
                        desiredModelType,
                        Path.GetDirectoryName(existingModelPath)!,
                        ProgressHandler,
                        QuantizationType.NoQuantization,
                        true,
                        cancellationToken);

                    _logger.LogInformation(
                        "Whisper model ready at: {ModelPath}", existingModelPath);
                    await SendProgressUpdate(
                        responseStream!,
                        55,
                        "Model download complete");

                    // Maps a download percentage onto the client scale as 5 + progress / 2 capped
                    // at 50, with the megabyte figure computed as progress times ten. Example: 40
                    // gives 25 and ~400 MB; 100 gives 55, which is capped to 50. Failures are only
                    // logged, so a lost update cannot abort the download.
                    async Task ProgressHandler(int progress)
                    {
                        try
                        {
                            double approxMb = progress * 10.0;
                            var msg = $"Downloading model: {progress}% (~{approxMb:F0} MB)";
                            await SendProgressUpdate(responseStream!, Math.Min(5 + progress / 2, 50), msg);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to send progress update for {Progress}%", progress);
                        }
                    }
                    
                }
                catch (OperationCanceledException)
                {
                    // Rethrown here, but the outer catch of this method still reports
                    // [_INIT_ERROR_] and wraps it in InvalidOperationException.
                    _logger.LogInformation("Whisper model download cancelled by user");
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to download Whisper model: {ModelType}", desiredModelType);
                    throw new InvalidOperationException(
                        $"Could not download Whisper model: {ex.Message}", ex);
                }
            }
            else
            {
                var fileInfo = new FileInfo(existingModelPath);
                _logger.LogInformation(
                    "Using existing model: {ModelPath}, Size: {Size} bytes",
                    existingModelPath, fileInfo.Length);
            }

            _logger.LogInformation(
                "Creating Whisper factory from: {ModelPath}", existingModelPath);
            // The old instances are disposed before the replacement is created, and disposal
            // errors are ignored so that the rebuild goes on.
            try { _whisperProcessor?.Dispose(); } catch { }
            try { _whisperFactory?.Dispose(); } catch { }
            var initialization = WhisperRuntimeConfigurator.CreateFactory(existingModelPath, _logger, accelerationModeOverride);
            _whisperFactory = initialization.Factory;
            // A CPU fallback is stored as Cpu, so the recorded mode is the one that runs, not the
            // one that was asked for.
            _whisperActiveAccelerationMode = initialization.FallbackToCpu
                ? WhisperAccelerationMode.Cpu
                : initialization.ConfiguredMode;
            _whisperUsingGpu = initialization.UsedGpu;

            // A code that IsValidLanguageCode rejects becomes auto, and auto is what gets stored
            // as the processor language.
            var effectiveLanguageCode = WhisperLanguages.IsValidLanguageCode(requestedLanguageCode)
                ? requestedLanguageCode
                : "auto";

            _logger.LogInformation(
                "Building Whisper processor with token timestamps and language: {Language}...",
                effectiveLanguageCode);

            // Token timestamps and probabilities are requested so each WhisperToken later handed
            // to WhisperWordExtractor carries timing and probability data; the thread count equals
            // the logical processor count.
            var processorBuilder = _whisperFactory.CreateBuilder()
                .WithLanguage(effectiveLanguageCode)
                .WithTokenTimestamps()
                .WithProbabilities()
                .WithThreads(Environment.ProcessorCount);

            _whisperProcessor = processorBuilder.Build();
            _whisperProcessorLanguage = effectiveLanguageCode;
            _whisperModelType = desiredModelType;

            _logger.LogInformation(
                "Whisper.NET initialized successfully for server with model: {ModelType}, language: {Language}, requested acceleration: {RequestedAcceleration}, active runtime: {LoadedRuntime}, using GPU: {UsingGpu}, CPU fallback: {FallbackToCpu}",
                _whisperModelType,
                _whisperProcessorLanguage,
                initialization.RequestedMode,
                initialization.LoadedRuntime,
                initialization.UsedGpu,
                initialization.FallbackToCpu);
        }
        catch (Exception ex)
        {
            // Any failure is first reported in-band, then rethrown wrapped, which StreamAudio
            // turns into [_CRITICAL_ERROR_] and an Internal status.
            await SendErrorResponse(responseStream!, "[_INIT_ERROR_]", "Whisper initialization failed");
            _logger.LogError(ex, "Failed to initialize Whisper.NET for server");
            throw new InvalidOperationException("Whisper initialization failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// An explicit override wins; otherwise the STT configuration string is parsed by
    /// WhisperRuntimeConfigurator.
    /// </summary>
    private static WhisperAccelerationMode ResolveWhisperAccelerationMode(WhisperAccelerationMode? accelerationModeOverride)
    {
        return accelerationModeOverride ?? WhisperRuntimeConfigurator.ParseMode(AppConfig.STT.WhisperAccelerationMode);
    }

    /// <summary>
    /// Trims and lowercases before matching, so " Large-V2 " yields LargeV2. A bare large means
    /// LargeV1, and blank or unrecognized text yields Tiny.
    /// </summary>
    private static GgmlType ParseModelType(string modelTypeStr)
    {
        if (string.IsNullOrWhiteSpace(modelTypeStr))
            return GgmlType.Tiny;

        return modelTypeStr.Trim().ToLowerInvariant() switch
        {
            "tiny" => GgmlType.Tiny,
            "base" => GgmlType.Base,
            "small" => GgmlType.Small,
            "medium" => GgmlType.Medium,
            "large" or "largev1" or "large-v1" => GgmlType.LargeV1,
            "largev2" or "large-v2" => GgmlType.LargeV2,
            "largev3" or "large-v3" => GgmlType.LargeV3,
            _ => GgmlType.Tiny
        };
    }

    /// <summary>
    /// Expects InitializeWhisperAsync to have run under _whisperGate. It sends [_BEG_], converts
    /// and segments the audio, then for each segment transcribes, times, merges and emits words. It
    /// finishes with [_END_], which carries the segment and word counts and the last detected
    /// language. No exception leaves this method: each one becomes a bracketed error response, and
    /// the temporary audio file is deleted in finally.
    /// </summary>
    private async Task ProcessAudioWithWhisper(
    MemoryStream audioBuffer,
    IServerStreamWriter<StreamingWordsResponse> responseStream, 
    bool? wordAlignment,
    CancellationToken cancellationToken)
    {
        // Declared outside the try so finally can delete whatever file EnsureCorrectAudioFormat
        // returned; repeated deletes are harmless because SafeDeleteFile returns once the file is
        // gone.
        string processedAudioPath = "";
        try
        {
            if (_whisperProcessor == null)
            {
                _logger.LogError("Whisper processor not initialized");
                await SendErrorResponse(responseStream, "[_INIT_ERROR_]",
                    "Whisper processor not initialized");
                return;
            }

            _logger.LogInformation("Starting full processing pipeline (VAD → Whisper → Wav2Vec2)...");
            _logger.LogInformation("Audio buffer size: {Size} bytes", audioBuffer.Length);
            
            // The start marker goes out before any validation, so a client sees [_BEG_] even for
            // audio that is then rejected.
            await responseStream.WriteAsync(new StreamingWordsResponse
            {
                Word = "[_BEG_]",
                StartTime = "0.000",
                EndTime = "0.000"
            });

            await SendProgressUpdate(responseStream, 0, "Starting audio processing");

            // Uploads under 1024 bytes are rejected after [_BEG_] was sent, and this path ends
            // without an [_END_] marker.
            if (audioBuffer.Length < 1024)
            {
                _logger.LogWarning("Audio buffer too small: {Size} bytes", audioBuffer.Length);
                await SendErrorResponse(responseStream, "[_SMALL_BUFFER_]",
                    $"Audio too small: {audioBuffer.Length} bytes");
                return;
            }

            // Step 1: VAD Processing
            _logger.LogInformation("Step 1/3: Running Voice Activity Detection...");
            await SendProgressUpdate(responseStream, 10, "Running voice activity detection");

            // The VAD model is fetched on first use into the configured path and reused on later
            // calls.
            if (!File.Exists(_vadModelPath)) {
                await SendProgressUpdate(responseStream, 12, "Downloading VAD model...");
                await HuggingFaceDownloader.DownloadSileroVadAsync(_vadModelPath, cancellationToken);
            }

            List<VadSpeechSegment> speechSegments;
            processedAudioPath = "";
            float[] fullAudioSamples = Array.Empty<float>();

            try
            {
                await SendProgressUpdate(responseStream, 8, "Validating audio format...");
                // Returns either the uploaded file itself, when it is already 16 kHz mono, or a
                // converted copy; in both cases it is a temporary file this method must delete.
                processedAudioPath = await EnsureCorrectAudioFormat(audioBuffer);
                _logger.LogDebug("Using audio file: {Path}", processedAudioPath);

                var detector = new VadDetector(
                    _vadModelPath, VadThreshold,
                    SampleRate,
                    MinSpeechDurationMs,
                    MaxSpeechDurationSeconds,
                    MinSilenceDurationMs,
                    SpeechPadMs,
                    true);
                // The detector reads the processed file, so its segments carry sample offsets and
                // second positions on that file's 16 kHz timeline.
                speechSegments = detector.GetSpeechSegmentList(processedAudioPath);

                _logger.LogInformation("VAD detected {Count} speech segments", speechSegments.Count);
                await SendProgressUpdate(responseStream, 20,
                    $"Detected {speechSegments.Count} speech segments");
                // Read all audio samples once from the processed file
                fullAudioSamples = ReadAudioSamplesFromFile(processedAudioPath);
                _logger.LogInformation("Read {Count} audio samples from processed file (16kHz mono)",
                    fullAudioSamples.Length);
            }
            catch (Exception ex)
            {
                // A failure in conversion, VAD or sample reading ends processing with
                // [_VAD_ERROR_], whichever step failed.
                _logger.LogError(ex, "VAD processing failed");
                await SendErrorResponse(responseStream, "[_VAD_ERROR_]", "VAD failed: " + ex.Message);
                SafeDeleteFile(processedAudioPath);
                return;
            }

            // No speech is the only early exit that also sends [_END_], so the client sees a
            // finished, empty transcript.
            if (speechSegments.Count == 0)
            {
                _logger.LogWarning("No speech segments detected in audio");
                await SendErrorResponse(responseStream, "[_NO_SPEECH_]", "No speech detected in audio");
                await responseStream.WriteAsync(new StreamingWordsResponse
                {
                    Word = "[_END_]",
                    StartTime = "0.000",
                    EndTime = "No speech detected"
                });
                SafeDeleteFile(processedAudioPath);
                return;
            }

            // Step 2 & 3: Process each segment with Whisper, then align with Wav2Vec2
            _logger.LogInformation(
                "Step 3/3: Processing {Count} speech segments with Whisper + Wav2Vec2...",
                speechSegments.Count);
            await SendProgressUpdate(responseStream, 30,
                $"Processing {speechSegments.Count} segments");

            // detectedLanguage ends as the language of the last segment that reported one, and it
            // is sent only in the [_END_] marker.
            int totalSegments = speechSegments.Count;
            int processedSegments = 0;
            int totalWordsEmitted = 0;
            string detectedLanguage = string.Empty;

            _logger.LogInformation("Using {Count} audio samples for {Segments} segment(s)",
                fullAudioSamples.Length, totalSegments);

            foreach (var segment in speechSegments)
            {
                processedSegments++;
                // Segment work spans 30 to 90 on the progress scale. Example with 3 segments:
                // segment 1 starts at 30, segment 2 at 30 + 1/3 × 60 = 50, segment 3 at 70.
                int segmentProgress = 30 + (int)((double)(processedSegments - 1) / totalSegments * 60);
                await SendProgressUpdate(responseStream, segmentProgress,
                    $"Processing segment {processedSegments}/{totalSegments}");

                try
                {
                    _logger.LogInformation("Processing segment {Current}/{Total}: {Start}s - {End}s",
                        processedSegments, totalSegments, segment.StartSecond, segment.EndSecond);

                    // Read samples directly from the processed file
                    float[] segmentSamples;
                    // The processed file is reopened for every segment. AudioFileReader yields
                    // float samples, and for a mono 16 kHz file each float is one sample on the
                    // VAD offset scale.
                    using (var fileStream = new AudioFileReader(processedAudioPath))
                    {
                        // The length comes from the VAD offsets. Example: offsets 16000 to 40000
                        // give 24000 samples, 1.5 s of audio. A non-positive length skips the
                        // segment without a skip marker.
                        int sampleCount = segment.EndOffset.Value - segment.StartOffset.Value;
                        if (sampleCount <= 0)
                        {
                            _logger.LogWarning("Invalid segment sample count: {Count} for segment {Index}",
                                sampleCount, processedSegments);
                            continue;
                        }

                        segmentSamples = new float[sampleCount];

                        // Seek to the segment start position
                        fileStream.CurrentTime = TimeSpan.FromSeconds(segment.StartSecond.Value);
                        
                        // Read exactly the segment number of samples
                        int samplesRead = fileStream.Read(segmentSamples, 0, sampleCount);
                        
                        // Near the end of the file fewer samples may be available. The array is
                        // shrunk so Whisper and Wav2Vec2 see only real audio, and
                        // segmentSamples.Length stays the true length used by alignment.
                        if (samplesRead < sampleCount)
                        {
                            _logger.LogWarning("Could only read {ActualRead} of {Expected} samples for segment {Index}",
                                samplesRead, sampleCount, processedSegments);
                            Array.Resize(ref segmentSamples, samplesRead);
                        }
                        
                        _logger.LogDebug("Extracted {Count} samples for segment {Index} using direct file read",
                            segmentSamples.Length, processedSegments);
                    }

                    _logger.LogDebug("Running Whisper transcription on segment {Index}...", processedSegments);
                    var whisperTokens = new List<WhisperToken>();
                    // Transcribes the segment; if this fails while a GPU runtime is loaded,
                    // Whisper is reinitialized on CPU and the segment is retried once.
                    var processed = await ProcessSegmentWithWhisperAsync(
                        segmentSamples, processedSegments, responseStream, cancellationToken);

                    var segmentLanguage = processed.Language;
                    if (!string.IsNullOrWhiteSpace(segmentLanguage))
                    {
                        detectedLanguage = segmentLanguage;
                    }
                    var isBlankAudio = processed.IsBlankAudio;
                    whisperTokens.AddRange(processed.Tokens);

                    // A segment counts as blank only if Whisper reported [BLANK_AUDIO] and no
                    // other result produced tokens; if tokens came back as well, the segment is
                    // processed normally.
                    if (isBlankAudio && whisperTokens.Count == 0)
                    {
                        _logger.LogInformation(
                            "Skipping segment {Index}: Whisper output is [BLANK_AUDIO]", processedSegments);
                        await responseStream.WriteAsync(new StreamingWordsResponse
                        {
                            Word = "[_SEGMENT_SKIPPED_]",
                            StartTime = "0.000",
                            EndTime = $"Segment {processedSegments}/{totalSegments} was blank audio"
                        });
                        // continue also skips the progress update at the end of the loop, so a
                        // skipped segment's completion is reported only by the next segment's
                        // start update.
                        continue;
                    }

                    if (whisperTokens.Count == 0)
                    {
                        _logger.LogWarning("Skipping segment {Index}: No tokens received from Whisper", processedSegments);
                        await responseStream.WriteAsync(new StreamingWordsResponse
                        {
                            Word = "[_SEGMENT_SKIPPED_]",
                            StartTime = "0.000",
                            EndTime = $"Segment {processedSegments}/{totalSegments} returned no tokens"
                        });
                        continue;
                    }

                    // Points the instance's Wav2Vec2 paths at this segment's language, possibly
                    // downloading the model; an unsupported language sets them to null.
                    SetWav2Vec2ModelsPath(segmentLanguage);

                    var whisperWords = WhisperWordExtractor.ExtractWords(whisperTokens, processed.Text);
                    _logger.LogInformation("Segment {Index}: Extracted {Count} words from Whisper tokens",
                        processedSegments, whisperWords.Count);

                    // Run Wav2Vec2 forced alignment if we have words to align
                    bool desiredWordAlignment = wordAlignment ?? false;
                    // When the client gave no alignment choice, no alignment is attempted and
                    // words always get the linear token mapping.
                    if (whisperWords.Count > 0)
                    {

                        _logger.LogDebug("Running Wav2Vec2 forced alignment for segment {Index}...", processedSegments);
                        // Halfway mark inside this segment's share of the scale. Example with 4
                        // segments, segment 1: 30 + 0 + (int)(15 × 0.5) = 37.
                        int alignProgress = 30 + (int)((double)(processedSegments - 1) / totalSegments * 60) + (int)(60.0 / totalSegments * 0.5);
                        await SendProgressUpdate(responseStream, alignProgress,
                            $"Aligning words for segment {processedSegments}/{totalSegments}");

                        try
                        {
                            bool isAlignedWithWav2Vec2 = false;
                            // Alignment runs only when it was requested and a model path exists
                            // for the language. A missing model or vocabulary file is reported to
                            // the client for this segment, and alignment is skipped.
                            if (_wav2vec2ModelPath != null && desiredWordAlignment)
                            {
                                _logger.LogInformation("Loading Wav2Vec2 alignment models...");
                                bool modelExists = true;

                                if (!File.Exists(_wav2vec2ModelPath))
                                {
                                    _logger.LogError("Wav2Vec2 model not found at: {Path}", _wav2vec2ModelPath);
                                    modelExists = false;
                                    await SendErrorResponse(responseStream, "[_W2V2_MODEL_ERROR_]",
                                        "Wav2Vec2 model not found");
                                }
                                if (!File.Exists(_vocabDictPath))
                                {
                                    _logger.LogError("Vocabulary file not found at: {Path}", _vocabDictPath);
                                    modelExists = false;
                                    await SendErrorResponse(responseStream, "[_VOCAB_ERROR_]",
                                        "Vocabulary file not found");
                                }

                                if (modelExists)
                                {
                                    try 
                                    {
                                        // Load vocabulary
                                        var vocabResult = Wav2Vec2Processor.LoadVocabulary(_vocabDictPath);
                                        if (!vocabResult.Success || vocabResult.Vocabulary == null)
                                        {
                                            _logger.LogError("Failed to load vocabulary: {Error}", vocabResult.ErrorMessage);
                                            await SendErrorResponse(responseStream, "[_VOCAB_LOAD_ERROR_]",
                                                vocabResult.ErrorMessage ?? "Vocabulary load failed");
                                        }
                                        else
                                        {
                                            // Run Wav2Vec2 inference
                                            var inferenceResult =
                                                Wav2Vec2Processor.RunInference(segmentSamples, _wav2vec2ModelPath, vocabResult.Vocabulary);
                                            if (inferenceResult.Success || inferenceResult.Logits != null)
                                            {
                                                // Align Whisper words with Wav2Vec2 output, using segment start time for proper offset
                                                double segmentStartSeconds = segment.StartSecond.Value;
                                                // Passing the segment's start second makes the
                                                // aligned times absolute within the whole upload
                                                // rather than relative to the segment.
                                                isAlignedWithWav2Vec2 = Wav2Vec2Processor.AlignWhisperWordsWithWav2Vec2(
                                                    inferenceResult.Logits, vocabResult.Vocabulary,
                                                    segmentSamples.Length, whisperWords, segmentStartSeconds);

                                                if (isAlignedWithWav2Vec2)
                                                {
                                                    // Fix any words that couldn't be aligned
                                                    Wav2Vec2Processor.FixUnalignedWordTimes(whisperWords, segment);
                                                    _logger.LogInformation(
                                                        "Segment {Index}: Successfully aligned {Count} words with Wav2Vec2",
                                                        processedSegments, whisperWords.Count);
                                                }
                                                else
                                                {
                                                    _logger.LogWarning(
                                                        "Segment {Index}: Wav2Vec2 alignment returned false", processedSegments);
                                                }
                                            }

                                            _logger.LogInformation("Loaded vocabulary with {Count} entries", vocabResult.Vocabulary.Count);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Exceptions from loading, inference or alignment are only
                                        // logged; isAlignedWithWav2Vec2 stays false, so the linear
                                        // mapping below still gives the words their times.
                                        _logger.LogError(ex, "Error loading vocabulary");
                                    }
                                }
                            }

                            // If word alignment failed, map words linearly based on Whisper tokens
                            if (!isAlignedWithWav2Vec2)
                            {
                                _logger.LogWarning(
                                    "Words will be mapped linear by token.");

                                // Fallback timing from the segment and token positions. It runs
                                // whenever alignment was not requested, not available or did not
                                // succeed.
                                SpeechToTextService.MapWhisperWordsLinearlyByToken(whisperWords, segment);
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the fallback mapping throws, the words are still merged and
                            // emitted with whatever times they already had.
                            _logger.LogError(ex, "Wav2Vec2 alignment failed for segment {Index}",
                                processedSegments);
                        }
                    }

                    // Merge fragmented words (e.g., "com-pare" → "compare")
                    var mergedWords = MergeFragmentedWords(whisperWords);

                    // Emit aligned words in real-time
                    foreach (var word in mergedWords)
                    {
                        // double.MinValue marks a time that was never assigned, and it is sent as
                        // 0.000; other times get three decimals, so 1.5 becomes 1.500.
                        var wordResponse = new StreamingWordsResponse
                        {
                            Word = word.Word,
                            StartTime = word.StartTime != double.MinValue
                                ? word.StartTime.ToString("F3")
                                : "0.000",
                            EndTime = word.EndTime != double.MinValue
                                ? word.EndTime.ToString("F3")
                                : "0.000"
                        };

                        await responseStream.WriteAsync(wordResponse);
                        totalWordsEmitted++;
                        _logger.LogDebug("Emitted word #{Count}: '{Word}' ({Start}s - {End}s)",
                            totalWordsEmitted, word.Word, wordResponse.StartTime, wordResponse.EndTime);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole loop stops. Other segment errors
                    // become [_SEGMENT_ERROR_], and the loop moves on to the next segment.
                    _logger.LogInformation(
                        "Segment processing cancelled at segment {Index}/{Total}",
                        processedSegments, totalSegments);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing segment {Index}/{Total}",
                        processedSegments, totalSegments);
                    await SendErrorResponse(responseStream, "[_SEGMENT_ERROR_]",
                        $"Segment {processedSegments} failed: {ex.Message}");
                }

                // Completion progress for this segment. Example with 3 segments: after segment 1,
                // 30 + 20 = 50; after the last one, 90.
                int totalProgress = 30 + (int)((float)processedSegments / totalSegments * 60);
                await SendProgressUpdate(responseStream, totalProgress,
                    $"Processed {processedSegments}/{totalSegments} segments");
            }

            // After the loop the scale jumps to 95, then [_END_] is sent, then 100, so the final
            // progress update arrives after the end marker.
            await SendProgressUpdate(responseStream, 95, "Finalizing results");

            // Send completion marker with summary
            await responseStream.WriteAsync(new StreamingWordsResponse
            {
                Word = "[_END_]",
                StartTime = "0.000",
                EndTime = $"Processed {totalSegments} segments, {totalWordsEmitted} words",
                DetectedLanguage = detectedLanguage
            });

            await SendProgressUpdate(responseStream, 100, "Processing completed");
            _logger.LogInformation(
                "Full pipeline completed: {Segments} segments, {Words} words emitted",
                totalSegments, totalWordsEmitted);
            SafeDeleteFile(processedAudioPath);
        }
        catch (ObjectDisposedException ex)
        {
            // Reached if the shared processor or factory is disposed mid-run, for example by
            // Dispose.
            _logger.LogError(ex, "Whisper processor was disposed during processing");
            await SendErrorResponse(responseStream, "[_DISPOSED_ERROR_]",
                "Whisper processor was disposed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation during processing is answered in-band and this method returns normally,
            // so StreamAudio then logs the session as completed.
            _logger.LogInformation("Processing cancelled by client");
            await SendErrorResponse(responseStream, "[_CANCELLED_]", "Processing cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during full pipeline processing");
            await SendErrorResponse(responseStream, "[_PROCESSING_ERROR_]", ex.Message);
        }
        finally
        {
            SafeDeleteFile(processedAudioPath);
        }
    }

    // Merges fragmented word pieces into complete words
    // e.g., "com", "-", "pare" → "compare"
    private List<WordResult> MergeFragmentedWords(List<WordResult> words)
    {
        // A piece whose original text starts with whitespace opens a new word, and so does the
        // first piece of the list. Any other piece is appended to the current word, which takes
        // over the piece's end time and TokenEnd. Example: " com" 0.0–0.2, "pare" 0.2–0.5, " it"
        // give compare 0.0–0.5 and it. A hyphen piece without leading whitespace is appended as it
        // is. Whitespace-only pieces are dropped.
        if (words.Count == 0) return words;

        // The input items are never modified: each output word is a new WordResult, though an
        // empty input list is returned as the same instance.
        var merged = new List<WordResult>();
        WordResult? currentWord = null;

        foreach (var word in words)
        {
            var trimmedWord = word.Word.Trim();

            // Skip empty words
            if (string.IsNullOrEmpty(trimmedWord))
                continue;

            // If the original word had a leading space, it's a new word (SpaceAfter = true)
            bool isNewWord = word.Word.Length > 0 && char.IsWhiteSpace(word.Word[0]);

            // If we have a current word and the new word doesn't have a leading space,
            // merge it (it's a word fragment/piece)
            if (currentWord != null && !isNewWord)
            {
                currentWord.Word += trimmedWord;
                currentWord.EndTime = word.EndTime;
                currentWord.TokenEnd = word.TokenEnd;
                // A running pairwise average, not a mean: pieces with 0.9, 0.7 and 0.5 give (0.9 +
                // 0.7) / 2 = 0.8, then (0.8 + 0.5) / 2 = 0.65.
                currentWord.Confidence = (currentWord.Confidence + word.Confidence) / 2;
            }
            else
            {
                // New word with leading space - finalize previous and start new one
                if (currentWord != null)
                    merged.Add(currentWord);

                currentWord = new WordResult
                {
                    Word = trimmedWord,
                    StartTime = word.StartTime,
                    EndTime = word.EndTime,
                    Confidence = word.Confidence,
                    TokenStart = word.TokenStart,
                    TokenEnd = word.TokenEnd
                };
            }
        }

        // Add the last word
        if (currentWord != null)
            merged.Add(currentWord);

        _logger?.LogDebug(
            "Merged {OriginalCount} word fragments into {MergedCount} natural words",
            words.Count, merged.Count);

        return merged;
    }


    /// <summary>
    /// Validates and converts audio to the correct format (16kHz mono) if needed.
    /// Returns the path to the processed audio file.
    /// </summary>
    private async Task<string> EnsureCorrectAudioFormat(MemoryStream audioStream)
    {
        // Both names are random GUID files in the temp directory; the output path is only written
        // when conversion is needed.
        string tempInputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        string tempOutputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        bool inputFileCreated = false;
        bool conversionNeeded = false;

        try
        {
            // Write stream to temporary file
            audioStream.Position = 0;
            // The input file is closed before AudioFileReader opens it, because the await using
            // block ends first.
            await using (var fs = File.Create(tempInputFile))
                await audioStream.CopyToAsync(fs);
            inputFileCreated = true;

            using (var reader = new AudioFileReader(tempInputFile))
            {
                _logger.LogInformation(
                    "Audio format: {SampleRate}Hz, {Channels} channel(s)",
                    reader.WaveFormat.SampleRate,
                    reader.WaveFormat.Channels
                );

                // Already 16 kHz mono: the uploaded file itself is returned, and the caller
                // becomes responsible for deleting it.
                if (reader.WaveFormat.SampleRate == SampleRate && reader.WaveFormat.Channels == 1)
                {
                    _logger.LogInformation("Audio is already in correct format (16kHz mono)");
                    // Delete the unused output file
                    SafeDeleteFile(tempOutputFile);
                    return tempInputFile;
                }

                conversionNeeded = true;
                _logger.LogWarning(
                    "Converting audio from {SampleRate}Hz {Channels}ch to 16kHz mono",
                    reader.WaveFormat.SampleRate,
                    reader.WaveFormat.Channels
                );

                // This sample chain is used only by the same-rate branch; the resampling branch
                // reads from reader directly and asks the resampler for a 16 kHz, one-channel
                // output format.
                var sampleProvider = reader.ToSampleProvider();
                if (reader.WaveFormat.Channels > 1)
                {
                    sampleProvider = sampleProvider.ToMono();
                }

                if (reader.WaveFormat.SampleRate != SampleRate)
                {
                    // Resampling path: the whole file is written as 16-bit PCM, 16 kHz mono, the
                    // format that WaveFormat(rate, channels) describes.
                    using (var resampler = new MediaFoundationResampler(reader, new WaveFormat(SampleRate, 1))
                               { ResamplerQuality = 60 })
                    {
                        WaveFileWriter.CreateWaveFile(tempOutputFile, resampler);
                    }
                }
                else
                {
                    // Same rate but several channels: the downmixed samples are collected in
                    // memory and then written at once as 16-bit PCM mono.
                    var resampler = new WaveFormat(SampleRate, 1);
                    using (var writer = new WaveFileWriter(tempOutputFile, resampler))
                    {
                        var samples = new List<float>();
                        var buffer = new float[4096];
                        int samplesRead;

                        while ((samplesRead = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            for (int i = 0; i < samplesRead; i++)
                            {
                                samples.Add(buffer[i]);
                            }
                        }

                        writer.WriteSamples(samples.ToArray(), 0, samples.Count);
                    }
                }
            }

            // Delete the input temp file after successful conversion
            SafeDeleteFile(tempInputFile);

            _logger.LogInformation("Audio converted and saved to: {TempFile}", tempOutputFile);
            return tempOutputFile;
        }
        catch (Exception ex)
        {
            // Before rethrowing to the VAD step's handler, only the temporary files this call
            // created are deleted.
            _logger.LogError(ex, "Failed to convert audio format");
            // Clean up any remaining temp files on failure
            if (inputFileCreated)
            {
                SafeDeleteFile(tempInputFile);
            }

            if (conversionNeeded)
            {
                SafeDeleteFile(tempOutputFile);
            }

            throw;
        }
    }

    /// <summary>
    /// Null, empty or missing paths are ignored, and delete errors are only logged, so callers can
    /// call this several times on one path, including from finally.
    /// </summary>
    private void SafeDeleteFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        try
        {
            File.Delete(filePath);
            _logger.LogTrace("Deleted temporary file: {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete temporary file: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// A segment is retried exactly once on CPU, and only when a GPU runtime was loaded. The retry
    /// reinitializes with the stored language and model type and a Cpu override. The model type
    /// round-trips through its enum name, so Small becomes "Small" and ParseModelType maps it back.
    /// A failure of the retry, or any failure on CPU, goes to the segment handler. A later session
    /// whose configured mode differs from Cpu rebuilds the processor again.
    /// </summary>
    private async Task<WhisperSegmentProcessingResult> ProcessSegmentWithWhisperAsync(
        float[] samples,
        int segmentIndex,
        IServerStreamWriter<StreamingWordsResponse> responseStream,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ProcessSegmentWithCurrentWhisperAsync(samples, segmentIndex, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (_whisperUsingGpu)
        {
            _logger.LogWarning(
                ex,
                "Whisper GPU inference failed on segment {Index}. Reinitializing on CPU and retrying once.",
                segmentIndex);

            await SendProgressUpdate(responseStream, 30, "GPU inference failed; retrying segment on CPU");
            await InitializeWhisperAsync(
                _whisperProcessorLanguage,
                _whisperModelType.ToString(),
                responseStream,
                cancellationToken,
                WhisperAccelerationMode.Cpu);

            return await ProcessSegmentWithCurrentWhisperAsync(samples, segmentIndex, cancellationToken);
        }
    }

    /// <summary>
    /// When the stored language calls for resolution, this detects language probabilities on the
    /// segment's own samples and switches the shared processor to the resolved language before
    /// transcribing. Because _whisperProcessorLanguage is left unchanged, the next segment is
    /// detected afresh. [BLANK_AUDIO] results only set the blank flag. Other results with tokens
    /// add text and tokens, and the first non-blank result language is used when detection did not
    /// run.
    /// </summary>
    private async Task<WhisperSegmentProcessingResult> ProcessSegmentWithCurrentWhisperAsync(float[] samples,
        int segmentIndex, CancellationToken cancellationToken)
    {
        if (_whisperProcessor == null)
            throw new InvalidOperationException("Whisper processor not initialized");

        var whisperTokens = new List<WhisperToken>();
        var textBuilder = new StringBuilder();
        var language = "";
        var isBlankAudio = false;

        if (WhisperLanguageResolver.ShouldResolve(_whisperProcessorLanguage))
        {
            var probabilities = _whisperProcessor.DetectLanguageProbabilities(samples);
            var resolution = WhisperLanguageResolver.ResolveLanguage(_whisperProcessorLanguage, probabilities);

            _logger.LogDebug(
                "Whisper language detection: {Candidates}",
                WhisperLanguageResolver.FormatCandidates(probabilities, 3));
            _logger.LogDebug(
                "Language detection: raw={RawLanguage} ({RawProbability:F4}), bestAuto={AutoLanguage} ({AutoProbability:F4}), relative={RelativeProbability:F3}, resolved={ResolvedLanguage}, adjusted={Adjusted}",
                resolution.RawCandidate.Language,
                resolution.RawCandidate.Probability,
                resolution.AutoCandidate?.Language ?? "none",
                resolution.AutoCandidate?.Probability ?? 0f,
                resolution.RelativeProbability,
                resolution.Language,
                resolution.WasAdjusted);

            _whisperProcessor.ChangeLanguage(resolution.Language);
            language = resolution.Language;
        }
        
        await foreach (var result in _whisperProcessor.ProcessAsync(samples, cancellationToken))
        {
            // Checked for each result, so cancellation also stops between results the enumerator
            // has already produced.
            cancellationToken.ThrowIfCancellationRequested();

            if (result.Text?.Trim() == "[BLANK_AUDIO]")
            {
                isBlankAudio = true;
            }
            else if (result.Tokens != null)
            {
                if (string.IsNullOrWhiteSpace(language))
                    language = result.Language;

                textBuilder.Append(result.Text);
                whisperTokens.AddRange(result.Tokens);
                _logger.LogDebug(
                    "Segment {Index} Whisper result: '{Text}' with {TokenCount} tokens",
                    segmentIndex, result.Text, result.Tokens.Count());
            }
        }

        // Keeps the sample array reachable until the asynchronous enumeration over it has
        // finished.
        GC.KeepAlive(samples);

        return new WhisperSegmentProcessingResult(whisperTokens, textBuilder.ToString(), language, isBlankAudio);
    }

    /// <summary>
    /// Looks for a per-language folder under the Wav2Vec2 directory holding vocab.json and
    /// model-int8.onnx. If the folder is absent but the language is supported, the model is
    /// downloaded into that folder first. Otherwise both paths are cleared so alignment is skipped.
    /// Example: language de points to Wav2Vec2Directory/de/model-int8.onnx. An existing folder does
    /// not prove the files exist; the caller checks them with File.Exists.
    /// </summary>
    private void SetWav2Vec2ModelsPath(string language)
    {
        _wav2vec2ModelPath = Path.Combine(AppConfig.Paths.Wav2Vec2Directory, language);
        if (Directory.Exists(_wav2vec2ModelPath))
        {
            _vocabDictPath = Path.Combine(_wav2vec2ModelPath, "vocab.json");
            _wav2vec2ModelPath = Path.Combine(_wav2vec2ModelPath, "model-int8.onnx");
            _logger.LogInformation("Using Wav2Vec2 model for language: {Language}", language);
        }
        else if (Wav2Vec2Languages.IsLanguageSupported(language))
        {
            // Called without await, so the segment continues only after this call returns, while
            // the session still holds _whisperGate.
            Wav2Vec2Languages.DownloadLanguage(language, _wav2vec2ModelPath);
            _vocabDictPath = Path.Combine(_wav2vec2ModelPath, "vocab.json");
            _wav2vec2ModelPath = Path.Combine(_wav2vec2ModelPath, "model-int8.onnx");
        }
        else
        {
            _wav2vec2ModelPath = null;
            _vocabDictPath = null;
        }
    }

    /// <summary>
    /// Error responses carry the code in Word and the message in EndTime. Write failures are logged
    /// and swallowed, so reporting an error never throws into the caller's handler.
    /// </summary>
    private async Task SendErrorResponse(
        IServerStreamWriter<StreamingWordsResponse> responseStream,
        string errorCode,
        string errorMessage)
    {
        try
        {
            var response = new StreamingWordsResponse
            {
                Word = errorCode,
                StartTime = "0.000",
                EndTime = errorMessage
            };
            await responseStream.WriteAsync(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send error response: {ErrorCode}", errorCode);
        }
    }

    /// <summary>
    /// Encodes progress in Word as [_PROGRESS|percent|message_] and repeats the percentage in
    /// StartTime. Example: 50 with Processing segment 2/3 gives [_PROGRESS|50|Processing segment
    /// 2/3_] and StartTime 50. Write failures are swallowed.
    /// </summary>
    private async Task SendProgressUpdate(
        IServerStreamWriter<StreamingWordsResponse> responseStream,
        int progressPercentage,
        string statusMessage = "")
    {
        try
        {
            var progressResponse = new StreamingWordsResponse
            {
                Word = $"[_PROGRESS|{progressPercentage}|{statusMessage}_]",
                StartTime = progressPercentage.ToString(),
                EndTime = "0"
            };

            await responseStream.WriteAsync(progressResponse);
            _logger.LogDebug("Progress update sent: {Progress}% - {Status}",
                progressPercentage, statusMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send progress update: {Progress}%", progressPercentage);
        }
    }

    /// <summary>
    /// Decodes a WAV held in memory into float samples, read in 4096-sample blocks from the start
    /// of the stream.
    /// </summary>
    private float[] ReadAudioSamplesFromMemoryStream(MemoryStream audioBuffer)
    {
        audioBuffer.Position = 0;

        using var reader = new WaveFileReader(audioBuffer);
        var sampleProvider = reader.ToSampleProvider();

        var samples = new List<float>();
        var buffer = new float[4096];
        int samplesRead;

        while ((samplesRead = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < samplesRead; i++)
            {
                samples.Add(buffer[i]);
            }
        }

        return samples.ToArray();
    }

    /// <summary>
    /// Reads the whole WAV file into one float array in 4096-sample blocks; for the processed 16
    /// kHz mono file each element is one sample, so 10 seconds give 160000 floats.
    /// </summary>
    private float[] ReadAudioSamplesFromFile(string filePath)
    {
        using var fileStream = File.OpenRead(filePath);
        using var reader = new WaveFileReader(fileStream);
        var sampleProvider = reader.ToSampleProvider();

        var samples = new List<float>();
        var buffer = new float[4096];
        int samplesRead;

        while ((samplesRead = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < samplesRead; i++)
            {
                samples.Add(buffer[i]);
            }
        }

        return samples.ToArray();
    }

    /// <summary>
    /// Maps a model type to the file name looked up in the Whisper directory; unlisted types fall
    /// back to the tiny file.
    /// </summary>
    private static string GetModelFileName(GgmlType modelType)
    {
        return modelType switch
        {
            GgmlType.Tiny => "ggml-tiny.bin",
            GgmlType.Base => "ggml-base.bin",
            GgmlType.Small => "ggml-small.bin",
            GgmlType.Medium => "ggml-medium.bin",
            GgmlType.LargeV1 => "ggml-large-v1.bin",
            GgmlType.LargeV2 => "ggml-large-v2.bin",
            GgmlType.LargeV3 => "ggml-large-v3.bin",
            GgmlType.LargeV3Turbo => "ggml-large-v3-turbo.bin",
            _ => "ggml-tiny.bin"
        };
    }

    /// <summary>
    /// Whisper output for one segment: tokens and text joined across all results, the language used
    /// or reported, and whether a [BLANK_AUDIO] result was seen.
    /// </summary>
    private sealed record WhisperSegmentProcessingResult(
        List<WhisperToken> Tokens,
        string Text,
        string Language,
        bool IsBlankAudio);

    /// <summary>
    /// Disposes the shared processor before the factory it was built from, then the gate.
    /// </summary>
    public void Dispose()
    {
        _whisperProcessor?.Dispose();
        _whisperFactory?.Dispose();
        _whisperGate.Dispose();
    }
}
