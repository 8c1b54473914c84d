using System.IO;
using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

    /// <summary>
    /// Path configuration container with automatically derived directories.
    /// ModelsDirectory is read from settings; model-specific paths are derived from it.
    /// </summary>
    public class PathsConfig
    {
        // ==================== Models Directory ====================
        
        /// <summary>
        /// The base directory where all AI models are stored.
        /// Configurable via appsettings.json or environment variable.
        /// </summary>
        public string ModelsDirectory { get; set; } = @"C:\ProgramData\MeldeRa\Common\Models";

        // ==================== Derived Model Directories ====================

        /// <summary>
        /// Directory containing Kokoro TTS model files.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Kokoro
        /// </summary>
        public string KokoroDirectory => Path.Combine(ModelsDirectory, "Kokoro");

        /// <summary>
        /// Path to Kokoro ONNX model file.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Kokoro/kokoro.onnx
        /// </summary>
        public string KokoroModelPath => Path.Combine(KokoroDirectory, "kokoro.onnx");

        /// <summary>
        /// Directory containing Kokoro voice style files.
        /// Fixed location: {AppBaseDirectory}/voices/
        /// </summary>
        public string KokoroVoicesPath => Path.Combine(AppConfig.AppBaseDirectory, "voices");

        /// <summary>
        /// Directory containing Whisper (OpenAI Whisper) model files.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Whisper
        /// </summary>
        public string WhisperDirectory => Path.Combine(ModelsDirectory, "Whisper");

        /// <summary>
        /// Directory containing Wav2Vec2 model files.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Wav2Vec2
        /// </summary>
        public string Wav2Vec2Directory => Path.Combine(ModelsDirectory, "Wav2Vec2");

        /// <summary>
        /// Directory containing VAD (Voice Activity Detection) model files.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Vad
        /// </summary>
        public string VadDirectory => Path.Combine(ModelsDirectory, "Vad");

        /// <summary>
        /// Path to Silero VAD ONNX model file.
        /// Derived from ModelsDirectory: {ModelsDirectory}/Vad/silero_vad.onnx
        /// </summary>
        public string SileroVadModelPath => Path.Combine(VadDirectory, "silero_vad.onnx");
    }
