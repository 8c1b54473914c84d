namespace SoldaRia.Models;

/// <summary>
/// Expected command line arguments
/// </summary>
public class CommandLineArgs
{
    public bool StartMinimized { get; set; }
    public bool NoUserInterface { get; set; }
    public ApplicationMode InitialMode { get; set; }
    public bool StartGrpcServer { get; set; }
    public string? SpeechModel { get; set; }  // STT model selection: "Offline Whisper" or "Online Whisper"
    public ProcessingMode? SpeechProcessingMode { get; set; }  // STT processing mode: Online, Offline, Hybrid
    public string? GrpcServerAddress { get; set; }  // gRPC server address: "http://[::]:50051", "http://192.168.x.x:50051", or "grpc://0.0.0.0:50051"
    public string? WhisperAccelerationMode { get; set; }  // Whisper acceleration mode
    public bool AutoTranslate { get; set; }  // STT translation flag: --auto-translate or --no-auto-translate
    public string? AudioFilePath { get; set; }  // Audio file path for loading: --audio "path/to/file.mp3"
    public int? MaxSubtitleWidth { get; set; }  // SRT max chars per line: --max-subtitle-width 37, 42, 50, 55, or 100
    
    // TTS (Text-to-Speech) arguments
    public string? TextToSpeak { get; set; }  // TTS text input: --say "text to speak" or --text
    public string? VoiceId { get; set; }  // Voice ID: --voice af_bella, am_adam, am_michael
    public string? Country { get; set; }  // COUNTRY AS PROVIDED BY USR: --country "United Kingdom", "United States", "Australia"
    public double? VoiceSpeed { get; set; }  // Voice speed multiplier: --speed 0.5-2.0 (default: 1.0)
    public double? VoicePitch { get; set; }  // Voice pitch multiplier: --pitch 0.5-2.0 (default: 1.0)
    public double? VoiceEnergy { get; set; }  // Voice energy/power multiplier: --energy 0.5-2.0 (default: 1.0)
    public double? CommaPauseSeconds { get; set; }  // Comma pause duration: --comma-pause 0.1-1.0 (default: 0.3)
    public double? PeriodPauseSeconds { get; set; }  // Period pause duration: --period-pause 0.2-1.5 (default: 0.5)
    public string? TargetLanguage { get; set; }  // Auto-translate language: --target-language fr, de, es, etc.
    public bool ShowAdvancedSettings { get; set; }  // Show advanced settings: --advanced
    public bool AutoGenerate { get; set; }  // Auto-generate TTS: --auto-generate or --auto
    public string? ElevenLabsApiToken { get; set; }  // ElevenLabs API token: --api-token ey... or --token ey...
    
    // Helper properties
    public bool HasTtsArguments => !string.IsNullOrEmpty(TextToSpeak) || 
                                   !string.IsNullOrEmpty(VoiceId) || 
                                   !string.IsNullOrEmpty(Country) ||
                                   VoiceSpeed.HasValue ||
                                   VoicePitch.HasValue ||
                                   VoiceEnergy.HasValue ||
                                   !string.IsNullOrEmpty(TargetLanguage) ||
                                   ShowAdvancedSettings ||
                                   AutoGenerate;
    
    public bool HasSttArguments => !string.IsNullOrEmpty(SpeechModel) ||
                                   SpeechProcessingMode.HasValue ||
                                   !string.IsNullOrEmpty(GrpcServerAddress) ||
                                   !string.IsNullOrEmpty(WhisperAccelerationMode) ||
                                   AutoTranslate ||
                                   !string.IsNullOrEmpty(AudioFilePath);
}
