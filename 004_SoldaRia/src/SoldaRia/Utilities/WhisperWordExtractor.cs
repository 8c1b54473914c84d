/*
 * Turns the tokens of one Whisper.net segment into WordResult entries whose token positions are
 * scaled to the segment. When the tokens cannot be used, it splits the segment's plain text
 * instead. ExtractWords builds words from the tokens first. If that yields nothing, or if the
 * token text holds U+FFFD while the segment text does not, it spreads the segment's words evenly
 * across the token range. StartTime and EndTime are left at double.MinValue here.
 */
using System.Text.RegularExpressions;
using SoldaRia.Models;
using Whisper.net;

namespace SoldaRia.Utilities;

internal static class WhisperWordExtractor
{
    /// <summary>
    /// U+FFFD is the character decoders emit for bytes that do not form valid text.
    /// </summary>
    private const char ReplacementCharacter = '\uFFFD';

    public static List<WordResult> ExtractWords(
        IReadOnlyList<WhisperToken> tokens,
        string segmentText)
    {
        if (tokens.Count == 0)
        {
            // With no tokens, the words share the full range from 0.0 to 1.0.
            return CreateWordsFromSegmentText(segmentText, 0.0, 1.0);
        }

        List<WordResult> tokenWords = CreateWordsFromTokens(tokens);
        if (tokenWords.Count == 0)
        {
            // Reached when every token is blank or wrapped in square brackets.
            return CreateWordsFromSegmentText(segmentText, 0.0, 1.0);
        }

        if (ContainsReplacementCharacter(tokenWords) && !ContainsReplacementCharacter(segmentText))
        {
            // For example, if the token words run from 0.1 to 0.9, the words from the segment text
            // are spread over 0.1 to 0.9 instead.
            double tokenStart = tokenWords.Count > 0 ? tokenWords[0].TokenStart : 0.0;
            double tokenEnd = tokenWords.Count > 0 ? tokenWords[^1].TokenEnd : 1.0;
            return CreateWordsFromSegmentText(segmentText, tokenStart, tokenEnd);
        }

        return tokenWords;
    }

    internal static List<WordResult> CreateWordsFromSegmentText(
        string segmentText,
        double tokenStart,
        double tokenEnd)
    {
        // Runs of whitespace are collapsed so the split yields no empty parts. For example, "
        // a\tb  c " becomes "a b c", which gives three words.
        string normalized = Regex.Replace(segmentText.Trim(), @"\s+", " ");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new List<WordResult>();
        }

        string[] parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Clamped so that reversed bounds give zero-width words rather than negative widths.
        double tokenWidth = Math.Max(0.0, tokenEnd - tokenStart);
        // For example, three words over 0.1 to 0.7 give a width of 0.6 and 0.2 per word, so the
        // words span 0.1–0.3, 0.3–0.5 and 0.5–0.7.
        double partTokenWidth = parts.Length > 0 ? tokenWidth / parts.Length : 0.0;
        var words = new List<WordResult>(parts.Length);

        for (int i = 0; i < parts.Length; i++)
        {
            // The last word takes tokenEnd directly, so floating-point rounding cannot leave the
            // final end short of the range.
            words.Add(new WordResult
            {
                Word = parts[i],
                StartTime = double.MinValue,
                EndTime = double.MinValue,
                TokenStart = tokenStart + (partTokenWidth * i),
                TokenEnd = i == parts.Length - 1
                    ? tokenEnd
                    : tokenStart + (partTokenWidth * (i + 1)),
                Confidence = 1.0f
            });
        }

        return words;
    }

    private static List<WordResult> CreateWordsFromTokens(IReadOnlyList<WhisperToken> tokens)
    {
        // Positions are measured from the first token's start. The duration is clamped to at least
        // 1, so a zero-length segment cannot cause a division by zero. For example, a start of 100
        // and a last end of 300 give 200, so a token from 150 to 200 maps to 0.25–0.5.
        long segmentStart = tokens[0].Start;
        long segmentDuration = Math.Max(1, tokens[^1].End - segmentStart);
        var words = new List<WordResult>();

        foreach (WhisperToken token in tokens)
        {
            string text = token.Text ?? string.Empty;
            string trimmed = text.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            // Tokens wrapped in square brackets are skipped as non-words, but the first and last
            // tokens still set the segment bounds above even when bracketed.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                continue;
            }

            // Word keeps the untrimmed token text, so any leading space survives. A probability of
            // zero or below is reported as full confidence.
            words.Add(new WordResult
            {
                Word = text,
                StartTime = double.MinValue,
                EndTime = double.MinValue,
                TokenStart = (double)(token.Start - segmentStart) / segmentDuration,
                TokenEnd = (double)(token.End - segmentStart) / segmentDuration,
                Confidence = token.Probability <= 0.0f ? 1.0f : token.Probability
            });
        }

        return words;
    }

    private static bool ContainsReplacementCharacter(List<WordResult> words)
    {
        return words.Any(word => ContainsReplacementCharacter(word.Word));
    }

    internal static bool ContainsReplacementCharacter(string? text)
    {
        // For null text, the null-conditional gives a null int?, and null >= 0 is false, so null
        // counts as having no replacement character.
        return text?.IndexOf(ReplacementCharacter) >= 0;
    }
}
