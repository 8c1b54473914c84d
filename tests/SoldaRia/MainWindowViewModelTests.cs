/*
 * Runs a demo-mode transcription through MainWindowViewModel on a one-second silent WAV and checks
 * the order of the last state and status events. It then builds SRT from the resulting words under
 * a subtitle width override.
 */
using NAudio.Wave;
using SoldaRia.Models;
using SoldaRia.Services;
using SoldaRia.ViewModels;
using Xunit;

namespace CalsaVel.Tests.SoldaRia;

public class MainWindowViewModelTests
{
    [Fact]
    public async Task ADemoTranscriptionFinishesBeforeItsTranslatableResultAndSavesSpacedSrtCues()
    {
        var audio = Path.Combine(Path.GetTempPath(), $"vm_{Guid.NewGuid():N}.wav");
        using (var writer = new WaveFileWriter(audio, new WaveFormat(16000, 1)))
        {
            // 32,000 zero bytes at 16 kHz, mono, 16-bit are 16,000 samples, one second of silence.
            writer.Write(new byte[32000], 0, 32000);
        }

        try
        {
            using var speech = new SpeechToTextService(null);
            var viewModel = new MainWindowViewModel(new ApplicationStateService(), speech) { ProcessingMode = ProcessingMode.Demo };
            var events = new List<string>();
            viewModel.StateChanged += (state, _) => events.Add(state.ToString());
            viewModel.ProcessingStatusChanged += status => events.Add(status.IsComplete && status.CanTranslate ? "translatable result" : "status");

            await viewModel.StartProcessingAsync(audio);

            // The panel shows the Translate button on the result; the Finished state must not come after it and hide it.
            Assert.Equal(new[] { "Finished", "translatable result" }, events.Where(e => e != "status").TakeLast(2));

            viewModel.SetMaxSubtitleWidthOverride(35);
            var srt = viewModel.GenerateSrtFromWords(viewModel.RealtimeWords.ToList(), speech.CurrentStatus.TranscribedText);
            // Index lines and timing lines both begin with a digit, so dropping them along with
            // blank lines leaves only the cue text.
            var cues = srt.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0 && !char.IsDigit(line[0])).ToList();
            // At width 35 the first cue has 26 characters, adding " transcription" would make 40,
            // and the second cue has 30.
            Assert.Equal(new[] { "Hello world this is a demo", "transcription from gRPC server" }, cues);

            // A symbol that opens a cue, such as a dialogue dash, is kept.
            var dashed = new List<WordResult> { new() { Word = "-", EndTime = 0.2 }, new() { Word = "Hi", StartTime = 0.2, EndTime = 0.5 } };
            Assert.Contains("- Hi", viewModel.GenerateSrtFromWords(dashed, "- Hi"));
        }
        finally
        {
            File.Delete(audio);
        }
    }
}
