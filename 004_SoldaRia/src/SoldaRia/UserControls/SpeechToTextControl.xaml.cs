using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using SoldaRia.ViewModels;
using SoldaRia.Models;
using SoldaRia.Utilities;

namespace SoldaRia.UserControls
{
    /// <summary>
    /// Enhanced SpeechToTextControl using event-driven architecture with MainWindowViewModel
    /// </summary>
    public partial class SpeechToTextControl : UserControl
    {
        private string? _currentFilePath = null;

        /// <summary>
        /// Makes a file given outside the Open button (the command line's -file) the panel's file
        /// </summary>
        public void SetCurrentFile(string filePath) => _currentFilePath = filePath;

        public SpeechToTextControl()
        {
            InitializeComponent();
        }

        private static string Local(string key, string fallback, params object[] args)
        {
            try
            {
                var rm = Properties.Resources.ResourceManager;
                var str = rm.GetString(key, Properties.Resources.Culture);
                var fmt = string.IsNullOrEmpty(str) ? fallback : str;
                return args != null && args.Length > 0 ? string.Format(fmt, args) : fmt;
            }
            catch { return args != null && args.Length > 0 ? string.Format(fallback, args) : fallback; }
        }

        #region Dependency Properties

        /// <summary>
        /// ViewModel dependency property
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MainWindowViewModel), typeof(SpeechToTextControl),
                new PropertyMetadata(null, OnViewModelChanged));

        /// <summary>
        /// Gets or sets the ViewModel
        /// </summary>
        public MainWindowViewModel? ViewModel
        {
            get => (MainWindowViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Called when ViewModel property changes to setup event subscriptions
        /// </summary>
        private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SpeechToTextControl control)
            {
                control.OnViewModelChanged(e.OldValue as MainWindowViewModel, e.NewValue as MainWindowViewModel);
            }
        }

        /// <summary>
        /// Instance method to handle ViewModel changes and setup event subscriptions
        /// </summary>
        private void OnViewModelChanged(MainWindowViewModel? oldViewModel, MainWindowViewModel? newViewModel)
        {
            // Unsubscribe from old ViewModel events
            if (oldViewModel != null)
            {
                oldViewModel.StateChanged -= OnApplicationStateChanged;
                oldViewModel.ProcessingStatusChanged -= OnProcessingStatusChanged;
            }

            // Subscribe to new ViewModel events
            if (newViewModel != null)
            {
                newViewModel.StateChanged += OnApplicationStateChanged;
                newViewModel.ProcessingStatusChanged += OnProcessingStatusChanged;
            }

            // Set DataContext for binding
            DataContext = newViewModel;
        }
        #endregion

        /// <summary>
        /// Sets the file-related controls visibility and state
        /// </summary>
        private void SetFileControlsState(UIStateConfiguration config)
        {
            FileTextBlock.Text = config.FileText;
            FileTextBlock.IsEnabled = config.FileTextEnabled;
            FileTextBlock.Visibility = Visibility.Visible;

            OpenButton.IsEnabled = config.OpenButtonEnabled;
            OpenButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets the progress and status controls state
        /// </summary>
        private void SetProgressControlsState(UIStateConfiguration config)
        {
            ProcessBar.Visibility = config.ShowProgressBar ? Visibility.Visible : Visibility.Collapsed;
            ProcessBar.Value = config.ProgressValue;
            ProcessBar.IsEnabled = config.ProgressEnabled;

            // Handle warning display
            if (config.ShowWarning)
            {
                ShowError(Local("WarningTitle", "Warning"), config.WarningText, config.ErrorSeverity);
            }
        }

        /// <summary>
        /// Sets the process status controls state
        /// </summary>
        private void SetProcessStatusControlsState(UIStateConfiguration config)
        {
            var visibility = config.ShowProcessStatus ? Visibility.Visible : Visibility.Collapsed;
            ProcessStatus.Visibility = visibility;
            ProcessLabel.Visibility = visibility;
            ProcessStateLabel.Visibility = visibility;

            if (config.ShowProcessStatus && !string.IsNullOrEmpty(config.ProcessStatusText))
            {
                ProcessStateLabel.Content = config.ProcessStatusText;
            }
        }

        /// <summary>
        /// Sets the result controls state
        /// </summary>
        private void SetResultControlsState(UIStateConfiguration config)
        {
            ResultLabel.IsEnabled = config.ResultEnabled;
            SaveButton.IsEnabled = config.SaveButtonEnabled;
            AddWaveMarker.IsEnabled = config.AddWaveMarkerEnabled;
            
            // Control ResultPanel visibility - hidden by default, shown only when transcript has content
            ResultPanel.Visibility = config.ShowResultViewer ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Add wave markers for received words to the audio file
        /// </summary>
        private void AddWaveMarker_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                ShowError(Local("ServiceNotReadyTitle", "Service Not Ready"), Local("ServiceNotReadyGenericMessage", "The application service is not properly initialized. Please restart the application."), ErrorSeverity.Critical);
                return;
            }

            if (string.IsNullOrEmpty(_currentFilePath) || !System.IO.File.Exists(_currentFilePath))
            {
                ShowError(Local("NoFileSelectedTitle", "No File Selected"), Local("NoFileSelectedMessage", "Please select an audio file before adding markers."), ErrorSeverity.Warning);
                return;
            }

            var receivedWords = ViewModel.RealtimeWords;
            if (receivedWords == null || receivedWords.Count == 0)
            {
                ShowError(Local("NoReceivedWordsTitle", "No Words Available"), Local("NoReceivedWordsMessage", "No received words are available from the speech-to-text service."), ErrorSeverity.Info);
                return;
            }

            try
            {
                // Read audio file to get sample rate
                using var audioFileReader = new NAudio.Wave.WaveFileReader(_currentFilePath);
                var sampleRate = audioFileReader.WaveFormat.SampleRate;

                // Convert received words to wave markers
                var waveMarkers = new System.Collections.Generic.List<WaveMarker>();
                for (int i = 0; i < receivedWords.Count; i++)
                {
                    var word = receivedWords[i];
                    if (word == null) continue;
                    var startSeconds = word.StartTime;
                    if (double.IsNaN(startSeconds) || startSeconds < 0) continue;

                    // Convert time in seconds to sample frame offset
                    var sampleFrameOffset = (int)Math.Round(startSeconds * sampleRate);
                    
                    waveMarkers.Add(new WaveMarker
                    {
                        SampleFrameOffset = sampleFrameOffset,
                        Label = word.Word ?? string.Empty
                    });
                }

                if (waveMarkers.Count == 0)
                {
                    ShowError(Local("NoValidMarkersTitle", "No Valid Markers"), Local("NoValidMarkersMessage", "No valid word timings were found to create markers."), ErrorSeverity.Info);
                    return;
                }

                // Create output file path
                var outputFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_currentFilePath) ?? string.Empty, System.IO.Path.GetFileNameWithoutExtension(_currentFilePath) + "_with_Markers.wav");

                // Add markers to the WAV file
                var success = AudioWaveWithMarkers.AddMarkersToWaveWithOutput(_currentFilePath, outputFilePath, waveMarkers);
                
                if (success)
                {
                    ShowError(Local("MarkerAddSuccessTitle", "Markers Added"), Local("MarkerAddSuccessMessage", "Markers successfully added to the WAV file.\n" + outputFilePath), ErrorSeverity.Info);
                }
                if (!success)
                {
                    ShowError(Local("MarkerAddErrorTitle", "Marker Error"), Local("MarkerAddErrorMessage", "Failed to add markers to the WAV file. See logs for details."), ErrorSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                ShowError(Local("MarkerAddExceptionTitle", "Marker Exception"), string.Format(Local("MarkerAddExceptionMessage", "An exception occurred while adding markers: {0}"), ex.Message), ErrorSeverity.Critical);
            }
        }

        /// <summary>
        /// Checks if the specified file is a valid audio file by its extension.
        /// </summary>
        /// <param name="filePath">Full path of the file</param>
        /// <returns>True if valid, otherwise false</returns>
        private bool IsValidAudioFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            string[] validExtensions = { ".wav", ".mp3", ".m4a", ".flac", ".ogg", ".aac" };

            return validExtensions.Contains(extension);
        }

        /// <summary>
        /// Sets the ComboBox item in the ModelComboBox that matches the specified model tag string.
        /// </summary>
        /// <param name="modelTag">The tag string corresponding to the model (e.g., "GgmlType.Base", "GgmlType.Small", "Online").</param>
        public void SetModelByTag(string modelTag)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (this.ModelComboBox != null)
                    {
                        // Find and select the ComboBoxItem that matches the specified tag
                        for (int i = 0; i < ModelComboBox.Items.Count; i++)
                        {
                            if (ModelComboBox.Items[i] is ComboBoxItem item &&
                                item.Tag?.ToString() == modelTag)
                            {
                                // Match found, set selected index
                                this.ModelComboBox.SelectedIndex = i;
                                return;
                            }
                        }
                        // If no match found, do nothing
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Apply UI state configuration from MainWindowViewModel
        /// </summary>
        public void ApplyUIConfiguration(UIStateConfiguration configuration)
        {
            SetFileControlsState(configuration);
            SetProgressControlsState(configuration);
            SetProcessStatusControlsState(configuration);
            SetResultControlsState(configuration);
            SetButtonControlsState(configuration);
        }

        /// <summary>
        /// Sets the button controls state
        /// </summary>
        private void SetButtonControlsState(UIStateConfiguration config)
        {
            StartButton.IsEnabled = config.StartButtonEnabled;
            StartButton.Visibility = config.ShowStartButton ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = config.ShowCancelButton ? Visibility.Visible : Visibility.Collapsed;

            // Control Translate button based on configuration
            TranslateButton.Visibility = config.ShowTranslateButton ? Visibility.Visible : Visibility.Collapsed;
            TranslateButton.IsEnabled = config.TranslateButtonEnabled;
        }

        /// <summary>
        /// Event handler for application state changes from MainWindowViewModel
        /// </summary>
        private void OnApplicationStateChanged(ApplicationState state, UIStateConfiguration configuration)
        {
            Dispatcher.Invoke(() =>
            {
                ApplyUIConfiguration(configuration);
            });
        }

        /// <summary>
        /// Event handler for processing status changes from MainWindowViewModel
        /// </summary>
        private void OnProcessingStatusChanged(ProcessingStatus status)
        {
            Dispatcher.Invoke(() =>
            {
                // Update progress and status
                if (!status.IsComplete && !status.HasError)
                {
                    ProcessBar.Value = status.ProgressPercentage;
                    ProcessStateLabel.Content = status.StatusText;
                }

                // Update transcription result when complete
                if (status.IsComplete && !string.IsNullOrEmpty(status.TranscribedText))
                {
                    // Check if we have translated text, otherwise show original text
                    if (!string.IsNullOrEmpty(status.TranslatedText))
                    {
                        // Use translated text (English) as primary result
                        ResultTextBox.Text = status.TranslatedText;
                        ResultLabel.Content = Local("ResultLabel_Translation", "Translation Result (English)");
                    }
                    else
                    {
                        // Show original transcription if no translation available yet
                        ResultTextBox.Text = status.TranscribedText;
                        if (!string.IsNullOrEmpty(status.DetectedLanguage) && status.DetectedLanguage != "unknown")
                        {
                            var languageName = GetLanguageName(status.DetectedLanguage);
                            ResultLabel.Content = string.Format(Local("ResultLabel_Format", "Speech to Text Result ({0})"), languageName);
                        }
                        else
                        {
                            ResultLabel.Content = Local("ResultLabel_Default", "Speech to Text Result");
                        }
                    }

                    // Set tooltip showing source file and additional info
                    if (!string.IsNullOrEmpty(status.FileName))
                    {
                        string tooltip = string.Format(Local("ResultTooltipFormat", "Speech to text results from: {0}"), status.FileName);

                        // Add language info in tooltip if available
                        if (!string.IsNullOrEmpty(status.DetectedLanguage) && status.DetectedLanguage != "unknown")
                        {
                            tooltip += string.Format(Local("ResultTooltipLangFormat", " (Language: {0})"), GetLanguageName(status.DetectedLanguage));
                        }

                        ResultTextBox.ToolTip = tooltip;
                    }

                    // Show translate button if translation is possible and not already done
                    if (status.CanTranslate && string.IsNullOrEmpty(status.TranslatedText))
                    {
                        TranslateButton.Visibility = Visibility.Visible;
                        TranslateButton.IsEnabled = true;

                        // Update button text with actual language if detected
                        if (!string.IsNullOrEmpty(status.DetectedLanguage) && status.DetectedLanguage != "unknown")
                        {
                            var languageName = GetLanguageName(status.DetectedLanguage);
                            TranslateButton.Content = string.Format(Local("TranslateButton_Format", "Translate {0} → English"), languageName);
                        }
                        else
                        {
                            TranslateButton.Content = Local("TranslateButton", "Translate to English");
                        }
                    }
                    else
                    {
                        TranslateButton.Visibility = Visibility.Collapsed;
                    }
                }
            });
        }

        /// <summary>
        /// Converts language code to human-readable language name
        /// </summary>
        private string GetLanguageName(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
                return Local("UnknownLabel", "Unknown");

            // Handle common two- and three-letter language codes and English language names
            var normalizedCode = languageCode.ToLower().Trim();
            return normalizedCode switch
            {
                "de" or "deu" or "german" => Local("Language_German", "German"),
                "fr" or "fra" or "french" => Local("Language_French", "French"),
                "es" or "spa" or "spanish" => Local("Language_Spanish", "Spanish"),
                "it" or "ita" or "italian" => Local("Language_Italian", "Italian"),
                "pt" or "por" or "portuguese" => Local("Language_Portuguese", "Portuguese"),
                "nl" or "nld" or "dutch" => Local("Language_Dutch", "Dutch"),
                "ru" or "rus" or "russian" => Local("Language_Russian", "Russian"),
                "zh" or "zho" or "chinese" => Local("Language_Chinese", "Chinese"),
                "ja" or "jpn" or "japanese" => Local("Language_Japanese", "Japanese"),
                "ko" or "kor" or "korean" => Local("Language_Korean", "Korean"),
                "ar" or "ara" or "arabic" => Local("Language_Arabic", "Arabic"),
                "hi" or "hin" or "hindi" => Local("Language_Hindi", "Hindi"),
                "en" or "eng" or "english" => Local("Language_English", "English"),
                "auto" => Local("Language_AutoDetected", "Auto-detected"),
                _ => char.ToUpper(normalizedCode[0]) + normalizedCode.Substring(1)
            };
        }

        #region Event Handlers

        /// <summary>
        /// Handles the Open file dialog button click event
        /// </summary>
        private async void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;

            // Use ViewModel's file dialog method, which handles FileSelectionRequest event triggering
            var selectedFilePath = ViewModel.OpenFileDialog();
            if (!string.IsNullOrEmpty(selectedFilePath))
            {
                // Clear previous error state when new file is selected
                DismissError();

                if (!IsValidAudioFile(selectedFilePath))
                {
                    ShowError(Local("InvalidFileFormatTitle", "Invalid File Format"), string.Format(Local("InvalidFileFormatMessage", "The selected file format is not supported. Please select an audio file (.wav, .mp3, .m4a, .flac).\n\nSelected file: {0}"), System.IO.Path.GetFileName(selectedFilePath)), ErrorSeverity.Warning);
                    return;
                }

                // Additional validation for file existence
                if (!System.IO.File.Exists(selectedFilePath))
                {
                    ShowError(Local("FileNotFoundTitle", "File Not Found"), string.Format(Local("FileNotFoundMessage", "The selected file could not be found.\n\nFile path: {0}"), System.IO.Path.GetFileName(selectedFilePath)), ErrorSeverity.Error);
                    return;
                }

                try
                {
                    // Test file access
                    using (var fileStream = System.IO.File.OpenRead(selectedFilePath))
                    {
                        fileStream.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    ShowError(Local("AccessDeniedTitle", "Access Denied"), string.Format(Local("AccessDeniedMessage", "Cannot access the selected file. Please check file permissions.\n\nFile: {0}"), System.IO.Path.GetFileName(selectedFilePath)), ErrorSeverity.Error);
                    return;
                }
                catch (System.IO.IOException ioEx)
                {
                    ShowError(Local("FileAccessErrorTitle", "File Access Error"), string.Format(Local("FileAccessErrorMessage", "Cannot open the selected file: {0}.\n\nFile: {1}"), ioEx.Message, System.IO.Path.GetFileName(selectedFilePath)), ErrorSeverity.Error);
                    return;
                }

                // Save current selected file path
                _currentFilePath = selectedFilePath;
                var fileName = System.IO.Path.GetFileName(selectedFilePath);
                
                // Update ViewModel state, including path verification and name display
                ViewModel.SetApplicationState(ApplicationState.FileLoaded, fileName);
                
                // Clear previous results
                ResultTextBox.Text = string.Empty;
                ResultTextBox.ToolTip = Local("ResultTextBox_Tooltip", "Select a file and click Analyze to see results");
            }
        }

        /// <summary>
        /// Handles the Start analysis button click event
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                ShowError(Local("ServiceNotReadyTitle", "Service Not Ready"), Local("ServiceNotReadyGenericMessage", "The application service is not properly initialized. Please restart the application."), ErrorSeverity.Critical);
                return;
            }

            // Ensure _currentFilePath property used by ViewModel is synchronized
            if (string.IsNullOrEmpty(_currentFilePath))
            {
                ShowError(Local("NoFileSelectedTitle", "No File Selected"), Local("NoFileSelectedMessage", "Please select an audio file before starting the analysis."), ErrorSeverity.Warning);
                return;
            }

            // Clear previous error state when starting new analysis
            DismissError();

            try
            {
                await ViewModel.StartProcessingAsync(_currentFilePath);
            }
            catch (InvalidOperationException invOpEx)
            {
                ShowError(Local("OperationErrorTitle", "Operation Error"), string.Format(Local("OperationErrorMessage", "The speech recognition operation failed: {0}"), invOpEx.Message), ErrorSeverity.Error);
            }
            catch (System.IO.IOException ioEx)
            {
                ShowError(Local("FileAccessErrorTitle", "File Access Error"), string.Format(Local("FileAccessErrorMessage", "Could not access the audio file: {0}. Please check if the file exists and is not in use."), ioEx.Message), ErrorSeverity.Error);
            }
            catch (NotSupportedException notSuppEx)
            {
                ShowError(Local("FormatNotSupportedTitle", "Format Not Supported"), string.Format(Local("FormatNotSupportedMessage", "The selected file format is not supported: {0}. Please use WAV, MP3, M4A, or FLAC files."), notSuppEx.Message), ErrorSeverity.Warning);
            }
            catch (Exception ex)
            {
                ShowError(Local("UnexpectedErrorTitle", "Unexpected Error"), string.Format(Local("UnexpectedErrorMessage", "An unexpected error occurred: {0}. Please try again or restart the application."), ex.Message), ErrorSeverity.Critical);
            }
        }

        /// <summary>
        /// Handles the Cancel button click event
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.CancelProcessing();
        }

        /// <summary>
        /// Handles the Save button click event
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;

            // Get the currently transcribed text
            var transcribedText = ViewModel.CurrentProcessingStatus.TranscribedText;
            
            if (!string.IsNullOrEmpty(transcribedText))
            {
                ViewModel.SaveTranscribedTextAsSrt(transcribedText);
            }
        }

        /// <summary>
        /// Handles the Translate button click event
        /// </summary>
        private async void TranslateButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                ShowError(Local("ServiceNotReadyTitle", "Service Not Ready"), Local("TranslationServiceNotReadyMessage", "Translation service is not available. Please restart the application."), ErrorSeverity.Critical);
                return;
            }

            // Clear previous error state when starting new translation
            DismissError();

            try
            {
                await ViewModel.StartTranslationAsync();
            }
            catch (InvalidOperationException invOpEx)
            {
                ShowError(Local("TranslationErrorTitle", "Translation Error"), string.Format(Local("TranslationErrorMessage", "Translation failed: {0}. Please check your internet connection if using online services."), invOpEx.Message), ErrorSeverity.Error);
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                ShowError(Local("ConnectionErrorTitle", "Connection Error"), string.Format(Local("ConnectionErrorMessage", "Could not connect to translation service: {0}. Please check your internet connection."), httpEx.Message), ErrorSeverity.Warning);
            }
            catch (Exception ex)
            {
                ShowError(Local("TranslationFailedTitle", "Translation Failed"), string.Format(Local("TranslationFailedMessage", "An error occurred during translation: {0}. Please try again."), ex.Message), ErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Handles the Model selection changed event
        /// </summary>
        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = ModelComboBox?.SelectedItem as ComboBoxItem;
            if (selectedItem != null && DescriptionText != null)
            {
                var tag = selectedItem.Tag as string;
                var description = GetModelDescription(tag);
                DescriptionText.Text = description;

                // Update ViewModel's model type setting
                if (ViewModel != null)
                {
                    if (Enum.TryParse<Whisper.net.Ggml.GgmlType>(tag?.Replace("GgmlType.", string.Empty), out var modelType))
                    {
                        ViewModel.SpeechService?.SetModelType(modelType);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the detailed description for the specified model tag
        /// </summary>
        private string GetModelDescription(string? modelTag)
        {
            return modelTag switch
            {
                "GgmlType.Tiny" => Local("ModelDesc_Tiny", "Tiny is an efficient local AI model for fast speech recognition. Best for quick processing with basic accuracy. Model size: ~39MB. Requires no online connection."),
                "GgmlType.Base" => Local("ModelDesc_Base", "Base offers balanced performance between speed and accuracy. Good general-purpose model for most use cases. Model size: ~74MB. Requires no online connection."),
                "GgmlType.Small" => Local("ModelDesc_Small", "Small provides improved accuracy with moderate processing speed. Suitable for higher quality transcription. Model size: ~244MB. Requires no online connection."),
                "GgmlType.Medium" => Local("ModelDesc_Medium", "Medium delivers high accuracy transcription with good performance. Recommended for professional use. Model size: ~769MB. Requires no online connection."),
                "GgmlType.LargeV1" => Local("ModelDesc_LargeV1", "Large v1 offers the best accuracy available with slower processing speed. Ideal for highest quality results. Model size: ~1550MB. Requires no online connection."),
                "GgmlType.LargeV2" => Local("ModelDesc_LargeV2", "Large v2 provides enhanced accuracy and language support compared to v1. Professional quality transcription. Model size: ~1550MB. Requires no online connection."),
                "GgmlType.LargeV3" => Local("ModelDesc_LargeV3", "Large v3 is the latest and most advanced model with superior accuracy and language detection. State-of-the-art performance. Model size: ~1550MB. Requires no online connection."),
                "Online" => Local("ModelDesc_Online", "LORDEDOR HUB uses Microsoft's cloud-based speech recognition service. Requires active internet connection but offers enterprise-grade accuracy and supports more languages."),
                _ => Local("ModelDesc_Default", "Select a model to see its description.")
            };
        }

        /// <summary>
        /// Handles the error retry button click event
        /// </summary>
        private void ErrorRetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Dismiss current error and allow retry
            DismissError();

            // Retry the last action - typically start processing again
            StartButton_Click(sender, e);
        }

        /// <summary>
        /// Handles the error dismiss button click event
        /// </summary>
        private void ErrorDismissButton_Click(object sender, RoutedEventArgs e)
        {
            DismissError();
        }

        /// <summary>
        /// Displays an error message in the error panel
        /// </summary>
        /// <param name="title">Error title</param>
        /// <param name="message">Detailed error message</param>
        /// <param name="severity">Error severity level</param>
        public void ShowError(string title, string message, ErrorSeverity severity = ErrorSeverity.Error)
        {
            ErrorTitleText.Text = title;
            ErrorDetailsText.Text = message;

            // Set error panel colors based on severity
            string backgroundColor, borderColor, foregroundColor;

            switch (severity)
            {
                case ErrorSeverity.Warning:
                    backgroundColor = "#33FFA500"; // Semi-transparent orange
                    borderColor = "#FFFFA500";     // Orange
                    foregroundColor = "#FFFFA500"; // Orange
                    break;
                case ErrorSeverity.Info:
                    backgroundColor = "#330080FF"; // Semi-transparent blue
                    borderColor = "#FF0080FF";     // Blue
                    foregroundColor = "#FF0080FF"; // Blue
                    break;
                case ErrorSeverity.Critical:
                    backgroundColor = "#33FF0000"; // Semi-transparent red
                    borderColor = "#FFFF0000";     // Red
                    foregroundColor = "#FFFF0000"; // Red
                    break;
                default: // Error
                    backgroundColor = "#33FF4444"; // Semi-transparent red
                    borderColor = "#FFFF4444";     // Red
                    foregroundColor = "#FFFF4444"; // Red
                    break;
            }

            // Apply colors using converter
            try
            {
                ErrorPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(backgroundColor));
                ErrorPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColor));
                ErrorTitleText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foregroundColor));
            }
            catch (Exception ex)
            {
                // Keep the current colors if conversion fails
                System.Diagnostics.Debug.WriteLine($"Color conversion failed: {ex.Message}");
            }

            // Make sure the panel is visible and update layout
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorPanel.UpdateLayout();
            this.UpdateLayout();

            // Force parent layout update if needed
            if (ErrorPanel.Parent is FrameworkElement parent)
            {
                parent.UpdateLayout();
            }
        }

        /// <summary>
        /// Hides the error panel
        /// </summary>
        private void DismissError()
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows gRPC connection status in the error panel
        /// </summary>
        /// <param name="title">Status title</param>
        /// <param name="details">Detailed status message</param>
        /// <param name="isError">Whether this is an error (red) or connection status (green)</param>
        public void ShowGrpcStatus(string title, string details, bool isError = false)
        {
            // Ensure we're executing on the UI thread
            Dispatcher.Invoke(() =>
            {
                // Set texts
                ErrorTitleText.Text = title;
                ErrorDetailsText.Text = details;

                // Set colors based on error status
                string backgroundColor = isError ? "#33FF4444" : "#33008000"; // Red or Green semi-transparent
                string borderColor = isError ? "#FFFF4444" : "#FF008000";     // Red or Green
                string foregroundColor = isError ? "#FFFF4444" : "#FF008000"; // Red or Green

                try
                {
                    ErrorPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(backgroundColor));
                    ErrorPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColor));
                    ErrorTitleText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foregroundColor));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Color conversion failed: {ex.Message}");
                }

                // Hide retry button; change dismiss to Close for status-type messages
                ErrorRetryButton.Visibility = Visibility.Collapsed;
                ErrorDismissButton.Content = Local("Close", "Close");

                // Show panel
                ErrorPanel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Hides gRPC connection status and restores the error panel style
        /// </summary>
        public void HideGrpcStatus()
        {
            // Ensure we're executing on the UI thread
            Dispatcher.Invoke(() =>
            {
                ErrorPanel.Visibility = Visibility.Collapsed;

                // Reset to original colors
                ErrorPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#33FF4444"));
                ErrorPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF4444"));
                ErrorTitleText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF4444"));

                // Restore buttons to original state
                ErrorRetryButton.Visibility = Visibility.Visible;
                ErrorDismissButton.Content = Local("Dismiss", "Dismiss");
            });
        }

        #endregion
    }
}
