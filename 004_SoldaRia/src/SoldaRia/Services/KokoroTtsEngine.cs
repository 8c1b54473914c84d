/*
 * Synthesizes speech with a Kokoro model loaded through KokoroSharp and returns a complete WAV as
 * bytes or writes it to a file. The first synthesis call loads the model under a lock, downloading
 * it if needed and reporting progress through two events. It then loads extra voices from a
 * configured folder, once per process, via KokoroVoiceLoader. Each request tokenizes the text,
 * queues one job, collects the sample chunks the job hands back and waits for the job to finish.
 * It then resamples the audio from 24 kHz by linear interpolation and writes a 44-byte header,
 * with optional volume scaling on the file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KokoroSharp;
using KokoroSharp.Core;
using KokoroSharp.Processing;
using SoldaRia.Configuration;

namespace SoldaRia.Services {
    /// <summary>
    /// Holds one loaded model for its lifetime; after Dispose, synthesis calls throw
    /// ObjectDisposedException and the model is not loaded again.
    /// </summary>
    public class KokoroTtsEngine : IDisposable {
        /// <summary>
        /// Serializes InitializeKokoroTTS so that concurrent first calls load the model only once.
        /// </summary>
        private readonly object _initLock = new();
        private readonly string _voicesPath;
        private bool _disposed;
        /// <summary>
        /// Set only after both the model and the voice folder have loaded; stays false if loading
        /// throws, so the next synthesis call attempts the whole load again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Null until initialization succeeds and again after Dispose.
        /// </summary>
        private KokoroTTS _tts;

        public KokoroTtsEngine() {
            _voicesPath = AppConfig.Paths.KokoroVoicesPath;
            // Creates the model folder up front so the download has a target; CreateDirectory does
            // nothing if the folder already exists.
            Directory.CreateDirectory(AppConfig.Paths.KokoroDirectory);
        }

        public void Dispose() {
            if (!_disposed) {
                // Errors from disposing the model are swallowed, and the finally block marks the
                // engine disposed even when they occur, so repeated Dispose calls do nothing.
                try {
                    _tts?.Dispose();
                }
                catch (Exception) {
                }
                finally {
                    _tts = null;
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// DownloadProgressChanged receives a fraction from 0 to 1 rather than a percentage, and
        /// DownloadCompleted fires when the download status reports Complete; both are raised only
        /// while a model load is running.
        /// </summary>
        public event Action<double> DownloadProgressChanged;
        public event Action DownloadCompleted;

        private void InitializeKokoroTTS() {
            // The caller tests _isInitialized without the lock; this recheck stops a thread that
            // waited on the lock from loading the model a second time.
            lock (_initLock) {
                if (_isInitialized) return;

                try {
                    var kokoroDirectory = AppConfig.Paths.KokoroDirectory;

                    // Create SessionOptions and configure CUDA
                    var sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions();
                    try {
                        // Asks ONNX Runtime for CUDA on GPU device 0; if the provider cannot be
                        // added, the exception is ignored and the session keeps its default CPU
                        // execution.
                        sessionOptions.AppendExecutionProvider_CUDA(0);
                    }
                    catch {
                    }

                    // Blocks on the async load while holding the lock, so other callers wait until
                    // the model is ready; callers reach this through Task.Run, so the blocking
                    // happens on a thread-pool thread.
                    var loadResult = KokoroModelManager.EnsureAndLoadAsync(
                        KModel.float32,
                        kokoroDirectory,
                        downloadStatus => {
                            if (downloadStatus.Complete) {
                                DownloadCompleted?.Invoke();
                            }
                            else {
                                // Converts a percentage to a fraction, e.g. 45 becomes 0.45.
                                var progressPercent = downloadStatus.ProgressPercent / 100.0;
                                DownloadProgressChanged?.Invoke(progressPercent);
                            }
                        },
                        sessionOptions,
                        false,
                        true,
                        CancellationToken.None).GetAwaiter().GetResult();

                    // The load returns a tuple whose first item is the ready model.
                    _tts?.Dispose();
                    _tts = loadResult.Item1;

                    // Load voices from directory if it exists
                    if (Directory.Exists(_voicesPath)) {
                        // A missing voices folder is not an error; it leaves only the voices
                        // KokoroSharp already knows.
                        KokoroVoiceLoader.LoadFromDirectory(_voicesPath);
                    }

                    _isInitialized = true;
                }
                catch (Exception) {
                    // Clears the flag and rethrows, so the caller sees the load failure and a
                    // later call retries from the start.
                    _isInitialized = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// The cancellation token passed to Task.Run only keeps queued work from starting; loading
        /// or synthesis that is already running does not check it.
        /// </summary>
        public async Task<byte[]> SynthesizeSpeechAsync(
            string text,
            string voiceId,
            float speed = 1.0f,
            float pitch = 0.0f,
            CancellationToken cancellationToken = default) {
            if (_disposed)
                throw new ObjectDisposedException(nameof(KokoroTtsEngine));

            // Null and empty text are rejected before any model work, while whitespace-only text
            // passes this check.
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException("Text cannot be empty", nameof(text));

            // Ensure Kokoro TTS is initialized
            if (!_isInitialized) {
                // Loading runs off the caller's thread because it blocks on the download and on
                // the lock.
                await Task.Run(() => InitializeKokoroTTS(), cancellationToken);
            }

            // Checked again after the load, since InitializeKokoroTTS either sets the flag or
            // throws.
            if (!_isInitialized || _tts == null)
                throw new InvalidOperationException("Kokoro TTS not initialized");

            // Unknown voice ids fall back to the first loaded voice, synthesis runs on a pool
            // thread because it polls and sleeps until the job ends, and the 24 kHz output is
            // resampled to 44100 Hz before being wrapped as WAV.
            try {
                // Get or create the voice
                var voice = GetKokoroVoice(voiceId);

                // Synchronous job creation within the task
                var samples = await Task.Run(() => SynthesizeWithKokoro(text, voice, speed), cancellationToken);

                // Upsample from 24kHz to ElevenLabs 44.1kHz for VST compatibility
                var upsampledSamples = UpsampleAudio(samples, 24000, 44100);

                // Convert float samples to WAV bytes at target sample rate
                var wavBytes = ConvertSamplesToWav(upsampledSamples, 44100);

                return wavBytes;
            }
            catch (Exception) {
                throw;
            }
        }

        private KokoroVoice GetKokoroVoice(string voiceId) {
            // Try to find the voice by name
            try {
                // Any exception from this lookup sends control to the fallback below.
                var voice = KokoroSharp.KokoroVoiceManager.GetVoice(voiceId);
                return voice;
            }
            catch {
                // Fall back to first available voice
                var availableVoices = KokoroSharp.KokoroVoiceManager.Voices;
                // Takes whichever voice the manager lists first, so an unknown id produces audio
                // in another voice rather than an error; only an empty voice list fails.
                if (availableVoices.Any()) {
                    return availableVoices.First();
                }

                throw new InvalidOperationException($"Voice {voiceId} not available and no fallback voices found");
            }
        }

        /// <summary>
        /// Returns raw float samples at the model's output rate, which the caller treats as 24 kHz.
        /// </summary>
        private float[] SynthesizeWithKokoro(string text, KokoroVoice voice, float speed) {
            if (_tts == null)
                throw new InvalidOperationException("Kokoro TTS not initialized");

            var combinedAudio = new List<float>();
            // The job's callback appends each chunk to this list as it is produced, so the chunks
            // are joined in delivery order with no gaps.
            var capture = new AudioCapturePlayback(combinedAudio);

            try {
                // Create synthesis job for this phrase
                var job = KokoroJob.Create(
                    Tokenizer.Tokenize(text),
                    voice,
                    speed,
                    capture.Enqueue);

                // Queue the job
                _tts.EnqueueJob(job);

                // Wait for completion (simplified)
                var timeout = TimeSpan.FromSeconds(30);
                // Polls the job state every 10 ms for up to 30 seconds of wall-clock time; this
                // blocks the current thread, which is why the caller runs it through Task.Run.
                var startTime = DateTime.Now;
                while (job.State != KokoroJobState.Completed &&
                       DateTime.Now - startTime < timeout) {
                    Thread.Sleep(10); // Small delay to prevent busy waiting
                }

                // A job that is still running, or that ended in any state other than Completed, is
                // reported as a timeout.
                if (job.State != KokoroJobState.Completed) {
                    job.Cancel();
                    throw new TimeoutException("Kokoro synthesis timed out or failed");
                }

                return combinedAudio.ToArray();
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Writes a 44-byte header followed by little-endian PCM; for 1000 samples at 44100 Hz the
        /// data chunk is 2000 bytes, the RIFF size field is 2036 and the whole array is 2044 bytes.
        /// </summary>
        private byte[] ConvertSamplesToWav(float[] samples, int sampleRate) {
            // Convert float samples to 16-bit PCM and add WAV header
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream)) {
                var pcmSamples = new short[samples.Length];
                for (int i = 0; i < samples.Length; i++) {
                    var floatSample = Math.Max(-1f, Math.Min(1f, samples[i])); // Clamp [-1, 1]
                    // Scales by 32767, so +1.0 maps to 32767 and -1.0 to -32767; the cast
                    // truncates toward zero, e.g. 0.5 becomes 16383.
                    pcmSamples[i] = (short)(floatSample * 32767f);
                }

                // Write WAV file header (44 bytes)
                writer.Write("RIFF".ToCharArray());
                // The RIFF size counts everything after this field: the remaining 36 header bytes
                // plus the sample data at 2 bytes per sample.
                writer.Write(36 + (samples.Length * 2));
                writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray());
                // Size of the fmt chunk body for plain PCM.
                writer.Write(16);
                writer.Write((short)1); // AudioFormat (PCM)
                writer.Write((short)1); // Channels
                writer.Write(sampleRate);
                // ByteRate and BlockAlign follow from one channel of 2-byte samples.
                writer.Write(sampleRate * 2); // ByteRate
                writer.Write((short)2); // BlockAlign
                writer.Write((short)16); // Bits per sample

                writer.Write("data".ToCharArray());
                writer.Write(samples.Length * 2); // DataChunkSize

                // Write PCM data
                foreach (var sample in pcmSamples) {
                    writer.Write(sample);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Upsample audio from source sample rate to target sample rate using linear interpolation.
        /// Used to convert Kokoro's 24kHz output to ElevenLabs' 44.1kHz standard.
        /// </summary>
        private float[] UpsampleAudio(float[] inputSamples, int sourceSampleRate, int targetSampleRate) {
            // Equal rates return the same array, not a copy.
            if (sourceSampleRate == targetSampleRate)
                return inputSamples;

            double ratio = (double)targetSampleRate / sourceSampleRate;
            // The output length is truncated: 100 input samples going from 24000 to 44100 Hz give
            // a ratio of 1.8375 and 183 outputs (183.75 rounded down).
            int outputLength = (int)(inputSamples.Length * ratio);
            float[] outputSamples = new float[outputLength];

            for (int i = 0; i < outputLength; i++) {
                // Maps each output index back to a fractional source position; for i = 1 the
                // position is about 0.544, so the result is sample 0 plus 0.544 of the step to
                // sample 1.
                double sourcePos = i / ratio;
                int sourceIndex = (int)Math.Floor(sourcePos);
                int sourceIndexNext = Math.Min(sourceIndex + 1, inputSamples.Length - 1);

                // Positions at or past the last source sample repeat that sample instead of
                // interpolating, which also covers a one-sample input; an empty input gives an
                // empty array because the loop never runs.
                if (sourceIndex >= inputSamples.Length - 1) {
                    outputSamples[i] = inputSamples[inputSamples.Length - 1];
                }
                else {
                    // Linear interpolation between two source samples
                    double frac = sourcePos - sourceIndex;
                    float sample1 = inputSamples[sourceIndex];
                    float sample2 = inputSamples[sourceIndexNext];
                    outputSamples[i] = sample1 + (float)(frac * (sample2 - sample1));
                }
            }

            return outputSamples;
        }

        /// <summary>
        /// Writes the same WAV that SynthesizeSpeechAsync returns, optionally volume-scaled, after
        /// creating the parent folder; an existing file is overwritten.
        /// </summary>
        public async Task SynthesizeToFileAsync(
            string text,
            string voiceId,
            string outputPath,
            float speed = 1.0f,
            float pitch = 0.0f,
            float energy = 1.0f,
            CancellationToken cancellationToken = default) {
            try {
                var audioData = await SynthesizeSpeechAsync(text, voiceId, speed, pitch, cancellationToken);

                // Apply energy/volume adjustment if needed
                if (Math.Abs(energy - 1.0f) > 0.01f) {
                    // Reached only when energy differs from 1 by more than 0.01, e.g. 1.02 is
                    // applied while 1.005 leaves the audio untouched.
                    audioData = ApplyEnergyAdjustment(audioData, energy);
                }

                // Ensure output directory exists
                var directory = Path.GetDirectoryName(outputPath);
                // A bare file name has an empty directory part, so it is written relative to the
                // current directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllBytesAsync(outputPath, audioData, cancellationToken);
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Relies on the 44-byte header written by ConvertSamplesToWav; the header is copied
        /// unchanged and every following byte pair is treated as one little-endian 16-bit sample.
        /// </summary>
        private byte[] ApplyEnergyAdjustment(byte[] audioData, float energy) {
            // Apply energy/volume adjustment to WAV audio
            // WAV header is 44 bytes, then PCM 16-bit samples
            const int wavHeaderSize = 44;

            if (audioData.Length < wavHeaderSize)
                return audioData;

            // The result has the same length as the input, so the size fields in the copied header
            // stay correct.
            var result = new byte[audioData.Length];
            Array.Copy(audioData, 0, result, 0, wavHeaderSize);

            // Adjust each 16-bit PCM sample
            for (int i = wavHeaderSize; i < audioData.Length; i += 2) {
                // Joining the two bytes and casting to short restores the sign, e.g. bytes 0x00,
                // 0x80 give -32768. The scaled value is then clamped to ±32767, so 20000 × 2 =
                // 40000 is stored as 32767.
                if (i + 1 < audioData.Length) {
                    // Get 16-bit signed sample
                    short sample = (short)(audioData[i] | (audioData[i + 1] << 8));

                    // Apply energy multiplier with clipping
                    sample = (short)Math.Max(-32767, Math.Min(32767, sample * energy));

                    // Write back
                    result[i] = (byte)(sample & 0xFF);
                    // Splits the sample back into its low and high bytes in little-endian order.
                    result[i + 1] = (byte)((sample >> 8) & 0xFF);
                }
            }

            return result;
        }

        /// <summary>
        /// Task.Delay makes the method asynchronous; the real list is used only after a synthesis
        /// call has loaded the model.
        /// </summary>
        public async Task<string[]> GetAvailableVoicesAsync() {
            await Task.Delay(10);

            try {
                // Return voices that Kokoro knows about
                if (_isInitialized) {
                    // Any exception or an empty voice list falls through to the fixed list below.
                    var availableVoices = KokoroSharp.KokoroVoiceManager.Voices.Select(v => v.Name).ToArray();
                    if (availableVoices.Length > 0) {
                        return availableVoices;
                    }
                }
            }
            catch (Exception) {
            }

            // Return fallback voice list if not initialized yet
            return new[] {
                "bf_emma", "bf_isabella", "bf_lily", "bm_daniel", "bm_fable", "bm_george", "bm_lewis",
                "ef_dora", "em_alex", "em_santa",
                "hf_alpha", "hf_beta", "hm_omega", "hm_psi"
            };
        }

        // Simple playback class to capture audio samples
        private class AudioCapturePlayback {
            /// <summary>
            /// Shares the caller's list rather than copying it, so samples added by Enqueue are
            /// visible to SynthesizeWithKokoro.
            /// </summary>
            private readonly List<float> _samples;

            public AudioCapturePlayback(List<float> samples) {
                _samples = samples;
            }

            /// <summary>
            /// Passed to KokoroJob.Create as the callback that receives each chunk of samples the
            /// job produces.
            /// </summary>
            public void Enqueue(float[] audioSamples) {
                _samples.AddRange(audioSamples);
            }
        }
    }

    /// <summary>
    /// Guards KokoroVoiceManager.LoadVoicesFromPath for the whole process; because the state is
    /// static, a folder loaded by one engine instance is not loaded again by another.
    /// </summary>
    internal static class KokoroVoiceLoader {
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Paths are normalized with GetFullPath and compared case-insensitively, so relative or
        /// differently cased spellings of one folder count once.
        /// </summary>
        private static readonly HashSet<string> LoadedDirectories = new(StringComparer.OrdinalIgnoreCase);

        public static void LoadFromDirectory(string voicesPath) {
            if (string.IsNullOrWhiteSpace(voicesPath) || !Directory.Exists(voicesPath))
                return;

            var fullPath = Path.GetFullPath(voicesPath);

            lock (SyncRoot) {
                // A folder counts as loaded only while the manager still lists voices; if that
                // list is empty, the folder is loaded again.
                if (LoadedDirectories.Contains(fullPath) && KokoroSharp.KokoroVoiceManager.Voices.Any()) {
                    return;
                }

                const int maxAttempts = 5;
                // Retries only IOException, waiting 100, 200, 300 and 400 ms between the five
                // attempts. On the fifth attempt the filter is false, so the exception propagates,
                // and any other exception type propagates at once.
                for (var attempt = 1; attempt <= maxAttempts; attempt++) {
                    try {
                        KokoroSharp.KokoroVoiceManager.LoadVoicesFromPath(fullPath);
                        LoadedDirectories.Add(fullPath);
                        return;
                    }
                    catch (IOException) when (attempt < maxAttempts) {
                        Thread.Sleep(TimeSpan.FromMilliseconds(100 * attempt));
                    }
                }
            }
        }
    }
}
