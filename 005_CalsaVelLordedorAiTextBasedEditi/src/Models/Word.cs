/*
 * One recognized word, or a pause, with its start, length and end in the host's time units.
 */
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Models
{
    public class Word
    {
        /// <summary>
        /// The end is start plus duration unless the caller sets EndTime itself.
        /// </summary>
        public Word(string text, bool isPause, TimeCode startTime, TimeCode duration)
        {
            Text = text;
            IsPause = isPause;
            StartTime = startTime;
            Duration = duration;
            EndTime = startTime + duration;
        }

        public string Text { get; set; }
        public bool IsPause { get; set; }
        public TimeCode StartTime { get; set; }
        public TimeCode Duration { get; set; }
        public TimeCode EndTime { get; set; }
    }
}
