/*
 * Tests three helpers on the Whisper path with hand-built inputs and no model run. The language
 * resolver may replace Whisper's detected language, the word extractor turns tokens into timed
 * words, and the runtime configurator orders the native backends.
 */
using System.Globalization;
using SoldaRia.Services;
using SoldaRia.Utilities;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Xunit;

namespace CalsaVel.Tests.SoldaRia.SpeechToText;

public class WhisperRulesTests
{
    [Fact]
    public void ResolverKeepsExplicitLanguagesAndFallsBackWithoutCandidates()
    {
        // An explicit language is kept even against a strong candidate, and auto with no
        // candidates stays auto.
        Assert.Equal("de", WhisperLanguageResolver.ResolveLanguage("de", new[] { new LanguageProbability("en", 0.9f) }).Language);
        Assert.Equal("auto", WhisperLanguageResolver.ResolveLanguage("auto", Array.Empty<LanguageProbability>()).Language);
        Assert.False(WhisperLanguageResolver.ShouldResolve("fr"));
    }

    [Fact]
    public void ResolverPrefersAStrongEnoughCommonLanguageOverARareOne()
    {
        var adjusted = WhisperLanguageResolver.ResolveLanguage("auto", new[]
        {
            new LanguageProbability("nn", 0.5f), new LanguageProbability("cy", 0.3f), new LanguageProbability("de", 0.2f)
        });
        // cy at 0.3 is passed over for de at 0.2, so the pick is not simply the next-highest
        // candidate; RelativeProbability is 0.2 / 0.5 = 0.4, above the 0.2 level that the next
        // case falls short of.
        Assert.Equal("de", adjusted.Language);
        Assert.True(adjusted.WasAdjusted);
        Assert.Equal(0.4f, adjusted.RelativeProbability, 3);

        // Too weak against the raw language (relative 0.16 < 0.2): the raw language stays.
        var kept = WhisperLanguageResolver.ResolveLanguage("auto", new[]
        {
            new LanguageProbability("nn", 0.95f), new LanguageProbability("de", 0.152f)
        });
        Assert.Equal("nn", kept.Language);
        Assert.False(kept.WasAdjusted);

        // A common language on top is taken as it is.
        Assert.Equal("en", WhisperLanguageResolver.ResolveLanguage("auto", new[] { new LanguageProbability("en", 0.1f) }).Language);

        // Invariant culture makes the decimal point '.'; the output is sorted by probability,
        // drops the entry with an empty code and stops after the given count of 2.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("1. nn = 0.950, 2. de = 0.152", WhisperLanguageResolver.FormatCandidates(new[]
        {
            new LanguageProbability("de", 0.152f), new LanguageProbability("", 0.9f), new LanguageProbability("nn", 0.95f),
            new LanguageProbability("cy", 0.1f)
        }, 2));
    }

    [Fact]
    public void WordsComeFromTextTokensWithTheirShareOfTheSegment()
    {
        var tokens = new List<WhisperToken>
        {
            new() { Text = "[_BEG_]", Start = 0, End = 0 },
            new() { Text = " Hel", Start = 0, End = 40, Probability = 0.9f },
            new() { Text = "lo", Start = 40, End = 50, Probability = 0f },
            new() { Text = " ", Start = 50, End = 60 },
            new() { Text = " world", Start = 60, End = 100, Probability = 0.5f }
        };

        // The [_BEG_] token and the blank token yield no word, and the other tokens keep their
        // leading spaces.
        var words = WhisperWordExtractor.ExtractWords(tokens, " Hello world");

        Assert.Equal(new[] { " Hel", "lo", " world" }, words.Select(w => w.Word));
        // Times are token times over the segment span of 100: start 40 gives 0.4 and end 50 gives
        // 0.5.
        Assert.Equal(new[] { 0.0, 0.4, 0.6 }, words.Select(w => w.TokenStart));
        Assert.Equal(new[] { 0.4, 0.5, 1.0 }, words.Select(w => w.TokenEnd));
        // A probability of 0 comes out as confidence 1.0, while the others pass through unchanged.
        Assert.Equal(new[] { 0.9f, 1.0f, 0.5f }, words.Select(w => w.Confidence));
    }

    [Fact]
    public void BrokenTokenTextFallsBackToTheSegmentTextOverTheTokenSpan()
    {
        var tokens = new List<WhisperToken>
        {
            new() { Text = " gr\uFFFD", Start = 0, End = 50 },
            new() { Text = "\uFFFDn", Start = 50, End = 100 }
        };

        var words = WhisperWordExtractor.ExtractWords(tokens, " grün  ist ");

        // Tokens containing U+FFFD make the words come from the segment text, split on whitespace
        // with extra spaces ignored and spread evenly over the token span 0 to 100, so each of the
        // two words gets half.
        Assert.Equal(new[] { "grün", "ist" }, words.Select(w => w.Word));
        Assert.Equal(new[] { 0.0, 0.5 }, words.Select(w => w.TokenStart));
        Assert.Equal(new[] { 0.5, 1.0 }, words.Select(w => w.TokenEnd));
        // With no tokens at all, the words come from the text alone.
        Assert.Equal(new[] { "a", "b" }, WhisperWordExtractor.ExtractWords(new List<WhisperToken>(), "a b").Select(w => w.Word));
    }

    [Fact]
    public void RuntimeOrderPutsTheChosenBackendFirstAndCpuLast()
    {
        // Cpu mode lists only the two CPU libraries, and every mode ends with CpuNoAvx as the last
        // fallback.
        Assert.Equal(new[] { RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx },
            WhisperRuntimeConfigurator.GetRuntimeLibraryOrder(WhisperAccelerationMode.Cpu));
        Assert.Equal(RuntimeLibrary.Cuda, WhisperRuntimeConfigurator.GetRuntimeLibraryOrder(WhisperAccelerationMode.Cuda).First());
        Assert.DoesNotContain(RuntimeLibrary.Vulkan, WhisperRuntimeConfigurator.GetRuntimeLibraryOrder(WhisperAccelerationMode.Cuda));
        Assert.Equal(RuntimeLibrary.Vulkan, WhisperRuntimeConfigurator.GetRuntimeLibraryOrder(WhisperAccelerationMode.Vulkan).First());
        foreach (var mode in Enum.GetValues<WhisperAccelerationMode>())
        {
            Assert.Equal(RuntimeLibrary.CpuNoAvx, WhisperRuntimeConfigurator.GetRuntimeLibraryOrder(mode).Last());
        }
        // ParseMode maps GPU to Auto and trims and ignores case, so " vulkan " gives Vulkan.
        Assert.Equal(WhisperAccelerationMode.Auto, WhisperRuntimeConfigurator.ParseMode("GPU"));
        Assert.Equal(WhisperAccelerationMode.Vulkan, WhisperRuntimeConfigurator.ParseMode(" vulkan "));
    }
}
