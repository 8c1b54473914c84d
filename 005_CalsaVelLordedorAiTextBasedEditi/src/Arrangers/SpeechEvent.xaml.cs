/*
 * The editing view: the words of every analyzed audio event as they play on the timeline. The
 * panel fills SpeechEventList through AddSpeechEvent and asks for names, timecodes and pauses to
 * be shown or hidden. Pauses show when the toolbar's "Show pauses" is on and they last at least
 * the minimum pause length of the toolbar's slider. Selecting one word moves the time cursor to
 * it, and Delete cuts the selected words out of their event, rippling later events of the track
 * when auto ripple is on. IsBusy is set while such a cut runs, and the cursor move that follows a
 * cut waits for HandlePerformAction, which the panel calls once the view is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;
using log4net;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    /// Interaction logic for SpeechEvent.xaml
    /// </summary>
    public partial class SpeechEventControl : UserControl, INotifyPropertyChanged
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SpeechEventControl));
        private bool _namesVisible;
        private bool _timeCodesVisible;
        private Action _pendingAction;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SpeechEventControl()
        {
            DataContext = this;
            InitializeComponent();
            IsVisibleChanged += SpeechEvent_IsVisibleChanged;
        }

        public ObservableCollection<SpeechEvent.SpeechEventItem> SpeechEventList { get; } = new ObservableCollection<SpeechEvent.SpeechEventItem>();

        /// <summary>
        /// True while a cut changes the timeline, so the panel skips the rebuilds it triggers.
        /// </summary>
        public bool IsBusy { get; private set; }

        public bool NamesVisible
        {
            get { return _namesVisible; }
            set
            {
                if (_namesVisible != value)
                {
                    _namesVisible = value;
                    OnPropertyChanged(nameof(NamesVisible));
                }
            }
        }

        public bool TimeCodesVisible
        {
            get { return _timeCodesVisible; }
            set
            {
                if (_timeCodesVisible != value)
                {
                    _timeCodesVisible = value;
                    OnPropertyChanged(nameof(TimeCodesVisible));
                }
            }
        }

        private void SpeechEvent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                ArrangersUserControl.ArrangersUserControlInstance.UpdateFullUserControls();
            }
        }

        public void AddSpeechEvent(string name, string eventId, int trackIndex, SolidColorBrush trackColor, TimeCode start, TimeCode end, TimeCode offset, ObservableCollection<ScriptEvent.WordItem> wordList)
        {
            var item = new SpeechEvent.SpeechEventItem(wordList)
            {
                Name = name,
                EventID = eventId,
                TrackIndex = trackIndex,
                TrackColor = trackColor,
                Start = start,
                End = end,
                Offset = offset
            };
            SetPauseFilter(item);
            SpeechEventList.Add(item);
        }

        /// <summary>
        /// Applies the toolbar's pause settings to every event again.
        /// </summary>
        public void RefreshPauseFilter()
        {
            foreach (SpeechEvent.SpeechEventItem item in SpeechEventList)
            {
                SetPauseFilter(item);
            }
        }

        private void SetPauseFilter(SpeechEvent.SpeechEventItem item)
        {
            ArrangersUserControl arrangers = ArrangersUserControl.ArrangersUserControlInstance;
            bool showPauses = arrangers?.Button_ShowPauses.IsChecked == true;
            TimeCode minimumPause = TimeCode.FromTimecode(Timecode.FromFrames((long)(arrangers?.ShowPausesMenuSlider.Value ?? 0)));
            item.Words.Filter = entry =>
            {
                var word = (ScriptEvent.WordItem)entry;
                if (!item.IsPlayed(word))
                {
                    return false;
                }
                return !word.IsPause || (showPauses && word.WordLength >= minimumPause);
            };
        }

        public void ShowNames()
        {
            NamesVisible = ArrangersUserControl.ArrangersUserControlInstance.ShowNames.IsChecked;
        }

        public void ShowTimeCodes()
        {
            TimeCodesVisible = ArrangersUserControl.ArrangersUserControlInstance.ShowTimecodes.IsChecked;
        }

        /// <summary>
        /// Shows the ruler's format again in every event's timecode.
        /// </summary>
        public void Refresh()
        {
            foreach (SpeechEvent.SpeechEventItem item in SpeechEventList)
            {
                item.RaiseTimeTextChanged();
            }
        }

        /// <summary>
        /// Scrolls the first event that holds the word under the cursor into view; the word itself
        /// is selected through its binding.
        /// </summary>
        public void TimeCursorPositionChanged()
        {
            SpeechEvent.SpeechEventItem current = SpeechEventList.FirstOrDefault(item => item.CurrentWord != null);
            if (current != null)
            {
                (SpeechEventPanel.ItemContainerGenerator.ContainerFromItem(current) as FrameworkElement)?.BringIntoView();
            }
        }

        /// <summary>
        /// Runs the action a cut left for the rebuilt view, once.
        /// </summary>
        public void HandlePerformAction()
        {
            Action action = _pendingAction;
            _pendingAction = null;
            action?.Invoke();
        }

        private void Words_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            var item = listBox?.DataContext as SpeechEvent.SpeechEventItem;
            var word = listBox?.SelectedItems.Count == 1 ? listBox.SelectedItem as ScriptEvent.WordItem : null;
            if (item == null || word == null || word == item.CurrentWord)
            {
                return;
            }

            Lordedor lordedor = ArrangersUserControl.ArrangersUserControlInstance.lordedor;
            lordedor.Transport.CursorPosition = Timecode.FromNanos(item.ToTimeline(word.WordStartTime).Nanos);
        }

        private void Words_KeyUp(object sender, KeyEventArgs e)
        {
            var listBox = sender as ListBox;
            var item = listBox?.DataContext as SpeechEvent.SpeechEventItem;
            if (e.Key != Key.Delete || item == null || listBox.SelectedItems.Count == 0)
            {
                return;
            }

            e.Handled = true;
            DeleteWords(item, listBox.SelectedItems.Cast<ScriptEvent.WordItem>().ToList());
        }

        /// <summary>
        /// Cuts the span from the first selected word's start to the last one's end out of the
        /// event in one undo step: the event is shortened to end where the cut starts, and the
        /// part after the cut becomes a new event with the same take and words. With auto ripple
        /// on, the events of the track from the cut's end on move left by the cut's length.
        /// </summary>
        private void DeleteWords(SpeechEvent.SpeechEventItem item, List<ScriptEvent.WordItem> words)
        {
            TrackEvent trackEvent = SpeechEvent.GetTrackEventByID(item.EventID);
            if (trackEvent?.ActiveTake == null)
            {
                return;
            }

            Lordedor lordedor = ArrangersUserControl.ArrangersUserControlInstance.lordedor;
            Timecode cutStart = Timecode.FromNanos(item.ToTimeline(words.Min(word => word.WordStartTime)).Nanos);
            Timecode cutEnd = Timecode.FromNanos(item.ToTimeline(words.Max(word => word.WordStartTime + word.WordLength)).Nanos);
            if (cutStart < trackEvent.Start)
            {
                cutStart = trackEvent.Start;
            }
            if (cutEnd > trackEvent.End)
            {
                cutEnd = trackEvent.End;
            }
            if (cutEnd <= cutStart)
            {
                return;
            }

            IsBusy = true;
            try
            {
                using (new UndoBlock(ArrangersUserControl.LRZ("Undo.Message.Delete")))
                {
                    Track track = trackEvent.Track;
                    Take take = trackEvent.ActiveTake;
                    if (cutEnd < trackEvent.End)
                    {
                        var tail = new AudioEvent(cutEnd, trackEvent.End - cutEnd);
                        track.Events.Add(tail);
                        var tailTake = new Take(take.MediaStream);
                        tail.Takes.Add(tailTake);
                        tailTake.Offset = take.Offset + (cutEnd - trackEvent.Start);
                        object eventWords = trackEvent.CustomData.GetObject(ScriptEvent.GuidCustomDataWordList);
                        if (eventWords != null)
                        {
                            tail.CustomData.SetObject(ScriptEvent.GuidCustomDataWordList, eventWords);
                        }
                    }

                    if (cutStart > trackEvent.Start)
                    {
                        trackEvent.Length = cutStart - trackEvent.Start;
                    }
                    else
                    {
                        track.Events.Remove(trackEvent);
                    }

                    if (lordedor.GetPreference(TPreferenceBOOLType.PRF_BOOL_CUT_SLIP_KEEPSYNC_ACROSS_TIME))
                    {
                        Timecode length = cutEnd - cutStart;
                        foreach (TrackEvent later in track.Events.Where(ev => ev.Start >= cutEnd).ToList())
                        {
                            later.Start = later.Start - length;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Cutting words failed: " + ex.Message, ex);
            }
            finally
            {
                IsBusy = false;
            }

            _pendingAction = () => lordedor.Transport.CursorPosition = cutStart;
            ArrangersUserControl.ArrangersUserControlInstance.UpdateFullUserControls();
        }
    }
}
