/*
 * Turns the raw argument array into a CommandLineArgs by scanning tokens from left to right and
 * matching each lowercased token against its single- and double-dash spellings. Flag options set a
 * boolean or a mode directly. Value options consume the next token and usually pass it through a
 * helper that maps aliases to one canonical value and falls back to a default on unrecognised
 * input. Tokens that match nothing are skipped without error, and when an option repeats, the
 * later occurrence overwrites the earlier one. GetHelpText returns a fixed usage string that plays
 * no part in parsing.
 */
using SoldaRia.Models;
using System.Globalization;

namespace SoldaRia.Services;

/// <summary>
/// Parses command-line arguments for the LORDEDOR TrayApp application
/// Supports both GUI and headless operation
/// </summary>
public static class CommandLineParser
{
    /// <summary>
    /// Parse command line arguments and return CommandLineArgs
    /// </summary>
    public static CommandLineArgs Parse(string[] args)
    {
        // Any property that no argument touches keeps whatever default CommandLineArgs assigns
        // itself.
        var result = new CommandLineArgs();
        
        for (int i = 0; i < args.Length; i++)
        {
            // Only the option name is lowercased here, so option matching ignores case. Values
            // read through args[++i] keep their original case, so -server, -text, -file and the
            // token keep theirs, while the helpers lowercase what they receive.
            var arg = args[i].ToLowerInvariant();
            
            // There is no default branch, so unknown options and stray values are ignored: for
            // "-foo bar" both tokens are skipped.
            switch (arg)
            {
                // Minimized mode
                case "-m":
                case "--m":
                case "-minimized":
                case "--minimized":
                    result.StartMinimized = true;
                    break;

                case "-stt":
                case "--stt":
                    result.InitialMode = ApplicationMode.SpeechToText;
                    break;
                    
                case "-tts":
                case "--tts":
                    result.InitialMode = ApplicationMode.TextToSpeech;
                    break;

                case "-startgrpc":
                case "--startgrpc":
                case "-grpc":
                case "-start-server":
                case "--start-server":
                case "--grpc":
                    result.StartGrpcServer = true;
                    break;

                case "-no_ui":
                case "--no_ui":
                    result.NoUserInterface = true;
                    break;

                case "-model":
                case "--model":
                    // Each value option checks that a next token exists, then uses ++i to consume
                    // it so the loop does not treat it as an option. If the option is the last
                    // token, nothing changes. The next token is taken even if it looks like a
                    // flag: with "-model -tts", the model becomes "GgmlType.Tiny" and -tts is
                    // never applied.
                    if (i + 1 < args.Length)
                        result.SpeechModel = ValidateSpeechModel(args[++i]);
                    break;

                case "-mode":
                case "--mode":
                    if (i + 1 < args.Length)
                        result.SpeechProcessingMode = ParseProcessingMode(args[++i]);
                    break;

                case "-server":
                case "--server":
                    if (i + 1 < args.Length)
                        result.GrpcServerAddress = args[++i];
                    break;

                case "-whisper-accel":
                case "-whisper-acceleration":
                case "--whisper-acceleration":
                case "--whisper-accel":
                case "-stt-acceleration":
                case "--stt-acceleration":
                    if (i + 1 < args.Length)
                        result.WhisperAccelerationMode = ValidateWhisperAccelerationMode(args[++i]);
                    break;

                case "-gpu":
                case "--gpu":
                    // This writes the same field as "-whisper-acceleration auto", so whichever of
                    // the two appears later in the arguments wins.
                    result.WhisperAccelerationMode = "auto";
                    break;

                case "-translate":
                case "--translate":
                    result.AutoTranslate = true;
                    break;

                case "-file":
                case "--file":
                    if (i + 1 < args.Length)
                    {
                        var path = args[++i];
                        // The path is stored only if a file exists there at parse time, and a
                        // relative path is checked against the current working directory. If the
                        // file is missing, the value is still consumed and AudioFilePath is left
                        // unchanged.
                        if (System.IO.File.Exists(path))
                            result.AudioFilePath = path;
                    }
                    break;

                case "-max-subtitle-width":
                case "--max-subtitle-width":
                    // Because && short-circuits, ++i runs only after the bounds check passes, and
                    // a non-integer value is still consumed. Math.Max raises anything below 1 to
                    // 1, so "0" or "-5" both give 1.
                    if (i + 1 < args.Length && int.TryParse(args[++i], out var subtitleWidth))
                        result.MaxSubtitleWidth = Math.Max(1, subtitleWidth);
                    break;

                case "-text":
                case "--text":
                    if (i + 1 < args.Length)
                        result.TextToSpeak = args[++i];
                    break;

                case "-voice":
                case "--voice":
                    if (i + 1 < args.Length)
                        result.VoiceId = ValidateVoiceId(args[++i]);
                    break;
                    
                case "-country":
                case "--country":
                    if (i + 1 < args.Length)
                        result.Country = ValidateCountry(args[++i]);
                    break;
                    
                case "-speed":
                case "--speed":
                    if (i + 1 < args.Length)
                        result.VoiceSpeed = ParseDouble(args[++i], 0.25, 4.0, 1.0);
                    break;
                    
                case "-pitch":
                case "--pitch":
                    if (i + 1 < args.Length)
                        result.VoicePitch = ParseDouble(args[++i], -50.0, 50.0, 0.0);
                    break;
                    
                case "-energy":
                case "--energy":
                    if (i + 1 < args.Length)
                        result.VoiceEnergy = ParseDouble(args[++i], 0.0, 2.0, 1.0);
                    break;

                case "--comma-pause":
                case "-comma-pause":
                    if (i + 1 < args.Length)
                        result.CommaPauseSeconds = ParseDouble(args[++i], 0.0, 1.0, 0.05);
                    break;

                case "-period-pause":
                case "--period-pause":
                    if (i + 1 < args.Length)
                        result.PeriodPauseSeconds = ParseDouble(args[++i], 0.0, 1.0, 0.12);
                    break;
                    
                case "--language":
                case "-language":
                    if (i + 1 < args.Length)
                        result.TargetLanguage = ValidateLanguage(args[++i]);
                    break;
                    
                case "--advanced":
                case "-advanced":
                    result.ShowAdvancedSettings = true;
                    break;
                    
                case "-auto-generate":
                case "--auto-generate":
                    result.AutoGenerate = true;
                    break;

                case "--el-token":
                case "-elevenlabs-token":
                case "--elevenlabs-token":
                case "-el-token":
                    if (i + 1 < args.Length)
                        result.ElevenLabsApiToken = args[++i].Trim();
                    break;
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Validate and normalize speech model
    /// </summary>
    private static string ValidateSpeechModel(string model)
    {
        // Returns a string that names a model rather than an enum value. Any unrecognised name
        // silently selects "GgmlType.Tiny". For example, "Large-V3" is lowercased to "large-v3"
        // and maps to "GgmlType.LargeV3".
        return model.ToLowerInvariant() switch
        {
            "tiny" => "GgmlType.Tiny",
            "base" => "GgmlType.Base",
            "small" => "GgmlType.Small",
            "medium" => "GgmlType.Medium",
            "large1" or "largev1" or "large-v1" => "GgmlType.LargeV1",
            "large2" or "largev2" or "large-v2" => "GgmlType.LargeV2",
            "large3" or "largev3" or "large-v3" => "GgmlType.LargeV3",
            "lordedor" or "online" or "hub" => "Online",
            _ => "GgmlType.Tiny" // Default
        };
    }
    
    /// <summary>
    /// Parse processing mode from string
    /// </summary>
    private static ProcessingMode ParseProcessingMode(string mode)
    {
        // "remote" is an alias for Grpc and "test" for Demo. Anything else, including a
        // misspelling, becomes Local.
        return mode.ToLowerInvariant() switch
        {
            "local" => ProcessingMode.Local,
            "grpc" or "remote" => ProcessingMode.Grpc,
            "demo" or "test" => ProcessingMode.Demo,
            _ => ProcessingMode.Local
        };
    }

    /// <summary>
    /// Normalize Whisper runtime acceleration mode.
    /// </summary>
    private static string ValidateWhisperAccelerationMode(string mode)
    {
        // Unlike the other helpers, this one trims first, so " CUDA " becomes "cuda". It accepts
        // the same words as WhisperRuntimeConfigurator.ParseMode, which later turns the string
        // into the enum, and "gpu" is an alias for "auto".
        return mode.Trim().ToLowerInvariant() switch
        {
            "auto" or "gpu" => "auto",
            "cpu" => "cpu",
            "cuda" => "cuda",
            "vulkan" => "vulkan",
            _ => "auto"
        };
    }
    
    /// <summary>
    /// Validate voice ID
    /// </summary>
    private static string ValidateVoiceId(string voiceId)
    {
        // The allow-list is rebuilt on each call. A voice ID is accepted only if it matches an
        // entry exactly after lowercasing.
        var validVoices = new[] {
            "af_alloy", "af_aoede", "af_bella", "af_heart", "af_jessica", "af_kore", 
            "af_nicole", "af_nova", "af_river", "af_sarah", "af_sky",
            "am_adam", "am_echo", "am_eric", "am_fenrir", "am_liam", "am_michael", 
            "am_onyx", "am_puck", "am_santa",
            "bf_alice", "bf_emma", "bf_isabella", "bf_lily",
            "bm_daniel", "bm_fable", "bm_george", "bm_lewis",
            "ef_dora"
        };
        
        var cleanVoice = voiceId.ToLowerInvariant();
        // For example, "AM_Adam" becomes "am_adam" and is accepted, while any ID not in the list
        // becomes "af_bella".
        return validVoices.Contains(cleanVoice) ? cleanVoice : "af_bella"; // Default voice
    }
    
    /// <summary>
    /// Validate country setting
    /// </summary>
    private static string ValidateCountry(string country)
    {
        // The accent aliases map to a country name. Note that "eu", "europe" and "european" map to
        // "Spain", and any other input maps to "United States".
        return country.ToLowerInvariant() switch
        {
            "american" or "america" or "us" or "usa" => "United States",
            "british" or "britain" or "uk" or "gb" => "United Kingdom",
            "european" or "eu" or "europe" => "Spain",
            _ => "United States" // Default
        };
    }
    
    /// <summary>
    /// Validate language setting
    /// </summary>
    private static string ValidateLanguage(string language)
    {
        // Only four languages are recognised: for example, "French" gives "fr-FR", while "it" or
        // an empty value falls back to "en-US".
        return language.ToLowerInvariant() switch
        {
            "en" or "en-us" or "english" => "en-US",
            "de" or "de-de" or "german" => "de-DE",
            "es" or "es-es" or "spanish" => "es-ES",
            "fr" or "fr-fr" or "french" => "fr-FR",
            _ => "en-US" // Default
        };
    }
    
    /// <summary>
    /// Parse double value with bounds checking
    /// </summary>
    private static double? ParseDouble(string value, double min, double max, double defaultValue)
    {
        // The invariant culture makes "1.5" parse the same on every system locale.
        // NumberStyles.Float has no thousands separator, so "1,5" fails to parse and the default
        // is returned. Exponents such as "1e0" are allowed.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            // The inner Min caps the value at max and the outer Max raises it to min: a pitch of
            // "-80" gives -50, and "30" stays 30.
            return Math.Max(min, Math.Min(max, result));
        }
        return defaultValue;
    }
    
    /// <summary>
    /// Get help text for command line options
    /// </summary>
    public static string GetHelpText()
    {
        // This is a verbatim string, so each doubled quote inside it prints as a single quote
        // character.
        return @"LORDEDOR TrayApp Command Line Arguments

General Options:
  -m, -minimized        Start minimized to system tray
  -stt       Start in Speech to Text mode (default)
  -tts      Start in Text to Speech mode
  -start-server         Start the embedded gRPC server on startup
  -no_ui                Run the embedded gRPC server headless
  -server-port <port>   Embedded gRPC server port

Speech to Text Options:
  -model <model>        AI model: Tiny, Base, Small, Medium, LargeV1, LargeV2, LargeV3, Online
  -mode <mode>   Processing: Local, Grpc, Demo
  -server <address> gRPC server address (e.g., localhost:5000)
  -whisper-acceleration <mode> Whisper runtime: auto, cpu, cuda, vulkan
  -gpu                 Alias for -whisper-acceleration auto
  -translate       Auto-translate to English
  -file <path>          Audio file to process immediately
  -max-subtitle-width <n> Maximum characters per subtitle line when saving SRT (default35)

Text to Speech Options:
  -text <text>     Text to convert to speech
  -voice <voice_id>     Voice ID (e.g., af_bella, am_adam, bf_alice, bm_daniel)
  -country <country>    Voice accent: American, British, European
  -speed <value>    Voice speed: 0.25-4.0 (default: 1.0)
  -pitch <value>    Voice pitch: -50 to 50 (default: 0)
  -energy <value>     Voice energy: 0.0-2.0 (default: 1.0)
  -comma-pause <value>  Pause after commas in seconds: 0.0-1.0 (default: 0.05)
  -period-pause <value> Pause after periods in seconds: 0.0-1.0 (default: 0.12)
  -language <lang>    Target language: en-US, de-DE, es-ES (default: en-US)
  -advanced Show advanced settings
  -auto-generate        Auto-generate speech after startup
  -elevenlabs-token <token> ElevenLabs API token (overrides saved credential)

Examples:
  LORDEDOR_TrayApp.exe -no_ui -server-port 5001 -whisper-acceleration cuda
  LORDEDOR_TrayApp.exe -m -tts -text ""Hello World"" -voice af_bella -speed 1.2
  LORDEDOR_TrayApp.exe -stt -model Base -file ""audio.wav"" -translate
  LORDEDOR_TrayApp.exe -minimized -tts -text ""Test"" -advanced -auto-generate";
    }
}
