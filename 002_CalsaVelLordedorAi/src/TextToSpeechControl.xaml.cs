/*
 * Builds a text-to-speech panel whose work is delegated to a TtsCmd object, created only when the
 * constructor is told the engine was found, and left null otherwise. The constructor fills the
 * country list, then the voice list for the chosen country, then the localized captions, then
 * wires TtsCmd's playback events. A generate click reads the text, the selected voice's Tag and
 * the three slider values, and awaits synthesis under a CancellationTokenSource that the cancel
 * button shares. A successful run reveals the preview and the import/insert buttons. Playback
 * events arrive through the Dispatcher. Every failure ends in the single orange error panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading;

namespace CalsaVel.Lordedor.Ai
{
    public partial class TextToSpeechControl : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Stays null when ttsFound is false or construction threw; every handler checks it before
        /// use, and Dispose sets it back to null.
        /// </summary>
        private TtsCmd _ttsCmd;
        /// <summary>
        /// Non-null only while a generate call is in flight; the generate handler's finally block
        /// disposes it and clears it, which turns a later cancel click into a no-op.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        public Lordedor Lordedor { get; set; }

        // Cache for voice preview images
        private Dictionary<string, Brush> _voiceImageCache = new Dictionary<string, Brush>();

        /// <summary>
        /// The port is used only to build TtsCmd; the Lordedor reference is kept first so the error
        /// logging below can use it.
        /// </summary>
        public TextToSpeechControl(Lordedor lordedor, bool ttsFound, int port)
        {
            Lordedor = lordedor;
            InitializeComponent();
            
            // Initialize UI
            InitializeCountrySelection();
            // Used only if no country item is selected. Setting SelectedIndex inside
            // InitializeCountrySelection has already raised SelectionChanged, so this call clears
            // and rebuilds the voice list for the same country.
            string initialCountry = "United States";
            var selectedCountry = CountrySelectionComboBox?.SelectedItem as ComboBoxItem;
            if (selectedCountry != null)
            {
                initialCountry = selectedCountry.Content?.ToString() ?? initialCountry;
            }
            InitializeVoiceSelectionForCountry(initialCountry);
            InitializeLocalization();

            try
            {
                if (ttsFound)
                {
                    // If this constructor throws, the error is only logged and _ttsCmd stays null,
                    // so the panel shows the unavailable note only when Generate is pressed.
                    _ttsCmd = new TtsCmd(Lordedor, port);
                    _ttsCmd.PlaybackProgress += OnPlaybackProgress;
                    _ttsCmd.PlaybackCompleted += OnPlaybackCompleted;
                }
                else
                {
                    ShowError(L.RZ("Message.Note.Title"), L.RZ("ErrT2SUnavailable"));
                }
            }
            catch (Exception ex)
            {
                Lordedor?.LogEvent($"TTS: Failed to initialize TtsCmd: {ex.Message}");
            }
        }

        /// <summary>
        /// Each item's Content carries the English Name, and that text is what the voice lookup
        /// receives. The two-letter Code goes into Tag and is not read elsewhere in this class.
        /// </summary>
        private void InitializeCountrySelection()
        {
            if (CountrySelectionComboBox == null) return;
            
            CountrySelectionComboBox.Items.Clear();
            var countries = new[] {
                new { Name = "United States", Code = "US", LocKey = "Country_UnitedStates" },
                new { Name = "United Kingdom", Code = "UK", LocKey = "Country_UnitedKingdom" },
                new { Name = "Japan", Code = "JP", LocKey = "Country_Japan" },
                new { Name = "China", Code = "CN", LocKey = "Country_China" },
                new { Name = "Spain", Code = "ES", LocKey = "Country_Spain" },
                new { Name = "France", Code = "FR", LocKey = "Country_France" },
                new { Name = "Hindi", Code = "HI", LocKey = "Country_Hindi" },
                new { Name = "Italy", Code = "IT", LocKey = "Country_Italy" },
                new { Name = "Brazil", Code = "BR", LocKey = "Country_Brazil" }
            };

            foreach (var country in countries)
            {
                // The display name always ends up as country.Name here, which keeps it equal to
                // the key used by TtsCmd.GetVoicesForCountry.
                string countryDisplayName = "";
                if (string.IsNullOrEmpty(countryDisplayName))
                {
                    countryDisplayName = country.Name;
                }
                
                var item = new ComboBoxItem
                {
                    Content = countryDisplayName,
                    Tag = country.Code
                };
                
                // TryFindResource returns null when no such style is in scope, and the item then
                // keeps its default look.
                var itemStyle = this.TryFindResource("ComboBoxItemStyle") as Style;
                if (itemStyle != null)
                {
                    item.Style = itemStyle;
                }
                
                CountrySelectionComboBox.Items.Add(item);
            }

            // Select first country by default
            if (CountrySelectionComboBox.Items.Count > 0)
            {
                CountrySelectionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Clears and rebuilds the voice list, so changing country always resets the selection to
        /// the first voice. Each voice item's Tag holds voice.Id, which GetSelectedVoiceId later
        /// returns. Its Foreground is the voice's image or fallback brush, so the item text is
        /// painted with that brush.
        /// </summary>
        private void InitializeVoiceSelectionForCountry(string countryName)
        {
            if (VoiceSelectionComboBox == null) return;
            
            VoiceSelectionComboBox.Items.Clear();
            
            // Get voices from TtsCmd for the selected country
            var voices = TtsCmd.GetVoicesForCountry(countryName);
            
            // Populate ComboBox
            if (voices != null && voices.Count > 0)
            {
                foreach (var voice in voices)
                {
                    var voiceBrush = GetVoiceImageBrush(voice.Id);
                    
                    var item = new ComboBoxItem
                    {
                        Content = $"{voice.Name} ({voice.Gender})",
                        Tag = voice.Id,
                        Foreground = voiceBrush
                    };
                    
                    // Apply custom styling that doesn't override foreground
                    var voiceItemStyle = this.TryFindResource("VoiceComboBoxItemStyle") as Style;
                    if (voiceItemStyle != null)
                    {
                        item.Style = voiceItemStyle;
                    }
                    
                    VoiceSelectionComboBox.Items.Add(item);
                }
                
                // Select first voice by default
                VoiceSelectionComboBox.SelectedIndex = 0;
            }
            else
            {
                // No voices available for this country
                var noVoiceItem = new ComboBoxItem
                {
                    Content = "No voices available",
                    Tag = "no_voices",
                    IsEnabled = false,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xA5, 0x00)) // Orange with low opacity
                };
                
                // Apply custom styling that doesn't override foreground
                var noVoiceItemStyle = this.TryFindResource("VoiceComboBoxItemStyle") as Style;
                if (noVoiceItemStyle != null)
                {
                    noVoiceItem.Style = noVoiceItemStyle;
                }
                
                VoiceSelectionComboBox.Items.Add(noVoiceItem);
                // The disabled placeholder is still selected, so GetSelectedVoiceId returns its
                // Tag "no_voices" as the voice for synthesis.
                VoiceSelectionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// InputTextBox gets its prompt through Tag rather than Text, so the character count stays
        /// at zero. An exception stops the remaining assignments and is only logged, leaving later
        /// captions empty.
        /// </summary>
        private void InitializeLocalization()
        {
            try
            {
                InputTextBox.Tag = L.RZ("EnterText");
                CharactersLabel.Content = L.RZ("Characters");
                voiceLabel.Content = L.RZ("Voice");
                AdvancedSettingsExpander.Header = L.RZ("AdvancedSettings");
                speedLabel.Content = L.RZ("Pace");
                pitchLabel.Content = L.RZ("Pitch");
                energyLabel.Content = L.RZ("Energy");
                StartButton.Content = L.RZ("GenerateSpeech");
                CancelButton.Content = L.RZ("CancelGeneration");
                PlayButton.ToolTip = L.RZ("TipPlayPreview");
                ImportButton.Content = L.RZ("AddToProjectMedia");
                AddButton.Content = L.RZ("AddToTimeline");
                AddButton.ToolTip = L.RZ("TipInsert");
                ErrorDismissButton.Content = L.RZ("Dismiss");
                ErrorRetryButton.Content = L.RZ("Retry");
            }
            catch (System.Exception ex)
            {
                Lordedor?.LogEvent($"TTS: Failed to initialize localization: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a cached brush per voice id, building it the first time from an embedded image
        /// or falling back to a translucent magenta brush. An empty id gets a new unfrozen brush
        /// that is not cached.
        /// </summary>
        private Brush GetVoiceImageBrush(string voiceId)
        {
            if (string.IsNullOrEmpty(voiceId))
            {
                return new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#88FF00FF"));
            }

            Brush cachedBrush;
            if (_voiceImageCache.TryGetValue(voiceId, out cachedBrush))
            {
                return cachedBrush;
            }

            Assembly assembly = typeof(TextToSpeechControl).Assembly;
            string resourceName = null;
            Brush brush;

            try
            {
                string[] resourceNames = assembly.GetManifestResourceNames();
                // Matches by suffix, case-insensitively, and takes the first hit. Voice id "x"
                // matches a resource named "Some.Namespace.VoiceImages.x.png" but not one named
                // "Other.x.png".
                resourceName = resourceNames.FirstOrDefault(name =>
                    name.EndsWith(".VoiceImages." + voiceId + ".jpg", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".VoiceImages." + voiceId + ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".VoiceImages." + voiceId + ".png", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                // Resource lookup failed; the fallback brush is used below
            }

            if (resourceName != null)
            {
                try
                {
                    Stream imageStream = assembly.GetManifestResourceStream(resourceName);
                    if (imageStream != null)
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = imageStream;
                        // OnLoad decodes the whole image during EndInit, which is why the stream
                        // can be disposed afterwards. Freeze makes the bitmap immutable so one
                        // instance can be shared by every item.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();

                        var imageBrush = new ImageBrush(bitmap)
                        {
                            Stretch = Stretch.UniformToFill,
                            Opacity = 1.0
                        };
                        if (imageBrush.CanFreeze)
                        {
                            imageBrush.Freeze();
                        }

                        brush = imageBrush;
                        imageStream.Dispose();
                    }
                    else
                    {
                        brush = CreateFallbackBrush();
                    }
                }
                catch (Exception)
                {
                    brush = CreateFallbackBrush();
                }
            }
            else
            {
                brush = CreateFallbackBrush();
            }

            // Failures are cached too, so a voice without an image is looked up only once. The
            // ContainsKey check keeps whichever brush was stored first.
            lock (_voiceImageCache)
            {
                if (!_voiceImageCache.ContainsKey(voiceId))
                {
                    _voiceImageCache[voiceId] = brush;
                }
            }

            return brush;
        }

        /// <summary>
        /// Frozen like the image brushes so it can be cached and shared between items.
        /// </summary>
        private Brush CreateFallbackBrush()
        {
            var fallbackBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#88FF00FF"));
            if (fallbackBrush.CanFreeze)
            {
                fallbackBrush.Freeze();
            }
            return fallbackBrush;
        }


        // Event Handlers

        private async void GenerateSpeechButton_Click(object sender, RoutedEventArgs e)
        {
            // With no engine, the handler reports the same note the constructor shows and leaves
            // the buttons untouched.
            if (_ttsCmd == null)
            {
                ShowError(L.RZ("Message.Note.Title"), L.RZ("ErrT2SUnavailable"));
                return;
            }

            // Clears any earlier message, including the one that triggered a Retry.
            HideError();

            string inputText = InputTextBox.Text;

            // Update UI state
            CancelButton.IsEnabled = true;
            // Unchecking PlayButton raises its Unchecked handler, which stops any preview still
            // playing from the previous result.
            StartButton.IsEnabled = false;
            PlayButton.IsEnabled = false;
            PlayButton.IsChecked = false;

            // Created before the try so CancelButton_Click can reach it while the await below is
            // pending.
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Get voice parameters
                string voice = GetSelectedVoiceId();
                // Slider values are passed straight through; the XAML limits each to 0.5 to 2.0
                // with 1.0 as the default.
                double speed = SpeedSlider.Value;
                double pitch = PitchSlider.Value;
                double energy = EnergySlider.Value;

                // Synthesize speech
                await _ttsCmd.SynthesizeAsync(inputText, voice, speed, pitch, energy, _cancellationTokenSource.Token);

                // Enable result 
                if (_ttsCmd.HasAudioData) 
                {
                    // Code after the await resumes on the UI thread, so controls are updated
                    // directly. The result panels are only revealed when TtsCmd reports audio.
                    DurationLabel.Content = FormatTime(_ttsCmd.AudioDurationSeconds);
                    TimeLabel.Content = "00:00";
                    PositionSlider.Value = 0;
                    
                    PlayButton.IsEnabled = true;
                    ResultPanel.Visibility = Visibility.Visible;
                    ResultButtonsPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    ShowError(L.RZ("Message.Note.Title"), L.RZ("NoAudioData"));
                }
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general Exception catch, because
                // OperationCanceledException derives from Exception and would otherwise be
                // reported as a generation error.
                Lordedor?.LogEvent("Text to Speech: Operation cancelled by user");
                ShowError(L.RZ("Message.Note.Title"), L.RZ("Cancelled"));
            }
            catch (Exception ex)
            {
                Lordedor?.LogEvent($"Text to Speech Error: {ex.Message}");
                ShowError(L.RZ("Message.Note.Title"), $"Error generating speech: {ex.Message}");
            }
            finally
            {
                // Runs on success, failure and cancellation, so the buttons always return to the
                // idle state.
                CancelButton.IsEnabled = false;
                StartButton.IsEnabled = true;
                
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Returns the selected item's Tag as a string, or "am_adam" when nothing is selected, the
        /// selection is not a ComboBoxItem, or its Content is null.
        /// </summary>
        private string GetSelectedVoiceId()
        {
            if (VoiceSelectionComboBox == null || VoiceSelectionComboBox.SelectedItem == null)
                return "am_adam"; // Default fallback
                
            var selectedItem = VoiceSelectionComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Content != null)
            {
                return selectedItem.Tag.ToString();
            }
            
            return "am_adam"; // Default fallback
        }

        /// <summary>
        /// If starting fails, the toggle is unchecked again, which runs PlayButton_Unchecked and
        /// asks TtsCmd to stop.
        /// </summary>
        private void PlayButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_ttsCmd != null && _ttsCmd.HasAudioData)
                {
                    _ttsCmd.StartPlayback();
                }
            }
            catch (Exception ex)
            {
                Lordedor?.LogEvent($"TTS Playback Error: {ex.Message}");
                ShowError(L.RZ("Message.Note.Title"), $"Failed to play audio: {ex.Message}");
                PlayButton.IsChecked = false;
            }
        }

        private void PlayButton_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_ttsCmd != null)
                {
                    _ttsCmd.StopPlayback();
                }
            }
            catch (Exception ex)
            {
                Lordedor?.LogEvent($"TTS Stop Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Acts at most once per generation. Cancel signals the token given to SynthesizeAsync, and
        /// the generate handler's OperationCanceledException branch then shows the "Cancelled"
        /// note.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                Lordedor?.LogEvent("Text to Speech: Cancelling operation...");
                _cancellationTokenSource.Cancel();
                
                // Also stop any playback that might be happening
                try
                {
                    _ttsCmd?.StopPlayback();
                }
                catch (Exception ex)
                {
                    Lordedor?.LogEvent($"TTS: Error stopping playback during cancellation: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The null checks guard against TextChanged firing before every named element is assigned.
        /// The count is Text.Length in UTF-16 units. For example, 2 characters keep Start disabled,
        /// 3 enable it, and 5001 disable it again.
        /// </summary>
        private void InputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (InputTextBox == null || CharacterCountLabel == null || StartButton == null)
                return;
                
            int count = InputTextBox.Text.Length;
            CharacterCountLabel.Content = string.Format("{0} / {1}", count, 5000);
            
            StartButton.IsEnabled = (count > 2) && _cancellationTokenSource == null;
            if (count > 5000)
            {
                StartButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Passes the item's display text, which is the English country name, so the voice list
        /// follows the new country and restarts at its first voice.
        /// </summary>
        private void CountrySelectionComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CountrySelectionComboBox == null || CountrySelectionComboBox.SelectedItem == null)
                return;
            
            var selectedItem = CountrySelectionComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Content != null)
            {
                string countryName = selectedItem.Content.ToString();
                InitializeVoiceSelectionForCountry(countryName);
            }
        }
        
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the thread raising the event waits until the labels
        /// are updated. ProgressPercent is written straight into a ProgressBar whose range is 0 to
        /// 100.
        /// </summary>
        private void OnPlaybackProgress(object sender, PlaybackProgressEventArgs e)
        {
            // Marshal to UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                TimeLabel.Content = FormatTime(e.CurrentSeconds);
                PositionSlider.Value = e.ProgressPercent;
            }));
        }

        private void OnPlaybackCompleted(object sender, EventArgs e)
        {
            // Marshal to UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Unchecking raises PlayButton_Unchecked, which calls StopPlayback after playback
                // has already ended.
                PlayButton.IsChecked = false;
                PositionSlider.Value = 0;
                TimeLabel.Content = "00:00";
            }));
        }

        /// <summary>
        /// Minutes are taken from TotalMinutes, so hours are not split out. For example, 125.7 s
        /// gives "02:05" and 3725 s gives "62:05"; the fractional second is dropped.
        /// </summary>
        private string FormatTime(double seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            return $"{(int)time.TotalMinutes:D2}:{time.Seconds:D2}";
        }

        /// <summary>
        /// There is one error panel, so a new message replaces the previous title and details.
        /// </summary>
        private void ShowError(string title, string details)
        {
            ErrorTitleText.Text = title;
            ErrorDetailsText.Text = details;
            ErrorViewPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Calls the async void handler directly without awaiting it. Only non-empty text is
        /// checked here; the length limits applied in InputTextBox_TextChanged are not.
        /// </summary>
        private void ErrorRetryButton_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Try again
            if (!string.IsNullOrEmpty(InputTextBox.Text))
            {
                GenerateSpeechButton_Click(sender, e);
            }
        }

        private void ErrorDismissButton_Click(object sender, RoutedEventArgs e)
        {
            HideError();
        }

        private void HideError()
        {
            ErrorViewPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Releases all resources held by this control, including the TTS process and event handlers.
        /// </summary>
        public void Dispose()
        {
            // Handlers are removed before disposing so no late playback event reaches this
            // control. Clearing the field makes a second Dispose a no-op, and later clicks take
            // the unavailable path.
            if (_ttsCmd != null)
            {
                _ttsCmd.PlaybackProgress -= OnPlaybackProgress;
                _ttsCmd.PlaybackCompleted -= OnPlaybackCompleted;
                _ttsCmd.Dispose();
                _ttsCmd = null;
            }
        }

        /// <summary>
        /// These buttons only become visible after a generation has produced audio. With no engine,
        /// the click does nothing.
        /// </summary>
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            _ttsCmd?.AddVoiceToProject();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            _ttsCmd?.InsertVoiceToTimeline();
        }

    }
}
