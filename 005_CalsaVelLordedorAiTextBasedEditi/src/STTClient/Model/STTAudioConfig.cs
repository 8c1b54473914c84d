/*
 * The format of the audio a recognition session sends.
 */
namespace STTClient.Model
{
    public class STTAudioConfig
    {
        public AudioStreamFormat Format { get; set; }
    }

    public class AudioStreamFormat
    {
        public int SamplesPerSecond { get; set; }
        public int Channels { get; set; }
        public int BitsPerSample { get; set; }
    }
}
