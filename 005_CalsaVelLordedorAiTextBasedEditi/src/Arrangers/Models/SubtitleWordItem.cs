/*
 * One entry of a subtitle word list. Word entries hold the transcribed word and its times in
 * media time; Title entries hold no word and span their block in project time; Divider entries
 * hold neither.
 */
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers.Models
{
    public class SubtitleWordItem
    {
        public ScriptEvent.WordItem Word { get; set; }
        public SubtitleWordType WordType { get; set; }
        public TimeCode WordStartTime { get; set; }
        public TimeCode WordEndTime { get; set; }

        /// <summary>
        /// The word's text, which the plain-text export joins; empty for titles and dividers.
        /// </summary>
        public override string ToString()
        {
            return Word?.Word ?? string.Empty;
        }
    }
}
