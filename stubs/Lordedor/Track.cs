// Stand-in for the video editor's scripting API: tracks, their events and the takes of the events.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace CalsaVel.Lordedor
{
    public abstract class Track
    {
        protected Track(Project project, int index, string name)
        {
            Project = project;
            RequestedIndex = index;
            Name = name;
            Events = new TrackEvents(this);
        }

        public Project Project { get; internal set; }

        internal int RequestedIndex { get; set; }

        /// <summary>
        /// The position in the project's track list, or -1 when not added.
        /// </summary>
        public int Index
        {
            get { return Project?.Tracks.IndexOf(this) ?? -1; }
        }

        public string Name { get; set; }

        public bool Mute { get; set; }

        public bool Selected { get; set; }

        public TrackEvents Events { get; }

        public abstract MediaType MediaType { get; }

        public bool IsAudio()
        {
            return MediaType == MediaType.Audio;
        }

        public bool IsVideo()
        {
            return MediaType == MediaType.Video;
        }
    }

    public class AudioTrack : Track
    {
        public AudioTrack(Project project, int index, string name) : base(project, index, name)
        {
        }

        public override MediaType MediaType
        {
            get { return MediaType.Audio; }
        }

        public AudioEvent AddAudioEvent(Timecode start, Timecode length)
        {
            var audioEvent = new AudioEvent(start, length);
            Events.Add(audioEvent);
            return audioEvent;
        }
    }

    public class VideoTrack : Track
    {
        public VideoTrack(Project project, int index, string name) : base(project, index, name)
        {
        }

        public override MediaType MediaType
        {
            get { return MediaType.Video; }
        }
    }

    /// <summary>
    /// The events of one track; adding or removing one tells the host.
    /// </summary>
    public class TrackEvents : Collection<TrackEvent>
    {
        private readonly Track _track;

        internal TrackEvents(Track track)
        {
            _track = track;
        }

        protected override void InsertItem(int index, TrackEvent item)
        {
            if (item.MediaType != _track.MediaType)
            {
                throw new ArgumentException("The event's type does not match the track.");
            }
            base.InsertItem(index, item);
            item.Track = _track;
            _track.Project?.Host?.RaiseTrackEventCountChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Track = null;
            base.RemoveItem(index);
            _track.Project?.Host?.RaiseTrackEventCountChanged();
        }

        protected override void ClearItems()
        {
            foreach (TrackEvent trackEvent in this)
            {
                trackEvent.Track = null;
            }
            base.ClearItems();
            _track.Project?.Host?.RaiseTrackEventCountChanged();
        }
    }

    public abstract class TrackEvent
    {
        private static long _lastEventId;
        private Timecode _start;
        private Timecode _length;
        private bool _selected;
        private Take _activeTake;

        protected TrackEvent(Timecode start, Timecode length)
        {
            _start = start ?? new Timecode();
            _length = length ?? new Timecode();
            EventID = Interlocked.Increment(ref _lastEventId);
            Takes = new Takes(this);
            Effects = new Effects { Owner = this };
        }

        public long EventID { get; }

        public Track Track { get; internal set; }

        /// <summary>
        /// The position in the track's event list, or -1 when not added.
        /// </summary>
        public int Index
        {
            get { return Track?.Events.IndexOf(this) ?? -1; }
        }

        public abstract MediaType MediaType { get; }

        public Timecode Start
        {
            get { return _start; }
            set
            {
                _start = value;
                Track?.Project?.Host?.RaiseTrackEventTimeChanged();
            }
        }

        public Timecode Length
        {
            get { return _length; }
            set
            {
                _length = value;
                Track?.Project?.Host?.RaiseTrackEventTimeChanged();
            }
        }

        /// <summary>
        /// Start plus length; setting it changes the length.
        /// </summary>
        public Timecode End
        {
            get { return _start + _length; }
            set { Length = value - _start; }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                Track?.Project?.Host?.RaiseTrackEventStateChanged();
            }
        }

        public bool Mute { get; set; }

        public Takes Takes { get; }

        /// <summary>
        /// The take that plays; the first take added unless another was chosen.
        /// </summary>
        public Take ActiveTake
        {
            get { return _activeTake ?? (Takes.Count > 0 ? Takes[0] : null); }
            set
            {
                if (value != null && !Takes.Contains(value))
                {
                    Takes.Add(value);
                }
                _activeTake = value;
            }
        }

        public CustomData CustomData { get; } = new CustomData();

        public Effects Effects { get; }

        public bool IsAudio()
        {
            return MediaType == MediaType.Audio;
        }

        public bool IsVideo()
        {
            return MediaType == MediaType.Video;
        }
    }

    public class AudioEvent : TrackEvent
    {
        public AudioEvent(Timecode start, Timecode length) : base(start, length)
        {
        }

        public override MediaType MediaType
        {
            get { return MediaType.Audio; }
        }
    }

    public class VideoEvent : TrackEvent
    {
        public VideoEvent(Timecode start, Timecode length) : base(start, length)
        {
        }

        public override MediaType MediaType
        {
            get { return MediaType.Video; }
        }
    }

    public class Takes : Collection<Take>
    {
        private readonly TrackEvent _event;

        internal Takes(TrackEvent trackEvent)
        {
            _event = trackEvent;
        }

        protected override void InsertItem(int index, Take item)
        {
            base.InsertItem(index, item);
            item.Event = _event;
        }
    }

    /// <summary>
    /// One take of an event: a stream of a medium, played from Offset into the medium.
    /// </summary>
    public class Take
    {
        public Take(MediaStream mediaStream)
        {
            MediaStream = mediaStream;
        }

        public static Take CreateInstance(Project project, MediaStream mediaStream, bool active)
        {
            return new Take(mediaStream);
        }

        public MediaStream MediaStream { get; }

        public Media Media
        {
            get { return MediaStream?.Parent; }
        }

        public TrackEvent Event { get; internal set; }

        public Timecode Offset { get; set; } = new Timecode();

        /// <summary>
        /// The length of the medium behind the take.
        /// </summary>
        public Timecode Length
        {
            get { return Media?.Length ?? new Timecode(); }
        }

        public string Name
        {
            get
            {
                if (Media == null)
                {
                    return string.Empty;
                }
                return Media.Generator != null ? Media.Generator.PlugIn.Name : Path.GetFileNameWithoutExtension(Media.FilePath);
            }
        }

        /// <summary>
        /// Writes the audio the take plays in its event (from Offset, for the event's length) as
        /// raw 16 kHz mono 16-bit PCM, without a header.
        /// </summary>
        public void GetAudioAsFile(int format, string outputFile)
        {
            Timecode length = Event?.Length ?? Length;
            WavAudio audio = Media?.ReadAudio() ?? throw new InvalidOperationException("The take has no audio.");
            File.WriteAllBytes(outputFile, audio.ToPcm16(Offset, length, 16000, 1));
        }
    }
}
