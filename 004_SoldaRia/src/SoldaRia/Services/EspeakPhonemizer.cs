/*
 * Converts text to IPA phonemes by calling the eSpeak NG native library, loaded at runtime from an
 * espeak folder beside the application. It finds the DLL, maps it with kernel32 LoadLibrary, binds
 * three exports through GetProcAddress and initializes eSpeak. All of this state is static and
 * shared by every instance. Initialization runs at most once, from the constructor or from
 * IsAvailable, and a failed attempt is never retried. TextToPhonemes selects an eSpeak voice by
 * language code and returns the IPA string, or returns the input unchanged whenever eSpeak is
 * unavailable or a call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SoldaRia.Services.TextToSpeech.Kokoro;

namespace SoldaRia.Services {
    public class EspeakPhonemizer : IDisposable {
        /// <summary>
        /// Flag values passed to espeak_Initialize and espeak_TextToPhonemes as their output-mode,
        /// text-encoding and phoneme-format arguments.
        /// </summary>
        private const int AUDIO_OUTPUT_RETRIEVAL = 1;
        private const int espeakPHONEMES_IPA = 2;
        private const int espeakCHARS_UTF8 = 1;

        private static readonly object _initLock = new();
        /// <summary>
        /// Set by LoadLibrary and never freed, so the library stays mapped for the rest of the
        /// process.
        /// </summary>
        private static IntPtr _dllHandle = IntPtr.Zero;
        private static espeak_Initialize_delegate _espeak_Initialize;
        private static espeak_SetVoiceByName_delegate _espeak_SetVoiceByName;
        private static espeak_TextToPhonemes_delegate _espeak_TextToPhonemes;

        // Windows API imports for DLL management
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GetProcAddress takes export names as ANSI strings, hence CharSet.Ansi here while the
        /// imports that take paths use Unicode.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        // P/Invoke delegates for eSpeak functions
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int espeak_Initialize_delegate(int output, int bufferLength, string path, int options);

        /// <summary>
        /// The delegates use Cdecl to match eSpeak's C exports, and their string parameters are
        /// marshalled with the default ANSI conversion.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int espeak_SetVoiceByName_delegate(string name);

        /// <summary>
        /// textPtr is passed by reference because eSpeak may move the pointer past the text it has
        /// consumed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr espeak_TextToPhonemes_delegate(ref IntPtr textPtr, int textMode, int phonemeMode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int espeak_Terminate_delegate();

        /// <summary>
        /// _initializationAttempted is set at the start of the first attempt and never cleared,
        /// while _isInitialized becomes true only after espeak_Initialize succeeds; together they
        /// make initialization one-shot.
        /// </summary>
        private static bool _isInitialized = false;
        private static bool _initializationAttempted = false;
        /// <summary>
        /// Full path to espeak-ng-data, also exported as the ESPEAK_DATA_PATH environment variable.
        /// </summary>
        private static string _espeakDataPath;
        private bool _disposed;

        /// <summary>
        /// Construction triggers the one-time initialization; it does not throw on failure, so an
        /// instance may be unusable, which callers can detect through IsAvailable.
        /// </summary>
        public EspeakPhonemizer() {
            InitializeEspeak();
        }

        /// <summary>
        /// Instances hold no native resources; this only marks the instance and leaves the loaded
        /// library and eSpeak state in place.
        /// </summary>
        public void Dispose() {
            if (!_disposed) {
                _disposed = true;
            }
        }

        private static void InitializeEspeak() {
            // Unlocked fast path once initialization has succeeded; the lock below handles the
            // first call and any threads racing it.
            if (_isInitialized) return;

            lock (_initLock) {
                if (_isInitialized || _initializationAttempted) return;
                // Marked before any checks, so every early return and any caught exception below
                // leaves eSpeak unavailable for the rest of the process.
                _initializationAttempted = true;

                try {
                    var espeakDir = FindEspeakDirectory();
                    if (string.IsNullOrEmpty(espeakDir)) {
                        return;
                    }

                    // FindEspeakDirectory already required both the data folder and the DLL; these
                    // checks repeat that before loading.
                    _espeakDataPath = Path.Combine(espeakDir, "espeak-ng-data");
                    if (!Directory.Exists(_espeakDataPath)) {
                        return;
                    }

                    var dllPath = Path.Combine(espeakDir, "espeak-ng-win-amd64.dll");
                    if (!File.Exists(dllPath)) {
                        return;
                    }

                    // Set DLL directory for proper loading
                    SetDllDirectory(espeakDir);

                    // SetDllDirectory above adds the espeak folder to the Windows DLL search path,
                    // so libraries the eSpeak DLL depends on can be found there when LoadLibrary
                    // maps it.
                    _dllHandle = LoadLibrary(dllPath);
                    if (_dllHandle == IntPtr.Zero) {
                        var error = Marshal.GetLastWin32Error();
                        return;
                    }

                    var pInitialize = GetProcAddress(_dllHandle, "espeak_Initialize");
                    var pSetVoiceByName = GetProcAddress(_dllHandle, "espeak_SetVoiceByName");
                    var pTextToPhonemes = GetProcAddress(_dllHandle, "espeak_TextToPhonemes");

                    // All three exports must exist; if any is missing, the delegates stay null and
                    // TextToPhonemes falls back to returning its input.
                    if (pInitialize == IntPtr.Zero || pSetVoiceByName == IntPtr.Zero || pTextToPhonemes == IntPtr.Zero) {
                        return;
                    }

                    _espeak_Initialize = Marshal.GetDelegateForFunctionPointer<espeak_Initialize_delegate>(pInitialize);
                    _espeak_SetVoiceByName = Marshal.GetDelegateForFunctionPointer<espeak_SetVoiceByName_delegate>(pSetVoiceByName);
                    _espeak_TextToPhonemes = Marshal.GetDelegateForFunctionPointer<espeak_TextToPhonemes_delegate>(pTextToPhonemes);

                    // The data path is given both through this environment variable and as the
                    // path argument below.
                    Environment.SetEnvironmentVariable("ESPEAK_DATA_PATH", _espeakDataPath);

                    // Initializes eSpeak in retrieval mode with a zero buffer length and options;
                    // only a positive return is treated as success.
                    var result = _espeak_Initialize(
                        AUDIO_OUTPUT_RETRIEVAL,
                        0,
                        _espeakDataPath,
                        0
                    );

                    if (result <= 0) {
                        return;
                    }

                    _isInitialized = true;
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Returns the first candidate base folder whose espeak subfolder holds both the DLL and
        /// espeak-ng-data, or null if none does; duplicate candidates, such as a current directory
        /// equal to the base directory, are simply checked again.
        /// </summary>
        private static string FindEspeakDirectory() {
            // Candidate base directories in priority order:
            // 1. AppConfig.AppBaseDirectory
            // 2. Environment.CurrentDirectory
            // 3. AppDomain.CurrentDomain.BaseDirectory
            // 4. Directory of the executing assembly
            var candidates = new List<string>();

            try {
                candidates.Add(Configuration.AppConfig.AppBaseDirectory);
            }
            catch {
                // AppConfig.AppBaseDirectory not available or not set
            }

            try {
                candidates.Add(Environment.CurrentDirectory);
            }
            catch {
                // Environment.CurrentDirectory unavailable
            }

            try {
                candidates.Add(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch {
                // AppDomain.BaseDirectory unavailable
            }

            // Add assembly location as additional fallback
            try {
                // Assembly.Location can be empty, for example when the app is published as a
                // single file, so empty results are not added.
                var assemblyDir = Path.GetDirectoryName(typeof(EspeakPhonemizer).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir)) {
                    candidates.Add(assemblyDir);
                }
            }
            catch {
                // Assembly location unavailable
            }

            // Check each candidate for espeak directory and validate its contents
            foreach (var candidate in candidates) {
                // Empty or null candidates are skipped rather than combined into a relative espeak
                // path.
                if (string.IsNullOrEmpty(candidate))
                    continue;

                var espeakDir = Path.Combine(candidate, "espeak");
                if (Directory.Exists(espeakDir)) {
                    var dllPath = Path.Combine(espeakDir, "espeak-ng-win-amd64.dll");
                    var dataPath = Path.Combine(espeakDir, "espeak-ng-data");

                    if (File.Exists(dllPath) && Directory.Exists(dataPath)) {
                        return espeakDir;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Triggers the one-time initialization on first use, then reports the cached result.
        /// </summary>
        public static bool IsAvailable {
            get {
                if (!_initializationAttempted) {
                    InitializeEspeak();
                }
                return _isInitialized;
            }
        }

        /// <summary>
        /// Safely checks if eSpeak is available without throwing on P/Invoke failures.
        /// </summary>
        /// <param name="isAvailable">True if eSpeak is available, false otherwise</param>
        /// <returns>True if check succeeded, false if P/Invoke failed</returns>
        public static bool TryCheckAvailability(out bool isAvailable) {
            // isAvailable stays false unless IsAvailable completes and reports true; the return
            // value tells a completed check apart from one that threw.
            isAvailable = false;
            try {
                // This will trigger initialization if not already done
                isAvailable = IsAvailable;
                return true; // Check succeeded
            }
            catch {
                return false; // P/Invoke failed, treat as not available
            }
        }

        /// <summary>
        /// Returns IPA when eSpeak is ready and the original text otherwise. Null or empty input,
        /// an uninitialized library, a voice name eSpeak rejects, a null or empty native result and
        /// any exception all give back the input unchanged.
        /// </summary>
        public string TextToPhonemes(string text, string languageCode) {
            if (string.IsNullOrEmpty(text)) return text;

            if (!_isInitialized || _espeak_SetVoiceByName == null || _espeak_TextToPhonemes == null) {
                return text;
            }

            try {
                // Selecting the voice changes eSpeak's global state, so the language chosen here
                // applies to the conversion that follows.
                var result = _espeak_SetVoiceByName(languageCode);
                if (result != 0) {
                    return text;
                }

                // The explicit terminator makes the byte array a C string, and pinning keeps its
                // address fixed while native code reads it; the handle is freed in finally even if
                // the call throws.
                var textBytes = Encoding.UTF8.GetBytes(text + '\0');
                var textHandle = GCHandle.Alloc(textBytes, GCHandleType.Pinned);

                try {
                    var textPtr = textHandle.AddrOfPinnedObject();
                    var sb = new StringBuilder();
                    while (textPtr != IntPtr.Zero) {
                        var phonemePtr = _espeak_TextToPhonemes(ref textPtr, espeakCHARS_UTF8, espeakPHONEMES_IPA);

                        if (phonemePtr != IntPtr.Zero) {
                            // The returned buffer belongs to eSpeak and is copied into a managed
                            // string here; this code does not free it.
                            var phonemes = Marshal.PtrToStringUTF8(phonemePtr);
                            if (!string.IsNullOrEmpty(phonemes)) {
                                if (sb.Length > 0) sb.Append(' ');
                                sb.Append(phonemes);
                            }
                        }
                    }
                    if (sb.Length > 0) {
                        return sb.ToString();
                    }
                }
                finally {
                    textHandle.Free();
                }
            }
            catch (Exception) {
            }

            return text;
        }

        /// <summary>
        /// Each Convert method passes a fixed eSpeak voice name to TextToPhonemes; Chinese uses
        /// cmn, the code for Mandarin.
        /// </summary>
        public string ConvertJapanese(string text) {
            return TextToPhonemes(text, "ja");
        }

        public string ConvertChinese(string text) {
            return TextToPhonemes(text, "cmn");
        }

        public string ConvertFrench(string text) {
            return TextToPhonemes(text, "fr");
        }

        public string ConvertSpanish(string text) {
            return TextToPhonemes(text, "es");
        }

        public string ConvertItalian(string text) {
            return TextToPhonemes(text, "it");
        }

        public string ConvertPortuguese(string text) {
            return TextToPhonemes(text, "pt");
        }

        public string ConvertHindi(string text) {
            return TextToPhonemes(text, "hi");
        }

        /// <summary>
        /// Maps a language to the same eSpeak codes the Convert methods use; English and any
        /// unlisted value give en.
        /// </summary>
        public static string GetEspeakLanguageCode(EnhancedKokoroTtsEngine.VoiceLanguage language) {
            return language switch {
                EnhancedKokoroTtsEngine.VoiceLanguage.Japanese => "ja",
                EnhancedKokoroTtsEngine.VoiceLanguage.Chinese => "cmn",
                EnhancedKokoroTtsEngine.VoiceLanguage.French => "fr",
                EnhancedKokoroTtsEngine.VoiceLanguage.Spanish => "es",
                EnhancedKokoroTtsEngine.VoiceLanguage.Italian => "it",
                EnhancedKokoroTtsEngine.VoiceLanguage.Portuguese => "pt",
                EnhancedKokoroTtsEngine.VoiceLanguage.Hindi => "hi",
                EnhancedKokoroTtsEngine.VoiceLanguage.English => "en",
                _ => "en"
            };
        }
    }
}
