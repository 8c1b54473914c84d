// Stand-in for the VadSharp library: one detected stretch of speech, in samples and in seconds.
namespace VadSharp;

public class VadSpeechSegment
{
    public int? StartOffset { get; set; }
    public int? EndOffset { get; set; }
    public float? StartSecond { get; set; }
    public float? EndSecond { get; set; }
}
