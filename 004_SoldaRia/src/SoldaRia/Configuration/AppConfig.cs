/*
 * Holds process-wide settings in static, get-only config objects whose properties Load overwrites
 * in place. Values come first from an appsettings.json under basePath, then from SOLDARIA_
 * environment variables, so an environment value beats the file and both beat each class's
 * defaults. Nothing is reset between calls, so a second Load layers onto whatever the first left.
 * AppBaseDirectory is fixed once at type initialization and does not follow the basePath given to
 * Load.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

    /// <summary>
    /// Application configuration container
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Load configuration from appsettings.json and environment variables
        /// </summary>
        /// <param name="basePath">Base path for configuration files (defaults to application directory)</param>
        public static void Load(string? basePath = null)
        {
            // With no path given, the executing assembly's directory is used. If the assembly
            // location yields no directory (for example an empty Location), the current working
            // directory is the fallback. This path only decides where appsettings.json is looked
            // for.
            basePath ??= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
                         ?? Directory.GetCurrentDirectory();

            // A missing file is not an error: the whole block is skipped and only environment
            // variables and defaults apply.
            var configPath = Path.Combine(basePath, "appsettings.json");
            
            // Load from appsettings.json if exists
            if (File.Exists(configPath))
            {
                // Any exception while reading or parsing, such as malformed JSON, is swallowed.
                // Settings assigned before the exception stay, and later sections are skipped. The
                // environment overrides below still run.
                try
                {
                    // The parsed document lives in the static field only for this block; the
                    // finally clause disposes it, so no JsonElement taken from it may be used
                    // after Load returns.
                    _configDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                    // Each section and property is optional; a missing one keeps the value already
                    // held.
                    var root = _configDoc.RootElement;
                    
                    // Grpc section
                    if (root.TryGetProperty("Grpc", out var grpcSection))
                    {
                        // TryGetInt32 returns false for a number that is not a whole Int32, e.g.
                        // 5001.5 or 3000000000, leaving the port unchanged. It throws when the
                        // element is not a JSON number at all, e.g. "5001" written as a string.
                        // That exception lands in the catch and ends reading of the rest of the
                        // file.
                        if (grpcSection.TryGetProperty("ServerPort", out var port) && port.TryGetInt32(out var portValue))
                            Grpc.ServerPort = portValue;
                        // String settings are copied only when the JSON value is a string, so
                        // null, numbers or objects are ignored. An empty string is accepted and
                        // replaces the current value.
                        if (grpcSection.TryGetProperty("SpeechToTextServerAddress", out var sttAddr) && sttAddr.ValueKind == System.Text.Json.JsonValueKind.String)
                            Grpc.SpeechToTextServerAddress = sttAddr.GetString()!;
                        if (grpcSection.TryGetProperty("TextToSpeechServerAddress", out var ttsAddr) && ttsAddr.ValueKind == System.Text.Json.JsonValueKind.String)
                            Grpc.TextToSpeechServerAddress = ttsAddr.GetString()!;
                        // Booleans match only JSON true, so the file can switch this on, but a
                        // false entry leaves whatever value is already set.
                        if (grpcSection.TryGetProperty("StartServerOnStartup", out var startup) && startup.ValueKind == System.Text.Json.JsonValueKind.True)
                            Grpc.StartServerOnStartup = true;
                    }
                    
                    // TTS section
                    if (root.TryGetProperty("TTS", out var ttsSection))
                    {
                        if (ttsSection.TryGetProperty("DefaultVoiceId", out var voiceId) && voiceId.ValueKind == System.Text.Json.JsonValueKind.String)
                            TTS.DefaultVoiceId = voiceId.GetString()!;
                        if (ttsSection.TryGetProperty("DefaultCountry", out var country) && country.ValueKind == System.Text.Json.JsonValueKind.String)
                            TTS.DefaultCountry = country.GetString()!;
                        if (ttsSection.TryGetProperty("DefaultLanguage", out var language) && language.ValueKind == System.Text.Json.JsonValueKind.String)
                            TTS.DefaultLanguage = language.GetString()!;
                        // Doubles are stored as written, with no range check; e.g. a speed of 0 or
                        // -1 is kept. As with integers, a non-number element throws and stops file
                        // reading.
                        if (ttsSection.TryGetProperty("DefaultVoiceSpeed", out var speed) && speed.TryGetDouble(out var speedValue))
                            TTS.DefaultVoiceSpeed = speedValue;
                        if (ttsSection.TryGetProperty("DefaultVoicePitch", out var pitch) && pitch.TryGetDouble(out var pitchValue))
                            TTS.DefaultVoicePitch = pitchValue;
                        if (ttsSection.TryGetProperty("DefaultVoiceEnergy", out var energy) && energy.TryGetDouble(out var energyValue))
                            TTS.DefaultVoiceEnergy = energyValue;
                        if (ttsSection.TryGetProperty("DefaultCommaPauseSeconds", out var comma) && comma.TryGetDouble(out var commaValue))
                            TTS.DefaultCommaPauseSeconds = commaValue;
                        if (ttsSection.TryGetProperty("DefaultPeriodPauseSeconds", out var period) && period.TryGetDouble(out var periodValue))
                            TTS.DefaultPeriodPauseSeconds = periodValue;
                        // Chunk sizes and delays are stored independently. Nothing here checks
                        // that DefaultChunkSize lies between MinChunkSize and MaxChunkSize, or
                        // that a Min is below its Max.
                        if (ttsSection.TryGetProperty("DefaultChunkSize", out var chunkSize) && chunkSize.TryGetInt32(out var chunkSizeValue))
                            TTS.DefaultChunkSize = chunkSizeValue;
                        if (ttsSection.TryGetProperty("DefaultChunkDelayMs", out var chunkDelay) && chunkDelay.TryGetInt32(out var chunkDelayValue))
                            TTS.DefaultChunkDelayMs = chunkDelayValue;
                        if (ttsSection.TryGetProperty("DefaultRealtime", out var realtime) && realtime.ValueKind == System.Text.Json.JsonValueKind.True)
                            TTS.DefaultRealtime = true;
                        if (ttsSection.TryGetProperty("MinChunkSize", out var minChunkSize) && minChunkSize.TryGetInt32(out var minChunkSizeValue))
                            TTS.MinChunkSize = minChunkSizeValue;
                        if (ttsSection.TryGetProperty("MaxChunkSize", out var maxChunkSize) && maxChunkSize.TryGetInt32(out var maxChunkSizeValue))
                            TTS.MaxChunkSize = maxChunkSizeValue;
                        if (ttsSection.TryGetProperty("MinChunkDelayMs", out var minDelay) && minDelay.TryGetInt32(out var minDelayValue))
                            TTS.MinChunkDelayMs = minDelayValue;
                        if (ttsSection.TryGetProperty("MaxChunkDelayMs", out var maxDelay) && maxDelay.TryGetInt32(out var maxDelayValue))
                            TTS.MaxChunkDelayMs = maxDelayValue;
                    }
                    
                    // STT section
                    if (root.TryGetProperty("STT", out var sttSection))
                    {
                        // Same string rule as above: only JSON strings are copied, and an empty
                        // one is accepted.
                        if (sttSection.TryGetProperty("DefaultModel", out var model) && model.ValueKind == System.Text.Json.JsonValueKind.String)
                            STT.DefaultModel = model.GetString()!;
                        if (sttSection.TryGetProperty("DefaultProcessingMode", out var procMode) && procMode.ValueKind == System.Text.Json.JsonValueKind.String)
                            STT.DefaultProcessingMode = procMode.GetString()!;
                        if (sttSection.TryGetProperty("DefaultServerAddress", out var serverAddr) && serverAddr.ValueKind == System.Text.Json.JsonValueKind.String)
                            STT.DefaultServerAddress = serverAddr.GetString()!;
                        if (sttSection.TryGetProperty("WhisperAccelerationMode", out var whisperAcceleration) && whisperAcceleration.ValueKind == System.Text.Json.JsonValueKind.String)
                            STT.WhisperAccelerationMode = whisperAcceleration.GetString()!;
                        // Stored as given; zero or negative widths are not rejected here.
                        if (sttSection.TryGetProperty("MaxSubtitleWidth", out var maxWidth) && maxWidth.TryGetInt32(out var maxWidthValue))
                            STT.MaxSubtitleWidth = maxWidthValue;
                    }
                    
                    // UI section
                    if (root.TryGetProperty("UI", out var uiSection))
                    {
                        // Like the other file booleans, only JSON true has an effect.
                        if (uiSection.TryGetProperty("ShowAdvancedByDefault", out var showAdvanced) && showAdvanced.ValueKind == System.Text.Json.JsonValueKind.True)
                            UI.ShowAdvancedByDefault = true;
                    }

                    // Paths section
                    if (root.TryGetProperty("Paths", out var pathsSection))
                    {
                        // Unlike the other string settings, an empty ModelsDirectory is ignored,
                        // so the file cannot clear the base that the derived model paths are built
                        // from.
                        if (pathsSection.TryGetProperty("ModelsDirectory", out var modelsDirectory) &&
                            modelsDirectory.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var value = modelsDirectory.GetString();
                            if (!string.IsNullOrEmpty(value))
                                Paths.ModelsDirectory = value;
                        }
                    }
                }
                catch
                {
                    // If config loading fails, use defaults
                }
                finally
                {
                    // Runs after success and failure alike. Nulling the field means a later Load
                    // never sees a stale, disposed document.
                    _configDoc?.Dispose();
                    _configDoc = null;
                }
            }
            
            // Load from environment variables (override appsettings.json)
            // Paths
            var pathsModelsDirectory = Environment.GetEnvironmentVariable("SOLDARIA_MODELS_DIRECTORY");
            // Each variable that is set and non-empty overrides the file. E.g. ServerPort 6000 in
            // appsettings.json plus SOLDARIA_GRPC_SERVER_PORT=7000 ends with ServerPort 7000. An
            // unset or empty variable keeps the file or default value.
            if (!string.IsNullOrEmpty(pathsModelsDirectory))
                Paths.ModelsDirectory = pathsModelsDirectory;

            // Grpc
            var grpcPort = Environment.GetEnvironmentVariable("SOLDARIA_GRPC_SERVER_PORT");
            // int.TryParse uses the current culture and integer style, so surrounding whitespace
            // and a leading sign pass. Inputs like "7000.0" or an out-of-range value fail and
            // leave the port unchanged.
            if (!string.IsNullOrEmpty(grpcPort) && int.TryParse(grpcPort, out var portValue2))
                Grpc.ServerPort = portValue2;
            
            // The variable name is used exactly as written; a differently spelled name is simply
            // not found and changes nothing.
            var sttAddr2 = Environment.GetEnvironmentVariable("SOLDARIA_GRPC_SPEECHTO_TEXT_ADDRESS");
            if (!string.IsNullOrEmpty(sttAddr2))
                Grpc.SpeechToTextServerAddress = sttAddr2;
            
            var ttsAddr2 = Environment.GetEnvironmentVariable("SOLDARIA_GRPC_TEXTTO_SPEECH_ADDRESS");
            if (!string.IsNullOrEmpty(ttsAddr2))
                Grpc.TextToSpeechServerAddress = ttsAddr2;
            
            var startup2 = Environment.GetEnvironmentVariable("SOLDARIA_GRPC_START_ON_STARTUP");
            // bool.TryParse accepts "true" or "false" in any letter case, so unlike the JSON file
            // the environment can also turn this off. Inputs like "1" or "yes" fail and change
            // nothing.
            if (!string.IsNullOrEmpty(startup2) && bool.TryParse(startup2, out var startupValue))
                Grpc.StartServerOnStartup = startupValue;
            
            // TTS
            var ttsVoiceId = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_VOICE");
            if (!string.IsNullOrEmpty(ttsVoiceId))
                TTS.DefaultVoiceId = ttsVoiceId;
            
            var ttsCountry = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_COUNTRY");
            if (!string.IsNullOrEmpty(ttsCountry))
                TTS.DefaultCountry = ttsCountry;
            
            var ttsLanguage = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_LANGUAGE");
            if (!string.IsNullOrEmpty(ttsLanguage))
                TTS.DefaultLanguage = ttsLanguage;
            
            var ttsSpeed = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_VOICE_SPEED");
            // Environment doubles parse with the invariant culture, so "1.25" means 1.25 on any
            // machine locale, and NumberStyles.Float also allows an exponent such as "1e0". A
            // comma decimal like "1,25" fails and leaves the value.
            if (!string.IsNullOrEmpty(ttsSpeed) && double.TryParse(ttsSpeed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var speedValue2))
                TTS.DefaultVoiceSpeed = speedValue2;
            
            var ttsPitch = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_VOICE_PITCH");
            if (!string.IsNullOrEmpty(ttsPitch) && double.TryParse(ttsPitch, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pitchValue2))
                TTS.DefaultVoicePitch = pitchValue2;
            
            var ttsEnergy = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_VOICE_ENERGY");
            if (!string.IsNullOrEmpty(ttsEnergy) && double.TryParse(ttsEnergy, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var energyValue2))
                TTS.DefaultVoiceEnergy = energyValue2;
            
            var ttsCommaPause = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_COMMA_PAUSE");
            if (!string.IsNullOrEmpty(ttsCommaPause) && double.TryParse(ttsCommaPause, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var commaValue2))
                TTS.DefaultCommaPauseSeconds = commaValue2;
            
            var ttsPeriodPause = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_PERIOD_PAUSE");
            if (!string.IsNullOrEmpty(ttsPeriodPause) && double.TryParse(ttsPeriodPause, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var periodValue2))
                TTS.DefaultPeriodPauseSeconds = periodValue2;
            
            var ttsChunkSize = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_CHUNK_SIZE");
            // Integer variables use int.TryParse without an explicit culture, unlike the
            // invariant-culture double parsing above.
            if (!string.IsNullOrEmpty(ttsChunkSize) && int.TryParse(ttsChunkSize, out var chunkSizeValue2))
                TTS.DefaultChunkSize = chunkSizeValue2;
            
            var ttsChunkDelay = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_CHUNK_DELAY_MS");
            if (!string.IsNullOrEmpty(ttsChunkDelay) && int.TryParse(ttsChunkDelay, out var chunkDelayValue2))
                TTS.DefaultChunkDelayMs = chunkDelayValue2;
            
            var ttsRealtime = Environment.GetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_REALTIME");
            // Accepts "true" or "false" in any case, so this can override a true set by the file.
            if (!string.IsNullOrEmpty(ttsRealtime) && bool.TryParse(ttsRealtime, out var realtimeValue))
                TTS.DefaultRealtime = realtimeValue;
            
            var ttsMinChunkSize = Environment.GetEnvironmentVariable("SOLDARIA_TTS_MIN_CHUNK_SIZE");
            // Bounds from the environment are stored without checking them against each other or
            // against the defaults they constrain.
            if (!string.IsNullOrEmpty(ttsMinChunkSize) && int.TryParse(ttsMinChunkSize, out var minChunkSizeValue2))
                TTS.MinChunkSize = minChunkSizeValue2;
            
            var ttsMaxChunkSize = Environment.GetEnvironmentVariable("SOLDARIA_TTS_MAX_CHUNK_SIZE");
            if (!string.IsNullOrEmpty(ttsMaxChunkSize) && int.TryParse(ttsMaxChunkSize, out var maxChunkSizeValue2))
                TTS.MaxChunkSize = maxChunkSizeValue2;
            
            var ttsMinDelay = Environment.GetEnvironmentVariable("SOLDARIA_TTS_MIN_CHUNK_DELAY_MS");
            if (!string.IsNullOrEmpty(ttsMinDelay) && int.TryParse(ttsMinDelay, out var minDelayValue2))
                TTS.MinChunkDelayMs = minDelayValue2;
            
            var ttsMaxDelay = Environment.GetEnvironmentVariable("SOLDARIA_TTS_MAX_CHUNK_DELAY_MS");
            if (!string.IsNullOrEmpty(ttsMaxDelay) && int.TryParse(ttsMaxDelay, out var maxDelayValue2))
                TTS.MaxChunkDelayMs = maxDelayValue2;
            
            // STT
            var sttModel = Environment.GetEnvironmentVariable("SOLDARIA_STT_DEFAULT_MODEL");
            if (!string.IsNullOrEmpty(sttModel))
                STT.DefaultModel = sttModel;
            
            var sttProcMode = Environment.GetEnvironmentVariable("SOLDARIA_STT_DEFAULT_PROCESSING_MODE");
            if (!string.IsNullOrEmpty(sttProcMode))
                STT.DefaultProcessingMode = sttProcMode;
            
            var sttServerAddrEnv = Environment.GetEnvironmentVariable("SOLDARIA_STT_DEFAULT_SERVER_ADDRESS");
            if (!string.IsNullOrEmpty(sttServerAddrEnv))
                STT.DefaultServerAddress = sttServerAddrEnv;

            var whisperAccelerationMode = Environment.GetEnvironmentVariable("SOLDARIA_STT_WHISPER_ACCELERATION_MODE");
            // Stored as given; this string is not checked against any list of known modes here.
            if (!string.IsNullOrEmpty(whisperAccelerationMode))
                STT.WhisperAccelerationMode = whisperAccelerationMode;
            
            var sttMaxWidth = Environment.GetEnvironmentVariable("SOLDARIA_STT_MAX_SUBTITLE_WIDTH");
            if (!string.IsNullOrEmpty(sttMaxWidth) && int.TryParse(sttMaxWidth, out var maxWidthValue2))
                STT.MaxSubtitleWidth = maxWidthValue2;
            
            // UI
            var uiShowAdvanced = Environment.GetEnvironmentVariable("SOLDARIA_UI_SHOW_ADVANCED_BY_DEFAULT");
            // A "false" here overrides a true from the file, which the file itself cannot do.
            if (!string.IsNullOrEmpty(uiShowAdvanced) && bool.TryParse(uiShowAdvanced, out var showAdvancedValue))
                UI.ShowAdvancedByDefault = showAdvancedValue;
        }

        /// <summary>
        /// Set only while Load parses the file and nulled in its finally block, so outside Load it
        /// stays null.
        /// </summary>
        private static System.Text.Json.JsonDocument? _configDoc;

        /// <summary>
        /// The gRPC configuration for service communication.
        /// </summary>
        public static GrpcConfig Grpc { get; } = new();

        /// <summary>
        /// The Text-to-Speech configuration for voice synthesis.
        /// </summary>
        public static TtsConfig TTS { get; } = new();

        /// <summary>
        /// The Speech-to-Text configuration for speech recognition.
        /// </summary>
        public static SttConfig STT { get; } = new();

        /// <summary>
        /// The UI configuration for user interface preferences.
        /// </summary>
        public static UiConfig UI { get; } = new();

        /// <summary>
        /// Base directory of the application executable.
        /// </summary>
        public static string AppBaseDirectory { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
                                                          ?? Directory.GetCurrentDirectory();
        
        /// <summary>
        /// The path configuration for all directories and file paths used by the application.
        /// </summary>
        public static PathsConfig Paths { get; } = new();
    }
