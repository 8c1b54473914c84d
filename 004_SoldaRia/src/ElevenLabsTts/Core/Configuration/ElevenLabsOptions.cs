using Microsoft.Extensions.Options;

namespace ElevenLabsTts.Core.Configuration;

/// <summary>
/// Represents options used by ElevenLabs TTS services.
/// </summary>
public sealed class ElevenLabsOptions
{
    /// <summary>
    /// Gets or sets the API key sent in the <c>xi-api-key</c> header.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the ElevenLabs API base URL.
    /// </summary>
    public Uri BaseUrl { get; set; } = new("https://api.elevenlabs.io/");

    /// <summary>
    /// Gets or sets the default speech model ID.
    /// </summary>
    public string DefaultModelId { get; set; } = "eleven_multilingual_v2";

    /// <summary>
    /// Gets or sets the default audio output format.
    /// </summary>
    public string DefaultOutputFormat { get; set; } = "mp3_44100_128";

    /// <summary>
    /// Gets or sets the default Dialogue model ID.
    /// </summary>
    public string DefaultDialogueModelId { get; set; } = "eleven_v3";

    /// <summary>
    /// Gets or sets a value indicating whether request logging is enabled for voice refreshes.
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// Gets or sets the number of voices requested per voice metadata page.
    /// </summary>
    public int VoicePageSize { get; set; } = 100;

    /// <summary>
    /// Gets or sets whether refreshes request total voice count metadata from the API.
    /// </summary>
    public bool IncludeVoiceTotalCount { get; set; }

    /// <summary>
    /// Gets or sets the request timeout used by the named ElevenLabs HTTP client.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

    /// <summary>
    /// Gets or sets whether voice catalog refreshes should be cached in a file-backed JSON database.
    /// </summary>
    public bool EnableDatabaseCache { get; set; } = true;

    /// <summary>
    /// Gets or sets how long a non-empty cached voice catalog is considered fresh.
    /// </summary>
    /// <remarks>
    /// The default is seven days.
    /// </remarks>
    public TimeSpan DatabaseRefreshInterval { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Gets or sets the path for the JSON voice catalog database.
    /// </summary>
    public string? DatabasePath { get; set; }

    /// <summary>
    /// Gets or sets the maximum time to wait for the cross-process voice cache lock.
    /// </summary>
    public TimeSpan DatabaseLockTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets or sets the maximum number of response bytes buffered for JSON mapping.
    /// </summary>
    public long MaxJsonResponseBytes { get; set; } = 10L * 1024L * 1024L;

    /// <summary>
    /// Gets or sets the maximum number of response bytes buffered for complete audio responses.
    /// </summary>
    public long MaxAudioResponseBytes { get; set; } = 100L * 1024L * 1024L;

    /// <summary>
    /// Gets or sets the maximum number of response bytes copied from API error responses.
    /// </summary>
    public long MaxErrorResponseBytes { get; set; } = 64L * 1024L;

    /// <summary>
    /// Gets or sets whether corrupt voice database files are backed up before being ignored.
    /// </summary>
    public bool BackupCorruptDatabase { get; set; } = true;
}

internal sealed class ElevenLabsOptionsValidation : IValidateOptions<ElevenLabsOptions>
{
    public ValidateOptionsResult Validate(string? name, ElevenLabsOptions options)
    {
        try
        {
            ElevenLabsOptionsValidator.GetValidatedBaseUrl(options);
            ElevenLabsOptionsValidator.GetValidatedTimeout(options);
            ElevenLabsOptionsValidator.GetRequiredDefaultModelId(options);
            ElevenLabsOptionsValidator.GetRequiredDefaultDialogueModelId(options);
            ElevenLabsOptionsValidator.GetRequiredDefaultOutputFormat(options);
            ElevenLabsOptionsValidator.GetValidatedMaxJsonResponseBytes(options);
            ElevenLabsOptionsValidator.GetValidatedMaxAudioResponseBytes(options);
            ElevenLabsOptionsValidator.GetValidatedMaxErrorResponseBytes(options);
            ElevenLabsOptionsValidator.ValidateCacheOptions(options);
            return ValidateOptionsResult.Success;
        }
        catch (InvalidOperationException exception)
        {
            return ValidateOptionsResult.Fail(exception.Message);
        }
    }
}

internal static class ElevenLabsOptionsValidator
{
    public static Uri GetValidatedBaseUrl(ElevenLabsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.BaseUrl is null || !options.BaseUrl.IsAbsoluteUri)
        {
            throw new InvalidOperationException("ElevenLabsOptions.BaseUrl must be an absolute URI.");
        }

        var baseText = options.BaseUrl.ToString();
        return baseText.EndsWith("/", StringComparison.Ordinal)
            ? options.BaseUrl
            : new Uri(baseText + "/");
    }

    public static TimeSpan GetValidatedTimeout(ElevenLabsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var timeout = options.Timeout;
        if (timeout == Timeout.InfiniteTimeSpan)
        {
            return timeout;
        }

        if (timeout <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("ElevenLabsOptions.Timeout must be greater than zero, or Timeout.InfiniteTimeSpan.");
        }

        if (timeout.TotalMilliseconds > int.MaxValue)
        {
            throw new InvalidOperationException($"ElevenLabsOptions.Timeout must be less than or equal to {int.MaxValue} milliseconds, or Timeout.InfiniteTimeSpan.");
        }

        return timeout;
    }

    public static string GetRequiredDefaultModelId(ElevenLabsOptions options)
    {
        return GetRequiredOptionValue(options.DefaultModelId, "ElevenLabsOptions.DefaultModelId");
    }

    public static string GetRequiredDefaultDialogueModelId(ElevenLabsOptions options)
    {
        return GetRequiredOptionValue(options.DefaultDialogueModelId, "ElevenLabsOptions.DefaultDialogueModelId");
    }

    public static string GetRequiredDefaultOutputFormat(ElevenLabsOptions options)
    {
        var outputFormat = GetRequiredOptionValue(options.DefaultOutputFormat, "ElevenLabsOptions.DefaultOutputFormat");
        try
        {
            return Domain.ElevenLabsOutputFormats.NormalizeOrThrow(outputFormat, nameof(options.DefaultOutputFormat));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidOperationException("ElevenLabsOptions.DefaultOutputFormat must be a supported ElevenLabs output format.", exception);
        }
    }

    public static long GetValidatedMaxJsonResponseBytes(ElevenLabsOptions options)
        => GetPositiveByteLimit(options.MaxJsonResponseBytes, "ElevenLabsOptions.MaxJsonResponseBytes");

    public static long GetValidatedMaxAudioResponseBytes(ElevenLabsOptions options)
        => GetPositiveByteLimit(options.MaxAudioResponseBytes, "ElevenLabsOptions.MaxAudioResponseBytes");

    public static long GetValidatedMaxErrorResponseBytes(ElevenLabsOptions options)
        => GetPositiveByteLimit(options.MaxErrorResponseBytes, "ElevenLabsOptions.MaxErrorResponseBytes");

    public static void ValidateCacheOptions(ElevenLabsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.DatabaseRefreshInterval < TimeSpan.Zero)
        {
            throw new InvalidOperationException("ElevenLabsOptions.DatabaseRefreshInterval must be zero or greater.");
        }

        if (options.DatabaseLockTimeout < TimeSpan.Zero)
        {
            throw new InvalidOperationException("ElevenLabsOptions.DatabaseLockTimeout must be zero or greater.");
        }
    }

    private static string GetRequiredOptionValue(string? value, string optionName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(optionName + " must be configured.");
        }

        return value.Trim();
    }

    private static long GetPositiveByteLimit(long value, string optionName)
    {
        if (value <= 0)
        {
            throw new InvalidOperationException(optionName + " must be greater than zero.");
        }

        if (value > int.MaxValue)
        {
            throw new InvalidOperationException($"{optionName} must be less than or equal to {int.MaxValue} bytes.");
        }

        return value;
    }
}
