namespace SoldaRia.Models
{
    /// <summary>
    /// Word-level transcription result with timing information
    /// </summary>
    public class WordResult
    {
        public string Word { get; set; } = string.Empty;
        public double StartTime { get; set; }           // Timing in seconds (PRIMARY)
        public double EndTime { get; set; }             // Timing in seconds (PRIMARY)
        public double TokenStart { get; set; }          // Optional gRPC token mapping (DIAGNOSTIC)
        public double TokenEnd { get; set; }            // Optional gRPC token mapping (DIAGNOSTIC)
        public float Confidence { get; set; } = 1.0f;
    }
}
