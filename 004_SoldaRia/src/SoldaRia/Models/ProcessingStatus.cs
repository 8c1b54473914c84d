namespace SoldaRia.Models
{
    public class ProcessingStatus
    {
        public int ProgressPercentage { get; set; }
        public bool IsComplete { get; set; }
        public bool HasError { get; set; }
        public string? ErrorMessage { get; set; }
        public string? TranscribedText { get; set; }     // Final transcribed text to display
        public string? DetectedLanguage { get; set; }    // Detected language ID
        public bool CanTranslate { get; set; }           // Enable/disable cTranslateToEN button
        public string? TranslatedText { get; set; }      // English translation result
        public bool IsTranslating { get; set; }          // Translation in progress flag
        public string FileName { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;  // Combined STT/translation status
    }
}
