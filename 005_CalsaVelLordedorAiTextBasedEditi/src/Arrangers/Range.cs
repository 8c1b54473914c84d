/*
 * A span of the timeline with the id and the track event it belongs to, and a list of such spans.
 */
using System.Collections.Generic;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    public class Range
    {
        public Range(TimeCode start, TimeCode end, string id, TrackEvent trackEvent)
        {
            Start = start;
            End = end;
            ID = id;
            TrackEvent = trackEvent;
        }

        public TimeCode Start { get; set; }
        public TimeCode End { get; set; }
        public string ID { get; set; }
        public TrackEvent TrackEvent { get; set; }
    }

    public class RangeList : List<Range>
    {
    }
}
