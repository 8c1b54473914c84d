// Stand-in for the VadSharp library: runs the Silero VAD ONNX model (v5 inputs: input, state, sr) over a WAV file
// and joins the per-window speech probabilities into speech segments.
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NAudio.Wave;

namespace VadSharp;

public class VadDetector
{
    private readonly string _onnxModelPath;
    private readonly float _threshold;
    private readonly int _sampleRate;
    private readonly int _minSpeechMs;
    private readonly float _maxSpeechSeconds;
    private readonly int _minSilenceMs;
    private readonly int _speechPadMs;
    private readonly bool _returnSeconds;

    public VadDetector(string onnxModelPath, float threshold, int sampleRate, int minSpeechMs, float maxSpeechSeconds,
        int minSilenceMs, int speechPadMs, bool returnSeconds)
    {
        if (sampleRate != 8000 && sampleRate != 16000)
        {
            throw new ArgumentException("Sample rate must be 8000 or 16000.", nameof(sampleRate));
        }

        _onnxModelPath = onnxModelPath;
        _threshold = threshold;
        _sampleRate = sampleRate;
        _minSpeechMs = minSpeechMs;
        _maxSpeechSeconds = maxSpeechSeconds;
        _minSilenceMs = minSilenceMs;
        _speechPadMs = speechPadMs;
        _returnSeconds = returnSeconds;
    }

    public List<VadSpeechSegment> GetSpeechSegmentList(string wavPath)
    {
        float[] samples = ReadSamples(wavPath);
        List<float> probabilities = GetSpeechProbabilities(samples);
        List<VadSpeechSegment> segments = JoinSegments(probabilities, samples.Length);

        if (_returnSeconds)
        {
            foreach (var segment in segments)
            {
                segment.StartSecond = (float)segment.StartOffset!.Value / _sampleRate;
                segment.EndSecond = (float)segment.EndOffset!.Value / _sampleRate;
            }
        }

        return segments;
    }

    private static float[] ReadSamples(string wavPath)
    {
        using var reader = new WaveFileReader(wavPath);
        ISampleProvider provider = reader.ToSampleProvider();
        int channels = reader.WaveFormat.Channels;
        var samples = new List<float>();
        var buffer = new float[4096 * channels];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i += channels)
            {
                samples.Add(buffer[i]);
            }
        }

        return samples.ToArray();
    }

    private int WindowSize => _sampleRate == 16000 ? 512 : 256;

    private List<float> GetSpeechProbabilities(float[] samples)
    {
        int window = WindowSize;
        int contextSize = _sampleRate == 16000 ? 64 : 32;
        var probabilities = new List<float>();
        var state = new DenseTensor<float>(new[] { 2, 1, 128 });
        var context = new float[contextSize];
        var sr = new DenseTensor<long>(new[] { (long)_sampleRate }, Array.Empty<int>());

        using var session = new InferenceSession(_onnxModelPath);
        for (int start = 0; start < samples.Length; start += window)
        {
            var input = new DenseTensor<float>(new[] { 1, contextSize + window });
            for (int i = 0; i < contextSize; i++)
            {
                input[0, i] = context[i];
            }
            for (int i = 0; i < window; i++)
            {
                input[0, contextSize + i] = start + i < samples.Length ? samples[start + i] : 0f;
            }
            for (int i = 0; i < contextSize; i++)
            {
                context[i] = input[0, window + i];
            }

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input", input),
                NamedOnnxValue.CreateFromTensor("state", state),
                NamedOnnxValue.CreateFromTensor("sr", sr)
            };
            using var results = session.Run(inputs);
            foreach (var result in results)
            {
                if (result.Name == "output")
                {
                    probabilities.Add(result.AsEnumerable<float>().First());
                }
                else
                {
                    state = new DenseTensor<float>(result.AsEnumerable<float>().ToArray(), new[] { 2, 1, 128 });
                }
            }
        }

        return probabilities;
    }

    private List<VadSpeechSegment> JoinSegments(List<float> probabilities, int audioLength)
    {
        int window = WindowSize;
        int minSpeechSamples = _sampleRate * _minSpeechMs / 1000;
        int speechPadSamples = _sampleRate * _speechPadMs / 1000;
        double maxSpeechSamples = (double)_sampleRate * _maxSpeechSeconds - window - 2 * speechPadSamples;
        int minSilenceSamples = _sampleRate * _minSilenceMs / 1000;
        int minSilenceSamplesAtMaxSpeech = _sampleRate * 98 / 1000;
        float negThreshold = _threshold - 0.15f;

        var speeches = new List<VadSpeechSegment>();
        VadSpeechSegment? current = null;
        bool triggered = false;
        int tempEnd = 0, prevEnd = 0, nextStart = 0;

        for (int i = 0; i < probabilities.Count; i++)
        {
            float probability = probabilities[i];
            int position = window * i;

            if (probability >= _threshold && tempEnd != 0)
            {
                tempEnd = 0;
                if (nextStart < prevEnd)
                {
                    nextStart = position;
                }
            }

            if (probability >= _threshold && !triggered)
            {
                triggered = true;
                current = new VadSpeechSegment { StartOffset = position };
                continue;
            }

            if (triggered && position - current!.StartOffset!.Value > maxSpeechSamples)
            {
                if (prevEnd != 0)
                {
                    current.EndOffset = prevEnd;
                    speeches.Add(current);
                    current = null;
                    if (nextStart < prevEnd)
                    {
                        triggered = false;
                    }
                    else
                    {
                        current = new VadSpeechSegment { StartOffset = nextStart };
                    }
                    prevEnd = nextStart = tempEnd = 0;
                }
                else
                {
                    current.EndOffset = position;
                    speeches.Add(current);
                    current = null;
                    prevEnd = nextStart = tempEnd = 0;
                    triggered = false;
                    continue;
                }
            }

            if (probability < negThreshold && triggered)
            {
                if (tempEnd == 0)
                {
                    tempEnd = position;
                }
                if (position - tempEnd > minSilenceSamplesAtMaxSpeech)
                {
                    prevEnd = tempEnd;
                }
                if (position - tempEnd < minSilenceSamples)
                {
                    continue;
                }

                current!.EndOffset = tempEnd;
                if (current.EndOffset - current.StartOffset > minSpeechSamples)
                {
                    speeches.Add(current);
                }
                current = null;
                prevEnd = nextStart = tempEnd = 0;
                triggered = false;
            }
        }

        if (current != null && audioLength - current.StartOffset!.Value > minSpeechSamples)
        {
            current.EndOffset = audioLength;
            speeches.Add(current);
        }

        for (int i = 0; i < speeches.Count; i++)
        {
            var speech = speeches[i];
            if (i == 0)
            {
                speech.StartOffset = Math.Max(0, speech.StartOffset!.Value - speechPadSamples);
            }
            if (i != speeches.Count - 1)
            {
                var next = speeches[i + 1];
                int silence = next.StartOffset!.Value - speech.EndOffset!.Value;
                if (silence < 2 * speechPadSamples)
                {
                    speech.EndOffset += silence / 2;
                    next.StartOffset = Math.Max(0, next.StartOffset.Value - silence / 2);
                }
                else
                {
                    speech.EndOffset = Math.Min(audioLength, speech.EndOffset.Value + speechPadSamples);
                    next.StartOffset = Math.Max(0, next.StartOffset.Value - speechPadSamples);
                }
            }
            else
            {
                speech.EndOffset = Math.Min(audioLength, speech.EndOffset!.Value + speechPadSamples);
            }
        }

        return speeches;
    }
}
