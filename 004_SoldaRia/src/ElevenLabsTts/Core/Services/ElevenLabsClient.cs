/*
 * Wraps the ElevenLabs HTTP API for account lookups, model and voice listing, and speech and
 * dialogue generation. Each public method builds a relative path, plus a JSON body for audio, and
 * goes through GetJsonAsync or PostForAudioAsync. Both of those attach the API key in
 * CreateRequest and send with headers-only completion. They then turn any non-success status into
 * a typed exception in EnsureSuccessAsync and read the body through ReadLimitedAsync under a byte
 * cap taken from the options. Options are read from the monitor on each access, so changed keys or
 * limits apply to later calls. The relative paths need the injected HttpClient to carry a base
 * address.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElevenLabsTts.Core.Configuration;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Exceptions;
using ElevenLabsTts.Core.Internal.Dtos;
using ElevenLabsTts.Core.Internal.Mapping;
using ElevenLabsTts.Core.Requests;
using ElevenLabsTts.Core.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElevenLabsTts.Core.Services;

/// <summary>
/// Calls the ElevenLabs REST API with the key from <see cref="ElevenLabsOptions"/>.
/// </summary>
public sealed class ElevenLabsClient : IElevenLabsClient
{
    /// <summary>
    /// Header name under which CreateRequest sends the configured key on every GET and POST.
    /// </summary>
    private const string ApiKeyHeader = "xi-api-key";

    /// <summary>
    /// Null properties are left out when request DTOs are serialized, so an optional field the
    /// caller left unset is not sent and the server default applies. The same options are used for
    /// deserializing responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read through the Options property rather than cached at construction, so a reloaded
    /// configuration reaches the next request.
    /// </summary>
    private readonly IOptionsMonitor<ElevenLabsOptions> _optionsMonitor;
    private readonly IAudioOutputFormatResolver _formatResolver;
    /// <summary>
    /// Optional; every log call uses ?., so passing null just turns logging off.
    /// </summary>
    private readonly ILogger<ElevenLabsClient>? _logger;

    public ElevenLabsClient(
        HttpClient httpClient,
        IOptionsMonitor<ElevenLabsOptions> optionsMonitor,
        IAudioOutputFormatResolver formatResolver,
        ILogger<ElevenLabsClient>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(optionsMonitor);
        ArgumentNullException.ThrowIfNull(formatResolver);

        _httpClient = httpClient;
        _optionsMonitor = optionsMonitor;
        _formatResolver = formatResolver;
        _logger = logger;
    }

    /// <summary>
    /// Returns CurrentValue on every access. GetVoicesAsync, GenerateSpeechAsync and
    /// GenerateDialogueAsync copy it to a local once so one call works from a single snapshot. The
    /// request helpers read it again for the key and each size limit.
    /// </summary>
    private ElevenLabsOptions Options => _optionsMonitor.CurrentValue;

    public async Task<ElevenLabsUserInfo> GetUserAsync(CancellationToken cancellationToken = default)
    {
        // A body that deserializes to null, such as the JSON literal null, is turned into an
        // exception here. The subscription call below instead passes null through.
        var dto = await GetJsonAsync<UserDto>("v1/user", cancellationToken).ConfigureAwait(false)
            ?? throw new ElevenLabsApiException("ElevenLabs returned an empty user response.");
        return ElevenLabsUserMapper.ToDomain(dto);
    }

    public async Task<ElevenLabsSubscriptionInfo?> GetUserSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        var dto = await GetJsonAsync<SubscriptionDto>("v1/user/subscription", cancellationToken).ConfigureAwait(false);
        // A null subscription is what GenerateSpeechWithBestQualityAsync reads as "use the
        // configured default format".
        return dto is null ? null : ElevenLabsUserMapper.ToDomain(dto);
    }

    public async Task<ApiKeyValidationResult> ValidateApiKeyAsync(CancellationToken cancellationToken = default)
    {
        // A blank key is reported as invalid without a network round trip.
        if (string.IsNullOrWhiteSpace(Options.ApiKey))
        {
            return ApiKeyValidationResult.Invalid("ElevenLabs API key is not configured.");
        }

        try
        {
            // A 401 or 403 from EnsureSuccessAsync arrives as ElevenLabsAuthenticationException
            // and becomes an Invalid result. Rate limits, other HTTP errors and transport failures
            // still propagate to the caller.
            var user = await GetUserAsync(cancellationToken).ConfigureAwait(false);
            return ApiKeyValidationResult.Valid(user);
        }
        catch (ElevenLabsAuthenticationException exception)
        {
            _logger?.LogWarning("ElevenLabs rejected the API key: {Status}", exception.StatusCode);
            return ApiKeyValidationResult.Invalid(exception.UserMessage);
        }
    }

    public async Task<IReadOnlyList<ElevenLabsModelInfo>> GetModelsAsync(CancellationToken cancellationToken = default)
    {
        var models = await GetJsonAsync<List<ModelDto>>("v1/models", cancellationToken).ConfigureAwait(false);
        // Models the mapper returns null for are dropped. A null list, such as a JSON null body,
        // yields an empty array instead of null.
        return models?
            .Select(ElevenLabsModelMapper.ToDomain)
            .Where(model => model is not null)
            .Select(model => model!)
            .ToArray() ?? [];
    }

    public async Task<IReadOnlyList<VoiceInfo>> GetVoicesAsync(CancellationToken cancellationToken = default)
    {
        var options = Options;
        var voices = new List<VoiceInfo>();
        string? pageToken = null;

        do
        {
            // Invariant culture keeps the page size as plain digits. The flag is spelled lowercase
            // by hand because bool.ToString would give "True".
            var path = string.Create(
                CultureInfo.InvariantCulture,
                $"v2/voices?page_size={options.VoicePageSize}&include_total_count={(options.IncludeVoiceTotalCount ? "true" : "false")}");
            if (!string.IsNullOrEmpty(pageToken))
            {
                // The token is escaped because it comes from the server and may contain reserved
                // URL characters.
                path += "&next_page_token=" + Uri.EscapeDataString(pageToken);
            }

            var page = await GetJsonAsync<VoiceSearchResponseDto>(path, cancellationToken).ConfigureAwait(false);
            if (page?.Voices is not null)
            {
                voices.AddRange(page.Voices
                    .Select(ElevenLabsVoiceMapper.ToDomain)
                    .Where(voice => voice is not null)
                    .Select(voice => voice!));
            }

            // Paging continues only when has_more is true and a non-empty token came back, so a
            // missing page or a has_more without a token ends the loop. Example: page 1 returns
            // has_more true and token "abc", so the next request adds &next_page_token=abc; page 2
            // returns has_more false and the loop stops.
            pageToken = page?.HasMore == true ? page.NextPageToken : null;
        }
        while (!string.IsNullOrEmpty(pageToken));

        _logger?.LogDebug("Loaded {Count} ElevenLabs voices", voices.Count);
        return voices;
    }

    public async Task<TextToSpeechResult> GenerateSpeechAsync(TextToSpeechRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both checks run before any options or network access, so bad input fails fast with
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new ArgumentException("Text is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.VoiceId))
        {
            throw new ArgumentException("Voice ID is required.", nameof(request));
        }

        var options = Options;
        // The trimmed id is both escaped into the path and echoed in the result.
        var voiceId = request.VoiceId.Trim();
        // A blank model id falls back to the configured default speech model; dialogue uses a
        // separate default.
        var modelId = string.IsNullOrWhiteSpace(request.ModelId)
            ? ElevenLabsOptionsValidator.GetRequiredDefaultModelId(options)
            : request.ModelId.Trim();
        var outputFormat = ResolveOutputFormat(request.OutputFormat, options);

        // The format is inserted unescaped. It has already passed through ResolveOutputFormat,
        // which yields either the configured default or a normalized value.
        var path = $"v1/text-to-speech/{Uri.EscapeDataString(voiceId)}?output_format={outputFormat}";
        // Each optional query flag is added only when the request sets it, so otherwise the server
        // decides.
        if (request.EnableLogging is { } enableLogging)
        {
            path += "&enable_logging=" + (enableLogging ? "true" : "false");
        }

        if (request.OptimizeStreamingLatency is { } latency)
        {
            path += "&optimize_streaming_latency=" + latency.ToString(CultureInfo.InvariantCulture);
        }

        // Blank strings become null through NullIfWhiteSpace and are then omitted by JsonOptions,
        // so "  " and null are sent the same way.
        var body = new TextToSpeechRequestDto
        {
            Text = request.Text,
            ModelId = modelId,
            LanguageCode = NullIfWhiteSpace(request.LanguageCode),
            VoiceSettings = request.VoiceSettings is null ? null : new VoiceSettingsDto
            {
                Stability = request.VoiceSettings.Stability,
                SimilarityBoost = request.VoiceSettings.SimilarityBoost,
                Style = request.VoiceSettings.Style,
                UseSpeakerBoost = request.VoiceSettings.UseSpeakerBoost,
                Speed = request.VoiceSettings.Speed
            },
            Seed = request.Seed,
            PreviousText = NullIfWhiteSpace(request.PreviousText),
            NextText = NullIfWhiteSpace(request.NextText),
            PreviousRequestIds = request.PreviousRequestIds,
            NextRequestIds = request.NextRequestIds,
            ApplyTextNormalization = NullIfWhiteSpace(request.ApplyTextNormalization),
            ApplyLanguageTextNormalization = request.ApplyLanguageTextNormalization,
            PronunciationDictionaryLocators = MapLocators(request.PronunciationDictionaryLocators),
            UsePvcAsIvc = request.UsePvcAsIvc
        };

        var audio = await PostForAudioAsync(path, body, cancellationToken).ConfigureAwait(false);
        // The result reports the resolved format and the trimmed voice and model ids, not the raw
        // request values.
        return new TextToSpeechResult(
            audio.Data,
            audio.ContentType,
            outputFormat,
            voiceId,
            modelId,
            audio.RequestId,
            audio.CharacterCount);
    }

    /// <summary>
    /// The preference is used only when the request names no format; an explicit format skips the
    /// subscription lookup entirely.
    /// </summary>
    public async Task<TextToSpeechResult> GenerateSpeechWithBestQualityAsync(
        TextToSpeechRequest request,
        AudioQualityPreference preference = AudioQualityPreference.BestAvailable,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.IsNullOrWhiteSpace(request.OutputFormat))
        {
            return await GenerateSpeechAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // This adds one API call per generation. A null subscription falls back to the configured
        // default format instead of the resolver.
        var subscription = await GetUserSubscriptionAsync(cancellationToken).ConfigureAwait(false);
        var outputFormat = subscription is null
            ? ElevenLabsOptionsValidator.GetRequiredDefaultOutputFormat(Options)
            : _formatResolver.ResolveBestFormat(subscription, preference).OutputFormat;

        // Copies each request field into a new request and replaces only OutputFormat. A property
        // added to TextToSpeechRequest must also be copied here, or this path silently drops it.
        return await GenerateSpeechAsync(
            new TextToSpeechRequest
            {
                Text = request.Text,
                VoiceId = request.VoiceId,
                ModelId = request.ModelId,
                VoiceSettings = request.VoiceSettings,
                OutputFormat = outputFormat,
                LanguageCode = request.LanguageCode,
                EnableLogging = request.EnableLogging,
                OptimizeStreamingLatency = request.OptimizeStreamingLatency,
                Seed = request.Seed,
                PreviousText = request.PreviousText,
                NextText = request.NextText,
                PreviousRequestIds = request.PreviousRequestIds,
                NextRequestIds = request.NextRequestIds,
                ApplyTextNormalization = request.ApplyTextNormalization,
                ApplyLanguageTextNormalization = request.ApplyLanguageTextNormalization,
                PronunciationDictionaryLocators = request.PronunciationDictionaryLocators,
                UsePvcAsIvc = request.UsePvcAsIvc
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<TextToDialogueResult> GenerateDialogueAsync(TextToDialogueRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only an empty or null list is rejected here; the text and voice id of each input are
        // passed through as given, untrimmed.
        if (request.Inputs is null || request.Inputs.Count == 0)
        {
            throw new ArgumentException("At least one dialogue input is required.", nameof(request));
        }

        var options = Options;
        // Uses the dialogue-specific default model, not the speech default.
        var modelId = string.IsNullOrWhiteSpace(request.ModelId)
            ? ElevenLabsOptionsValidator.GetRequiredDefaultDialogueModelId(options)
            : request.ModelId.Trim();
        var outputFormat = ResolveOutputFormat(request.OutputFormat, options);

        var body = new TextToDialogueRequestDto
        {
            Inputs = request.Inputs
                .Select(input => new DialogueInputDto { Text = input.Text, VoiceId = input.VoiceId })
                .ToArray(),
            ModelId = modelId,
            LanguageCode = NullIfWhiteSpace(request.LanguageCode),
            Settings = request.Settings is null ? null : new DialogueSettingsDto { Stability = request.Settings.Stability },
            PronunciationDictionaryLocators = MapLocators(request.PronunciationDictionaryLocators),
            Seed = request.Seed,
            ApplyTextNormalization = NullIfWhiteSpace(request.ApplyTextNormalization)
        };

        var audio = await PostForAudioAsync($"v1/text-to-dialogue?output_format={outputFormat}", body, cancellationToken)
            .ConfigureAwait(false);
        return new TextToDialogueResult(
            audio.Data,
            audio.ContentType,
            outputFormat,
            modelId,
            audio.RequestId,
            audio.CharacterCount);
    }

    private async Task<T?> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns before the body is buffered, so ReadLimitedAsync can enforce
        // the cap while streaming. The using declarations dispose the request and response when
        // the method returns.
        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Throws on any non-success status before the body is read as JSON.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var limit = ElevenLabsOptionsValidator.GetValidatedMaxJsonResponseBytes(Options);
        // An empty success body reaches the deserializer as zero bytes and fails there as invalid
        // JSON.
        var content = await ReadLimitedAsync(response.Content, limit, "JSON", cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(content, JsonOptions);
        }
        catch (JsonException exception)
        {
            // Parse failures are rethrown as the client's own exception type, keeping the path and
            // status for the caller.
            throw new ElevenLabsApiException(
                $"ElevenLabs returned invalid JSON for {path}.",
                response.StatusCode,
                innerException: exception);
        }
    }

    private async Task<AudioResponse> PostForAudioAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, path);
        // Passing the runtime type of the object parameter makes the concrete DTO's properties
        // serialize with JsonOptions.
        request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // Asks for any audio media type; the actual type is read back from the response content
        // headers.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("audio/*"));

        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var limit = ElevenLabsOptionsValidator.GetValidatedMaxAudioResponseBytes(Options);
        var data = await ReadLimitedAsync(response.Content, limit, "audio", cancellationToken).ConfigureAwait(false);
        // A success status with zero bytes of audio is treated as a failure, so callers never
        // receive an empty result.
        if (data.Length == 0)
        {
            throw new ElevenLabsApiException("ElevenLabs returned no audio.", response.StatusCode);
        }

        // Missing headers get defaults. The content type falls back to application/octet-stream
        // and the request id to an empty string. The character count is null when the header is
        // absent or not an integer: "42" gives 42, "abc" gives null.
        return new AudioResponse(
            data,
            response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
            GetHeader(response, "request-id") ?? string.Empty,
            long.TryParse(GetHeader(response, "x-character-count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                ? count
                : null);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // The path is relative, so the final URI comes from the HttpClient base address.
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add(ApiKeyHeader, Options.ApiKey);
        return request;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read in truncate mode, so an oversized error page is cut at the limit
        // instead of throwing. A cut-off JSON body then fails to parse and yields no provider
        // message.
        var limit = ElevenLabsOptionsValidator.GetValidatedMaxErrorResponseBytes(Options);
        string? body = null;
        try
        {
            var bytes = await ReadLimitedAsync(response.Content, limit, "error", cancellationToken, truncate: true).ConfigureAwait(false);
            body = System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (HttpRequestException)
        {
        }

        var (errorCode, providerMessage) = ParseError(body);
        var status = (int)response.StatusCode;
        _logger?.LogWarning("ElevenLabs request {Path} failed with {Status}: {Message}", response.RequestMessage?.RequestUri?.AbsolutePath, status, providerMessage);

        // 401 and 403 map to the authentication exception that ValidateApiKeyAsync catches. 429
        // maps to the rate-limit exception carrying the Retry-After wait. Every other status maps
        // to the generic API exception. Where the server supplied a message, it becomes the user
        // message.
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                throw new ElevenLabsAuthenticationException(
                    $"ElevenLabs authentication failed (HTTP {status}).",
                    response.StatusCode,
                    errorCode,
                    body,
                    userMessage: providerMessage ?? $"ElevenLabs authentication failed (HTTP {status}).",
                    providerMessage: providerMessage);
            case HttpStatusCode.TooManyRequests:
                throw new ElevenLabsRateLimitException(
                    $"ElevenLabs rate limit reached (HTTP {status}).",
                    GetRetryAfter(response),
                    response.StatusCode,
                    errorCode,
                    body,
                    providerMessage: providerMessage);
            default:
                throw new ElevenLabsApiException(
                    $"ElevenLabs request failed (HTTP {status}).",
                    response.StatusCode,
                    errorCode,
                    body,
                    userMessage: providerMessage ?? $"ElevenLabs request failed (HTTP {status}).",
                    providerMessage: providerMessage);
        }
    }

    /// <summary>
    /// Enforces the cap twice. The declared Content-Length is checked up front, then bytes are
    /// counted while reading, because the header may be absent or wrong. Example with a limit of
    /// 100000: the first 81920-byte read fits, and the second leaves room for only 18080. That
    /// throws in normal mode, or with truncate writes 18080 bytes and stops, returning exactly the
    /// limit.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(
        HttpContent content,
        long limit,
        string kind,
        CancellationToken cancellationToken,
        bool truncate = false)
    {
        // A null ContentLength compares as false, so a response without the header goes straight
        // to the streaming check.
        if (!truncate && content.Headers.ContentLength > limit)
        {
            throw new ElevenLabsApiException($"ElevenLabs {kind} response exceeds {limit} bytes.");
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            var room = limit - buffer.Length;
            if (read > room)
            {
                if (!truncate)
                {
                    throw new ElevenLabsApiException($"ElevenLabs {kind} response exceeds {limit} bytes.");
                }

                // The cast cannot overflow because room is smaller than read, which is at most the
                // chunk size.
                buffer.Write(chunk, 0, (int)room);
                break;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Accepts two shapes. {"detail":"text"} gives (null, text), and
    /// {"detail":{"status":"s","message":"m"}} gives (s, m). Any other shape, non-JSON or truncated
    /// JSON gives (null, null).
    /// </summary>
    private static (string? ErrorCode, string? Message) ParseError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.String)
                {
                    return (null, NullIfWhiteSpace(detail.GetString()));
                }

                if (detail.ValueKind == JsonValueKind.Object)
                {
                    return (
                        detail.TryGetProperty("status", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null,
                        detail.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? NullIfWhiteSpace(message.GetString()) : null);
                }
            }
        }
        catch (JsonException)
        {
        }

        return (null, null);
    }

    /// <summary>
    /// A delta-seconds Retry-After is returned as is. An HTTP-date is turned into the time
    /// remaining from now, clamped to zero if already past. No header gives null.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }

        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        return null;
    }

    /// <summary>
    /// A blank request falls back to the configured default. Otherwise the value is normalized or
    /// rejected, and the error names OutputFormat even when called for a dialogue request.
    /// </summary>
    private static string ResolveOutputFormat(string? requested, ElevenLabsOptions options)
    {
        return string.IsNullOrWhiteSpace(requested)
            ? ElevenLabsOptionsValidator.GetRequiredDefaultOutputFormat(options)
            : ElevenLabsOutputFormats.NormalizeOrThrow(requested, nameof(TextToSpeechRequest.OutputFormat));
    }

    private static IReadOnlyList<PronunciationDictionaryLocatorDto>? MapLocators(IReadOnlyList<PronunciationDictionaryLocator>? locators)
    {
        // An empty list is treated like null, so the field is omitted from the JSON instead of
        // being sent as [].
        return locators is null || locators.Count == 0
            ? null
            : locators
                .Select(locator => new PronunciationDictionaryLocatorDto
                {
                    PronunciationDictionaryId = locator.DictionaryId,
                    VersionId = locator.VersionId
                })
                .ToArray();
    }

    private static string? GetHeader(HttpResponseMessage response, string name)
    {
        // Looks only at response headers, not content headers, and takes the first value when
        // several are present.
        return response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        // Also trims, so kept values lose surrounding whitespace before being sent.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Audio bytes plus the header-derived metadata that the public methods copy into their result
    /// records.
    /// </summary>
    private sealed record AudioResponse(byte[] Data, string ContentType, string RequestId, long? CharacterCount);
}
