/*
 * Stores the transcribed words of audio events as word lists, either on an event or on the media
 * of its active take, and reads them back through a short-lived cache. Words live in
 * ScriptEventItem.WordList as WordItem objects, which raise change notifications for display.
 * Before saving, they are copied into serializable WordItemBase items and written under one fixed
 * Guid inside an undo block. Reads turn the stored copies back into fresh WordItem objects and
 * cache them by event id, with a hash of the stored list and a 30-second age limit deciding reuse.
 * SaveToMediaAsCustomData drops the cache entry before writing, and AddPause turns a plain word
 * list into one with pause entries filling every gap.
 */
using CalsaVel.Lordedor.Ai.TextBasedEditing.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    /// Groups the word-list types with static helpers; no instance state is used, and all shared
    /// state lives in the static cache fields.
    /// </summary>
    [Serializable]
    public class ScriptEvent
    {
        /// <summary>
        /// Cached word lists older than this many seconds are rebuilt on the next read, even when
        /// the stored data's hash still matches.
        /// </summary>
        private const int CACHE_MAX_AGE_SECONDS = 30;

        /// <summary>
        /// This is the form actually written into custom data; WordItem lacks the Serializable
        /// attribute, so every save copies items into this type first.
        /// </summary>
        [Serializable]
        public class WordItemBase
        {
            public WordItemBase()
            {
            }

            public WordItemBase(string word, bool isPause, TimeCode wordLength, TimeCode wordStartTime)
            {
                Word = word;
                IsPause = isPause;
                WordLength = wordLength;
                WordStartTime = wordStartTime;
                // The end time is derived, not passed in: a start of 1.0 s with a length of 0.5 s
                // gives an end of 1.5 s.
                WordEndTime = wordStartTime + WordLength;
            }

            public string Word { get; set; }
            public bool IsPause { get; set; }
            public TimeCode WordLength { get; set; }
            public TimeCode WordStartTime { get; set; }
            public TimeCode WordEndTime { get; set; }
        }

        /// <summary>
        /// Display-side word entry. Only Word and the three search flags raise PropertyChanged; the
        /// timing properties and IsPause change silently, so a bound view does not refresh when
        /// only they are set.
        /// </summary>
        public class WordItem : IComparable<WordItem>, INotifyPropertyChanged
        {
            private bool _isSearching = false;
            private bool _isFound = false;
            private bool _toReplace = false;

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            string _Word = string.Empty;
            public WordItem()
            {
            }
            /// <summary>
            /// Copies the stored end time as it is rather than recomputing it from start and
            /// length.
            /// </summary>
            public WordItem(WordItemBase word)
            {
                Word = word.Word;
                IsPause = word.IsPause;
                WordLength = word.WordLength;
                WordStartTime = word.WordStartTime;
                WordEndTime = word.WordEndTime;
            }
            public WordItem(string word, bool isPause, TimeCode wordLength, TimeCode wordStartTime)
            {
                Word = word;
                IsPause = isPause;
                WordLength = wordLength;
                WordStartTime = wordStartTime;
                WordEndTime = wordStartTime + WordLength;
            }
            /// <summary>
            /// Leaves the timing at default TimeCode values and IsPause false.
            /// </summary>
            public WordItem(string word)
            {
                Word = word;
            }


            public string Word
            {
                get { return _Word; }
                set
                {
                    if (value != _Word)
                    {
                        _Word = value;
                        OnPropertyChanged("Word");
                    }
                }
            }
            public bool IsPause { get; set; }
            public TimeCode WordLength { get; set; }
            public TimeCode WordStartTime { get; set; }
            public TimeCode WordEndTime { get; set; }

            /// <summary>
            /// Orders words by start time only, so two words with the same start compare equal; a
            /// null other counts as smaller, so it sorts first.
            /// </summary>
            public int CompareTo(WordItem other)
            {
                if (other == null)
                {
                    return 1;
                }

                return WordStartTime.CompareTo(other.WordStartTime);
            }
            /// <summary>
            /// Search and replace flags; each raises PropertyChanged under its own lower-case name,
            /// which is the name a binding must use.
            /// </summary>
            public bool isSearching
            {
                get { return _isSearching; }
                set
                {
                    if (value != _isSearching)
                    {
                        _isSearching = value;
                        OnPropertyChanged("isSearching");
                    }
                }
            }

            public bool isFound
            {
                get { return _isFound; }
                set
                {
                    if (value != _isFound)
                    {
                        _isFound = value;
                        OnPropertyChanged("isFound");
                    }
                }
            }
            public bool toReplace
            {
                get { return _toReplace; }
                set
                {
                    if (value != _toReplace)
                    {
                        _toReplace = value;
                        OnPropertyChanged("toReplace");
                    }
                }
            }
        }

        /// <summary>
        /// Transcription progress of one ScriptEventItem, reported through AnalyzationState change
        /// notifications.
        /// </summary>
        public enum Analyzation
        {
            NotAnalyzed,
            Analyzing,
            IsAnalyzed
        }

        /// <summary>
        /// Chooses where SaveToMediaAsCustomData writes the list: on the Media object of the active
        /// take, or on the track event itself.
        /// </summary>
        public enum EventType
        {
            Media,
            TrackEvent
        }

        /// <summary>
        /// One audio event as shown in the editor, with its word list and timing bounds; Start and
        /// End bound the first and last pauses that AddPause creates.
        /// </summary>
        public class ScriptEventItem : INotifyPropertyChanged
        {
            private Analyzation _analyzationState;
            private bool _isOpen;
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public Analyzation AnalyzationState
            {
                get
                {
                    return _analyzationState;
                }
                set
                {
                    if (_analyzationState != value)
                    {
                        _analyzationState = value;
                        OnPropertyChanged("AnalyzationState");
                    }
                }
            }
            /// <summary>
            /// This is a public field, so assigning it directly bypasses the WordList setter and
            /// raises no change notification.
            /// </summary>
            public ObservableCollection<WordItem> _wordList = new ObservableCollection<WordItem>();
            public ObservableCollection<WordItem> WordList
            {
                get
                {
                    return this._wordList;
                }
                // Notifies only when a different collection instance is assigned; adding or
                // removing items is reported by the collection itself, not by this property.
                set
                {
                    if (this._wordList != value)
                    {
                        this._wordList = value;
                        OnPropertyChanged("WordList");
                    }
                }
            }
            public long EventID { get; set; }
            public TimeCode End { get; set; }
            public TimeCode Start { get; set; }
            public int TrackIndex { get; set; }
            private bool _isEnabled = true;
            public bool IsEnabled
            {
                get
                {
                    return this._isEnabled;
                }
                set
                {
                    if (this._isEnabled != value)
                    {
                        this._isEnabled = value;
                        OnPropertyChanged("IsEnabled");
                    }
                }
            }
            public string FileName { get; set; }
            public bool IsFullAnalyzed { get; set; }
            public EventType CurrentEventType { get; set; }
            public long SortableStart { get; set; }
            public bool isOpen
            {
                get { return _isOpen; }
                set
                {
                    if (value != _isOpen)
                    {
                        _isOpen = value;
                        OnPropertyChanged("isOpen");
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds WordList so that a pause entry sits before the first word, between neighbouring
        /// words and after the last word. Each pause starts where the previous word ends. Example
        /// with Start 0 s and End 3 s, and words hello at 1.0 s for 0.5 s and world at 2.0 s for
        /// 0.4 s: pause at 0 s for 1.0 s, hello, pause at 1.5 s for 0.5 s, world, pause at 2.4 s
        /// for 0.6 s. A null or empty list is left unchanged.
        /// </summary>
        public static void AddPause(ScriptEventItem scriptEvent)
        {
            if (scriptEvent.WordList == null || scriptEvent.WordList.Count == 0)
            {
                return;
            }

            ObservableCollection<WordItem> newWordList = new ObservableCollection<WordItem>();
            // The leading pause covers the gap from the event start to the first word; it has zero
            // length when the first word starts exactly at Start.
            newWordList.Add(new WordItem(null, isPause: true, scriptEvent.WordList.First().WordStartTime - scriptEvent.Start, wordStartTime: scriptEvent.Start));

            // Each pass adds word i-1 and then the gap before word i, which is why the last word
            // is added after the loop.
            for (int i = 1; i < scriptEvent.WordList.Count; i++)
            {
                newWordList.Add(scriptEvent.WordList[i - 1]);

                // A word with text but an empty start and length has no timing to measure a gap
                // from, so no pause is inserted before it.
                if (scriptEvent.WordList[i].WordStartTime.IsEmpty() && scriptEvent.WordList[i].WordLength.IsEmpty() && !string.IsNullOrEmpty(scriptEvent.WordList[i].Word))
                {
                    continue;
                }
                // Punctuation-only entries follow the preceding word directly, with no pause
                // between them.
                bool isPunctuationOnly = IsPunctuationOnly(scriptEvent.WordList[i].Word);
                if (isPunctuationOnly) continue;
                // The gap is measured from the previous word's start plus its length, not from its
                // stored WordEndTime.
                TimeCode lastWordEnd = scriptEvent.WordList[i - 1].WordStartTime + scriptEvent.WordList[i - 1].WordLength;
                var lastWordStart = scriptEvent.WordList[i].WordStartTime;
                var newLength = lastWordStart - lastWordEnd;
                newWordList.Add(new WordItem(null, isPause: true, newLength, wordStartTime: lastWordEnd));
            }

            newWordList.Add(scriptEvent.WordList.Last());

            TimeCode endPauseStart = scriptEvent.WordList.Last().WordStartTime + scriptEvent.WordList.Last().WordLength;
            TimeCode endPauseLength = scriptEvent.End - endPauseStart;
            // If the last word runs past the event end, the trailing pause becomes a zero-length
            // entry at End instead of getting a negative length.
            if (endPauseStart > scriptEvent.End)
            {
                endPauseStart = scriptEvent.End;
                endPauseLength = new TimeCode();
            }
            newWordList.Add(new WordItem(null, isPause: true, endPauseLength, wordStartTime: endPauseStart));

            // Assigning a new collection fires the WordList change notification, so bound views
            // pick up the rebuilt list.
            scriptEvent.WordList = newWordList;
        }

        /// <summary>
        /// Null or empty input returns false, so pause entries with no text never count as
        /// punctuation; a string made only of whitespace returns true.
        /// </summary>
        private static bool IsPunctuationOnly(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            foreach (char c in word)
            {
                if (!char.IsPunctuation(c) && !char.IsWhiteSpace(c))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Searches only audio tracks that have events and returns the first event whose EventID
        /// matches. Returns null when the host instance, the project, the tracks or a match is
        /// missing.
        /// </summary>
        public static TrackEvent GetAudioEventFromID(long eventId)
        {
            var lordedor = DomainManager.LordedorDomainManager.GetLordedor();
            if (lordedor == null)
            {
                return null;
            }
            var project = lordedor.Project;
            if (project == null)
            {
                return null;
            }
            var tracks = project.Tracks;
            if (tracks == null)
            {
                return null;
            }

            return tracks
                .Where(track => track.IsAudio() && track.Events.Count > 0)
                .SelectMany(track => track.Events)
                .FirstOrDefault(trackEvent => trackEvent.EventID == eventId);
        }
        /// <summary>
        /// Shared by every read on every thread and keyed by the event id as a string; every access
        /// goes through _cacheLock.
        /// </summary>
        private static readonly Dictionary<string, CachedWordList> _wordListCache = new Dictionary<string, CachedWordList>();
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// On every hit, Words is handed back as the same instance, so edits a caller makes to it
        /// also appear in later hits until the entry expires or is removed.
        /// </summary>
        private class CachedWordList
        {
            public ObservableCollection<WordItem> Words { get; set; }
            public int DataHashCode { get; set; }
            public DateTime CachedAt { get; set; }
        }

        public static void ClearWordListCache()
        {
            lock (_cacheLock)
            {
                _wordListCache.Clear();
            }
        }
        /// <summary>
        /// Null or empty keys are ignored, which covers a null track event passed through
        /// SaveToMediaAsCustomData.
        /// </summary>
        public static void InvalidateCacheEntry(string eventId)
        {
            if (string.IsNullOrEmpty(eventId)) return;
            lock (_cacheLock)
            {
                if (_wordListCache.ContainsKey(eventId))
                {
                    _wordListCache.Remove(eventId);
                }
            }
        }
        /// <summary>
        /// Quick fingerprint built from the count, the text of the first and last words, the first
        /// start time and the last end time; items between the first and last do not enter the
        /// hash. A null or empty list hashes to 0.
        /// </summary>
        private static int ComputeWordListHash(ObservableCollection<WordItemBase> wordList)
        {
            if (wordList == null || wordList.Count == 0) return 0;
            int hash = 17;
            hash = hash * 31 + wordList.Count;
            if (wordList.Count > 0)
            {
                var first = wordList[0];
                var last = wordList[wordList.Count - 1];
                hash = hash * 31 + (first.Word?.GetHashCode() ?? 0);
                hash = hash * 31 + (last.Word?.GetHashCode() ?? 0);
                hash = hash * 31 + first.WordStartTime.GetHashCode();
                hash = hash * 31 + last.WordEndTime.GetHashCode();
            }
            return hash;
        }

        public static Guid GuidCustomDataWordList
        {
            get
            {
                return guidCustomDataWordList;
            }
        }
        /// <summary>
        /// The fixed key under which the word list is stored in both event and media custom data;
        /// changing it leaves lists already saved under the old key unread.
        /// </summary>
        public static Guid guidCustomDataWordList = new Guid("bfb92e97-1998-426c-9978-83927bf1212a");
        /// <summary>
        /// Deletes the stored list from both the event and its active take's media inside one undo
        /// block, so a single undo restores both. A null event or a missing take or media skips the
        /// matching deletion.
        /// </summary>
        public static void Reset_WordListAsCustomData(TrackEvent trackEvent)
        {
            using (new UndoBlock(ArrangersUserControl.LRZ("Undo.Message.Reset")))
            {
                var mediaCustomData = trackEvent?.CustomData;
                mediaCustomData?.DeleteData(guidCustomDataWordList);
                var eventCustomData = trackEvent?.ActiveTake?.Media?.CustomData;
                eventCustomData?.DeleteData(guidCustomDataWordList);
            }
        }
        /// <summary>
        /// Copies each item into a WordItemBase so it can be serialized; the end time is recomputed
        /// from start plus length rather than copied.
        /// </summary>
        public static void Set_WordListAsCustomData(ObservableCollection<WordItem> scriptEventWordList, Media media)
        {
            ObservableCollection<WordItemBase> converted = new ObservableCollection<WordItemBase>();
            foreach (var item in scriptEventWordList)
            {
                converted.Add(new WordItemBase(item.Word, item.IsPause, item.WordLength, item.WordStartTime));
            }
            Set_WordListAsCustomData(converted, media);
        }

        public static void Set_WordListAsCustomData(ObservableCollection<WordItem> scriptEventWordList, TrackEvent trackEvent)
        {
            ObservableCollection<WordItemBase> converted = new ObservableCollection<WordItemBase>();
            foreach (var item in scriptEventWordList)
            {
                converted.Add(new WordItemBase(item.Word, item.IsPause, item.WordLength, item.WordStartTime));
            }
            Set_WordListAsCustomData(converted, trackEvent);
        }
        /// <summary>
        /// Overwrites any earlier list under the Guid as one undoable step; a null trackEvent
        /// throws when CustomData is read.
        /// </summary>
        public static void Set_WordListAsCustomData(ObservableCollection<WordItemBase> scriptEventWordList, TrackEvent trackEvent)
        {
            using (new UndoBlock(ArrangersUserControl.LRZ("Undo.Message.Set")))
            {
                var editCustomData = trackEvent.CustomData;
                editCustomData.SetObject(guidCustomDataWordList, scriptEventWordList);
            }
        }
        public static void Set_WordListAsCustomData(ObservableCollection<WordItemBase> scriptEventWordList, Media media)
        {
            using (new UndoBlock(ArrangersUserControl.LRZ("Undo.Message.Set")))
            {
                var editCustomData = media.CustomData;
                editCustomData.SetObject(guidCustomDataWordList, scriptEventWordList);
            }
        }
        /// <summary>
        /// Reads the stored list and returns fresh WordItem copies. With a cache key, a cached list
        /// is reused when it is no older than CACHE_MAX_AGE_SECONDS and the stored data hashes to
        /// the same value. A missing or differently typed entry yields a new empty collection that
        /// is never cached.
        /// </summary>
        public static ObservableCollection<WordItem> Get_WordListAsCustomData(Media media, string cacheKey = null)
        {
            var customData = media.CustomData;
            var wordList = customData.GetObject(guidCustomDataWordList) as ObservableCollection<WordItemBase>;
            if (wordList == null)
            {
                return new ObservableCollection<WordItem>();
            }

            if (!string.IsNullOrEmpty(cacheKey))
            {
                int dataHash = ComputeWordListHash(wordList);
                lock (_cacheLock)
                {
                    if (_wordListCache.TryGetValue(cacheKey, out var cached))
                    {
                        // Example: an entry cached 31 seconds ago counts as expired and is
                        // rebuilt, while one cached exactly 30 seconds ago is still used.
                        bool isExpired = (DateTime.Now - cached.CachedAt).TotalSeconds > CACHE_MAX_AGE_SECONDS;
                        if (!isExpired && cached.DataHashCode == dataHash && cached.Words != null)
                        {
                            return cached.Words;
                        }
                    }
                }
            }

            // The list is built outside the lock, so two readers may both rebuild it, and the
            // later write replaces the earlier entry.
            ObservableCollection<WordItem> resultWordList = new ObservableCollection<WordItem>();
            foreach (var item in wordList)
            {
                resultWordList.Add(new WordItem(item));
            }

            if (!string.IsNullOrEmpty(cacheKey))
            {
                lock (_cacheLock)
                {
                    _wordListCache[cacheKey] = new CachedWordList
                    {
                        Words = resultWordList,
                        DataHashCode = ComputeWordListHash(wordList),
                        CachedAt = DateTime.Now
                    };
                }
            }

            return resultWordList;
        }
        /// <summary>
        /// Same lookup as the Media overload, but it reads the event's own custom data. Both
        /// overloads share one cache and key space, so a hit needs the stored data's hash to match
        /// whichever level filled the entry.
        /// </summary>
        public static ObservableCollection<WordItem> Get_WordListAsCustomData(TrackEvent trackEvent, string cacheKey = null)
        {
            var customData = trackEvent.CustomData;
            var wordList = customData.GetObject(guidCustomDataWordList) as ObservableCollection<WordItemBase>;
            if (wordList == null)
            {
                return new ObservableCollection<WordItem>();
            }

            if (!string.IsNullOrEmpty(cacheKey))
            {
                int dataHash = ComputeWordListHash(wordList);
                lock (_cacheLock)
                {
                    if (_wordListCache.TryGetValue(cacheKey, out var cached))
                    {
                        bool isExpired = (DateTime.Now - cached.CachedAt).TotalSeconds > CACHE_MAX_AGE_SECONDS;
                        if (!isExpired && cached.DataHashCode == dataHash && cached.Words != null)
                        {
                            return cached.Words;
                        }
                    }
                }
            }

            ObservableCollection<WordItem> resultWordList = new ObservableCollection<WordItem>();
            foreach (var item in wordList)
            {
                resultWordList.Add(new WordItem(item));
            }

            if (!string.IsNullOrEmpty(cacheKey))
            {
                lock (_cacheLock)
                {
                    _wordListCache[cacheKey] = new CachedWordList
                    {
                        Words = resultWordList,
                        DataHashCode = ComputeWordListHash(wordList),
                        CachedAt = DateTime.Now
                    };
                }
            }

            return resultWordList;
        }
        /// <summary>
        /// Writes WordList to the level named by CurrentEventType. Nothing is written when the
        /// event or its active take is null, but the cache entry is still dropped for a non-null
        /// event.
        /// </summary>
        public static void SaveToMediaAsCustomData(TrackEvent trackEvent, ScriptEventItem scriptEvent)
        {
            if (scriptEvent == null)
            {
                return;
            }

            // Dropping the entry first means the next read rebuilds from the newly stored data
            // instead of returning the older cached list.
            InvalidateCacheEntry(trackEvent?.EventID.ToString());

            if (trackEvent != null && trackEvent.ActiveTake != null)
            {
                switch (scriptEvent.CurrentEventType)
                {
                    case EventType.Media:
                        Set_WordListAsCustomData(scriptEvent.WordList, trackEvent.ActiveTake.Media);
                        break;
                    case EventType.TrackEvent:
                        Set_WordListAsCustomData(scriptEvent.WordList, trackEvent);
                        break;
                    default:
                        throw new NotImplementedException("Event type is in a strange behaviour.");
                }
            }
        }
        public static ObservableCollection<WordItem> GetCustomData(TrackEvent trackEvent)
        {
            var isEventLevel = false;
            return GetCustomData(trackEvent, out isEventLevel);
        }

        /// <summary>
        /// Prefers the list on the active take's media and falls back to the event's own list only
        /// when the media has none. isEventLevel is true only when that fallback found words.
        /// </summary>
        public static ObservableCollection<WordItem> GetCustomData(TrackEvent trackEvent, out bool isEventLevel)
        {
            isEventLevel = false;
            string cacheKey = trackEvent?.EventID.ToString();

            ObservableCollection<WordItem> scriptEvent = null;
            var take = trackEvent?.ActiveTake;
            if (take != null)
            {
                var media = take.Media;
                scriptEvent = Get_WordListAsCustomData(media, cacheKey);
            }

            if (scriptEvent == null || scriptEvent.Count == 0)
            {
                scriptEvent = Get_WordListAsCustomData(trackEvent, cacheKey);
                isEventLevel = scriptEvent != null && scriptEvent.Count > 0;
            }

            return scriptEvent ?? new ObservableCollection<WordItem>();
        }

        /// <summary>
        /// True when the words come from the event itself rather than from its media.
        /// </summary>
        public static bool IsAnalyzedOnEventLevel(TrackEvent trackEvent)
        {
            var isEventLevel = false;
            var scriptEvent = GetCustomData(trackEvent, out isEventLevel);
            return isEventLevel;
        }
    }
}
