using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.ML.OnnxRuntime;

using KokoroSharp;

/// <summary>
/// Provides functionality to ensure a Kokoro ONNX model exists on disk, downloads it if needed,
/// installs supporting files, and loads it into a <see cref="KokoroTTS"/> instance.
/// </summary>
public static class KokoroModelManager
{
    /// <summary>
    /// Represents the download status, including progress percentage and completion state.
    /// </summary>
    /// <param name="ProgressPercent">Current download progress in range 0..100.</param>
    /// <param name="Complete">Indicates whether the download (or ensure step) has completed.</param>
    public readonly record struct DownloadStatus(int ProgressPercent, bool Complete);

    /// <summary>
    /// Builds the download URL for the given Kokoro model type.
    /// </summary>
    private static string GetModelUrl(KModel model)
        => $"https://huggingface.co/VelvoVex/Kokoro_TTS_ONNX_Fork/resolve/main/{ModelFileNames[model]}";
    private static readonly IReadOnlyDictionary<KModel, string> ModelFileNames = new Dictionary<KModel, string>
    {
        { KModel.float32, "kokoro.onnx" },
        { KModel.float16, "kokoro-quant.onnx" },
        { KModel.int8, "kokoro-quant-convinteger.onnx" }
    };

    /// <summary>
    /// Ensures the specified Kokoro model exists at <paramref name="targetFolder"/>, downloads it if missing,
    /// installs models supporting files and loads it via <see cref="KokoroTTS.LoadModel"/>.
    /// </summary>
    /// <param name="model">The Kokoro model type to ensure and load.</param>
    /// <param name="targetFolder">
    /// The destination folder for the model file. The file name is chosen automatically.
    /// </param>
    /// <param name="onStatus">Optional callback invoked with progress updates.</param>
    /// <param name="sessionOptions">
    /// Optional ONNX Runtime session configuration used when loading the model.
    /// </param>
    /// <param name="overwrite">
    /// If true, deletes an existing model and re-downloads it. Defaults to false.
    /// </param>
    /// <param name="cleanStaleDownload">
    /// If true, removes stale temporary partial downloads in the destination folder. Defaults to true.
    /// </param>
    /// <param name="cancellationToken">A cancellation token used to cancel the operation.</param>
    /// <returns>
    /// A task producing a tuple containing:
    /// - the loaded <see cref="KokoroTTS"/> instance,
    /// - the latest <see cref="DownloadStatus"/>,
    /// - the final model file path.
    /// </returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="targetFolder"/> is invalid.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="model"/> is not supported.</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the destination folder cannot be created/accessed.</exception>
    /// <exception cref="HttpRequestException">Thrown when model download fails.</exception>
    /// <exception cref="OperationCanceledException">Thrown when operation is canceled.</exception>
    public static async Task<(KokoroTTS Tts, DownloadStatus Status, string ModelPath)> EnsureAndLoadAsync(
        KModel model,
        string targetFolder,
        Action<DownloadStatus>? onStatus = null,
        SessionOptions? sessionOptions = null,
        bool overwrite = false,
        bool cleanStaleDownload = true,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(targetFolder))
            throw new ArgumentException("Target folder must not be null, empty, or whitespace.", nameof(targetFolder));

        if (!ModelFileNames.TryGetValue(model, out var fileName) || string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentOutOfRangeException(nameof(model), model, "Unsupported model type.");

        try { Directory.CreateDirectory(targetFolder); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new DirectoryNotFoundException($"Failed to create or access target folder: '{targetFolder}'.", ex);
        }

        var finalPath = Path.Combine(targetFolder, fileName);
        var downloadPath = finalPath + ".download";

        if (File.Exists(finalPath) && !overwrite)
        {
            var done = new DownloadStatus(ProgressPercent: 100, Complete: true);
            onStatus?.Invoke(done);
            return (KokoroTTS.LoadModel(finalPath, sessionOptions), done, finalPath);
        }

        if (cleanStaleDownload)
            SafeDeleteFile(downloadPath);

        var url = GetModelUrl(model);

        try
        {
            onStatus?.Invoke(new DownloadStatus(ProgressPercent: 0, Complete: false));

            using var http = CreateHttpClient();
            using var response = await http.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = (int)response.StatusCode;
                var reason = response.ReasonPhrase ?? "Unknown";
                throw new HttpRequestException($"Model download failed: HTTP {statusCode} ({reason}) from '{url}'.");
            }

            var contentLength = response.Content.Headers.ContentLength;
            await using var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);

            await DownloadToFileWithProgressAsync(
                    networkStream,
                    downloadPath,
                    contentLength,
                    onStatus,
                    cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            ReplaceFinalWithDownload(downloadPath, finalPath);

            var filePath = Path.Combine(targetFolder, "LICENSE.txt");
            var mit_url = "https://huggingface.co/VelvoVex/Kokoro_TTS_ONNX_Fork/resolve/main/LICENSE.txt";
            var data = await http.GetByteArrayAsync(mit_url);
            await File.WriteAllBytesAsync(filePath, data, default);
            filePath = Path.Combine(targetFolder, "README.md");
            data = await http.GetByteArrayAsync("https://huggingface.co/VelvoVex/Kokoro_TTS_ONNX_Fork/resolve/main/README.md");
            await File.WriteAllBytesAsync(filePath, data, default);

            var status = new DownloadStatus(ProgressPercent: 100, Complete: true);
            onStatus?.Invoke(status);

            var tts = KokoroTTS.LoadModel(finalPath, sessionOptions);
            return (tts, status, finalPath);
        }
        catch (OperationCanceledException)
        {
            SafeDeleteFile(downloadPath);
            onStatus?.Invoke(new DownloadStatus(ProgressPercent: 0, Complete: false));
            throw;
        }
        catch
        {
            SafeDeleteFile(downloadPath);
            throw;
        }
    }

    /// <summary>
    /// Downloads stream content to a staged file path while reporting percentage progress.
    /// </summary>
    /// <param name="source">The source HTTP stream.</param>
    /// <param name="destinationPath">Destination staging file path.</param>
    /// <param name="contentLength">Optional Content-Length from HTTP response.</param>
    /// <param name="onStatus">Optional callback invoked with 0..100 percentage updates.</param>
    /// <param name="cancellationToken">A cancellation token used to cancel the operation.</param>
    /// <returns>A task that represents the async operation.</returns>
    private static async Task DownloadToFileWithProgressAsync(
        Stream source,
        string destinationPath,
        long? contentLength,
        Action<DownloadStatus>? onStatus,
        CancellationToken cancellationToken)
    {
        const int bufferSize = 128 * 1024;
        var buffer = new byte[bufferSize];

        long totalRead = 0;
        var lastReported = -1;

        await using var fileStream = new FileStream(
            path: destinationPath,
            mode: FileMode.Create,
            access: FileAccess.Write,
            share: FileShare.None,
            bufferSize: 1 << 20,
            true);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;

            if (contentLength is > 0)
            {
                var percent = (int)Math.Clamp(totalRead * 100L / contentLength.Value, 0L, 100L);
                if (percent != lastReported)
                {
                    lastReported = percent;
                    onStatus?.Invoke(new DownloadStatus(ProgressPercent: percent, Complete: false));
                }
            }
            else if (lastReported < 1)
            {
                lastReported = 1;
                onStatus?.Invoke(new DownloadStatus(ProgressPercent: 1, Complete: false));
            }
        }

        await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);

        if (!contentLength.HasValue && lastReported < 1)
            onStatus?.Invoke(new DownloadStatus(ProgressPercent: 1, Complete: false));
    }

    /// <summary>
    /// Replaces the final model file with the staged download file.
    /// </summary>
    /// <param name="downloadPath">The staged download file path.</param>
    /// <param name="finalPath">The final model file path.</param>
    /// <exception cref="FileNotFoundException">Thrown when staged file is missing.</exception>
    /// <exception cref="IOException">Thrown when filesystem operations fail.</exception>
    private static void ReplaceFinalWithDownload(string downloadPath, string finalPath)
    {
        if (!File.Exists(downloadPath))
            throw new FileNotFoundException("Staged download file was not found after download.", downloadPath);

        try
        {
            if (File.Exists(finalPath))
                File.Delete(finalPath);

            File.Move(downloadPath, finalPath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new IOException(
                $"Failed to promote staged model file into place. Download='{downloadPath}', Final='{finalPath}'.", ex);
        }
    }

    /// <summary>
    /// Creates and configures a new <see cref="HttpClient"/>.
    /// </summary>
    /// <returns>A configured <see cref="HttpClient"/> instance.</returns>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("KokoroModelManager/1.0");
        return client;
    }

    /// <summary>
    /// Best-effort file deletion helper that suppresses cleanup exceptions.
    /// </summary>
    /// <param name="path">The file path to delete.</param>
    private static void SafeDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Intentionally suppressed for best-effort cleanup.
        }
    }
}
