/*
 * Writes WAV files with cue markers through AudioWaveWithMarkers and reads them back with
 * CueWaveFileReader. Both tests share two markers, at frame 0 and frame 6000. One writes float
 * samples with markers in one step; the other adds markers to a copy of an existing file.
 */
using NAudio.Wave;
using SoldaRia.Utilities;
using Xunit;

namespace CalsaVel.Tests.SoldaRia.SpeechToText;

public class AudioWaveWithMarkersTests
{
    private static readonly List<WaveMarker> Markers = new()
    {
        new WaveMarker { SampleFrameOffset = 0, Label = "Hello" },
        new WaveMarker { SampleFrameOffset = 6000, Label = "World!" }
    };

    [Fact]
    public void SavedWaveCarriesCuePointsAndLabelsBesideTheSamples()
    {
        string path = Path.Combine(Path.GetTempPath(), $"markers-{Guid.NewGuid():N}.wav");
        try
        {
            // 24,000 samples at 24,000 Hz mono make one second, so the marker at frame 6000 falls
            // at 0.25 s.
            var samples = Enumerable.Range(0, 24000).Select(i => (float)Math.Sin(i / 10.0) * 0.5f).ToArray();
            AudioWaveWithMarkers.SaveFloatWaveWithMarkers(path, samples, 24000, 1, Markers);

            using var reader = new CueWaveFileReader(path);
            Assert.Equal(new[] { 0, 6000 }, reader.Cues.CuePositions);
            // Labels are null-terminated text; an odd-length one keeps its pad byte inside the chunk.
            Assert.Equal(new[] { "Hello", "World!" }, reader.Cues.CueLabels.Select(label => label.TrimEnd('\0')));
            Assert.Equal(24000, reader.SampleCount);
            // Bytes 4 to 7 hold the RIFF size, which must equal the file length minus the 8 bytes
            // of the RIFF id and the size field, so the added cue chunks must be counted in it.
            Assert.Equal(new FileInfo(path).Length - 8, BitConverter.ToUInt32(File.ReadAllBytes(path), 4));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MarkersGoToTheCopyAndLeaveTheInputAsItWas()
    {
        string input = Path.Combine(Path.GetTempPath(), $"plain-{Guid.NewGuid():N}.wav");
        string output = Path.ChangeExtension(input, ".marked.wav");
        try
        {
            WaveFileWriter.CreateWaveFile16(input,
                new SilenceProvider(new WaveFormat(16000, 1)).ToSampleProvider().Take(TimeSpan.FromSeconds(1)));
            byte[] before = File.ReadAllBytes(input);

            Assert.True(AudioWaveWithMarkers.AddMarkersToWaveWithOutput(input, output, Markers));

            // The input must match its earlier bytes exactly, so only the output carries the
            // markers.
            Assert.Equal(before, File.ReadAllBytes(input));
            using var reader = new CueWaveFileReader(output);
            Assert.Equal(new[] { "Hello", "World!" }, reader.Cues.CueLabels.Select(label => label.TrimEnd('\0')));
            Assert.Throws<FileNotFoundException>(() => AudioWaveWithMarkers.AddMarkersToExistingWave(input + ".missing", Markers));
        }
        finally
        {
            // File.Delete does not throw for a path that does not exist, so cleanup works even if
            // the output was never written.
            File.Delete(input);
            File.Delete(output);
        }
    }
}
