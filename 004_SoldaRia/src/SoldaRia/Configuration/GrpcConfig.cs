using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

    public class GrpcConfig
    {
        /// <summary>
        /// Port number that the gRPC server listens on when running as a server instance.
        /// Clients connect to this port to access services.
        /// </summary>
        public int ServerPort { get; set; } = 5001;
        
        /// <summary>
        /// Server address for STT client connections (e.g., http://localhost:5001)
        /// </summary>
        public string SpeechToTextServerAddress { get; set; } = "http://localhost:5001";
        
        /// <summary>
        /// Server address for TTS client connections (e.g., http://localhost:5001)
        /// </summary>
        public string TextToSpeechServerAddress { get; set; } = "http://localhost:5001";
        
        /// <summary>
        /// Whether to automatically start gRPC server on application startup (client mode)
        /// </summary>
        public bool StartServerOnStartup { get; set; } = false;
    }
