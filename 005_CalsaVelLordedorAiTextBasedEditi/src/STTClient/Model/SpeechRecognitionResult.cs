/*
 * What a recognition session reports: the words of one server reply, each with its start and
 * length in the host's time units, or the reason the session was cancelled. Server markers such as
 * [_BEG_], [_PROGRESS|p|message_] or [_END_] arrive as words with their marker text.
 */
using System.Collections.Generic;

namespace STTClient.Model
{
    public class SpeechRecognitionResult
    {
        public List<SpeechRecognitionWord> Words { get; set; } = new List<SpeechRecognitionWord>();
    }

    public class SpeechRecognitionWord
    {
        public string Word { get; set; }
        public long Offset { get; set; }
        public long Duration { get; set; }
    }

    public class SpeechRecognitionCanceledResult
    {
        public string ErrorCode { get; set; }
        public string ErrorDetails { get; set; }
    }
}
