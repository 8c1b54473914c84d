/*
 * One speech event of the subtitle view: its span on the timeline, the span its words are taken
 * from, its track, and the subtitle word list built for it.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers.Models
{
    public class SubtitleEventItem
    {
        public TimeCode Start { get; set; }
        public TimeCode End { get; set; }
        public TimeCode StartWord { get; set; }
        public TimeCode EndWord { get; set; }
        public string EventID { get; set; }
        public SolidColorBrush TrackColor { get; set; }
        public int TrackNr { get; set; }
        public ObservableCollection<SubtitleWordItem> SubtitleWordList { get; set; }
        public long SortableStart { get; set; }
    }
}
