/*
 * The Kokoro engine that TextToSpeechService drives. It loads the model through KokoroModelManager
 * (downloading it if needed) and the voices from the configured folder, splits text at punctuation
 * into token segments phonemized for the voice's language, runs one KokoroSharp job per segment
 * and puts silence after commas and sentence ends. The result is a 24 kHz, 16-bit mono WAV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using KokoroSharp;
using KokoroSharp.Core;
using KokoroSharp.Processing;
using SoldaRia.Configuration;

namespace SoldaRia.Services.TextToSpeech.Kokoro
{
    /// <summary>
    /// Loading is lazy and guarded. Tokenizing needs no model, but listing voices and synthesis
    /// load it first.
    /// </summary>
    public class EnhancedKokoroTtsEngine : IDisposable
    {
        /// <summary>
        /// Used both for the WAV header and for converting pause seconds to sample counts, so it
        /// must match the model's output rate.
        /// </summary>
        private const int SampleRate = 24000;
        /// <summary>
        /// Token arrays longer than this are split into consecutive chunks of at most this many
        /// tokens, each run as its own job.
        /// </summary>
        private const int MaxTokensPerSegment = 510;

        /// <summary>
        /// Captures a run of non-punctuation text followed by any run of ASCII or CJK punctuation.
        /// "Hi, there!" gives ("Hi", ",") and (" there", "!"). Text without punctuation gives one
        /// match with an empty end, and leading punctuation is never matched.
        /// </summary>
        private static readonly Regex SegmentPattern = new(@"(?<text>[^,;:.!?、，。！？]+)(?<end>[,;:.!?、，。！？]*)", RegexOptions.Compiled);

        /// <summary>
        /// Serializes model loading so concurrent first calls trigger only one download and load.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new(1, 1);
        private KokoroTTS? _tts;
        /// <summary>
        /// These counts change only in UpdatePauseConfiguration, so setting CommaPause or
        /// PeriodPause has no effect until that method is called.
        /// </summary>
        private int _commaPauseSamples;
        private int _periodPauseSamples;
        private bool _disposed;

        /// <summary>
        /// Languages the Kokoro voices speak; the voice id's first letter selects one.
        /// </summary>
        public enum VoiceLanguage
        {
            English,
            Japanese,
            Chinese,
            French,
            Spanish,
            Italian,
            Portuguese,
            Hindi
        }

        /// <summary>
        /// Tokens of one piece of text and the punctuation that ended it.
        /// </summary>
        public sealed record TokenSegment(int[] Tokens, string Terminator);

        public event Action<double>? DownloadProgressChanged;
        public event Action? DownloadCompleted;

        /// <summary>
        /// Silence after a comma, semicolon or colon, in seconds.
        /// </summary>
        public float CommaPause { get; set; }

        /// <summary>
        /// Silence after a sentence end, in seconds.
        /// </summary>
        public float PeriodPause { get; set; }

        public void UpdatePauseConfiguration()
        {
            // Negative pauses clamp to zero. Example: 0.25 s × 24000 = 6000 samples of silence.
            _commaPauseSamples = (int)(Math.Max(0f, CommaPause) * SampleRate);
            _periodPauseSamples = (int)(Math.Max(0f, PeriodPause) * SampleRate);
        }

        public async Task<string[]> GetAvailableVoicesAsync(CancellationToken cancellationToken)
        {
            await EnsureModelLoadedAsync(cancellationToken);
            return KokoroVoiceManager.Voices.Select(voice => voice.Name).ToArray();
        }

        public Task<List<TokenSegment>> TokenizeTextForVoiceAsync(string text, string voiceId, CancellationToken cancellationToken)
        {
            // The eSpeak language is chosen from the first letter of the voice id, before the work
            // moves to the thread pool.
            var languageCode = EspeakPhonemizer.GetEspeakLanguageCode(GetVoiceLanguage(voiceId));

            return Task.Run(() =>
            {
                var segments = new List<TokenSegment>();
                foreach (Match match in SegmentPattern.Matches(text))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var part = match.Groups["text"].Value.Trim();
                    // A whitespace-only text part is skipped together with its punctuation, so it
                    // adds no pause.
                    if (part.Length == 0)
                        continue;

                    var tokens = Tokenizer.Tokenize(part, languageCode);
                    for (int start = 0; start < tokens.Length; start += MaxTokensPerSegment)
                    {
                        var end = Math.Min(start + MaxTokensPerSegment, tokens.Length);
                        // Only the last chunk of a piece keeps the punctuation, so the pause falls
                        // after the whole piece. Example: 1200 tokens become ranges 0–510,
                        // 510–1020 and 1020–1200, and only the third carries the terminator.
                        segments.Add(new TokenSegment(tokens[start..end], end == tokens.Length ? match.Groups["end"].Value : string.Empty));
                    }
                }

                return segments;
            }, cancellationToken);
        }

        /// <summary>
        /// Kokoro has no pitch control, so pitch is accepted and not applied; energy scales the volume.
        /// </summary>
        public async Task<byte[]> SynthesizeTokensAsync(
            List<TokenSegment> segments,
            string voiceId,
            float speed,
            float pitch,
            float energy,
            CancellationToken cancellationToken)
        {
            await EnsureModelLoadedAsync(cancellationToken);

            // Falls back to the first loaded voice if the id is unknown.
            var voice = GetVoice(voiceId);
            var samples = new List<float>();
            foreach (var segment in segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Segments are synthesized one after another, in order, each waiting for its job
                // to finish.
                samples.AddRange(await RunJobAsync(segment.Tokens, voice, speed, cancellationToken));

                // Any sentence-end character in the terminator selects the period pause, so ",."
                // and "..." count as sentence ends. Other punctuation selects the comma pause, and
                // an empty terminator, including mid-piece chunk splits, adds none.
                var pause = segment.Terminator.IndexOfAny(new[] { '.', '!', '?', '。', '！', '？' }) >= 0 ? _periodPauseSamples
                    : segment.Terminator.Length > 0 ? _commaPauseSamples
                    : 0;
                // A new float array is zero-filled, which is silence.
                samples.AddRange(new float[pause]);
            }

            return ToWav(samples, energy);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _tts?.Dispose();
                _tts = null;
                _initLock.Dispose();
                _disposed = true;
            }
        }

        private async Task EnsureModelLoadedAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            await _initLock.WaitAsync(cancellationToken);
            try
            {
                // Checked inside the lock, so a caller that waited while another loaded the model
                // returns without loading again.
                if (_tts != null)
                    return;

                var loadResult = await KokoroModelManager.EnsureAndLoadAsync(
                    KModel.float32,
                    AppConfig.Paths.KokoroDirectory,
                    downloadStatus =>
                    {
                        if (downloadStatus.Complete)
                            DownloadCompleted?.Invoke();
                        else
                            DownloadProgressChanged?.Invoke(downloadStatus.ProgressPercent / 100.0);
                    },
                    cancellationToken: cancellationToken);

                _tts = loadResult.Tts;
                // Voices are registered only after the model is in place.
                KokoroVoiceLoader.LoadFromDirectory(AppConfig.Paths.KokoroVoicesPath);
            }
            finally
            {
                _initLock.Release();
            }
        }

        private async Task<float[]> RunJobAsync(int[] tokens, KokoroVoice voice, float speed, CancellationToken cancellationToken)
        {
            var chunks = new List<float>();
            var job = KokoroJob.Create(tokens, voice, speed, samples =>
            {
                // The sample callback may run on another thread, so chunks is locked both here and
                // when read.
                lock (chunks)
                    chunks.AddRange(samples);
            });
            // Non-null because every caller runs EnsureModelLoadedAsync first.
            _tts!.EnqueueJob(job);

            // The job state is polled every 10 ms. After 30 seconds the job is cancelled and a
            // TimeoutException is thrown.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (job.State != KokoroJobState.Completed)
            {
                if (DateTime.UtcNow > deadline)
                {
                    job.Cancel();
                    throw new TimeoutException("Kokoro synthesis timed out");
                }
                await Task.Delay(10, cancellationToken);
            }

            lock (chunks)
                return chunks.ToArray();
        }

        private static KokoroVoice GetVoice(string voiceId)
        {
            try
            {
                return KokoroVoiceManager.GetVoice(voiceId);
            }
            catch
            {
                return KokoroVoiceManager.Voices.FirstOrDefault()
                    ?? throw new InvalidOperationException($"Voice {voiceId} not available and no fallback voices found");
            }
        }

        private static VoiceLanguage GetVoiceLanguage(string voiceId)
        {
            // An id starting with 'j' or 'J' maps to Japanese, 'z' to Chinese, and so on. Unlisted
            // letters and an empty id map to English.
            return string.IsNullOrEmpty(voiceId) ? VoiceLanguage.English : char.ToLowerInvariant(voiceId[0]) switch
            {
                'j' => VoiceLanguage.Japanese,
                'z' => VoiceLanguage.Chinese,
                'f' => VoiceLanguage.French,
                'e' => VoiceLanguage.Spanish,
                'i' => VoiceLanguage.Italian,
                'p' => VoiceLanguage.Portuguese,
                'h' => VoiceLanguage.Hindi,
                _ => VoiceLanguage.English
            };
        }

        private static byte[] ToWav(List<float> samples, float energy)
        {
            // Writes a 44-byte PCM WAV header. The RIFF size is 36 plus the data bytes, the fmt
            // chunk is 16 bytes with format 1 and one channel, the byte rate is the rate times 2,
            // the block align is 2 and samples are 16-bit. BinaryWriter writes little-endian, as
            // WAV requires.
            using var stream = new MemoryStream(44 + samples.Count * 2);
            using var writer = new BinaryWriter(stream);

            writer.Write("RIFF"u8);
            writer.Write(36 + samples.Count * 2);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples.Count * 2);
            foreach (var sample in samples)
                writer.Write((short)(Math.Clamp(sample * energy, -1f, 1f) * short.MaxValue));

            writer.Flush();
            return stream.ToArray();
        }
    }
}
