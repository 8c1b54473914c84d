using SoldaRia.Models;
using SoldaRia.Services;
using Xunit;

namespace CalsaVel.Tests.SoldaRia;

public class CommandLineParserTests
{
    [Fact]
    public void TtsArgumentsGiveModeTextClampedSpeedAndFallbackVoice()
    {
        var args = CommandLineParser.Parse(new[] { "-tts", "-text", "Hello", "-speed", "9", "-voice", "xx" });

        Assert.Equal(ApplicationMode.TextToSpeech, args.InitialMode);
        Assert.Equal("Hello", args.TextToSpeak);
        Assert.Equal(4.0, args.VoiceSpeed);
        Assert.Equal("af_bella", args.VoiceId);
    }
}
