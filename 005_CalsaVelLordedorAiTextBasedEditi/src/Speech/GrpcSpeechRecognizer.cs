/*
 * Streams audio to SoldaRia's Whisper service as the analysis sends it, over the session steps of
 * SpeechRecognitionService. The chosen language, model and word alignment travel with the first
 * chunk. Each reply is reported through Recognized as one word with its start and length in the
 * host's time units; a failed stream is reported through Canceled. Stopping closes the sending
 * side once, however often it is called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Models;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Services;
using Google.Protobuf;
using STTClient.Model;
using Whisper;

namespace TextbasedEditing.Speech
{
    public class GrpcSpeechRecognizer : SpeechRecognitionService
    {
        private readonly object _stopLock = new object();
        private Task _readTask;
        private Task _stopTask;
        private bool _firstChunkSent;

        public GrpcSpeechRecognizer(string serverHost, int serverPort)
            : base(serverHost, serverPort)
        {
            RecognitionFailed += (errorCode, errorDetails) => Canceled?.Invoke(new SpeechRecognitionCanceledResult
            {
                ErrorCode = errorCode,
                ErrorDetails = errorDetails
            });
        }

        public string SelectedLanguage { get; set; }
        public string SelectedModelType { get; set; }
        public bool WordAlignment { get; set; }

        public event Action<SpeechRecognitionResult> Recognized;
        public event Action<SpeechRecognitionCanceledResult> Canceled;

        public Task<ConnectionState> Connect(CancellationToken cancellationToken)
        {
            return ConnectAsync(cancellationToken);
        }

        /// <summary>
        /// Opens the session and starts reading replies in the background. The audio format is
        /// the one the server expects (16 kHz, mono, 16-bit); it is not sent.
        /// </summary>
        public Task StartContinuousRecognitionAsync(STTAudioConfig audioConfig)
        {
            OpenStream();
            _firstChunkSent = false;
            _stopTask = null;
            _readTask = ReadStreamAsync(OnWord);
            return Task.CompletedTask;
        }

        public Task SendAudio(byte[] audioData, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = new AudioChunk { Data = ByteString.CopyFrom(audioData) };
            if (!_firstChunkSent)
            {
                chunk.Language = SelectedLanguage ?? string.Empty;
                chunk.ModelType = SelectedModelType ?? string.Empty;
                chunk.WordAlignment = WordAlignment;
                _firstChunkSent = true;
            }

            return WriteChunkAsync(chunk);
        }

        public Task StopContinuousRecognitionAsync()
        {
            return StopContinuousRecognitionAsync(CancellationToken.None);
        }

        /// <summary>
        /// Closes the sending side; a second call waits for the first one's close. Without a
        /// session there is nothing to stop.
        /// </summary>
        public Task StopContinuousRecognitionAsync(CancellationToken cancellationToken)
        {
            lock (_stopLock)
            {
                if (_readTask == null)
                {
                    return Task.CompletedTask;
                }
                if (_stopTask == null)
                {
                    _stopTask = CompleteStreamAsync();
                }
                return _stopTask;
            }
        }

        /// <summary>
        /// Waits until the server has ended the call or the token is cancelled.
        /// </summary>
        public Task WaitForResponsesAsync(CancellationToken cancellationToken)
        {
            return _readTask == null ? Task.CompletedTask : _readTask.WaitAsync(cancellationToken);
        }

        private void OnWord(Word word)
        {
            var result = new SpeechRecognitionResult();
            result.Words.Add(new SpeechRecognitionWord
            {
                Word = word.Text,
                Offset = word.StartTime.Nanos,
                Duration = word.Duration.Nanos
            });
            Recognized?.Invoke(result);
        }
    }
}
