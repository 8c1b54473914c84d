// Stand-in for KokoroSharp's voices: a voice is a style file (NumPy .npy) named after the voice.
using KokoroSharp.Core;

namespace KokoroSharp.Core
{
    public sealed class KokoroVoice
    {
        internal KokoroVoice(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace KokoroSharp
{
    public static class KokoroVoiceManager
    {
        private static readonly byte[] NpyMagic = [0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y'];
        private static readonly object SyncRoot = new();
        private static readonly List<KokoroVoice> LoadedVoices = [];

        public static IReadOnlyList<KokoroVoice> Voices
        {
            get
            {
                lock (SyncRoot)
                {
                    return LoadedVoices.ToArray();
                }
            }
        }

        public static KokoroVoice GetVoice(string name)
        {
            lock (SyncRoot)
            {
                return LoadedVoices.FirstOrDefault(voice => string.Equals(voice.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Voice '{name}' is not loaded.", nameof(name));
            }
        }

        public static void LoadVoicesFromPath(string path)
        {
            foreach (var file in Directory.GetFiles(path, "*.npy"))
            {
                var header = new byte[NpyMagic.Length];
                using (var stream = File.OpenRead(file))
                {
                    if (stream.Read(header, 0, header.Length) != header.Length || !header.AsSpan().SequenceEqual(NpyMagic))
                    {
                        throw new InvalidDataException($"'{file}' is not a NumPy voice file.");
                    }
                }

                var name = Path.GetFileNameWithoutExtension(file);
                lock (SyncRoot)
                {
                    LoadedVoices.RemoveAll(voice => string.Equals(voice.Name, name, StringComparison.OrdinalIgnoreCase));
                    LoadedVoices.Add(new KokoroVoice(name));
                }
            }
        }
    }
}
