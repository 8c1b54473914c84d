/*
 * Wraps a gRPC text-to-speech client. SynthesizeAsync streams raw audio bytes from the local
 * service into an in-memory buffer. StartPlayback plays that buffer and runs a timer that raises
 * progress and completion events. WriteToDisk saves the buffer under the TTS output folder, and
 * InsertVoiceToTimeline adds that file to the media pool and to an audio track at the cursor. The
 * methods share _audioStream, _audioDurationSeconds, _currentVoiceId, _outputPath and _audioFile.
 * Synthesis must come first; a new synthesis stops playback and drops the previous buffer and file
 * handle, so the next insert writes a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;
using System.Timers;
using System.Threading.Tasks;
using System.Threading;
using CalsaVel.Lordedor;
using Grpc.Core;
using TTS; // Reference to the Proto generated namespace for TextToSpeechService
using TtsGrpcClient;

namespace CalsaVel.Lordedor.Ai;

public class TtsCmd
{
    /// <summary>
    /// These describe the format the service is assumed to send and are used only to turn a byte
    /// count into a duration.
    /// </summary>
    private const int SAMPLE_RATE = 24000;      // Hz
    private const short BITS_PER_SAMPLE = 16;   // bits per sample
    private const short CHANNELS = 1;           // mono

    private Lordedor _lordedor;
    private TextToSpeech.TextToSpeechClient? _client;
    /// <summary>
    /// Holds the last synthesized audio; it is replaced on every synthesis and is null until one
    /// succeeds.
    /// </summary>
    private MemoryStream? _audioStream;
    /// <summary>
    /// A non-null value tells AddVoiceToProject that the current audio was already written, so
    /// _outputPath is reused instead of writing again.
    /// </summary>
    private FileStream? _audioFile;
    private SoundPlayer? _soundPlayer;
    private System.Timers.Timer? _playbackTimer;
    private readonly object _playbackLock = new object();
    /// <summary>
    /// Start time of playback and the length of the audio; the timer tick compares the two to
    /// compute progress and detect the end.
    /// </summary>
    private DateTime _playbackStartTime;
    private double _audioDurationSeconds;
    private string _currentVoiceId = "";
    /// <summary>
    /// Path of the last file written by WriteToDisk; AddVoiceToProject looks it up in, or adds it
    /// to, the media pool.
    /// </summary>
    private string _outputPath = "";

    // Event for playback progress updates
    public event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;

    // Event for playback completion
    public event EventHandler? PlaybackCompleted;

    /// <summary>
    /// Initializes the TTS Command object.
    /// </summary>
    public TtsCmd(Lordedor lordedor, int port)
    {
        // The constructor never throws: folder errors fall back to the temp path, and a client
        // error leaves _client null so every synthesis call only logs and returns.
        _lordedor = lordedor;

        // -- Output folder: adds the folder "Lordedor TTS" to the parent of the
        //    product settings folder.
        //    If it doesn't exist, creates it.
        try
        {
            string? configurationPath = _lordedor?.GetPreference(TPreferenceStringType.SettingsProductDirectory);
            if (!string.IsNullOrEmpty(configurationPath))
            {
                // GetDirectoryName gives the parent of the product settings folder, so "Lordedor TTS"
                // becomes a sibling of that folder.
                string? outputFolder = Path.GetDirectoryName(configurationPath);
                if (!string.IsNullOrEmpty(outputFolder))
                {
                    _ttsFolderPath = Path.Combine(outputFolder, "Lordedor TTS");
                }
            }

            // Used when the host gives no settings path or that path has no parent: the folder
            // becomes Documents\Lordedor\Lordedor TTS.
            if (string.IsNullOrEmpty(_ttsFolderPath))
            {
                string personalPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                _ttsFolderPath = Path.Combine(personalPath, "Lordedor", "Lordedor TTS");
            }

            if (!Directory.Exists(_ttsFolderPath))
            {
                Directory.CreateDirectory(_ttsFolderPath);
            }
        }
        catch (Exception ex)
        {
            _lordedor?.LogEvent( "TTS: Failed to create output directory: " + ex.Message );
            // Any failure while resolving or creating the folder sends output to the user's temp
            // folder instead.
            _ttsFolderPath = Path.GetTempPath();  // -- fall-back
        }

        // -- Initialize gRPC client
        try
        {
            _client = TextToSpeechClientFactory.Create("localhost", port);
        }
        catch (Exception ex)
        {
            _lordedor?.LogEvent("TTS: Failed to initialize client: " + ex.Message);
        }
    }

    /// <summary>
    /// Gets whether TTS audio data is available
    /// </summary>
    public bool HasAudioData => _audioStream != null && _audioStream.Length > 0;

    /// <summary>
    /// Gets the duration of synthesized audio in seconds
    /// </summary>
    public double AudioDurationSeconds => _audioDurationSeconds;

    /// <summary>
    /// Synthesizes text and plays the audio through speakers (blocking version)
    /// </summary>
    public void SynthesizeSync(
        string text,
        string voiceId = "am_adam",
        double speed = 1.0,
        double pitch = 0.0,
        double energy = 1.0
    )
    {
        // The async work runs on a pool thread, so its awaits do not need to resume on the
        // caller's thread while that thread is blocked in Wait. Errors are already logged inside
        // SynthesizeAsync, so Wait returns normally for them.
        Task.Run(async () =>
        {
            await SynthesizeAsync(text, voiceId, speed, pitch, energy);
        }).Wait();
    }

    /// <summary>
    /// Synthesizes text and plays the audio through speakers (async version)
    /// </summary>
    public async Task SynthesizeAsync(
        string text,
        string voiceId = "am_adam",
        double speed = 1.0,
        double pitch = 0.0,
        double energy = 1.0,
        CancellationToken cancellationToken = default
    )
    {
        // _client is set only in the constructor and cleared after an Unavailable error. Once it
        // is null, every later call ends here.
        if (_client == null)
        {
            _lordedor?.LogEvent("TTS Error: Client not initialized");
            return;
        }

        try
        {
            // Stop any existing playback
            StopPlayback();

            // Clear existing audio data
            if (_audioStream != null)
            {
                // The old buffer and file handle are dropped before requesting new audio. If
                // synthesis then fails, HasAudioData is false and nothing stale can be played or
                // written.
                _audioStream.Dispose();
                _audioStream = null;
            }
            if (_audioFile != null)
            {
                _audioFile.Dispose();
                _audioFile = null;
            }

            await Synthesize(text, voiceId, speed, pitch, energy, cancellationToken);
        }
        catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Unavailable)
        {
            _lordedor?.LogEvent("TTS Error: Server is not available. Please ensure the TTS service is running. Details: " + rpcEx.Status.Detail);
            // After this, the class never creates a client again, so later calls are refused at
            // the null check above.
            _client = null; // Reset client to trigger reconnection on next call
        }
        catch (RpcException rpcEx)
        {
            _lordedor?.LogEvent($"TTS RPC Error: {rpcEx.Status.Detail} (Code: {rpcEx.StatusCode})");
        }
        catch (Exception ex)
        {
            _lordedor?.LogEvent("TTS Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Internal synthesis method
    /// </summary>
    private async Task Synthesize(
        string text,
        string voiceId,
        double speed,
        double pitch,
        double energy,
        CancellationToken cancellationToken
    )
    {
        // Stored before the request so WriteToDisk can put the voice ID in the file name.
        _currentVoiceId = voiceId;

        // Speed, pitch and energy are passed through unchanged; the chunk size, delay and realtime
        // flag are fixed for every request.
        var request = new TextRequest
        {
            Text = text,
            VoiceId = voiceId,
            Speed = speed,
            Pitch = pitch,
            Energy = energy,
            ChunkSize = 4096,
            ChunkDelayMs = 0,
            Realtime = false
        };

        // The cancellation token is passed to the call, to each MoveNext and to each write, so
        // cancelling stops the stream at any of these points.
        using var call = _client!.Synthesize(request, cancellationToken: cancellationToken);

        // Collect raw audio data from server
        using var rawAudioData = new MemoryStream();

        // Receive audio chunks
        while (await call.ResponseStream.MoveNext(cancellationToken))
        {
            var chunk = call.ResponseStream.Current;
            // Chunks with no data are skipped instead of failing the whole stream.
            if (chunk != null && chunk.Data != null)
            {
                byte[] data = chunk.Data.ToByteArray();
                await rawAudioData.WriteAsync(data, 0, data.Length, cancellationToken);
            }
        }

        // The duration is bytes divided by 24000 × 2 × 1 = 48000 bytes per second; for example,
        // 96000 bytes give 2.0 seconds.
        byte[] rawData = rawAudioData.ToArray();
        // An empty stream is treated as an error, so _audioStream is never assigned an empty
        // buffer and the duration used by the timer is never zero.
        if (rawData.Length == 0)
        {
            _lordedor?.LogEvent("TTS Error: No audio data received from server");
            throw new InvalidOperationException("No audio data received from server");
        }

        // Calculate duration in seconds
        _audioDurationSeconds = rawData.Length / (double)(SAMPLE_RATE * (BITS_PER_SAMPLE / 8) * CHANNELS);

        // Store the received audio data
        _audioStream = new MemoryStream();

        // leaveOpen is true so that disposing the writer keeps _audioStream usable. Its position
        // is left at the end, which is why StartPlayback and WriteToDisk rewind it.
        using (var writer = new BinaryWriter(_audioStream, System.Text.Encoding.UTF8, true))
        {
            // Write audio data
            writer.Write(rawData);
        }
    }

    /// <summary>
    /// Starts playback of the synthesized audio asynchronously (backup function)
    /// </summary>
    internal void StartPlayback()
    {
        // HasAudioData is true only after a successful synthesis, and again false after a new one
        // starts or after Dispose.
        if (!HasAudioData)
        {
            _lordedor?.LogEvent("TTS Error: No audio data to play");
            return;
        }

        lock (_playbackLock)
        try
        {
            // Calling this again restarts playback from the beginning, after the previous player
            // and timer are removed.
            StopPlayback();

            // Create SoundPlayer with the audio stream
            // Reset position to the beginning before playing
            _audioStream!.Position = 0;

            // The player reads the shared _audioStream, so the stream must not be disposed while
            // audio is playing.
            _soundPlayer = new SoundPlayer(_audioStream);

            // Record playback start time
            _playbackStartTime = DateTime.Now;

            // Play the audio
            _soundPlayer.Play();

            // Start a timer to track playback progress
            _playbackTimer = new System.Timers.Timer(100); // Update every 100ms
            // System.Timers.Timer raises Elapsed on pool threads, so PlaybackProgress and
            // PlaybackCompleted reach subscribers off the UI thread.
            _playbackTimer.Elapsed += OnPlaybackTimerTick;
            _playbackTimer.Start();
        }
        catch (Exception ex)
        {
            _lordedor?.LogEvent("TTS Playback Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Timer tick handler to track playback progress
    /// </summary>
    private void OnPlaybackTimerTick(object? sender, ElapsedEventArgs e)
    {
        // Progress is estimated from wall-clock time since Play was called, not read from the
        // player.
        double elapsedSeconds;
        bool completed;
        lock (_playbackLock)
        {
            // Ticks from a timer that is no longer the current one are ignored.
            if (!ReferenceEquals(sender, _playbackTimer))
                return;
            elapsedSeconds = (DateTime.Now - _playbackStartTime).TotalSeconds;
            completed = elapsedSeconds >= _audioDurationSeconds;
            if (completed)
                StopPlayback();
        }

        // Once the elapsed time reaches the computed duration, the timer and player are stopped
        // and completion is raised once, because later ticks no longer match the current timer.
        if (completed)
        {
            // Playback completed
            PlaybackCompleted?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // Update progress
            double progressPercent = (elapsedSeconds / _audioDurationSeconds) * 100;
            // For example, 1.5 seconds into 3.0 seconds of audio, the percentage is 50.
            PlaybackProgress?.Invoke(this, new PlaybackProgressEventArgs
            {
                CurrentSeconds = elapsedSeconds,
                TotalSeconds = _audioDurationSeconds,
                ProgressPercent = progressPercent
            });
        }
    }

    /// <summary>
    /// Stops the current playback (backup function)
    /// </summary>
    internal void StopPlayback()
    {
        // Can be called at any time, even if nothing is playing; errors while stopping are only
        // logged.
        lock (_playbackLock)
        try
        {
            // Stop the timer
            if (_playbackTimer != null)
            {
                _playbackTimer.Stop();
                _playbackTimer.Dispose();
                _playbackTimer = null;
            }

            if (_soundPlayer != null)
            {
                _soundPlayer.Stop();
                _soundPlayer.Dispose();
                _soundPlayer = null;
            }
        }
        catch (Exception ex)
        {
            _lordedor?.LogEvent("TTS Stop Playback Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the synthesized audio to a WAV file on disk.
    /// </summary>
    internal bool WriteToDisk()
    {
        // Returns false without touching _outputPath when there is nothing to write.
        if (!HasAudioData)
        {
            _lordedor?.LogEvent("TTS Error: No audio data to write");
            return false;
        }

        // Generate timestamp for output file
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The name combines the current local time to the second with the voice ID, for example
        // lordedor_tts_<yyyyMMdd_HHmmss>_am_adam.wav.
        string filePath = $"lordedor_tts_{timestamp}_{_currentVoiceId}.wav";

        // Generate output path in the TTS folder
        _outputPath = Path.Combine( _ttsFolderPath, filePath );

        try
        {
            // File.Create replaces any existing file with the same name. The raw buffer bytes are
            // copied as they are.
            _audioFile = File.Create(_outputPath);
            _audioStream!.Position = 0;
            _audioStream.CopyTo(_audioFile);
            _audioFile.Flush();
            _audioFile.Close();
            return true;
        }
        catch (Exception ex)
        {
             _lordedor?.LogEvent( "TTS Write Error: " + ex.Message );
             _audioFile?.Dispose();
             _audioFile = null;
        }
        return false;
    }

    /// <summary>
    /// Disposes of resources
    /// </summary>
    public void Dispose()
    {
        // Stops playback first, so the player is not left reading a disposed stream.
        StopPlayback();

        if (_audioStream != null)
        {
            _audioStream.Dispose();
            _audioStream = null;
        }

        if (_audioFile != null)
        {
            _audioFile.Dispose();
            _audioFile = null;
        }
    }

    #region Voice Data

    /// <summary>
    /// Returns hardcoded voice data grouped by country/region
    /// </summary>
    internal static List<VoiceInfo> GetVoicesForCountry(string countryName)
    {
        // Matching is exact and case-sensitive on the display name. Any other name gives an empty
        // list, never null.
        switch (countryName)
        {
            case "United States":
                return new List<VoiceInfo> {
                    new() { Id = "af_heart", Name = "Heart", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_alloy", Name = "Alloy", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_aoede", Name = "Aoede", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_bella", Name = "Bella", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_jessica", Name = "Jessica", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_kore", Name = "Kore", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_nicole", Name = "Nicole", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_nova", Name = "Nova", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_river", Name = "River", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_sarah", Name = "Sarah", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "af_sky", Name = "Sky", Gender = "Female", Country = "US", Language = "English" },
                    new() { Id = "am_adam", Name = "Adam", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_echo", Name = "Echo", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_eric", Name = "Eric", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_fenrir", Name = "Fenrir", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_liam", Name = "Liam", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_michael", Name = "Michael", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_onyx", Name = "Onyx", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_puck", Name = "Puck", Gender = "Male", Country = "US", Language = "English" },
                    new() { Id = "am_santa", Name = "Santa", Gender = "Male", Country = "US", Language = "English" }
                };

            case "United Kingdom":
                return new List<VoiceInfo> {
                    new() { Id = "bf_alice", Name = "Alice", Gender = "Female", Country = "UK", Language = "English" },
                    new() { Id = "bf_emma", Name = "Emma", Gender = "Female", Country = "UK", Language = "English" },
                    new() { Id = "bf_isabella", Name = "Isabella", Gender = "Female", Country = "UK", Language = "English" },
                    new() { Id = "bf_lily", Name = "Lily", Gender = "Female", Country = "UK", Language = "English" },
                    new() { Id = "bm_daniel", Name = "Daniel", Gender = "Male", Country = "UK", Language = "English" },
                    new() { Id = "bm_fable", Name = "Fable", Gender = "Male", Country = "UK", Language = "English" },
                    new() { Id = "bm_george", Name = "George", Gender = "Male", Country = "UK", Language = "English" },
                    new() { Id = "bm_lewis", Name = "Lewis", Gender = "Male", Country = "UK", Language = "English" }
                };

            case "Japan":
                return new List<VoiceInfo> {
                    new() { Id = "jf_alpha", Name = "Alpha", Gender = "Female", Country = "JP", Language = "Japanese" },
                    new() { Id = "jf_gongitsune", Name = "Gongitsune", Gender = "Female", Country = "JP", Language = "Japanese" },
                    new() { Id = "jf_nezumi", Name = "Nezumi", Gender = "Female", Country = "JP", Language = "Japanese" },
                    new() { Id = "jf_tebukuro", Name = "Tebukuro", Gender = "Female", Country = "JP", Language = "Japanese" },
                    new() { Id = "jm_kumo", Name = "Kumo", Gender = "Male", Country = "JP", Language = "Japanese" }
                };

            case "China":
                return new List<VoiceInfo> {
                    new() { Id = "zf_xiaobei", Name = "Xiaobei", Gender = "Female", Country = "CN", Language = "Chinese" },
                    new() { Id = "zf_xiaoni", Name = "Xiaoni", Gender = "Female", Country = "CN", Language = "Chinese" },
                    new() { Id = "zf_xiaoxiao", Name = "Xiaoxiao", Gender = "Female", Country = "CN", Language = "Chinese" },
                    new() { Id = "zf_xiaoyi", Name = "Xiaoyi", Gender = "Female", Country = "CN", Language = "Chinese" },
                    new() { Id = "zm_yunjian", Name = "Yunjian", Gender = "Male", Country = "CN", Language = "Chinese" },
                    new() { Id = "zm_yunxi", Name = "Yunxi", Gender = "Male", Country = "CN", Language = "Chinese" },
                    new() { Id = "zm_yunxia", Name = "Yunxia", Gender = "Male", Country = "CN", Language = "Chinese" },
                    new() { Id = "zm_yunyang", Name = "Yunyang", Gender = "Male", Country = "CN", Language = "Chinese" }
                };

            case "Spain":
                return new List<VoiceInfo> {
                    new() { Id = "ef_dora", Name = "Dora", Gender = "Female", Country = "ES", Language = "Spanish" },
                    new() { Id = "em_alex", Name = "Alex", Gender = "Male", Country = "ES", Language = "Spanish" },
                    new() { Id = "em_santa", Name = "Santa", Gender = "Male", Country = "ES", Language = "Spanish" }
                };

            case "France":
                return new List<VoiceInfo> {
                    new() { Id = "ff_siwis", Name = "Siwis", Gender = "Female", Country = "FR", Language = "French" }
                };

            case "Hindi":
                return new List<VoiceInfo> {
                    new() { Id = "hf_alpha", Name = "Alpha", Gender = "Female", Country = "HI", Language = "Hindi" },
                    new() { Id = "hf_beta", Name = "Beta", Gender = "Female", Country = "HI", Language = "Hindi" },
                    new() { Id = "hm_omega", Name = "Omega", Gender = "Male", Country = "HI", Language = "Hindi" },
                    new() { Id = "hm_psi", Name = "Psi", Gender = "Male", Country = "HI", Language = "Hindi" }
                };

            case "Italy":
                return new List<VoiceInfo> {
                    new() { Id = "if_sara", Name = "Sara", Gender = "Female", Country = "IT", Language = "Italian" },
                    new() { Id = "im_nicola", Name = "Nicola", Gender = "Male", Country = "IT", Language = "Italian" }
                };

            case "Brazil":
                return new List<VoiceInfo> {
                    new() { Id = "pf_dora", Name = "Dora", Gender = "Female", Country = "BR", Language = "Portuguese" },
                    new() { Id = "pm_alex", Name = "Alex", Gender = "Male", Country = "BR", Language = "Portuguese" },
                    new() { Id = "pm_santa", Name = "Santa", Gender = "Male", Country = "BR", Language = "Portuguese" }
                };

            default:
                return new List<VoiceInfo>();
        }
    }

    #endregion

    #region Lordedor Timeline Voice Management

    // Class-level field
    private string _ttsFolderPath = "";

    /// <summary>
    /// Errors are logged, not thrown. If writing or adding the media fails, the method does
    /// nothing.
    /// </summary>
    internal void InsertVoiceToTimeline()
    {
        Media? media = AddVoiceToProject();
        if (media != null)
        {
            try
            {
                Timecode cursor = _lordedor.Transport.CursorPosition;

                // Look for a selected audio track first.
                AudioTrack? track = null;
                // A selected audio track is preferred; otherwise the first audio track in project
                // order is used.
                foreach (Track t in _lordedor.Project.Tracks)
                {
                    if( t.IsAudio() && t.Selected )
                    {
                        track = (AudioTrack)t;
                        break;
                    }
                }

                // Otherwise take the first audio track.
                if (track == null )
                {
                    foreach (Track t in _lordedor.Project.Tracks)
                    {
                        if( t.IsAudio() )
                        {
                            track = (AudioTrack)t;
                            break;
                        }
                    }
                }

                // Creating a track and adding the event share one undo block, so a single undo
                // removes both.
                using (var undo = new UndoBlock(_lordedor.Project, "AddToTimeLine"))
                {
                    // If still no track, create a new one at index 0
                    if (track == null)
                    {
                        // A new track is made only when the project has no audio track at all, and
                        // it is placed at index 0.
                        track = new AudioTrack(_lordedor.Project, 0, "TTS Audio");
                        _lordedor.Project.Tracks.Add(track);
                    }

                    // - Add the file to the track
                    AudioEvent ev = track.AddAudioEvent( cursor, media.Length );

                    // - Create a take from the new media file
                    if (media.Streams.Count > 0)
                    {
                        // The event is given a take only when the media has at least one stream;
                        // otherwise it stays empty at the cursor.
                        Take take = new(media.Streams[0]);
                        ev.Takes.Add(take);
                        ev.ActiveTake = take;
                    }
                }
            }
            catch (Exception ex)
            {
                _lordedor?.LogEvent("TTS Error: Failed to insert voice to timeline: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes the synthesized audio to a WAV file on disk and return a media (null otherwise).
    /// </summary>
    internal Media? AddVoiceToProject()
    {

        // _audioFile is cleared only by a new synthesis, a failed write or Dispose, so repeated
        // inserts of the same audio reuse the file already written.
        if (_audioFile == null)
        {
            // If not already, write the audio file to disk.
            if( !WriteToDisk() )
            {
                _lordedor?.LogEvent("TTS Error: Failed to write audio file to disk before adding to project");
                return null;
            }
        }

        try
        {
            // Search for existing media with the same file path
            foreach (Media m in _lordedor.Project.MediaPool)
            {
                // Paths are compared without regard to case, so inserting the same file again
                // reuses its media pool entry instead of adding a duplicate.
                if( m.FilePath != null && string.Equals(m.FilePath, _outputPath, StringComparison.OrdinalIgnoreCase) )
                return m;
            }

            // If not found, add it
            return _lordedor.Project.MediaPool.AddMedia( _outputPath );
        }
        catch (Exception e)
        {
            _lordedor?.LogEvent("TTS Error: Failed to add audio to project: " + e.Message );
        }

        return null;
    }

    #endregion    
}
