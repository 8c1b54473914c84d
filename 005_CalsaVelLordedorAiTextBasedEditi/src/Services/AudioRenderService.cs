/*
 * Renders the audio of one timeline event, found by its event ID among the audio tracks of the
 * open project, into a temporary raw file, then puts a 44-byte WAV header in front of those bytes
 * at the requested output path. RenderAudioToFile drives the whole path: it checks the path, looks
 * up the event, picks a render method by source type, checks the temporary file, writes the WAV
 * file and reads its header back for a format check. Failures go to the class logger and to the
 * shared ErrorNotificationService singleton, so they appear in the interface. The temporary file
 * is removed in every outcome.
 */
using log4net;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Models;
using System;
using System.IO;
using System.Linq;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Services
{
    public class AudioRenderService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AudioRenderService));
        /// <summary>
        /// Shared singleton, so notices from this class land in the same list that the interface
        /// shows.
        /// </summary>
        private readonly ErrorNotificationService _notificationService;

        public AudioRenderService()
        {
            _notificationService = ErrorNotificationService.Instance;
        }

        /// <summary>
        /// Returns true only when a non-empty WAV file was written. A missing event or media, an
        /// empty render, or any failure that is not an argument or I/O error gives false.
        /// ArgumentException and IOException, including DirectoryNotFoundException and
        /// FileNotFoundException, are logged, reported and rethrown to the caller.
        /// </summary>
        public bool RenderAudioToFile(long eventId, MediaSourceType sourceType, string outputPath)
        {
            try
            {
                // Validate parameters
                if (string.IsNullOrEmpty(outputPath))
                {
                    throw new ArgumentException("Output path cannot be null or empty", nameof(outputPath));
                }

                var directory = Path.GetDirectoryName(outputPath);
                // A bare file name such as out.wav has an empty directory part, so it skips this
                // check and is written relative to the current directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    throw new DirectoryNotFoundException($"Output directory not found: {directory}");
                }

                // Find audio event based on source type
                var audioEvent = FindAudioEvent(eventId);
                // The lookup uses only the event ID; sourceType matters only later, when choosing
                // how to render. A null here also covers a project that is not open or a lookup
                // that threw.
                if (audioEvent == null)
                {
                    var errorMsg = $"TrackEvent with ID {eventId} not found";
                    Logger.Error($"RenderAudioToFile: {errorMsg}");
                    _notificationService.LogError("Audio event not found", null, errorMsg);
                    return false;
                }

                // Get media and active take
                var media = audioEvent?.ActiveTake?.Media;
                // Null when the event has no active take or the take has no media; both render
                // paths are gated on it, even TimelineEvent, which renders from the take.
                if (media == null)
                {
                    var errorMsg = "Media is null, cannot render audio";
                    Logger.Error($"RenderAudioToFile: {errorMsg}");
                    _notificationService.LogError("No media available", null,
                        "The track event does not have valid media");
                    return false;
                }

                // Create temporary PCM file
                string tempPcmPath = null;
                try
                {
                    // GetTempFileName already creates an empty file, so the existence check below
                    // passes even if rendering wrote nothing; the zero-length check is what
                    // catches an empty render.
                    tempPcmPath = Path.GetTempFileName();

                    // Render audio to temporary file
                    switch (sourceType)
                    {
                        // MediaFile renders from the media behind the take, and TimelineEvent
                        // renders from the take itself. Both helpers wrap any failure in
                        // InvalidOperationException, which the outer general catch turns into a
                        // false result.
                        case MediaSourceType.MediaFile:
                            RenderFromMedia(media, tempPcmPath);
                            break;
                        case MediaSourceType.TimelineEvent:
                            RenderFromTrackEvent(audioEvent, tempPcmPath);
                            break;
                        default:
                            var errorMsg = $"Unknown source type: {sourceType}";
                            Logger.Error(errorMsg);
                            _notificationService.LogError("Invalid source type", null, errorMsg);
                            // The exception leaves through the finally block, so the temp file is
                            // still deleted, and the outer general catch logs it again and returns
                            // false.
                            throw new InvalidOperationException(errorMsg);
                    }

                    // Validate rendered file
                    if (!File.Exists(tempPcmPath))
                    {
                        var errorMsg = $"PCM file was not created at {tempPcmPath}";
                        Logger.Error(errorMsg);
                        _notificationService.LogError("Audio rendering failed", null, errorMsg);
                        return false;
                    }

                    var pcmFile = new FileInfo(tempPcmPath);
                    if (pcmFile.Length == 0)
                    {
                        var errorMsg = "PCM file is empty, no audio data rendered";
                        Logger.Error(errorMsg);
                        _notificationService.LogError("No audio data rendered", null, errorMsg);
                        return false;
                    }

                    // Add WAV header and save to final output
                    var success = AddWavHeader(tempPcmPath, outputPath);
                    
                    // AddWavHeader reports its own non-I/O failures and returns false for them;
                    // the File.Exists test guards the read-back in LogAudioFormat.
                    if (success && File.Exists(outputPath))
                    {
                        var wavFile = new FileInfo(outputPath);
                        // LogAudioFormat only adds notices and never changes the returned result.
                        LogAudioFormat(outputPath);
                        _notificationService.LogInfo(
                            $"Audio rendered successfully: {wavFile.Length} bytes",
                            null);
                    }
                    else
                    {
                        _notificationService.LogError("Failed to create WAV file", null, null);
                    }

                    return success;
                }
                finally
                {
                    // Runs on every exit, including the early false returns and thrown exceptions;
                    // CleanupTempFile ignores a null path left by a failed GetTempFileName.
                    CleanupTempFile(tempPcmPath);
                }
            }
            catch (ArgumentException argEx)
            {
                Logger.Error($"Invalid argument in RenderAudioToFile: {argEx.Message}", argEx);
                _notificationService.LogError("Invalid render parameters", argEx);
                // Rethrown so callers see invalid input as an exception rather than as a false
                // result.
                throw;
            }
            catch (IOException ioEx)
            {
                Logger.Error($"I/O error in RenderAudioToFile: {ioEx.Message}", ioEx);
                _notificationService.LogError("File operation failed", ioEx);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"Unexpected error in RenderAudioToFile: {ex.Message}", ex);
                _notificationService.LogError("Audio rendering failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Searches only audio tracks that have events, flattens their events in track order and
        /// returns the first whose EventID matches, so with duplicate IDs the earliest track wins.
        /// Returns null when there is no project, no match, or the query throws, so callers cannot
        /// tell those cases apart.
        /// </summary>
        private TrackEvent FindAudioEvent(long eventId)
        {
            try
            {
                var lordedor = DomainManager.LordedorDomainManager.GetLordedor();
                if (lordedor?.Project?.Tracks == null)
                {
                    Logger.Warn("Lordedor project or tracks not available");
                    return null;
                }

                return lordedor.Project.Tracks
                    .Where(track => track.IsAudio() && track.Events.Count > 0)
                    .SelectMany(track => track.Events)
                    .FirstOrDefault(trackEvent => trackEvent.EventID == eventId);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error finding audio event: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Any failure, including media with no streams at all, surfaces as
        /// InvalidOperationException with the original as its inner exception.
        /// </summary>
        private void RenderFromMedia(Media media, string outputPath)
        {
            try
            {
                if (media == null)
                {
                    throw new ArgumentNullException(nameof(media));
                }

                // Find first audio stream
                var streamIndex = GetFirstAudioStreamIndex(media);

                // Render audio directly from media
                media.GetAudioAsFile(media.MediaID, streamIndex, outputPath);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error rendering from media: {ex.Message}", ex);
                throw new InvalidOperationException("Failed to render audio from media", ex);
            }
        }

        /// <summary>
        /// Passes a fixed argument of 1 together with the path to the take's export. A missing take
        /// or any export error surfaces as InvalidOperationException.
        /// </summary>
        private void RenderFromTrackEvent(TrackEvent trackEvent, string outputPath)
        {
            try
            {
                if (trackEvent?.ActiveTake == null)
                {
                    throw new InvalidOperationException("Track event or active take is null");
                }

                // Render audio from active take
                trackEvent.ActiveTake.GetAudioAsFile(1, outputPath);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error rendering from track event: {ex.Message}", ex);
                throw new InvalidOperationException("Failed to render audio from track event", ex);
            }
        }

        /// <summary>
        /// Walks the streams in order and returns the Index of the first audio stream; for example,
        /// streams video 0, audio 1, audio 2 give 1. When there is no audio stream, the last
        /// stream's index is returned instead, and with no streams at all it throws.
        /// </summary>
        private uint GetFirstAudioStreamIndex(Media media)
        {
            try
            {
                foreach (var stream in media.Streams)
                {
                    if (stream.MediaType == MediaType.Audio)
                    {
                        return (uint)stream.Index;
                    }
                }

                // If no audio stream found, return last stream (as fallback)
                Logger.Warn("No audio stream found, using last stream");
                if (media.Streams.Count > 0)
                {
                    return (uint)media.Streams.Last().Index;
                }

                throw new InvalidOperationException("No streams available in media");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting audio stream index: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies the raw bytes behind a fixed 44-byte header that always declares PCM, 16000 Hz,
        /// one channel and 16 bits per sample, whatever the rendered bytes contain. Example for
        /// 32000 data bytes: blockAlign = 1 * (16 / 8) = 2, byteRate = 16000 * 2 = 32000, RIFF size
        /// = 36 + 32000 = 32036, data size = 32000. File.ReadAllBytes holds the whole render in
        /// memory.
        /// </summary>
        private bool AddWavHeader(string pcmFilePath, string wavFilePath)
        {
            try
            {
                if (!File.Exists(pcmFilePath))
                {
                    throw new FileNotFoundException("PCM file not found: " + pcmFilePath);
                }

                // Read PCM data
                byte[] pcmData = File.ReadAllBytes(pcmFilePath);
                int pcmSize = pcmData.Length;

                // WAV format: 16kHz, mono, 16-bit
                short channels = 1;
                int sampleRate = 16000;
                short bitsPerSample = 16;
                short blockAlign = (short)(channels * (bitsPerSample / 8));
                int byteRate = sampleRate * blockAlign;

                // FileMode.Create overwrites an existing output file. BinaryWriter writes ints and
                // shorts little-endian, as the WAV layout requires, and 36 + pcmSize counts every
                // byte after the first 8.
                using (var fileStream = new FileStream(wavFilePath, FileMode.Create, FileAccess.Write))
                using (var binaryWriter = new BinaryWriter(fileStream))
                {
                    // RIFF header
                    binaryWriter.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    binaryWriter.Write(36 + pcmSize); // File size - 8
                    binaryWriter.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

                    // Format chunk
                    binaryWriter.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                    // For plain PCM this chunk holds 2 + 2 + 4 + 4 + 2 + 2 = 16 bytes: format,
                    // channels, sample rate, byte rate, block align and bits per sample.
                    binaryWriter.Write(16); // Chunk size
                    binaryWriter.Write((short)1); // Audio format (PCM)
                    binaryWriter.Write(channels);
                    binaryWriter.Write(sampleRate);
                    binaryWriter.Write(byteRate);
                    binaryWriter.Write(blockAlign);
                    binaryWriter.Write(bitsPerSample);

                    // Data chunk
                    binaryWriter.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    binaryWriter.Write(pcmSize);
                    binaryWriter.Write(pcmData);
                }

                return true;
            }
            catch (IOException ioEx)
            {
                Logger.Error($"I/O error adding WAV header: {ioEx.Message}", ioEx);
                _notificationService.LogError("Failed to create WAV file", ioEx);
                // I/O failures are rethrown into RenderAudioToFile's IOException catch, which
                // reports them again and rethrows them to its caller; other failures become false.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error adding WAV header: {ex.Message}", ex);
                _notificationService.LogError("Failed to create WAV file", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads back the first 44 bytes and checks the fields at the offsets AddWavHeader wrote:
        /// channels at 22, sample rate at 24, bits per sample at 34. Mismatches become warnings, a
        /// wrong RIFF or WAVE tag becomes an error, and any exception is only logged, so the render
        /// result never depends on this.
        /// </summary>
        private void LogAudioFormat(string wavFilePath)
        {
            try
            {
                if (!File.Exists(wavFilePath))
                {
                    return;
                }

                // Read WAV header to verify format
                using (var fileStream = new FileStream(wavFilePath, FileMode.Open, FileAccess.Read))
                {
                    if (fileStream.Length < 44)
                    {
                        Logger.Warn($"WAV file too small: {fileStream.Length} bytes");
                        return;
                    }

                    var header = new byte[44];
                    // The length check above ensures that the file holds at least the 44 bytes
                    // read here.
                    fileStream.Read(header, 0, 44);

                    // Check RIFF header
                    var riff = System.Text.Encoding.ASCII.GetString(header, 0, 4);
                    var wave = System.Text.Encoding.ASCII.GetString(header, 8, 4);

                    if (riff == "RIFF" && wave == "WAVE")
                    {
                        // Extract sample rate (bytes 24-27, little-endian)
                        int sampleRate = BitConverter.ToInt32(header, 24);

                        // Extract channels (bytes 22-23, little-endian)
                        short channels = BitConverter.ToInt16(header, 22);

                        // Extract bits per sample (bytes 34-35, little-endian)
                        short bitsPerSample = BitConverter.ToInt16(header, 34);

                        // Validate audio format
                        if (sampleRate != 16000)
                        {
                            Logger.Warn($"Audio file has sample rate {sampleRate} Hz, expected 16000 Hz");
                            _notificationService.LogWarning(
                                $"Audio format warning: {sampleRate} Hz instead of 16000 Hz",
                                null);
                        }

                        if (channels != 1)
                        {
                            Logger.Warn($"Audio file has {channels} channel(s), expected 1 (mono)");
                            _notificationService.LogWarning(
                                $"Audio format warning: {channels} channels instead of mono",
                                null);
                        }

                        if (bitsPerSample != 16)
                        {
                            Logger.Warn($"Audio file has {bitsPerSample} bits per sample, expected 16");
                            _notificationService.LogWarning(
                                $"Audio format warning: {bitsPerSample}-bit instead of 16-bit",
                                null);
                        }
                    }
                    else
                    {
                        var errorMsg = "Created audio file is not a valid WAV file";
                        Logger.Error(errorMsg);
                        _notificationService.LogError(errorMsg, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not verify audio format: {ex.Message}");
            }
        }

        /// <summary>
        /// Swallows deletion errors, so a locked temp file cannot turn a successful render into a
        /// failure; the file is then left behind with a warning in the log.
        /// </summary>
        private void CleanupTempFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to cleanup temp file {filePath}: {ex.Message}");
            }
        }
    }
}
