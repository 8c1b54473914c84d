using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using SoldaRia.Models;
using SoldaRia.Services;
using SoldaRia.Localization;
using Microsoft.Extensions.Logging;

namespace SoldaRia.ViewModels
{
    /// <summary>
    /// MainWindow ViewModel for the SoldaRia WPF application
    /// Implements MVVM pattern with INotifyPropertyChanged for UI data binding
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly ApplicationStateService _stateService;
        private readonly ILogger<MainWindowViewModel>? _logger;
        private bool _disposed = false;
        private string? _currentAudioFilePath;
        private readonly List<WordResult> _realtimeWords;
        private int? _maxSubtitleWidthOverride;
        
        // Properties
        /// <summary>
        /// Gets the current application state
        /// </summary>
        public ApplicationState CurrentState => _stateService.CurrentState;
        
        /// <summary>
        /// Gets the current processing status from the speech service
        /// </summary>
        public ProcessingStatus CurrentProcessingStatus => SpeechService.CurrentStatus;
        
        /// <summary>
        /// Gets the speech-to-text service instance
        /// </summary>
        public SpeechToTextService SpeechService { get; }
        
        /// <summary>
        /// Gets or sets the processing mode (Local or GRPC)
        /// </summary>
        public ProcessingMode ProcessingMode
        {
            get => SpeechService.Mode;
            set => SpeechService.SetProcessingMode(value);
        }
        
        /// <summary>
        /// Gets or sets the GRPC server address
        /// </summary>
        public string GrpcServerAddress
        {
            get => SpeechService.GrpcServerAddress;
            set => SpeechService.GrpcServerAddress = value;
        }
        
        /// <summary>
        /// Gets the list of real-time words received during processing
        /// </summary>
        public IReadOnlyList<WordResult> RealtimeWords => _realtimeWords.AsReadOnly();
        
        // Events
        /// <summary>
        /// Event raised when a property value changes (for data binding)
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Event raised when the application state changes
        /// </summary>
        public event Action<ApplicationState, UIStateConfiguration>? StateChanged;
        
        /// <summary>
        /// Event raised when the processing status changes
        /// </summary>
        public event Action<ProcessingStatus>? ProcessingStatusChanged;
        
        /// <summary>
        /// Event raised when a new word is received during processing
        /// </summary>
        public event Action<WordResult>? WordReceived;

        /// <summary>
        /// Initializes a new instance of the MainWindowViewModel class
        /// </summary>
        public MainWindowViewModel(ApplicationStateService stateService, SpeechToTextService speechService) 
            : this(stateService, speechService, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the MainWindowViewModel class with logger
        /// </summary>
        public MainWindowViewModel(
            ApplicationStateService stateService, 
            SpeechToTextService speechService,
            ILogger<MainWindowViewModel>? logger)
        {
            _stateService = stateService ?? throw new ArgumentNullException(nameof(stateService));
            SpeechService = speechService ?? throw new ArgumentNullException(nameof(speechService));
            _logger = logger;
            _realtimeWords = new List<WordResult>();

            // Subscribe to events
            WireEvents();
        }

        #region Event Wiring and Management
        
        /// <summary>
        /// Wires up event handlers for service events
        /// </summary>
        private void WireEvents()
        {
            // Subscribe to application state service events
            _stateService.StateChanged += OnStateChanged;
            
            // Subscribe to speech service events
            SpeechService.StatusChanged += OnProcessingStatusChanged;
            SpeechService.WordReceived += OnWordReceived;
        }

        /// <summary>
        /// Unwires event handlers to prevent memory leaks
        /// </summary>
        private void UnwireEvents()
        {
            // Unsubscribe from application state service events
            _stateService.StateChanged -= OnStateChanged;
            
            // Unsubscribe from speech service events
            SpeechService.StatusChanged -= OnProcessingStatusChanged;
            SpeechService.WordReceived -= OnWordReceived;
        }
        
        #endregion

        #region State Management Methods
        
        /// <summary>
        /// Sets the application state without a filename
        /// </summary>
        public void SetApplicationState(ApplicationState state)
        {
            _stateService.SetState(state, null);
        }
        
        /// <summary>
        /// Sets the application state with filename
        /// </summary>
        public void SetApplicationState(ApplicationState state, string fileName)
        {
            _stateService.SetState(state, fileName);
        }
        
        #endregion

        #region Processing Operations
        
        /// <summary>
        /// Starts processing an audio file
        /// </summary>
        public async Task StartProcessingAsync(string audioFilePath)
        {
            try
            {
                _logger?.LogInformation("Starting audio processing for file: {FilePath} using mode: {Mode}", 
                    audioFilePath, ProcessingMode);
                
                _currentAudioFilePath = audioFilePath;
                _realtimeWords.Clear();
                
                // Validate the audio file first
                var validationResult = _stateService.ErrorHandlingService.ValidateAudioFile(audioFilePath);
                if (validationResult.ErrorType != ErrorType.None)
                {
                    _logger?.LogWarning("File validation failed: {Message}", validationResult.UserMessage);
                    _stateService.SetErrorState(validationResult);
                    return;
                }
                
                // Clear any validation warnings since validation passed
                _stateService.ClearWarning();
                
                // Set processing state
                _stateService.SetState(ApplicationState.Processing, null);
                
                // Start processing through the speech service
                await SpeechService.StartProcessingAsync(audioFilePath);
            }
            catch (FileNotFoundException ex)
            {
                _logger?.LogError(ex, "File not found during audio processing");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_StartingAudioProcessing", "Starting audio processing"), audioFilePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger?.LogError(ex, "Access denied during audio processing");
                _stateService.ShowWarning(
                    UiText.Get("AccessDeniedProcessingMessage", "Access to the file is denied. Please check file permissions."),
                    ErrorSeverity.Error);
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger?.LogError(ex, "Directory not found during audio processing");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_StartingAudioProcessing", "Starting audio processing"), audioFilePath);
            }
            catch (NotSupportedException ex)
            {
                _logger?.LogError(ex, "File format not supported");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_StartingAudioProcessing", "Starting audio processing"), audioFilePath);
            }
            catch (OutOfMemoryException ex)
            {
                _logger?.LogError(ex, "Insufficient memory for audio processing");
                _stateService.ShowWarning(
                    UiText.Get("InsufficientMemoryProcessingMessage", "Insufficient memory. Try using a smaller AI model."),
                    ErrorSeverity.Error);
            }
            catch (IOException ex)
            {
                _logger?.LogError(ex, "I/O error during audio processing");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_AudioFileAccess", "Audio file access"), audioFilePath);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unexpected error during audio processing");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_ProcessingAudioFile", "Processing audio file"), audioFilePath);
            }
        }
        
        /// <summary>
        /// Cancels the current processing operation
        /// </summary>
        public void CancelProcessing()
        {
            try
            {
                _logger?.LogInformation("Cancelling audio processing");
                
                SpeechService.CancelProcessing();
                SetApplicationState(ApplicationState.FileLoaded, _stateService.CurrentFileName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during processing cancellation");
            }
        }
        
        /// <summary>
        /// Resets the application to its initial state
        /// </summary>
        public void ResetApplication()
        {
            try
            {
                _logger?.LogInformation("Resetting application state");
                
                SpeechService.Reset();
                _realtimeWords.Clear();
                _currentAudioFilePath = null;
                SetApplicationState(ApplicationState.Default);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during application reset");
            }
        }
        
        /// <summary>
        /// Starts translation of the audio file to English
        /// </summary>
        public async Task StartTranslationAsync()
        {
            if (string.IsNullOrEmpty(_currentAudioFilePath))
            {
                _logger?.LogWarning("No audio file available for translation");
                throw new InvalidOperationException(UiText.Get("NoAudioFileForTranslationMessage", "No audio file available for translation"));
            }
            
            bool originalTranslateToEnglish = SpeechService.TranslateToEnglish;
            try
            {
                _logger?.LogInformation("Starting translation for file: {FilePath}", _currentAudioFilePath);
                
                // Set translation mode in speech service
                SpeechService.TranslateToEnglish = true;
                
                SetApplicationState(ApplicationState.Translating);
                
                await SpeechService.StartProcessingAsync(_currentAudioFilePath);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during translation");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_StartingTranslation", "Starting translation"), _currentAudioFilePath);
            }
            finally
            {
                // Restore original translation setting
                SpeechService.TranslateToEnglish = originalTranslateToEnglish;
            }
        }
        
        #endregion

        #region File Operations
        
        /// <summary>
        /// Opens a file dialog to select an audio file
        /// </summary>
        public string? OpenFileDialog()
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = UiText.Get("Dialog_SelectAudioTitle", "Select Audio File"),
                    Filter = UiText.Get("Dialog_AudioFilter", "All Supported Audio|*.wav;*.mp3;*.m4a;*.flac;*.ogg;*.opus|WAV Files|*.wav|MP3 Files|*.mp3|M4A Files|*.m4a|FLAC Files|*.flac|OGG Files|*.ogg|OPUS Files|*.opus|All Files|*.*"),
                    FilterIndex = 1,
                    CheckFileExists = true,
                    CheckPathExists = true
                };
                
                if (openFileDialog.ShowDialog() == true)
                {
                    string filePath = openFileDialog.FileName;
                    _logger?.LogInformation("Audio file selected: {FilePath}", filePath);
                    
                    // Validate and set file state
                    if (_stateService.ValidateAndSetFileState(filePath))
                    {
                        _currentAudioFilePath = filePath;
                        return filePath;
                    }
                    else
                    {
                        _logger?.LogWarning("File validation failed: {FilePath}", filePath);
                        return null;
                    }
                }
                
                return null; // User cancelled
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error opening file dialog");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_OpeningFileDialog", "Opening file dialog"), null);
                return null;
            }
        }
        
        /// <summary>
        /// Saves the transcribed text to a .srt file with proper timing
        /// </summary>
        public bool SaveTranscribedTextAsSrt(string transcribedText)
        {
            try
            {
                // Open save file dialog
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = UiText.Get("Dialog_SaveTranscriptionTitle", "Save Transcription"),
                    Filter = UiText.Get("Dialog_SaveTranscriptionFilter", "SRT Files|*.srt|Text Files|*.txt|All Files|*.*"),
                    FilterIndex = 1,
                    DefaultExt = ".srt",
                    FileName = GetDefaultSaveFileName()
                };
                
                if (saveFileDialog.ShowDialog() == true)
                {
                    var wordsToUse = _realtimeWords != null && _realtimeWords.Count > 0
                        ? (IList<WordResult>)_realtimeWords
                        : (SpeechService != null && SpeechService.ReceivedWords != null && SpeechService.ReceivedWords.Count > 0
                            ? SpeechService.ReceivedWords.ToList()
                            : new List<WordResult>());
                    
                    string srtContent = wordsToUse.Count > 0
                        ? GenerateSrtFromWords(wordsToUse, transcribedText)
                        : GenerateSimpleSrt(transcribedText);
                    
                    File.WriteAllText(saveFileDialog.FileName, srtContent);
                    _logger?.LogInformation("Transcription saved to: {FilePath}", saveFileDialog.FileName);
                    return true;
                }
                
                return false; // User cancelled
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error saving transcription");
                _stateService.HandleError(ex, UiText.Get("ErrorContext_SavingTranscriptionFile", "Saving transcription file"), null);
                return false;
            }
        }
        
        #endregion

        #region Configuration Methods
        
        /// <summary>
        /// Configures the processing mode and server settings
        /// </summary>
        public void ConfigureProcessing(ProcessingMode mode, string? grpcServerAddress = null)
        {
            ProcessingMode = mode;
            
            if (!string.IsNullOrEmpty(grpcServerAddress))
            {
                GrpcServerAddress = grpcServerAddress;
            }
            
            _logger?.LogInformation("Processing mode set to: {Mode}, Server: {Server}", 
                mode, grpcServerAddress ?? "N/A");
        }
        
        /// <summary>
        /// Sets an optional override for the maximum subtitle width used during SRT generation.
        /// </summary>
        public void SetMaxSubtitleWidthOverride(int? width)
        {
            _maxSubtitleWidthOverride = width;
        }
        
        #endregion

        #region Event Handlers
        
        /// <summary>
        /// Handles state changes from the application state service
        /// </summary>
        private void OnStateChanged(ApplicationState state, UIStateConfiguration configuration)
        {
            StateChanged?.Invoke(state, configuration);
            OnPropertyChanged(nameof(CurrentState));
        }
        
        /// <summary>
        /// Handles processing status changes from the speech service
        /// </summary>
        private void OnProcessingStatusChanged(ProcessingStatus status)
        {
            OnPropertyChanged(nameof(CurrentProcessingStatus));
            
            // Update application state based on processing status
            if (status.IsComplete && !status.HasError)
            {
                if (status.IsTranslating)
                {
                    SetApplicationState(ApplicationState.TranslationFinished);
                }
                else
                {
                    SetApplicationState(ApplicationState.Finished);
                }
            }
            else if (status.HasError)
            {
                var errorInfo = new ErrorInfo
                {
                    ErrorType = ErrorType.Unknown,
                    Severity = ErrorSeverity.Error,
                    UserMessage = status.ErrorMessage ?? UiText.Get("ProcessingErrorMessage", "An error occurred during processing"),
                    TechnicalMessage = status.ErrorMessage ?? "Processing error",
                    CanRetry = true
                };
                _stateService.SetErrorState(errorInfo);
            }

            // Raised after the state, so the panel's Translate button stays as the completion shows it
            ProcessingStatusChanged?.Invoke(status);
        }
        
        /// <summary>
        /// Handles new word results from the speech service
        /// </summary>
        private void OnWordReceived(WordResult word)
        {
            _realtimeWords.Add(word);
            WordReceived?.Invoke(word);
            OnPropertyChanged(nameof(RealtimeWords));
            
            _logger?.LogDebug("Word received: {Word} ({StartTime}-{EndTime}, Confidence: {Confidence:P1})",
                word.Word, word.StartTime, word.EndTime, word.Confidence);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Gets a default save filename for transcription export
        /// </summary>
        private string GetDefaultSaveFileName()
        {
            string baseName = !string.IsNullOrEmpty(_currentAudioFilePath)
                ? Path.GetFileNameWithoutExtension(_currentAudioFilePath)
                : "transcription";
            
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string mode = ProcessingMode == ProcessingMode.Grpc ? "grpc" : "local";
            
            return $"{baseName}_{mode}_{timestamp}";
        }
        
        /// <summary>
        /// Generates SRT content from timestamped words using a greedy subtitle-segmentation algorithm
        /// </summary>
        internal string GenerateSrtFromWords(IList<WordResult> words, string transcribedText)
        {
            if (words.Count == 0)
            {
                return GenerateSimpleSrt(transcribedText);
            }
            
            // 1. Get max characters from the override or settings (falling back to a default width)
            int maxChars = _maxSubtitleWidthOverride ?? SoldaRia.Configuration.AppConfig.STT.MaxSubtitleWidth;
            if (maxChars <= 0) maxChars = 35;
            
            var srtContent = new StringBuilder();
            int counter = 1;
            
            // Buffer holds the words for the current subtitle segment
            var buffer = new List<WordResult>();
            int currentLineLength = 0;
            
            // Local helper action to format and write the current buffer to SRT string buffer
            void FlushBuffer()
            {
                if (buffer.Count == 0) return;
                
                var startTime = TimeSpan.FromSeconds(buffer.First().StartTime);
                var endTime = TimeSpan.FromSeconds(buffer.Last().EndTime);
                
                srtContent.AppendLine(counter.ToString());
                srtContent.AppendLine($"{FormatSrtTime(startTime)} --> {FormatSrtTime(endTime)}");
                srtContent.AppendLine(string.Join(" ", buffer.Select(id => id.Word)).Trim());
                srtContent.AppendLine();
                
                counter++;
                buffer.Clear();
                currentLineLength = 0;
            }
            
            // 2. Iterate through words and build segments
            foreach (var wordData in words)
            {
                string word = wordData.Word ?? string.Empty;
                
                // Isolated symbol checks (like a dialogue dash "-")
                string trimmedWord = word.Trim();
                if (buffer.Count > 0 && trimmedWord.Length > 0 && trimmedWord.All(c => char.IsPunctuation(c) || char.IsSymbol(c)))
                {
                    // Append an isolated symbol to the current segment
                    if (buffer.Count > 0)
                    {
                        var lastWord = buffer[^1];
                        lastWord.Word = lastWord.Word + trimmedWord;
                        lastWord.EndTime = wordData.EndTime;
                        buffer[^1] = lastWord;
                        
                        // Since dashes typically mark speaker changes or clauses, force a flush
                        FlushBuffer();
                    }
                    continue;
                }
                
                int wordLen = word.Length;

                if (buffer.Count == 0)
                {
                    buffer.Add(wordData);
                    currentLineLength = wordLen;
                    continue;
                }

                int newLen = currentLineLength + 1 + wordLen; // Word + separator space

                if (newLen <= maxChars)
                {
                    // Word fits within maximum readable column width
                    buffer.Add(wordData);
                    currentLineLength = newLen;
                    
                    // Check for complete sentence termination to aggressively flush the buffer for better breath alignment
                    string trimmed = word.TrimEnd('"', '\'', ')', ']', '»');
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        char last = trimmed[^1];
                        if (last == '.' || last == '!' || last == '?')
                        {
                            FlushBuffer();
                        }
                    }
                }
                else
                {
                    // Word exceeds the soft maximum character width
                    string trimmed = word.TrimEnd('"', '\'', ')', ']', '»');
                    bool endsSentence = !string.IsNullOrEmpty(trimmed) && (trimmed[^1] == '.' || trimmed[^1] == '!' || trimmed[^1] == '?');
                    
                    if (endsSentence && buffer.Count > 0)
                    {
                        // Include this last word cleanly on the current line even if slightly over limits to avoid orphaned punctuation lines
                        buffer.Add(wordData);
                        currentLineLength = newLen;
                        FlushBuffer();
                    }
                    else
                    {
                        // Close the current buffered segment and start a new one with this word
                        FlushBuffer();
                        
                        if (wordLen > maxChars)
                        {
                            // Extra-long word (URL etc.) gets its own line
                            buffer.Add(wordData);
                            FlushBuffer();
                        }
                        else
                        {
                            buffer.Add(wordData);
                            currentLineLength = wordLen;
                            
                            // Flush if it terminates the sentence
                            if (!string.IsNullOrEmpty(trimmed))
                            {
                                char last = trimmed[^1];
                                if (last == '.' || last == '!' || last == '?')
                                {
                                    FlushBuffer();
                                }
                            }
                        }
                    }
                }
            }
            
            // Flush remaining words in buffer
            FlushBuffer();
            
            return srtContent.ToString();
        }
        
        /// <summary>
        /// Generates a simple SRT content when word timing is not available
        /// </summary>
        private string GenerateSimpleSrt(string transcribedText)
        {
            // Create a simple SRT with a default timing (0-60 seconds)
            return $"1\n00:00:00,000 --> 00:01:00,000\n{transcribedText}\n\n";
        }
        
        /// <summary>
        /// Formats a TimeSpan to SRT format (hh:mm:ss,fff)
        /// </summary>
        private string FormatSrtTime(TimeSpan time)
        {
            return $"{time.Hours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}";
        }

        /// <summary>
        /// Called when a property value changes to notify observers
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDisposable Implementation
        
        /// <summary>
        /// Disposes the ViewModel and unwires all event handlers
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                UnwireEvents();
                SpeechService?.Dispose();
                _disposed = true;
                _logger?.LogInformation("MainWindowViewModel disposed");
            }
        }
        
        #endregion
    }
}
