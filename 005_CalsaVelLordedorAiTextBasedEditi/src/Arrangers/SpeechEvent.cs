/*
 * Entries of the editing view: one speech event per audio event that has words, with the words
 * of the part of its media that the event plays. The words keep media time; ToTimeline places a
 * media time on the timeline through the event's start and its take's offset. Words shows the
 * words through its own view, so the editing view's pause filter leaves the script view's view of
 * the same list alone.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    public class SpeechEvent
    {
        /// <summary>
        /// Finds the audio event whose id, written as text, is given; null for an unknown or
        /// malformed id.
        /// </summary>
        public static TrackEvent GetTrackEventByID(string eventId)
        {
            long id;
            if (!long.TryParse(eventId, out id))
            {
                return null;
            }

            return ScriptEvent.GetAudioEventFromID(id);
        }

        public class SpeechEventItem : INotifyPropertyChanged
        {
            private ScriptEvent.WordItem _currentWord;

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public SpeechEventItem(ObservableCollection<ScriptEvent.WordItem> wordList)
            {
                WordList = wordList;
                Words = new ListCollectionView(wordList);
            }

            public string Name { get; set; }
            public string EventID { get; set; }
            public int TrackIndex { get; set; }
            public SolidColorBrush TrackColor { get; set; }
            public TimeCode Start { get; set; }
            public TimeCode End { get; set; }
            public TimeCode Offset { get; set; }
            public ObservableCollection<ScriptEvent.WordItem> WordList { get; private set; }
            public ListCollectionView Words { get; private set; }

            /// <summary>
            /// The event's start as the host's ruler shows it.
            /// </summary>
            public string TimeText
            {
                get { return Timecode.FromNanos(Start.Nanos).ToString(); }
            }

            /// <summary>
            /// The word under the time cursor, set by Arrangers.TimeCursorPositionChanged.
            /// </summary>
            public ScriptEvent.WordItem CurrentWord
            {
                get { return _currentWord; }
                set
                {
                    if (_currentWord != value)
                    {
                        _currentWord = value;
                        OnPropertyChanged(nameof(CurrentWord));
                    }
                }
            }

            public TimeCode ToTimeline(TimeCode mediaTime)
            {
                return mediaTime - Offset + Start;
            }

            /// <summary>
            /// True for a word the event plays: its start lies between the take offset and the
            /// offset plus the event's length.
            /// </summary>
            public bool IsPlayed(ScriptEvent.WordItem word)
            {
                TimeCode start = ToTimeline(word.WordStartTime);
                return start >= Start && start < End;
            }

            public void RaiseTimeTextChanged()
            {
                OnPropertyChanged(nameof(TimeText));
            }
        }
    }
}
