/*
 * The steps of a recognition session for callers that send the audio themselves, chunk by chunk,
 * instead of handing over a file: open the duplex call on the connected client, write chunks,
 * close the sending side and read the replies. Unlike RecognizeFromFileAsync, the replies are
 * handed on as they come, server markers included.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Models;
using Grpc.Core;
using Whisper;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Services
{
    public partial class SpeechRecognitionService
    {
        /// <summary>
        /// Needs ConnectAsync to have succeeded; raises SessionStarted.
        /// </summary>
        protected void OpenStream()
        {
            if (_client == null)
            {
                throw new InvalidOperationException("Not connected to server. Call ConnectAsync first.");
            }

            _streamingCall = _client.StreamAudio();
            SessionStarted?.Invoke();
        }

        protected Task WriteChunkAsync(AudioChunk chunk)
        {
            return _streamingCall.RequestStream.WriteAsync(chunk);
        }

        protected Task CompleteStreamAsync()
        {
            return _streamingCall.RequestStream.CompleteAsync();
        }

        /// <summary>
        /// Hands every reply that parses to a word on to onWord until the server ends the call,
        /// then raises SessionStopped. A Cancelled status ends the reading quietly; any other
        /// failure raises RecognitionFailed with "StreamError".
        /// </summary>
        protected async Task ReadStreamAsync(Action<Word> onWord)
        {
            try
            {
                while (await _streamingCall.ResponseStream.MoveNext(CancellationToken.None))
                {
                    var word = ParseWordResponse(_streamingCall.ResponseStream.Current);
                    if (word != null)
                    {
                        onWord(word);
                    }
                }
                SessionStopped?.Invoke();
            }
            catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Cancelled)
            {
                // Cancellation is expected
            }
            catch (Exception ex)
            {
                Logger.Error($"Error receiving recognition results: {ex.Message}", ex);
                RecognitionFailed?.Invoke("StreamError", ex.Message);
            }
        }
    }
}
