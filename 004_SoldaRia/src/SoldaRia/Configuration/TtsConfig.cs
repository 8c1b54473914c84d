using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

	public class TtsConfig
	{
        /// <summary>
        /// Default female voice (Kokoro ONNX model).
        /// </summary>
        public string DefaultVoiceId { get; set; } = "af_bella";
        
        /// <summary>
        /// Default country for voice selection.
        /// </summary>
        public string DefaultCountry { get; set; } = "American";
        
        /// <summary>
        /// Default language code (e.g., "en-US").
        /// </summary>
        public string DefaultLanguage { get; set; } = "en-US";
        
        /// <summary>
        /// Default voice speed multiplier (1.0 = normal speed).
        /// </summary>
        public double DefaultVoiceSpeed { get; set; } = 1.0;
        
        /// <summary>
        /// Default voice pitch adjustment (Kokoro workflow keeps this at 0.0).
        /// </summary>
        public double DefaultVoicePitch { get; set; }
        
        /// <summary>
        /// Default voice energy/volume multiplier (1.0 = normal).
        /// </summary>
        public double DefaultVoiceEnergy { get; set; } = 1.0;
        
        /// <summary>
        /// Default pause duration after commas in seconds.
        /// </summary>
        public double DefaultCommaPauseSeconds { get; set; } = 0.050;
        
        /// <summary>
        /// Default pause duration after sentence-ending periods in seconds.
        /// </summary>
        public double DefaultPeriodPauseSeconds { get; set; } = 0.120;
        
        /// <summary>
        /// Default chunk size for realtime playback (bytes).
        /// </summary>
        public int DefaultChunkSize { get; set; } = 4096;
        
        /// <summary>
        /// Default delay between playback chunks (milliseconds).
        /// </summary>
        public int DefaultChunkDelayMs { get; set; } = 20;
        
        /// <summary>
        /// Enable realtime validation/playback in generation result DTOs.
        /// </summary>
        public bool DefaultRealtime { get; set; }
        
        /// <summary>
        /// Minimum chunk size for UI validation (bytes).
        /// </summary>
        public int MinChunkSize { get; set; } = 256;

        /// <summary>
        /// Maximum chunk size for UI validation (bytes).
        /// </summary>
        public int MaxChunkSize { get; set; } = 65536;

        /// <summary>
        /// Minimum chunk delay for UI validation (milliseconds).
        /// </summary>
        public int MinChunkDelayMs { get; set; } = 0;

        /// <summary>
        /// Maximum chunk delay for UI validation (milliseconds).
        /// </summary>
        public int MaxChunkDelayMs { get; set; } = 10000;
    }
