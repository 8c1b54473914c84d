using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net.Ggml;

namespace SoldaRia.Utilities;

public static class HuggingFaceDownloader
{
    /// <summary>
    /// Downloads the Silero VAD ONNX model and its license file from the web and saves them
    /// to the directory that contains the specified path.
    /// </summary>
    /// <param name="fileDirectory">A path whose containing directory receives the downloaded files.</param>
    /// <param name="cancellationToken">A token used to request cancellation of the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous download operation.</returns>
    /// <remarks>
    /// This method performs a direct HTTP GET request to the Hugging Face resolve endpoint
    /// and downloads the entire ONNX file into memory before writing it to disk.
    /// 
    /// Network connectivity is required and the remote model must be publicly accessible.
    /// Large model files may consume significant memory during download and persistence.
    /// </remarks>
    public static async Task DownloadSileroVadAsync(string fileDirectory, CancellationToken cancellationToken = default)
    {
        string SourceAbsoluteDirectory = Path.GetDirectoryName(fileDirectory);

        Directory.CreateDirectory(SourceAbsoluteDirectory);

        string hf_url = "https://huggingface.co/deepghs/silero-vad-onnx/resolve/main/silero_vad.onnx?download=true";
        string mit_url = "https://raw.githubusercontent.com/snakers4/silero-vad/refs/heads/master/LICENSE";

        using var httpClient = new HttpClient();

        string filePath = Path.Combine(SourceAbsoluteDirectory, "silero_vad.onnx");
        byte[] fileBytes = await httpClient.GetByteArrayAsync(hf_url, cancellationToken);
        await File.WriteAllBytesAsync(filePath, fileBytes, cancellationToken);

        filePath = Path.Combine(SourceAbsoluteDirectory, "LICENSE.txt");
        fileBytes = await httpClient.GetByteArrayAsync(mit_url, cancellationToken);
        await File.WriteAllBytesAsync(filePath, fileBytes, cancellationToken);

    }

    /// <summary>
    /// Represents progress information for a Whisper model download operation.
    /// </summary>
    public readonly record struct WhisperDownloadStatus(
        int ProgressPercent,
        bool Complete);


    /// <summary>
    /// Downloads a Whisper model asynchronously from Hugging Face and saves it to disk.
    /// Designed for ~700MB transfers: uses chunked I/O and streams progress updates.
    /// </summary>
    /// <param name="quantization">The quantization format to download (defaults to Classic).</param>
    /// <param name="modelType">The Whisper model type to download.</param>
    /// <param name="onProgressAsync">Optional async callback for progress updates (0-100).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A stream opened on the downloaded model file.</returns>
    public static async Task<Stream> GetWhisperModelAsync(
        GgmlType modelType,
        string targetFolder,
        Func<int, Task>? onProgressAsync = null,
        QuantizationType quantization = QuantizationType.NoQuantization,
        bool cleanStaleDownload = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(targetFolder))
            throw new ArgumentException("Target folder must not be null, empty, or whitespace.", nameof(targetFolder));

        try
        {
            Directory.CreateDirectory(targetFolder);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new DirectoryNotFoundException(
                $"Failed to create or access target folder: '{targetFolder}'.",
                ex);
        }

        string fileName = quantization == QuantizationType.NoQuantization
            ? GetWhisperModelFileName(modelType)
            : $"{GetWhisperModelName(modelType)}-{quantization}.bin";
        string finalPath = Path.Combine(targetFolder, fileName);
        string downloadPath = finalPath + ".download";

        // If final already exists, return it.
        if (File.Exists(finalPath))
        {
            if (onProgressAsync is not null)
            {
                _ = Task.Run(async () =>
                {
                    try { await onProgressAsync(100); } catch { /* Ignore */ }
                });
            }

            return File.OpenRead(finalPath);
        }

        // Optional: clean up stale staged file from a previous failed attempt.
        // This prevents weird behavior if a previous process crashed mid-download.
        if (cleanStaleDownload && File.Exists(downloadPath))
        {
            SafeDeleteFile(downloadPath);
        }

        string url = GetWhisperModelUrl(modelType, quantization);

        // Fire-and-forget semantics for progress: drop updates under backpressure,
        // but avoid overlapping callback invocations.
        using var progressThrottler = new ProgressThrottler(onProgressAsync);
        try
        {
            await progressThrottler.ReportAsync(0);

            using var httpClient = CreateHttpClient();

            // Use ResponseHeadersRead to avoid materializing the full response before processing.
            using HttpResponseMessage response = await httpClient
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                int statusCode = (int)response.StatusCode;
                string reason = response.ReasonPhrase ?? "Unknown";
                throw new HttpRequestException($"Whisper model download failed: HTTP {statusCode} ({reason}) from '{url}'.");
            }

            long? contentLength = response.Content.Headers.ContentLength;

            // Stream response to temp file, then promote to final path.
            // If the process dies during copy, the final path remains untouched.
            Stream networkStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using (networkStream)
            {
                await DownloadToFileWithProgressAsync(
                    source: networkStream,
                    destinationPath: downloadPath,
                    contentLength: contentLength,
                    progressThrottler: progressThrottler,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            ReplaceFinalWithDownload(downloadPath, finalPath);

            await progressThrottler.ReportAsync(100, waitForCompletion: true);

            return File.OpenRead(finalPath);
        }
        catch (OperationCanceledException)
        {
            // The staged file is left in place on cancellation; progress is reset.
            await progressThrottler.ReportAsync(0, waitForCompletion: true);
            throw;
        }
        catch
        {
            // If any unexpected error occurs, do not leave a partial staged file around.
            SafeDeleteFile(downloadPath);
            throw;
        }
    }
    private static async Task DownloadToFileWithProgressAsync(
        Stream source,
        string destinationPath,
        long? contentLength,
        ProgressThrottler? progressThrottler,
        CancellationToken cancellationToken)
    {
        // Large buffer for bulk network copies; still uses chunked reads/writes.
        const int bufferSize = 128 * 1024;

        byte[] buffer = new byte[bufferSize];
        long totalRead = 0;
        int lastReported = -1;

        await using var fileStream = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            useAsync: true);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
                break;

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;

            if (contentLength is > 0)
            {
                int percent = (int)Math.Clamp((totalRead * 100L) / contentLength.Value, 0, 100);
                if (percent != lastReported)
                {
                    lastReported = percent;
                    await progressThrottler!.ReportAsync(percent);
                }
            }
            else
            {
                // If content length is unknown, report a single indeterminate progress value.
                if (lastReported != 1)
                {
                    lastReported = 1;
                    await progressThrottler!.ReportAsync(1);
                }
            }
        }

        await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void ReplaceFinalWithDownload(string downloadPath, string finalPath)
    {
        if (!File.Exists(downloadPath))
            throw new FileNotFoundException("Staged download file was not found after download.", downloadPath);

        // If destination exists, delete it then move the staged file into place.
        try
        {
            if (File.Exists(finalPath))
                File.Delete(finalPath);

            File.Move(downloadPath, finalPath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new IOException(
                $"Failed to promote staged model file. Download='{downloadPath}', Final='{finalPath}'.",
                ex);
        }
    }
    private static string GetWhisperModelUrl(GgmlType modelType, QuantizationType quantization)
    {
        string quantizationStr = quantization switch
        {
            QuantizationType.NoQuantization => "classic",
            QuantizationType.Q4_0 => "q4_0",
            QuantizationType.Q4_1 => "q4_1",
            QuantizationType.Q5_0 => "q5_0",
            QuantizationType.Q5_1 => "q5_1",
            QuantizationType.Q8_0 => "q8_0",
            _ => "classic",
        };

        string modelName = GetWhisperModelName(modelType);

        return $"https://huggingface.co/sandrohanea/whisper.net/resolve/v3/{quantizationStr}/{modelName}.bin";
    }

    private static string GetWhisperModelName(GgmlType modelType)
    {
        return modelType switch
        {
            GgmlType.Tiny => "ggml-tiny",
            GgmlType.TinyEn => "ggml-tiny.en",
            GgmlType.Base => "ggml-base",
            GgmlType.BaseEn => "ggml-base.en",
            GgmlType.Small => "ggml-small",
            GgmlType.SmallEn => "ggml-small.en",
            GgmlType.Medium => "ggml-medium",
            GgmlType.MediumEn => "ggml-medium.en",
            GgmlType.LargeV1 => "ggml-large-v1",
            GgmlType.LargeV2 => "ggml-large-v2",
            GgmlType.LargeV3 => "ggml-large-v3",
            GgmlType.LargeV3Turbo => "ggml-large-v3-turbo",
            _ => throw new ArgumentOutOfRangeException(nameof(modelType), modelType, "Unsupported Whisper model type")
        };
    }

    private static string GetWhisperModelFileName(GgmlType modelType)
    {
        return GetWhisperModelName(modelType) + ".bin";
    }

    private static HttpClient CreateHttpClient()
    {
        // Large downloads over slow links can take long; set a generous timeout and rely on cancellation for control.
        // The per-read loop is cancellable via token, which is typically the more reliable control surface.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromHours(1),
        };

        // Identify your client to avoid throttling or blocking patterns.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("HuggingFaceDownloader/1.0");

        return client;
    }

    private static void SafeDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
            // Swallow cleanup failures; primary error surface should remain the download/write failure.
        }
    }

    /// <summary>
    /// Throttles and coalesces progress updates; prevents overlapping async callbacks under load.
    /// </summary>
    private sealed class ProgressThrottler : IDisposable
    {
        private readonly Func<int, Task>? _callback;
        private readonly int _minIntervalMs;
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        private bool _disposed;
        private long _lastReportedTicks;

        public ProgressThrottler(Func<int, Task>? callback, int minIntervalMs = 100)
        {
            _callback = callback;
            _minIntervalMs = minIntervalMs;
            _lastReportedTicks = 0;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _semaphore?.Dispose();
            }
        }

        public async Task ReportAsync(int progress, bool waitForCompletion = false)
        {
            if (_disposed || _callback is null)
                return;

            long now = Stopwatch.GetTimestamp();
            long deltaMs = ((now - _lastReportedTicks) * 1000) / Stopwatch.Frequency;

            // Throttle: allow occasional 0 and 100 updates through to keep UI sane.
            // Otherwise enforce minimum interval.
            if (deltaMs < _minIntervalMs && progress != 0 && progress != 100)
                return;

            _lastReportedTicks = now;

            if (waitForCompletion)
            {
                // Wait on semaphore to ensure completion before caller proceeds (used for the final 100% update).
                await _semaphore.WaitAsync();
                try
                {
                    await _callback(progress);
                }
                catch (Exception)
                {
                    // Swallow UI callback failures; do not fail a completed download due to UI errors.
                }
                finally
                {
                    _semaphore.Release();
                }
                return;
            }

            // Fire-and-forget: if callback is still running, skip this update rather than building backlog.
            _ = Task.Run(async () =>
            {
                if (!await _semaphore.WaitAsync(0))
                    return;

                try
                {
                    await _callback(progress);
                }
                catch (Exception)
                {
                    // Swallow UI callback failures.
                }
                finally
                {
                    _semaphore.Release();
                }
            });
        }
    }
}
