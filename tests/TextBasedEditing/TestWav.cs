using System.Text;

namespace CalsaVel.Tests.TextBasedEditing
{
    /// <summary>
    /// Writes 16-bit PCM WAV files for the tests.
    /// </summary>
    internal static class TestWav
    {
        public static void Write(string path, short[] samples, int sampleRate)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (short sample in samples)
                {
                    writer.Write(sample);
                }
            }
        }

        public static short[] Tone(double seconds, int sampleRate)
        {
            var samples = new short[(int)(seconds * sampleRate)];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / sampleRate));
            }
            return samples;
        }
    }
}
