/*
 * Builds the subtitle word lists of the subtitle view. AddWords copies the spoken words of a
 * speech event that start inside a span of media time. AddTitleDivider then cuts those words into
 * blocks of at most the chosen number of characters per line, putting a Title entry before each
 * block that spans it in project time. GetMaxCharsPerLine estimates how many characters of a font
 * fit across the project's frame.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers.Services
{
    public static class SubtitleEventService
    {
        /// <summary>
        /// Pauses and blank words are skipped; a word belongs to the span when it starts at or
        /// after startWord and before endWord. The entries keep the words' media times.
        /// </summary>
        public static void AddWords(ObservableCollection<ScriptEvent.WordItem> wordItems, TimeCode startWord, TimeCode endWord, ObservableCollection<SubtitleWordItem> subtitleWordList)
        {
            if (wordItems == null)
            {
                return;
            }

            foreach (ScriptEvent.WordItem wordItem in wordItems)
            {
                if (wordItem.IsPause || string.IsNullOrWhiteSpace(wordItem.Word))
                {
                    continue;
                }
                if (wordItem.WordStartTime < startWord || wordItem.WordStartTime >= endWord)
                {
                    continue;
                }

                subtitleWordList.Add(new SubtitleWordItem
                {
                    Word = wordItem,
                    WordType = SubtitleWordType.Word,
                    WordStartTime = wordItem.WordStartTime,
                    WordEndTime = wordItem.WordStartTime + wordItem.WordLength
                });
            }
        }

        /// <summary>
        /// Rebuilds the list as blocks: a Title, then words until the next word would make the
        /// line longer than maxCharacters (kept between minCharacters and maxChars), counting one
        /// space between words. A word longer than the limit gets a block of its own. A word at
        /// media time t lies at t - takeOffset + eventStart - eventOffset in the project, where
        /// eventOffset is the subtitle event's distance from the start of its track event.
        /// </summary>
        public static void AddTitleDivider(ObservableCollection<SubtitleWordItem> subtitleWordList, TimeCode eventStart, TimeCode takeOffset, TimeCode eventOffset, int maxCharacters, int minCharacters, int maxChars)
        {
            int limit = Math.Max(minCharacters, Math.Min(maxCharacters, maxChars));
            TimeCode shift = eventStart - eventOffset - takeOffset;
            var words = subtitleWordList.Where(item => item.WordType == SubtitleWordType.Word).ToList();

            subtitleWordList.Clear();
            SubtitleWordItem title = null;
            int lineLength = 0;
            foreach (SubtitleWordItem word in words)
            {
                int wordLength = word.Word.Word.Length;
                if (title == null || lineLength + 1 + wordLength > limit)
                {
                    title = new SubtitleWordItem
                    {
                        WordType = SubtitleWordType.Title,
                        WordStartTime = word.WordStartTime + shift
                    };
                    subtitleWordList.Add(title);
                    lineLength = wordLength;
                }
                else
                {
                    lineLength += 1 + wordLength;
                }

                title.WordEndTime = word.WordEndTime + shift;
                subtitleWordList.Add(word);
            }
        }

        /// <summary>
        /// Divides the frame width by the mean width of the letters a to z (or A to Z in uppercase
        /// mode) set in the font at the given pixel size.
        /// </summary>
        public static float GetMaxCharsPerLine(FontFamily fontFamily, float fontSize, double width, double height, bool uppercase, double pixelsPerDip)
        {
            string letters = "abcdefghijklmnopqrstuvwxyz";
            if (uppercase)
            {
                letters = letters.ToUpperInvariant();
            }

            var text = new FormattedText(letters, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                fontSize, Brushes.White, pixelsPerDip);
            double letterWidth = text.WidthIncludingTrailingWhitespace / letters.Length;
            if (letterWidth <= 0)
            {
                return 0;
            }

            return (float)(width / letterWidth);
        }
    }
}
