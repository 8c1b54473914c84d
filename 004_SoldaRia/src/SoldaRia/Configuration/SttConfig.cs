using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

public class SttConfig
    {
        /// <summary>
        /// Default speech-to-text model name (e.g., "Small", "Base", "Tiny").
        /// </summary>
        public string DefaultModel { get; set; } = "Small";

        /// <summary>
        /// Default processing mode for STT operations ("Local", "Grpc", or "Demo").
        /// </summary>
        public string DefaultProcessingMode { get; set; } = "Local";

        /// <summary>
        /// Local Whisper acceleration mode ("auto", "cpu", "cuda", or "vulkan").
        /// </summary>
        public string WhisperAccelerationMode { get; set; } = "auto";
        
        /// <summary>
        /// Default gRPC server address for processing mode.
        /// </summary>
        public string DefaultServerAddress { get; set; } = "http://localhost:5001";
        
        /// <summary>
        /// Maximum characters per subtitle line.
        /// </summary>
        public int MaxSubtitleWidth { get; set; } = 35;
    }
