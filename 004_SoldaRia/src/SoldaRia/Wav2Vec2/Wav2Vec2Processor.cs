using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SoldaRia.Models;

namespace SoldaRia.Wav2Vec2;

public static class Wav2Vec2Processor
{

	private static readonly Dictionary<string, InferenceSession> _sessionCache = new Dictionary<string, InferenceSession>();

	private static readonly object _sessionCacheLock = new object();
	
	private static InferenceSession GetOrCreateSession(string modelPath)
	{
		lock (_sessionCacheLock)
		{
			if (_sessionCache.TryGetValue(modelPath, out var existingSession))
			{
				return existingSession;
			}
			
			var sessionOptions = CreateSessionOptionsWithGpu();
			var session = new InferenceSession(modelPath, sessionOptions);
			_sessionCache[modelPath] = session;
			return session;
		}
	}
	
	public static void ClearSessionCache()
	{
		lock (_sessionCacheLock)
		{
			foreach (var session in _sessionCache.Values)
			{
				try { session?.Dispose(); } catch { }
			}
			_sessionCache.Clear();
		}
	}

    public record TokenTimestamp(string Token, double StartSeconds, double EndSeconds);
    public record WordTimestamp(string Word, double StartSeconds, double EndSeconds);
    public record Wav2Vec2Result(string Transcription, List<WordTimestamp> WordTimestamps, bool Success, string ErrorMessage = null);

    private record ValidationResult(bool Success, string ErrorMessage = null);
    public record VocabularyResult(bool Success, Dictionary<int, string> Vocabulary = null, string ErrorMessage = null);
    private record AudioResult(bool Success, float[] AudioSamples = null, string ErrorMessage = null);
    public record InferenceResult(bool Success, float[,,] Logits = null, string ErrorMessage = null);
    private record TimestampResult(string Transcription, List<WordTimestamp> WordTimestamps);

    /// <summary>
    /// Main entry point for Wav2Vec2 audio processing.
    /// Orchestrates: validation -> vocab loading -> audio loading -> inference -> timestamp extraction
    /// </summary>
    /// <param name="audioFilePath">Path to audio file (WAV, MP3, etc.)</param>
    /// <param name="modelPath">Path to ONNX model file (default: model.onnx)</param>
    /// <param name="vocabPath">Path to vocabulary JSON file (default: vocab.json)</param>
    /// <returns>Wav2Vec2Result with transcription, timestamps, and status</returns>
    public static Wav2Vec2Result ProcessAudio(string audioFilePath, string modelPath = "model.onnx", string vocabPath = "vocab.json")
    {
        try
        {
            // Step 1: Validate input files
            var validationResult = ValidateInputFiles(audioFilePath, modelPath, vocabPath);
            if (!validationResult.Success)
                return new Wav2Vec2Result("", [], false, validationResult.ErrorMessage);

            // Step 2: Load vocabulary
            var vocabResult = LoadVocabulary(vocabPath);
            if (!vocabResult.Success)
                return new Wav2Vec2Result("", [], false, vocabResult.ErrorMessage);

            // Step 3: Load and preprocess audio
            var audioResult = LoadAndProcessAudio(audioFilePath);
            if (!audioResult.Success)
                return new Wav2Vec2Result("", [], false, audioResult.ErrorMessage);

            // Step 4: Run ONNX inference
            var inferenceResult = RunInference(audioResult.AudioSamples, modelPath, vocabResult.Vocabulary);
            if (!inferenceResult.Success)
                return new Wav2Vec2Result("", [], false, inferenceResult.ErrorMessage);

            // Step 5: Extract timestamps
            var timestampResult = ExtractWordTimestamps(inferenceResult.Logits, vocabResult.Vocabulary, audioResult.AudioSamples.Length);

            return new Wav2Vec2Result(timestampResult.Transcription, timestampResult.WordTimestamps, true);
        }
        catch (Exception ex)
        {
            return new Wav2Vec2Result("", [], false, $"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Processes audio samples directly without decoding an audio file.
    /// Runs inference on the provided samples but does not yet produce a transcription.
    /// </summary>
    /// <param name="audioSamples">Audio samples at 16kHz mono</param>
    /// <param name="modelPath">Path to ONNX model file (default: wav2vec2.onnx)</param>
    /// <param name="vocabPath">Path to vocabulary JSON file (default: vocab.json)</param>
    /// <returns>Wav2Vec2Result with the error status</returns>
    public static Wav2Vec2Result ProcessAudioSamples(float[] audioSamples, string modelPath = "wav2vec2.onnx", string vocabPath = "vocab.json")
    {
        try
        {
            // Validate input
            if (audioSamples == null || audioSamples.Length == 0)
                return new Wav2Vec2Result("", [], false, "Audio samples are null or empty");

            // Check if model and vocab files exist
            var modelValidation = ValidateModelFiles(modelPath, vocabPath);
            if (!modelValidation.Success)
                return new Wav2Vec2Result("", [], false, modelValidation.ErrorMessage);

            // Load vocabulary
            var vocabResult = LoadVocabulary(vocabPath);
            if (!vocabResult.Success)
                return new Wav2Vec2Result("", [], false, vocabResult.ErrorMessage);

            // Call RunInference directly with the provided audio samples
            var inferenceResult = RunInference(audioSamples, modelPath, vocabResult.Vocabulary);
            if (!inferenceResult.Success)
                return new Wav2Vec2Result("", [], false, inferenceResult.ErrorMessage);
        }
        catch (Exception ex)
        {
            return new Wav2Vec2Result("", [], false, $"Unexpected error: {ex.Message}");
        }

		return new Wav2Vec2Result("", [], false, "Not implemented yet");
    }

    public interface IOnnxInferenceEngine
    {
        InferenceResult Run(string modelPath, float[] normalizedAudio);
    }

    public static IOnnxInferenceEngine InferenceEngine { get; set; } = new DefaultOnnxInferenceEngine();

    private class DefaultOnnxInferenceEngine : IOnnxInferenceEngine
    {
        public InferenceResult Run(string modelPath, float[] normalizedAudio)
        {
            var session = GetOrCreateSession(modelPath);

            var tensor = new DenseTensor<float>(new[] { 1, normalizedAudio.Length });
            for (int i = 0; i < normalizedAudio.Length; i++)
                tensor[0, i] = normalizedAudio[i];

            string inputName = session.InputMetadata.Keys.First();
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor<float>(inputName, tensor)
            };

            using var results = session.Run(inputs);
            var outputTensor = results.First().AsTensor<float>();

            var dims = outputTensor.Dimensions.ToArray();
            if (dims.Length != 3)
                return new InferenceResult(false, null, $"Expected3D output tensor, got {dims.Length}D with shape [{string.Join(",", dims)}]");

            int dim1 = dims[0], dim2 = dims[1], dim3 = dims[2];
            var logits = new float[dim1, dim2, dim3];
            for (int i = 0; i < dim1; i++)
                for (int j = 0; j < dim2; j++)
                    for (int k = 0; k < dim3; k++)
                        logits[i, j, k] = outputTensor[i, j, k];

            return new InferenceResult(true, logits);
        }
    }

    /// <summary>
    /// Fills in times for words that have none: punctuation takes the end of the previous timed word,
    /// other words are estimated from their relative token position within the segment,
    /// clamped between the neighbouring timed words.
    /// </summary>
    public static void FixUnalignedWordTimes(List<SoldaRia.Models.WordResult> whisperWords, VadSharp.VadSpeechSegment segment)
    {
        if (whisperWords.Count == 0)
            return;

        double segmentStart = segment.StartSecond.Value;
        double segmentEnd = segment.EndSecond.Value;
        double segmentDuration = segmentEnd - segmentStart;

        for (int i = 0; i < whisperWords.Count; i++)
        {
            var wr = whisperWords[i];

            // No time available
            if (wr.StartTime <= 0 && wr.EndTime <= 0)
            {
                double segStartSec = segmentStart;

                // Punctuation without time gets the end time of the previous word
                if (IsPunctuation(wr.Word))
                {
                    segStartSec = segmentStart; 
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (whisperWords[j].EndTime > 0 && whisperWords[j].EndTime != double.MinValue)
                        {
                            segStartSec = whisperWords[j].EndTime;
                            break;
                        }
                    }
                    wr.StartTime = segStartSec;
                    wr.EndTime = segStartSec;
                }

                // If there is still no time, estimate it
                if (wr.StartTime <= 0 || wr.EndTime <= 0 || wr.StartTime == double.MinValue || wr.EndTime == double.MinValue)
                {
                    double tokenStart = Math.Max(0.0, Math.Min(1.0, wr.TokenStart));
                    double tokenEnd = Math.Max(0.0, Math.Min(1.0, wr.TokenEnd));
                    double estimatedStart = segmentStart + tokenStart * segmentDuration;
                    double estimatedEnd = segmentStart + tokenEnd * segmentDuration;

                    // Lower bound: end of the previous timed word
                    double prevEndSec = segmentStart;
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (whisperWords[j].EndTime > 0 && whisperWords[j].EndTime != double.MinValue)
                        {
                            prevEndSec = whisperWords[j].EndTime;
                            break;
                        }
                    }

                    // Upper bound: start of the next timed word
                    double nextStartSec = segmentEnd;
                    for (int j = i + 1; j < whisperWords.Count; j++)
                    {
                        if (whisperWords[j].StartTime > 0 && whisperWords[j].StartTime != double.MinValue)
                        {
                            nextStartSec = whisperWords[j].StartTime;
                            break;
                        }
                    }

                    // Clamp the estimate between the bounds
                    double filteredStart = Math.Max(prevEndSec, Math.Min(estimatedStart, nextStartSec));
                    double filteredEnd = Math.Max(filteredStart, Math.Min(estimatedEnd, nextStartSec));

                    wr.StartTime = filteredStart;
                    wr.EndTime = filteredEnd;
                }
            }
        }
    }

    private static bool IsPunctuation(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
            return false;
            
        // Single character punctuation
        if (word.Length == 1)
        {
            char c = word[0];
            if (char.IsPunctuation(c) || char.GetUnicodeCategory(c).ToString().StartsWith("P"))
                return true;
                
            // Sentence and CJK punctuation marks
            if (".!?…，。；：、".Contains(c))
                return true;
        }

        // Words made only of punctuation, such as '...' or '..'
        if (word.All(c => char.IsPunctuation(c) || ".!?…，。；：、".Contains(c)))
            return true;
            
        return false;
    }

    /// <summary>
    /// CTC forced alignment: for each Whisper word, find the frames (times) in wav2vec2 logits
    /// that emit characters of the word, and set StartTime/EndTime accordingly.
    /// logits: [1, T, V] from emissions; vocabulary: tokenId -> token string from vocab.json.
    /// audioLength: total 16 kHz samples. segmentStartSeconds is added since times are absolute.
    /// Returns false if there are no words or no target tokens; otherwise true.
    /// </summary>
    public static bool AlignWhisperWordsWithWav2Vec2(
        float[,,] logits,
        Dictionary<int, string> vocabulary,
        int audioLength,
        List<WordResult> whisperWords,
        double segmentStartSeconds = 0)
    {
        if (whisperWords == null || whisperWords.Count == 0)
            return false;

        int T = logits.GetLength(1);
        int V = logits.GetLength(2);
        double secondsPerFrame = audioLength / 16000.0 / Math.Max(1, T);

        var tokenToId = BuildTokenToId(vocabulary);
        int blankId = GetBlankId(tokenToId);

        var logProbs = ComputeLogSoftmax(logits);

        var target = BuildTargetFromWhisperWords(whisperWords.Select(item => item.Word).ToList(), tokenToId);
        if (target.TargetTokenIds.Count == 0)
            return false;

        var tokenFrames = ForcedAlignCtc(logProbs, target.TargetTokenIds, blankId);

        var wordFrameBounds = new (int Start, int End)[whisperWords.Count];
        for (var i = 0; i < wordFrameBounds.Length; i++)
        {
            wordFrameBounds[i] = (int.MaxValue, int.MinValue);
        }

        for (int t = 0; t < tokenFrames.Length; t++)
        {
            int frame = tokenFrames[t];
            int widx = target.TokenToWordIndex[t];
            if (widx < 0 || frame < 0)
                continue;
            var (s, e) = wordFrameBounds[widx];
            if (frame < s) s = frame;
            if (frame > e) e = frame;
            wordFrameBounds[widx] = (s, e);
        }

        for (int i = 0; i < whisperWords.Count; i++)
        {
            var (firstFrame, lastFrame) = wordFrameBounds[i];
            if (firstFrame == int.MaxValue || lastFrame == int.MinValue)
                continue;
            whisperWords[i].StartTime = segmentStartSeconds + firstFrame * secondsPerFrame;
            whisperWords[i].EndTime = segmentStartSeconds + (lastFrame + 1) * secondsPerFrame;
        }

        return true;
    }

    private static Dictionary<string, int> BuildTokenToId(Dictionary<int, string> idToToken)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in idToToken)
        {
            if (!dict.ContainsKey(kv.Value))
                dict[kv.Value] = kv.Key;
        }
        return dict;
    }

    private static int GetBlankId(Dictionary<string, int> tokenToId)
    {
        if (tokenToId.TryGetValue("<pad>", out int blankId))
            return blankId;
        if (tokenToId.TryGetValue("<blank>", out blankId))
            return blankId;
        if (tokenToId.TryGetValue("▁", out blankId))
            return blankId;
        return 0;
    }

    private static float[,] ComputeLogSoftmax(float[,,] logits)
    {
        int T = logits.GetLength(1);
        int V = logits.GetLength(2);
        var logProbs = new float[T, V];
        for (int t = 0; t < T; t++)
        {
            float max = logits[0, t, 0];
            for (int v = 1; v < V; v++)
            {
                if (logits[0, t, v] > max)
                    max = logits[0, t, v];
            }
            double sumExp = 0;
            for (int v = 0; v < V; v++)
            {
                sumExp += Math.Exp(logits[0, t, v] - max);
            }
            double logSumExp = Math.Log(sumExp) + max;
            for (int v = 0; v < V; v++)
            {
                logProbs[t, v] = (float)(logits[0, t, v] - logSumExp);
            }
        }
        return logProbs;
    }

    private static TargetSequence BuildTargetFromWhisperWords(
        IReadOnlyList<string> whisperWords,
        Dictionary<string, int> tokenToId)
    {
        var seq = new TargetSequence();
        bool hasBoundary = tokenToId.ContainsKey("|");
        int boundaryId = hasBoundary ? tokenToId["|"] : -1;

        for (int i = 0; i < whisperWords.Count; i++)
        {
            var raw = whisperWords[i];
            string normalized = NormalizeToAZ(raw);
            if (normalized.Length > 0)
            {
                foreach (char c in normalized)
                {
                    string token = c.ToString();
                    if (tokenToId.TryGetValue(token, out int id))
                    {
                        seq.TargetTokenIds.Add(id);
                        seq.TokenToWordIndex.Add(i);
                    }
                }
            }

            if (i < whisperWords.Count - 1 & hasBoundary)
            {
                seq.TargetTokenIds.Add(boundaryId);
                seq.TokenToWordIndex.Add(-1);
            }
        }
        return seq;
    }

    private static string NormalizeToAZ(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        s = s.Trim();
        s = s.Replace('’', '\'').Replace('`', '\'');
        s = s.Replace("ä", "ae").Replace("Ä", "AE")
             .Replace("ö", "oe").Replace("Ö", "OE")
             .Replace("ü", "ue").Replace("Ü", "UE")
             .Replace("ß", "ss");
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            char up = char.ToUpperInvariant(ch);
            if (up >= 'A' && up <= 'Z')
                sb.Append(up);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lowercases the text and keeps only a-z, digits and apostrophes.
    /// </summary>
    private static string NormalizeForW2v2(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        s = s.Trim().ToLowerInvariant();
        s = s.Replace('’', '\'').Replace('`', '\'');
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            if (ch >= 'a' && ch <= 'z')
                sb.Append(ch);
            else if (ch >= '0' && ch <= '9')
                sb.Append(ch);
            else if (ch == '\'')
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Monotonic CTC forced alignment. logProbs: [T, V] log probabilities. targetTokenIds: length U.
    /// blankId: vocab id of blank token. Returns array of length U: frame index for each token (or -1 if unassigned).
    /// </summary>
    private static int[] ForcedAlignCtc(float[,] logProbs, List<int> targetTokenIds, int blankId)
    {
        int T = logProbs.GetLength(0);
        int V = logProbs.GetLength(1);
        int U = targetTokenIds.Count;
        if (T == 0 || U == 0)
            return [];

		var dp = new double[T, U + 1];
		var snake = new byte[T, U + 1]; // 0 = blank, 1 = emit
        dp[0, 0] = logProbs[0, blankId];
        snake[0, 0] = 0;
        for (int u = 1; u <= U; u++)
            dp[0, u] = -1e30;

        for (int t = 1; t < T; t++)
        {
            dp[t, 0] = dp[t - 1, 0] + logProbs[t, blankId];
            snake[t, 0] = 0;
            int maxU = Math.Min(U, t);
            for (int u = 1; u <= maxU; u++)
            {
                double skipBlank = dp[t - 1, u] + logProbs[t, blankId];
                int tok = targetTokenIds[u - 1];
                if (tok < 0 || tok >= V)
                {
                    dp[t, u] = -1e30;
                    snake[t, u] = 0;
                    continue;
                }
                double emit = dp[t - 1, u - 1] + logProbs[t, tok];
                if (emit > skipBlank)
                {
                    dp[t, u] = emit;
                    snake[t, u] = 1;
                }
                else
                {
                    dp[t, u] = skipBlank;
                    snake[t, u] = 0;
                }
            }
            for (int u = maxU + 1; u <= U; u++)
                dp[t, u] = -1e30;
        }

        int[] tokenToFrame = [.. Enumerable.Repeat(-1, U)];
        int tPos = T - 1, uPos = U;
        while (tPos > 0 && uPos > 0)
        {
            if (snake[tPos, uPos] == 1)
            {
                tokenToFrame[uPos - 1] = tPos;
                uPos--;
            }
            tPos--;
        }
        return tokenToFrame;
    }

    /// <summary>
    /// Validates that required input files exist.
    /// </summary>
    private static ValidationResult ValidateInputFiles(string audioPath, string modelPath, string vocabPath)
    {
        if (!File.Exists(audioPath))
            return new ValidationResult(false, $"Audio file not found: {audioPath}");

        if (!File.Exists(modelPath))
            return new ValidationResult(false, $"ONNX model not found: {modelPath}");

        if (!File.Exists(vocabPath))
            return new ValidationResult(false, $"Vocabulary file not found: {vocabPath}");

        return new ValidationResult(true);
    }

    /// <summary>
    /// Validates that model and vocab files exist (for direct audio samples processing).
    /// </summary>
    private static ValidationResult ValidateModelFiles(string modelPath, string vocabPath)
    {
        if (!File.Exists(modelPath))
            return new ValidationResult(false, $"ONNX model not found: {modelPath}");

        if (!File.Exists(vocabPath))
            return new ValidationResult(false, $"Vocabulary file not found: {vocabPath}");

        return new ValidationResult(true);
    }

    public static VocabularyResult LoadVocabulary(string vocabPath)
    {
        try
        {
            var vocabulary = new Dictionary<int, string>();

            if (Path.GetExtension(vocabPath).ToLowerInvariant() == ".json")
            {
                var jsonContent = File.ReadAllText(vocabPath);
                
                // Validate JSON first
                try
                {
                    using var jsonTest = JsonDocument.Parse(jsonContent);
                }
                catch (Exception ex)
                {
                    return new VocabularyResult(false, null, $"Failed to load vocabulary: {ex.Message}");
                }

                // Try array format first
                try
                {
                    var arrayFormat = JsonSerializer.Deserialize<string[]>(jsonContent);
                    if (arrayFormat != null && arrayFormat.Length > 0)
                    {
                        for (int i = 0; i < arrayFormat.Length; i++)
                        {
                            vocabulary[i] = arrayFormat[i] ?? "";
                        }
                    }
                }
                catch
                {
                    // Not array format, continue to other formats
                }

                // Format 1: Try model.vocab first (wav2vec2 / Hugging Face style)
                if (vocabulary.Count == 0)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(jsonContent);
                        if (doc.RootElement.TryGetProperty("model", out var model) &&
                            model.TryGetProperty("vocab", out var vocabElem) &&
                            vocabElem.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in vocabElem.EnumerateObject())
                            {
                                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out int id))
                                {
                                    vocabulary[id] = prop.Name;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Format 2: Try direct dictionary format {token: id}
                if (vocabulary.Count == 0)
                {
                    try
                    {
                        var dictFormat = JsonSerializer.Deserialize<Dictionary<string, int>>(jsonContent);
                        if (dictFormat != null && dictFormat.Count > 0)
                        {
                            foreach (var kvp in dictFormat)
                            {
                                vocabulary[kvp.Value] = kvp.Key;
                            }
                        }
                    }
                    catch { }
                }

                // Format 3: Try {id: string} format
                if (vocabulary.Count == 0)
                {
                    try
                    {
                        var stringDictFormat = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonContent);
                        if (stringDictFormat != null && stringDictFormat.Count > 0)
                        {
                            foreach (var kvp in stringDictFormat)
                            {
                                if (int.TryParse(kvp.Key, out int id))
                                {
                                    vocabulary[id] = kvp.Value ?? "";
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // Try to load as text file with one token per line
                var lines = File.ReadAllLines(vocabPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    vocabulary[i] = lines[i].Trim();
                }
            }

            if (vocabulary.Count == 0)
                return new VocabularyResult(false, null, "No vocabulary entries found in file");

            return new VocabularyResult(true, vocabulary);
        }
        catch (Exception ex)
        {
            return new VocabularyResult(false, null, $"Failed to load vocabulary: {ex.Message}");
        }
    }

    private static AudioResult LoadAndProcessAudio(string audioPath)
    {
        try
        {
            // Load audio file
            using var audioFile = new AudioFileReader(audioPath);

            // Convert to sample provider for processing
            ISampleProvider sampleProvider = audioFile.ToSampleProvider();

            // Convert to mono if needed
            if (audioFile.WaveFormat.Channels > 1)
            {
                sampleProvider = sampleProvider.ToMono();
            }

            // Resample to 16kHz if needed - wav2vec2 always uses 16kHz
            if (sampleProvider.WaveFormat.SampleRate != 16000)
            {
                sampleProvider = new WdlResamplingSampleProvider(sampleProvider, 16000);
            }

            // Extract all samples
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

            if (samples.Count == 0)
                return new AudioResult(false, null, "No audio samples found in file");

            return new AudioResult(true, [.. samples]);
        }
        catch (Exception ex)
        {
            return new AudioResult(false, null, $"Failed to load audio file: {ex.Message}");
        }
    }

    public static InferenceResult RunInference(float[] audioSamples, string modelPath, Dictionary<int, string> vocabulary)
    {
        try
        {
            // Normalize audio to zero mean and unit variance for wav2vec2
            var normalizedAudio = NormalizeAudio(audioSamples);

            return InferenceEngine.Run(modelPath, normalizedAudio);
        }
        catch (Exception ex)
        {
            return new InferenceResult(false, null, $"ONNX inference failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Normalizes audio to zero mean and unit variance (z-score normalization).
    /// </summary>
    private static float[] NormalizeAudio(float[] audio)
    {
        if (audio.Length == 0)
            return [];

        // Calculate mean
        double mean = audio.Sum() / audio.Length;

        // Calculate std
        double variance = audio.Sum(x => Math.Pow(x - mean, 2)) / audio.Length;
        double std = Math.Sqrt(variance) + 1e-7;

        // Normalize: (x - mean) / std
        return audio.Select(x => (float)((x - mean) / std)).ToArray();
    }

    /// <summary>
    /// Creates session options with GPU execution provider if available.
    /// Falls back to CPU if GPU is not available.
    /// </summary>
    private static SessionOptions CreateSessionOptionsWithGpu()
    {
        var sessionOptions = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };

        // Try to use GPU (DirectML, then CUDA) if available
        bool gpuAvailable = false;

        try
        {
            // On Windows try the DirectML execution provider first
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    sessionOptions.AppendExecutionProvider_DML(0);
                    gpuAvailable = true;
                }
                catch (Exception) { /* DML not available, continue to CUDA */ }
            }

            if (!gpuAvailable)
            {
                try
                {
                    sessionOptions.AppendExecutionProvider_CUDA(0);
                    gpuAvailable = true;
                }
                catch (Exception) { /* CUDA not available */ }
            }
        }
        catch (Exception) { /* GPU not available */ }

        return sessionOptions;
    }

    /// <summary>
    /// Extracts timestamps from ONNX logits using argmax decoding.
    /// Returns transcription and word-level timestamps by analyzing logit shapes.
    /// </summary>
    /// <param name="logits">ONNX inference logits tensor [1, N, V]</param>
    /// <param name="vocabulary">Vocabulary mapping token ID to token string</param>
    /// <param name="audioLength">Total audio length in samples</param>
    /// <returns>Timestamp result with transcription and word-level timestamps</returns>
    private static TimestampResult ExtractWordTimestamps(float[,,] logits, Dictionary<int, string> vocabulary, int audioLength)
    {
        var transcription = DecodeWithArgmax(logits, vocabulary);
        var tokenTimestamps = ExtractTokenTimestamps(logits, vocabulary, audioLength);
        var wordTimestamps = MergeTokensIntoWords(tokenTimestamps);

        return new TimestampResult(transcription, wordTimestamps);
    }

    /// <summary>
    /// Decodes logits using argmax - takes the token with highest probability at each timestep.
    /// </summary>
    /// <param name="logits">ONNX logits tensor [1, N, V]</param>
    /// <param name="vocabulary">Vocabulary mapping</param>
    /// <returns>Decoded transcription string</returns>
    private static string DecodeWithArgmax(float[,,] logits, Dictionary<int, string> vocabulary)
    {
        int timeSteps = logits.GetLength(1);
        int vocabSize = logits.GetLength(2);
        var sb = new StringBuilder();
        int prevToken = -1;

        for (int t = 0; t < timeSteps; t++)
        {
            int bestToken = 0;
            float bestValue = logits[0, t, 0];

            for (int v = 1; v < vocabSize; v++)
            {
                if (logits[0, t, v] > bestValue)
                {
                    bestValue = logits[0, t, v];
                    bestToken = v;
                }
            }

            if (bestToken == prevToken)
                continue;
            prevToken = bestToken;

            if (vocabulary.TryGetValue(bestToken, out string token))
            {
                if (token == "|")
                    sb.Append(' ');
                else if (!token.StartsWith("<"))
                    sb.Append(token);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Extracts per-token timestamps by analyzing logit shapes over time.
    /// </summary>
    /// <param name="logits">ONNX logits tensor [1, N, V]</param>
    /// <param name="vocabulary">Vocabulary mapping</param>
    /// <param name="audioLength">Total audio length in samples</param>
    /// <returns>List of token timestamps</returns>
    private static List<TokenTimestamp> ExtractTokenTimestamps(float[,,] logits, Dictionary<int, string> vocabulary, int audioLength)
    {
        int timeSteps = logits.GetLength(1);
        int vocabSize = logits.GetLength(2);

        // Calculate time resolution per step for 16kHz audio
        double secondsPerStep = audioLength / 16000.0 / Math.Max(1, timeSteps);

        // Find the token with highest probability at each timestep
        var bestTokens = new int[timeSteps];
        for (int t = 0; t < timeSteps; t++)
        {
            int bestIdx = 0;
            float bestVal = logits[0, t, 0];
            for (int v = 1; v < vocabSize; v++)
            {
                if (logits[0, t, v] > bestVal)
                {
                    bestVal = logits[0, t, v];
                    bestIdx = v;
                }
            }
            bestTokens[t] = bestIdx;
        }

        // Extract token timestamps by tracking token changes
        var tokenTimestamps = new List<TokenTimestamp>();
        int lastTokenId = -1;
        int tokenStartIndex = -1;

        for (int t = 0; t < timeSteps; t++)
        {
            int tokenId = bestTokens[t];

            // Skip blank tokens (id 0 is usually blank)
            if (tokenId == 0)
            {
                if (lastTokenId != -1 && lastTokenId != 0 && tokenStartIndex >= 0)
                {
                    // End of a token sequence
                    string token = vocabulary.TryGetValue(lastTokenId, out string t2) ? t2 : "";
                    double startSec = tokenStartIndex * secondsPerStep;
                    double endSec = t * secondsPerStep;
                    tokenTimestamps.Add(new TokenTimestamp(token, startSec, endSec));
                    tokenStartIndex = -1;
                }
                lastTokenId = tokenId;
                continue;
            }

            // Token changed
            if (tokenId != lastTokenId)
            {
                if (tokenStartIndex >= 0)
                {
                    // End previous token
                    string token = vocabulary.TryGetValue(lastTokenId, out string t2) ? t2 : "";
                    double startSec = tokenStartIndex * secondsPerStep;
                    double endSec = t * secondsPerStep;
                    tokenTimestamps.Add(new TokenTimestamp(token, startSec, endSec));
                }
                tokenStartIndex = t;
            }

            lastTokenId = tokenId;
        }

        // Handle last token
        if (lastTokenId != -1 && lastTokenId != 0 && tokenStartIndex >= 0)
        {
            string token = vocabulary.TryGetValue(lastTokenId, out string t2) ? t2 : "";
            double startSec = tokenStartIndex * secondsPerStep;
            double endSec = timeSteps * secondsPerStep;
            tokenTimestamps.Add(new TokenTimestamp(token, startSec, endSec));
        }

        return tokenTimestamps;
    }

    /// <summary>
    /// Merges token timestamps into word timestamps.
    /// Tokens "|" (word delimiter) and " " are treated as word boundaries;
    /// adjacent tokens build words.
    /// </summary>
    /// <param name="tokenTimestamps">List of token timestamps</param>
    /// <returns>List of word timestamps</returns>
    private static List<WordTimestamp> MergeTokensIntoWords(List<TokenTimestamp> tokenTimestamps)
    {
        var wordTimestamps = new List<WordTimestamp>();
        var currentWord = new StringBuilder();
        double wordStart = 0;
        double wordEnd = 0;
        bool isWordStart = false;

        foreach (var tok in tokenTimestamps)
        {
            if (string.IsNullOrEmpty(tok.Token) || tok.Token.StartsWith("<"))
                continue;

            if (tok.Token == "|" || tok.Token == " ")
            {
                if (isWordStart && currentWord.Length > 0)
                {
                    wordTimestamps.Add(new WordTimestamp(currentWord.ToString(), wordStart, wordEnd));
                    currentWord.Clear();
                    isWordStart = false;
                }
            }
            else
            {
                if (!isWordStart)
                {
                    wordStart = tok.StartSeconds;
                    isWordStart = true;
                }
                currentWord.Append(tok.Token);
                wordEnd = tok.EndSeconds;
            }
        }

        if (isWordStart && currentWord.Length > 0)
        {
            wordTimestamps.Add(new WordTimestamp(currentWord.ToString(), wordStart, wordEnd));
        }

        return wordTimestamps;
    }
	
	
	/// <summary>
    /// Target token sequence with the word index of each token, used by ForcedAlignCtc.
    /// </summary>
	private sealed class TargetSequence
	{
		public List<int> TargetTokenIds { get; } = [];
		public List<int> TokenToWordIndex { get; } = [];
	}
}
