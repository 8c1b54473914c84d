/*
 * Host helpers shared by the transcript panel's views: the host object the panel hands over, the
 * audio events of the open project, the selection state of an event, and the word under the time
 * cursor in the editing view.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    public static class Arrangers
    {
        /// <summary>
        /// Set by ArrangersUserControl.AddEventHandler.
        /// </summary>
        public static Lordedor lordedor;

        /// <summary>
        /// Every event on the audio tracks of the open project, in track order; empty when no
        /// project is open.
        /// </summary>
        public static List<TrackEvent> GetAllAudioEvents()
        {
            if (lordedor?.Project?.Tracks == null)
            {
                return new List<TrackEvent>();
            }

            return lordedor.Project.Tracks
                .Where(track => track.IsAudio())
                .SelectMany(track => track.Events)
                .ToList();
        }

        public static bool IsTrackEventSelected(TrackEvent trackEvent)
        {
            return trackEvent != null && trackEvent.Selected;
        }

        /// <summary>
        /// Marks in each speech event the word whose span on the timeline holds the cursor, or
        /// none when the cursor lies outside all of its words.
        /// </summary>
        public static void TimeCursorPositionChanged(Lordedor lordedor, ObservableCollection<SpeechEvent.SpeechEventItem> speechEventList)
        {
            TimeCode cursor = TimeCode.FromTimecode(lordedor.Transport.CursorPosition);
            foreach (SpeechEvent.SpeechEventItem speechEvent in speechEventList)
            {
                speechEvent.CurrentWord = speechEvent.WordList.FirstOrDefault(word =>
                {
                    TimeCode start = speechEvent.ToTimeline(word.WordStartTime);
                    return start <= cursor && cursor < start + word.WordLength;
                });
            }
        }
    }
}
