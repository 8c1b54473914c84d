/*
 * Checks how CommandLineParser turns argument arrays into one settings object: mode flags, server
 * options, text-to-speech values and speech-to-text values. Many cases feed in unknown names,
 * unparseable numbers, missing files or out-of-range numbers. They show which value the parser
 * puts in place of each.
 */
using SoldaRia.Models;
using SoldaRia.Services;
using Xunit;

namespace CalsaVel.Tests.SoldaRia;

public class CommandLineParserTests
{
    [Fact]
    public void TtsArgumentsGiveModeAndText()
    {
        var args = CommandLineParser.Parse(new[] { "-tts", "-text", "Hello" });

        Assert.Equal(ApplicationMode.TextToSpeech, args.InitialMode);
        Assert.Equal("Hello", args.TextToSpeak);
    }

    [Fact]
    public void ModeFlagsAreCaseInsensitiveAndTheLastModeWins()
    {
        // With no arguments the mode is SpeechToText and no flag or argument group is set.
        var none = CommandLineParser.Parse(new string[0]);
        Assert.Equal(ApplicationMode.SpeechToText, none.InitialMode);
        Assert.False(none.StartMinimized || none.NoUserInterface || none.HasSttArguments || none.HasTtsArguments);

        // --TTS comes before -stt, so SpeechToText wins; one or two leading dashes and any letter
        // case are accepted, and -unknown is ignored without an exception.
        var args = CommandLineParser.Parse(new[] { "--TTS", "-Minimized", "-stt", "--no_ui", "-unknown" });
        Assert.Equal(ApplicationMode.SpeechToText, args.InitialMode);
        Assert.True(args.StartMinimized);
        Assert.True(args.NoUserInterface);
    }

    [Fact]
    public void ServerFlagsStartTheServerAndSetTheRemoteAddress()
    {
        foreach (var flag in new[] { "-startgrpc", "-grpc", "--start-server" })
        {
            Assert.True(CommandLineParser.Parse(new[] { flag }).StartGrpcServer);
        }

        // -server only sets the address to connect to and starts no server, yet it counts as a
        // speech-to-text argument; the -port value is not checked here.
        var args = CommandLineParser.Parse(new[] { "-server", "localhost:5001", "-port", "5002" });
        Assert.False(args.StartGrpcServer);
        Assert.Equal("localhost:5001", args.GrpcServerAddress);
        Assert.True(args.HasSttArguments);

        // A value flag at the end without its value leaves the field unset.
        Assert.Null(CommandLineParser.Parse(new[] { "-server" }).GrpcServerAddress);
    }

    [Fact]
    public void TtsValuesAreNormalizedAndClampedToTheirRanges()
    {
        var args = CommandLineParser.Parse(new[]
        {
            "-pitch", "-80", "-energy", "1.5", "-comma-pause", "2", "-period-pause", "abc",
            "-speed", "0.1", "-voice", "BM_George", "-country", "uk", "-language", "German",
            "-el-token", "  key  ", "-advanced", "-auto-generate"
        });

        // Pitch -80 is raised to -50, energy 1.5 is kept, comma pause 2 is lowered to 1.0, the
        // unparseable period pause gives 0.12 and speed 0.1 is raised to 0.25.
        Assert.Equal(-50.0, args.VoicePitch);
        Assert.Equal(1.5, args.VoiceEnergy);
        Assert.Equal(1.0, args.CommaPauseSeconds);
        Assert.Equal(0.12, args.PeriodPauseSeconds);
        Assert.Equal(0.25, args.VoiceSpeed);
        // Voice ids are lowercased and the token is trimmed; an unknown voice such as xx gives
        // af_bella.
        Assert.Equal("bm_george", args.VoiceId);
        // German maps to de-DE and an unknown language to en-US.
        Assert.Equal("de-DE", args.TargetLanguage);
        Assert.Equal("key", args.ElevenLabsApiToken);
        Assert.True(args.ShowAdvancedSettings && args.AutoGenerate && args.HasTtsArguments);

        // Countries come out as the names the TTS panel lists.
        Assert.Equal("United Kingdom", args.Country);
        Assert.Equal("United States", CommandLineParser.Parse(new[] { "-country", "USA" }).Country);
        Assert.Equal("Spain", CommandLineParser.Parse(new[] { "-country", "European" }).Country);
        Assert.Equal("United States", CommandLineParser.Parse(new[] { "-country", "Mars" }).Country);
        Assert.Equal("en-US", CommandLineParser.Parse(new[] { "-language", "klingon" }).TargetLanguage);
        Assert.Equal("af_bella", CommandLineParser.Parse(new[] { "-voice", "xx" }).VoiceId);
    }

    [Fact]
    public void SttValuesMapModelsModesAccelerationFilesAndSubtitleWidth()
    {
        var audio = Path.Combine(Path.GetTempPath(), $"cli_{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(audio, new byte[16]);
        try
        {
            var args = CommandLineParser.Parse(new[]
            {
                "-model", "large-v3", "-mode", "remote", "-whisper-accel", "CUDA", "-translate",
                "-file", audio, "-max-subtitle-width", "0"
            });

            // large-v3 maps to GgmlType.LargeV3, hub to Online and an unknown size to
            // GgmlType.Tiny.
            Assert.Equal("GgmlType.LargeV3", args.SpeechModel);
            // remote selects Grpc, test selects Demo and any other word Local.
            Assert.Equal(ProcessingMode.Grpc, args.SpeechProcessingMode);
            // The accelerator name is lowercased; -gpu and unknown names such as npu give auto.
            Assert.Equal("cuda", args.WhisperAccelerationMode);
            Assert.True(args.AutoTranslate);
            // AudioFilePath is set only for a file that exists, hence the 16-byte temporary file.
            Assert.Equal(audio, args.AudioFilePath);
            // A width of 0 is raised to 1, and a non-number leaves the width null.
            Assert.Equal(1, args.MaxSubtitleWidth);
        }
        finally
        {
            File.Delete(audio);
        }

        Assert.Equal("Online", CommandLineParser.Parse(new[] { "-model", "hub" }).SpeechModel);
        Assert.Equal("GgmlType.Tiny", CommandLineParser.Parse(new[] { "-model", "huge" }).SpeechModel);
        Assert.Equal(ProcessingMode.Demo, CommandLineParser.Parse(new[] { "-mode", "test" }).SpeechProcessingMode);
        Assert.Equal(ProcessingMode.Local, CommandLineParser.Parse(new[] { "-mode", "other" }).SpeechProcessingMode);
        Assert.Equal("auto", CommandLineParser.Parse(new[] { "-gpu" }).WhisperAccelerationMode);
        Assert.Equal("auto", CommandLineParser.Parse(new[] { "-stt-acceleration", "npu" }).WhisperAccelerationMode);
        Assert.Null(CommandLineParser.Parse(new[] { "-file", audio + ".missing" }).AudioFilePath);
        Assert.Null(CommandLineParser.Parse(new[] { "-max-subtitle-width", "wide" }).MaxSubtitleWidth);
    }
}
