// Stand-in for the video editor's scripting API: media, their streams, the media pool and custom data.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace CalsaVel.Lordedor
{
    public enum MediaType
    {
        Unknown,
        Video,
        Audio
    }

    /// <summary>
    /// A medium: a file on disk, or a generator's output. A WAV file has one audio stream and its
    /// real length; other audio files have one audio stream, images and other files one video
    /// stream.
    /// </summary>
    public class Media
    {
        private static readonly string[] AudioExtensions = { ".wav", ".mp3", ".ogg", ".flac", ".aac", ".m4a", ".wma", ".aif", ".aiff" };
        private static long _lastMediaId;
        internal static readonly Timecode GeneratedLength = Timecode.FromSeconds(5);

        /// <summary>
        /// Opens a file and adds it to the active project's media pool.
        /// </summary>
        public Media(string filePath) : this(filePath, Project.ActiveProject)
        {
        }

        internal Media(string filePath, Project project) : this()
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Media file not found", filePath);
            }
            FilePath = filePath;
            KeyString = filePath;
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension == ".wav")
            {
                WavAudio audio = WavAudio.Read(filePath);
                Length = audio.Length;
                Streams.Add(new MediaStream(this, 0, MediaType.Audio));
            }
            else if (AudioExtensions.Contains(extension))
            {
                Streams.Add(new MediaStream(this, 0, MediaType.Audio));
            }
            else
            {
                Streams.Add(new MediaStream(this, 0, MediaType.Video));
            }
            project?.MediaPool.Add(this);
        }

        /// <summary>
        /// A generated medium: one video stream from the generator, with its preset applied.
        /// </summary>
        public Media(PlugInNode generator) : this(generator, null)
        {
        }

        public Media(PlugInNode generator, string presetName) : this()
        {
            if (presetName != null && !generator.Presets.Any(preset => preset.Name == presetName))
            {
                throw new ArgumentException("Unknown preset: " + presetName, nameof(presetName));
            }
            Generator = new Effect(generator) { Owner = this };
            KeyString = generator.UniqueID + "#" + MediaID;
            Length = GeneratedLength;
            Streams.Add(new MediaStream(this, 0, MediaType.Video));
            Project.ActiveProject?.MediaPool.Add(this);
        }

        private Media()
        {
            MediaID = Interlocked.Increment(ref _lastMediaId);
            Length = new Timecode();
            Effects.Owner = this;
        }

        public long MediaID { get; }

        public string FilePath { get; }

        /// <summary>
        /// The key the media pool finds it by: the file path, or a generated key.
        /// </summary>
        public string KeyString { get; }

        public Timecode Length { get; }

        public Collection<MediaStream> Streams { get; } = new Collection<MediaStream>();

        public Effects Effects { get; } = new Effects();

        public CustomData CustomData { get; } = new CustomData();

        /// <summary>
        /// The generator of a generated medium, otherwise null.
        /// </summary>
        public Effect Generator { get; }

        /// <summary>
        /// Writes the stream's whole audio as raw 16 kHz mono 16-bit PCM, without a header.
        /// </summary>
        public void GetAudioAsFile(long mediaId, uint streamIndex, string outputFile)
        {
            if (streamIndex >= Streams.Count || Streams[(int)streamIndex].MediaType != MediaType.Audio)
            {
                throw new ArgumentOutOfRangeException(nameof(streamIndex), "No audio stream at that index.");
            }
            WavAudio audio = ReadAudio() ?? throw new InvalidOperationException("Only WAV audio can be read: " + FilePath);
            File.WriteAllBytes(outputFile, audio.ToPcm16(new Timecode(), audio.Length, 16000, 1));
        }

        /// <summary>
        /// The medium's samples, or null when it is not a WAV file.
        /// </summary>
        internal WavAudio ReadAudio()
        {
            if (FilePath == null || !string.Equals(Path.GetExtension(FilePath), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return WavAudio.Read(FilePath);
        }
    }

    public class MediaStream
    {
        internal MediaStream(Media parent, int index, MediaType mediaType)
        {
            Parent = parent;
            Index = index;
            MediaType = mediaType;
        }

        public Media Parent { get; }

        public int Index { get; }

        public MediaType MediaType { get; }
    }

    /// <summary>
    /// The media of a project, found by their key.
    /// </summary>
    public class MediaPool : IEnumerable<Media>
    {
        private readonly List<Media> _media = new List<Media>();
        private readonly Project _project;

        internal MediaPool(Project project)
        {
            _project = project;
        }

        public int Count
        {
            get { return _media.Count; }
        }

        public Media this[string key]
        {
            get { return _media.FirstOrDefault(m => string.Equals(m.KeyString, key, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// The medium of that file, opened and added when the pool does not hold it yet.
        /// </summary>
        public Media AddMedia(string filePath)
        {
            Media media = this[filePath];
            return media ?? new Media(filePath, _project);
        }

        internal void Add(Media media)
        {
            if (!_media.Contains(media))
            {
                _media.Add(media);
            }
        }

        internal void Clear()
        {
            _media.Clear();
        }

        public IEnumerator<Media> GetEnumerator()
        {
            return _media.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Data a module keeps with an event or a medium, under a Guid of its own.
    /// </summary>
    public class CustomData
    {
        private readonly Dictionary<Guid, object> _data = new Dictionary<Guid, object>();

        public object GetObject(Guid id)
        {
            return _data.TryGetValue(id, out object value) ? value : null;
        }

        public void SetObject(Guid id, object value)
        {
            _data[id] = value;
        }

        public void DeleteData(Guid id)
        {
            _data.Remove(id);
        }
    }
}
