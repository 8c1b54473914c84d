// Stand-in for KokoroSharp's synthesis job. The neural model is replaced by a plain tone generator:
// every phoneme token becomes a short tone whose pitch follows the token id, a space or punctuation
// token becomes silence, and both last 1/speed as long. Output is 24 kHz mono float samples.
namespace KokoroSharp.Core;

public enum KokoroJobState
{
    Pending,
    Running,
    Completed,
    Canceled
}

public sealed class KokoroJob
{
    public const int SampleRate = 24000;
    private const double TokenSeconds = 0.065;

    private readonly int[] _tokens;
    private readonly KokoroVoice _voice;
    private readonly float _speed;
    private readonly Action<float[]> _onComplete;

    private KokoroJob(int[] tokens, KokoroVoice voice, float speed, Action<float[]> onComplete)
    {
        _tokens = tokens;
        _voice = voice;
        _speed = speed > 0 ? speed : 1f;
        _onComplete = onComplete;
    }

    public KokoroJobState State { get; private set; } = KokoroJobState.Pending;

    public static KokoroJob Create(int[] tokens, KokoroVoice voice, float speed, Action<float[]> onComplete)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(voice);
        return new KokoroJob(tokens, voice, speed, onComplete);
    }

    public void Cancel() => State = KokoroJobState.Canceled;

    internal void Run()
    {
        if (State == KokoroJobState.Canceled)
        {
            return;
        }

        State = KokoroJobState.Running;
        var perToken = (int)(SampleRate * TokenSeconds / _speed);
        var samples = new float[_tokens.Length * perToken];
        for (var t = 0; t < _tokens.Length; t++)
        {
            if (Processing.Tokenizer.IsSilent(_tokens[t]))
            {
                continue;
            }

            var frequency = 90.0 + (_tokens[t] % 48) * 9.0 + _voice.Name.Length;
            for (var i = 0; i < perToken; i++)
            {
                var envelope = Math.Sin(Math.PI * i / perToken);
                samples[t * perToken + i] = (float)(0.3 * envelope * Math.Sin(2 * Math.PI * frequency * i / SampleRate));
            }
        }

        _onComplete?.Invoke(samples);
        State = KokoroJobState.Completed;
    }
}
