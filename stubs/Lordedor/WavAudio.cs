// Stand-in for the video editor's scripting API: reads WAV files and mixes the project's audio into one.
using System;
using System.IO;
using System.Text;

namespace CalsaVel.Lordedor
{
    /// <summary>
    /// The samples of a WAV file (PCM 8, 16, 24 or 32 bit, or 32-bit float), one array per
    /// channel in the range -1..1.
    /// </summary>
    internal class WavAudio
    {
        private WavAudio(int sampleRate, float[][] channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }

        public float[][] Channels { get; }

        public int FrameCount
        {
            get { return Channels.Length == 0 ? 0 : Channels[0].Length; }
        }

        public Timecode Length
        {
            get { return Timecode.FromNanos((long)FrameCount * Timecode.NanosPerSecond / SampleRate); }
        }

        public static WavAudio Read(string filePath)
        {
            using (var reader = new BinaryReader(File.OpenRead(filePath)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                {
                    throw new InvalidDataException("Not a WAV file: " + filePath);
                }
                reader.ReadInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                {
                    throw new InvalidDataException("Not a WAV file: " + filePath);
                }

                int format = 0, channelCount = 0, sampleRate = 0, bitsPerSample = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int chunkSize = reader.ReadInt32();
                    long next = reader.BaseStream.Position + chunkSize + (chunkSize & 1);
                    if (chunkId == "fmt ")
                    {
                        format = reader.ReadInt16();
                        channelCount = reader.ReadInt16();
                        sampleRate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bitsPerSample = reader.ReadInt16();
                        if (format == unchecked((short)0xFFFE) && chunkSize >= 26)
                        {
                            reader.ReadBytes(8);
                            format = reader.ReadInt16();
                        }
                    }
                    else if (chunkId == "data")
                    {
                        if (channelCount <= 0 || sampleRate <= 0)
                        {
                            throw new InvalidDataException("WAV data before its format: " + filePath);
                        }
                        int available = (int)Math.Min(chunkSize, reader.BaseStream.Length - reader.BaseStream.Position);
                        return Decode(reader.ReadBytes(available), format, channelCount, sampleRate, bitsPerSample);
                    }
                    reader.BaseStream.Position = next;
                }
                throw new InvalidDataException("WAV file without data: " + filePath);
            }
        }

        private static WavAudio Decode(byte[] data, int format, int channelCount, int sampleRate, int bitsPerSample)
        {
            int bytesPerSample = bitsPerSample / 8;
            if ((format != 1 && format != 3) || bytesPerSample < 1 || bytesPerSample > 4 || (format == 3 && bytesPerSample != 4))
            {
                throw new InvalidDataException("Unsupported WAV format " + format + " with " + bitsPerSample + " bits");
            }
            int frames = data.Length / (bytesPerSample * channelCount);
            var channels = new float[channelCount][];
            for (int c = 0; c < channelCount; c++)
            {
                channels[c] = new float[frames];
            }
            int position = 0;
            for (int i = 0; i < frames; i++)
            {
                for (int c = 0; c < channelCount; c++)
                {
                    float value;
                    switch (bytesPerSample)
                    {
                        case 1:
                            value = (data[position] - 128) / 128f;
                            break;
                        case 2:
                            value = BitConverter.ToInt16(data, position) / 32768f;
                            break;
                        case 3:
                            value = ((data[position] | (data[position + 1] << 8) | ((sbyte)data[position + 2] << 16))) / 8388608f;
                            break;
                        default:
                            value = format == 3 ? BitConverter.ToSingle(data, position) : BitConverter.ToInt32(data, position) / 2147483648f;
                            break;
                    }
                    channels[c][i] = value;
                    position += bytesPerSample;
                }
            }
            return new WavAudio(sampleRate, channels);
        }

        /// <summary>
        /// The sample of a channel at a time in seconds, between the two nearest samples; zero
        /// outside the file. An output channel beyond the file's channels takes its last one, and
        /// a mono output averages all channels.
        /// </summary>
        public float SampleAt(double seconds, int outputChannel, int outputChannelCount)
        {
            double position = seconds * SampleRate;
            if (position < 0 || position > FrameCount - 1 || FrameCount == 0)
            {
                return 0f;
            }
            int index = (int)position;
            double fraction = position - index;
            float sum = 0f;
            int first = outputChannelCount == 1 ? 0 : Math.Min(outputChannel, Channels.Length - 1);
            int last = outputChannelCount == 1 ? Channels.Length - 1 : first;
            for (int c = first; c <= last; c++)
            {
                float[] samples = Channels[c];
                float next = index + 1 < samples.Length ? samples[index + 1] : samples[index];
                sum += (float)(samples[index] + (next - samples[index]) * fraction);
            }
            return sum / (last - first + 1);
        }

        /// <summary>
        /// Raw little-endian 16-bit PCM of a slice, at the given rate and channel count.
        /// </summary>
        public byte[] ToPcm16(Timecode offset, Timecode length, int sampleRate, int channelCount)
        {
            var mix = new float[channelCount][];
            int frames = (int)(length.Nanos * sampleRate / Timecode.NanosPerSecond);
            for (int c = 0; c < channelCount; c++)
            {
                mix[c] = new float[frames];
            }
            MixInto(mix, sampleRate, 0, offset.Nanos / (double)Timecode.NanosPerSecond);
            return AudioMixer.ToPcm(mix, 16);
        }

        /// <summary>
        /// Adds this audio into the mix from a start frame on, reading from a time in the file.
        /// </summary>
        public void MixInto(float[][] mix, int sampleRate, int startFrame, double fileSeconds)
        {
            for (int i = Math.Max(0, startFrame); i < mix[0].Length; i++)
            {
                double seconds = fileSeconds + (i - startFrame) / (double)sampleRate;
                if (seconds * SampleRate > FrameCount)
                {
                    break;
                }
                for (int c = 0; c < mix.Length; c++)
                {
                    mix[c][i] += SampleAt(seconds, c, mix.Length);
                }
            }
        }
    }

    /// <summary>
    /// Renders a project's audio: every unmuted event on the unmuted audio tracks, mixed over
    /// the range (the loop region when the arguments use the selection) at the template's rate,
    /// channels and bit depth, into a WAV file.
    /// </summary>
    internal static class AudioMixer
    {
        /// <summary>
        /// Only the audio is mixed and written, and only when the template's renderer is the WAV
        /// one. Any other renderer logs a message and returns Failed here, whereas the editor's own
        /// Render writes its output with whatever renderer the template names.
        /// </summary>
        public static RenderStatus Render(Project project, RenderArgs args)
        {
            RenderTemplate template = args.RenderTemplate;
            if (template == null || template.Renderer?.ClassID != Renderer.CLSID_SfWaveRenderClass)
            {
                project.Lordedor?.LogEvent("Render: only the WAV renderer writes files in this host.");
                return RenderStatus.Failed;
            }
            Timecode start = args.Start ?? new Timecode();
            Timecode length = args.Length;
            Transport transport = project.Lordedor?.Transport;
            if (args.UseSelection && transport != null && transport.LoopRegionLength.Nanos > 0)
            {
                start = transport.LoopRegionStart;
                length = transport.LoopRegionLength;
            }
            if (string.IsNullOrEmpty(args.OutputFile) || length == null || length.Nanos <= 0)
            {
                return RenderStatus.Failed;
            }
            int sampleRate = (int)template.AudioSampleRate;
            int channelCount = template.AudioChannelCount;
            var mix = new float[channelCount][];
            int frames = (int)(length.Nanos * sampleRate / Timecode.NanosPerSecond);
            for (int c = 0; c < channelCount; c++)
            {
                mix[c] = new float[frames];
            }

            foreach (Track track in project.Tracks)
            {
                if (!track.IsAudio() || track.Mute)
                {
                    continue;
                }
                foreach (TrackEvent trackEvent in track.Events)
                {
                    Take take = trackEvent.ActiveTake;
                    if (trackEvent.Mute || take?.Media == null || trackEvent.End <= start || trackEvent.Start >= start + length)
                    {
                        continue;
                    }
                    WavAudio audio = take.Media.ReadAudio();
                    if (audio == null)
                    {
                        project.Lordedor?.LogEvent("Render: cannot read " + take.Media.FilePath);
                        return RenderStatus.Failed;
                    }
                    int startFrame = (int)((trackEvent.Start - start).Nanos * sampleRate / Timecode.NanosPerSecond);
                    var eventMix = new float[channelCount][];
                    int eventFrames = (int)(trackEvent.Length.Nanos * sampleRate / Timecode.NanosPerSecond);
                    for (int c = 0; c < channelCount; c++)
                    {
                        eventMix[c] = new float[eventFrames];
                    }
                    audio.MixInto(eventMix, sampleRate, 0, take.Offset.Nanos / (double)Timecode.NanosPerSecond);
                    for (int c = 0; c < channelCount; c++)
                    {
                        for (int i = 0; i < eventFrames; i++)
                        {
                            int target = startFrame + i;
                            if (target >= 0 && target < frames)
                            {
                                mix[c][target] += eventMix[c][i];
                            }
                        }
                    }
                }
            }

            Write(args.OutputFile, mix, sampleRate, template.AudioBitsPerSample);
            return RenderStatus.Complete;
        }

        public static byte[] ToPcm(float[][] mix, int bitsPerSample)
        {
            int bytesPerSample = bitsPerSample / 8;
            int frames = mix.Length == 0 ? 0 : mix[0].Length;
            var data = new byte[frames * mix.Length * bytesPerSample];
            int position = 0;
            for (int i = 0; i < frames; i++)
            {
                for (int c = 0; c < mix.Length; c++)
                {
                    double value = Math.Max(-1.0, Math.Min(1.0, mix[c][i]));
                    int sample = bytesPerSample == 3 ? (int)Math.Round(value * 8388607) : (int)Math.Round(value * 32767);
                    data[position++] = (byte)sample;
                    data[position++] = (byte)(sample >> 8);
                    if (bytesPerSample == 3)
                    {
                        data[position++] = (byte)(sample >> 16);
                    }
                }
            }
            return data;
        }

        private static void Write(string filePath, float[][] mix, int sampleRate, int bitsPerSample)
        {
            byte[] data = ToPcm(mix, bitsPerSample);
            short channelCount = (short)mix.Length;
            short blockAlign = (short)(channelCount * bitsPerSample / 8);
            using (var writer = new BinaryWriter(File.Create(filePath)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + data.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channelCount);
                writer.Write(sampleRate);
                writer.Write(sampleRate * blockAlign);
                writer.Write(blockAlign);
                writer.Write((short)bitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(data.Length);
                writer.Write(data);
            }
        }
    }
}
