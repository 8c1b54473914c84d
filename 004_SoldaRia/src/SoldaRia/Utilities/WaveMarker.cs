/*
 * Pairs a sample-frame position with an optional text label.
 */
namespace SoldaRia.Utilities;

public class WaveMarker
{
    public int SampleFrameOffset { get; set; }
    public string? Label { get; set; }
}
