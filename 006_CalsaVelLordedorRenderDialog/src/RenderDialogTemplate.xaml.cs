/*
 * Code-behind for the render dialog's template panel. It binds its XAML to its own properties and
 * to a RenderSettings object reached through an injected RenderDialogController. Nothing works
 * until InjectController runs: it subscribes to the settings' change events and announces
 * RenderSettings, which starts the first template refresh, the recent-folder entry and the
 * disk-space update. After that, setting changes arrive through RenderSettingsPropertyChanged, and
 * the button and menu handlers write the user's choices back into RenderSettings or hand the work
 * to the controller.
 */
#region Namespaces

using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using CalsaVel.Lordedor.RenderDialog.Localization;
using CalsaVel.Lordedor.RenderDialog.ValueConverters;

#endregion


namespace CalsaVel.Lordedor.RenderDialog
{
    public partial class RenderDialogTemplate : UserControl, INotifyPropertyChanged
    {
        #region Private and Internal fields

        /// <summary>
        /// Null until InjectController runs; every RenderSettings access in this class goes through
        /// it.
        /// </summary>
        private RenderDialogController _controller;

        #endregion

        #region Interactive properties

        // Propagate the render settings disk space and file size
        public double DiskSpace => RenderSettings == null ? 0 : RenderSettings.DiskSpace;

        /// <summary>
        /// Like DiskSpace, this reads 0 until a controller is injected, and both are raised again
        /// when it is.
        /// </summary>
        public double FileSize => RenderSettings == null ? 0 : RenderSettings.FileSize;

        #endregion

        #region Constructors

        /// <summary>
        /// The controller can't be passed in here, so setup is deferred to the RenderSettings
        /// notification that InjectController raises.
        /// </summary>
        public RenderDialogTemplate()
        {
            // Binding against this control lets XAML paths such as RenderSettings.TargetDirectory
            // and ResolutionText resolve through the properties below.
            DataContext = this;

            InitializeComponent();

            // The control listens to its own change events so that announcing RenderSettings also
            // runs the one-time setup in OnPropertyChanged.
            PropertyChanged += OnPropertyChanged;
        }

        #endregion

        #region Bindable NotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Controller and Settings handling

        /// <summary>
        /// The controller must not be null, because its RenderSettings is subscribed to without a
        /// check.
        /// </summary>
        public void InjectController(RenderDialogController controller)
        {
            // Unregister from the settings
            if (_controller != null)
            {
                // Detaches from the previous settings so a replaced controller no longer drives
                // this panel.
                _controller.RenderSettings.PropertyChanged -= RenderSettingsPropertyChanged;
            }

            _controller = controller;

            // Hook up to the render settings change event
            _controller.RenderSettings.PropertyChanged += RenderSettingsPropertyChanged;

            // Raising RenderSettings here reaches OnPropertyChanged, so each injection refreshes
            // the template display and records the current target folder.
            NotifyControllerProperties();
        }

        /// <summary>
        /// Forwards changes on the settings object to this control's bound properties, because the
        /// XAML only binds to computed properties like DiskSpace and ResolutionText through this
        /// control's own notifications.
        /// </summary>
        private void RenderSettingsPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "RenderTemplateItem":
                    // A new template can change which rows are visible and which values are red,
                    // and ResolutionText is computed on each read, so both must be refreshed.
                    RefreshTemplate();
                    NotifyPropertyChanged("ResolutionText");
                    break;

                case "TargetDirectory":
                    // Any folder change, whether typed, browsed, picked from the menu or set to
                    // the project folder, ends up in the recent list this way.
                    AddRecentDirectory(RenderSettings.TargetDirectory);
                    break;

                case "DiskSpace":
                    NotifyPropertyChanged("DiskSpace");
                    break;

                case "FileSize":
                    NotifyPropertyChanged("FileSize");
                    break;
            }
        }

        private void NotifyControllerProperties()
        {
            NotifyPropertyChanged("RecentDirectories");
            NotifyPropertyChanged("RenderSettings");
        }

        // Internal but can't access the RenderSettings here yet inside the constructor
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only the RenderSettings notification does anything here, and
            // NotifyControllerProperties is what raises it.
            if (args.PropertyName == "RenderSettings")
            {
                RefreshTemplate();
                AddRecentDirectory(RenderSettings.TargetDirectory);
                NotifyPropertyChanged("DiskSpace");
                NotifyPropertyChanged("FileSize");
            }
        }

        #endregion

        #region Dialog Settings and Render Settings access

        /// <summary>
        /// Null before injection, so bindings on RenderSettings paths show nothing until the
        /// RenderSettings notification.
        /// </summary>
        public RenderSettings RenderSettings => _controller?.RenderSettings;

        public string ResolutionText
        {
            get
            {
                ResolutionStringConverter resolutionStringConverter = new ResolutionStringConverter();
                // Null template or settings falls back to Resolution.Invalid, which sends the code
                // down the project-resolution branch below.
                Resolution resolution = RenderSettings?.RenderTemplateItem?.Resolution ?? Resolution.Invalid;
                string format = "{0}x{1}";
                // Default to project resolution if the template does not use it
                if (!resolution.IsValid)
                {
                    // With no valid template or project resolution, Resolution.Invalid is passed
                    // on to the converter.
                    resolution = _controller?.ProjectResolution ?? Resolution.Invalid;
                    format = Localization.RenderDialog.ProjectResolutionFormat;
                }
                // The format passed to the converter is "{0}x{1};" for a template resolution, or
                // the localized project format plus ";".
                format += ";";
                return resolutionStringConverter.Convert(resolution, typeof(string), format, CultureInfo.CurrentCulture) as string;
            }
        }


        /// <summary>
        ///     Gets the collection of recent directories.
        ///     Used to render the recent targets menu.
        /// </summary>
        /// <value>The recent directories.</value>
        public ObservableCollection<string> RecentDirectories => _controller?.DialogSettings?.RecentDirectories;

        /// <summary>
        ///     Adds the recent directories.
        /// </summary>
        /// <param name="directory">The directory.</param>
        private void AddRecentDirectory(string directory)
        {
            // double the underscores,
            directory = directory.Replace("_", "__");

            // The doubled form is what gets stored, because a single underscore in a MenuItem
            // header marks an access key and would hide it. For example, D:\my_renders is stored
            // as D:\my__renders, and MenuItem_Click turns it back. The host's
            // MaxNumberOfRecentDirectories is passed as the limit.
            CollectionHelper.AddToLimitedCollection(RecentDirectories, directory, RenderSettings.Lordedor.MaxNumberOfRecentDirectories);
        }

        #endregion

        #region Template Display

        /// <summary>
        /// RenderSettings must already be set. The method collapses everything first, so switching
        /// from a video template to an audio template leaves no stale video row.
        /// </summary>
        public void RefreshTemplate()
        {
            // With no template, the whole panel disappears, including the folder and name rows.
            Visibility = RenderSettings.RenderTemplateItem == null ? Visibility.Collapsed : Visibility.Visible;

            // Hide the property labels by default
            m_NotesLabel.Visibility = Visibility.Collapsed;
            m_VideoLabel.Visibility = Visibility.Collapsed;
            m_AudioLabel.Visibility = Visibility.Collapsed;

            // Hide the property values by default
            m_NotesText.Visibility = Visibility.Collapsed;
            m_VideoText.Visibility = Visibility.Collapsed;
            m_AudioText.Visibility = Visibility.Collapsed;

            // Hide the file and disk size by default
            m_FileSizeLabel.Visibility = Visibility.Collapsed;
            m_FileSize.Visibility = Visibility.Collapsed;

            // Exit early if no template.
            if (RenderSettings.RenderTemplateItem == null)
            {
                return;
            }

            // File size is shown for any template, while disk space is never collapsed here.
            m_FileSizeLabel.Visibility = Visibility.Visible;
            m_FileSize.Visibility = Visibility.Visible;

            // Set the audio and video parameter labels and colors
            if (RenderSettings.RenderTemplateItem.Type == Localization.RenderDialog.VideoTabTitle)
            {
                // The template has audio when it defines channels
                var hasAudio = (RenderSettings.RenderTemplateItem.Channels ?? 0) > 0;

                m_VideoLabel.Visibility = Visibility.Visible;
                m_VideoText.Visibility = Visibility.Visible;

                if (hasAudio)
                {
                    m_AudioLabel.Visibility = Visibility.Visible;
                    m_AudioText.Visibility = Visibility.Visible;
                }

                RefreshVideoTextColors();
                RefreshAudioTextColors();
            }

            // For a template whose Type matches neither tab title, only the notes and file-size
            // rows appear.
            if (RenderSettings.RenderTemplateItem.Type == Localization.RenderDialog.AudioTabTitle)
            {
                m_AudioLabel.Visibility = Visibility.Visible;
                m_AudioText.Visibility = Visibility.Visible;
                RefreshAudioTextColors();
            }

            if (!string.IsNullOrWhiteSpace(RenderSettings.RenderTemplateItem.Notes))
            {
                m_NotesLabel.Visibility = Visibility.Visible;
                m_NotesText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Each run is reset to TextColor before the mismatch check, because its foreground
        /// persists across template changes. A value turns IconRed when its PropertyMatch flag is
        /// false. The codec and bit-rate runs keep their XAML foreground.
        /// </summary>
        private void RefreshAudioTextColors()
        {
            var textColorBrush = (SolidColorBrush)Resources["TextColor"];
            var redIconBrush = (SolidColorBrush)Resources["IconRed"];
            // Parameter match highlight colors
            m_SampleRateRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.SampleRate)
            {
                m_SampleRateRun.Foreground = redIconBrush;
            }

            // Bit depth
            m_AudioBitDepthRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.AudioBitDepth)
            {
                m_AudioBitDepthRun.Foreground = redIconBrush;
            }

            // Channels
            m_ChannelsRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.Channels)
            {
                m_ChannelsRun.Foreground = redIconBrush;
            }
        }

        /// <summary>
        /// Uses the same reset-then-mark pattern as the audio runs. The video bit-rate run is not
        /// recolored.
        /// </summary>
        private void RefreshVideoTextColors()
        {
            var textColorBrush = (SolidColorBrush)Resources["TextColor"];
            var redIconBrush = (SolidColorBrush)Resources["IconRed"];

            // Parameter match highlight colors
            m_ResolutionRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.Resolution)
            {
                m_ResolutionRun.Foreground = redIconBrush;
            }

            // Frame rate
            m_FrameRateRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.FrameRate)
            {
                m_FrameRateRun.Foreground = redIconBrush;
            }

            // Aspect ratio
            m_RatioRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.Ratio)
            {
                m_RatioRun.Foreground = redIconBrush;
            }

            // Field order
            m_FiledOrderRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.FieldOrder)
            {
                m_FiledOrderRun.Foreground = redIconBrush;
            }

            // Pixel aspect
            m_PixelAspectRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.PixelRatio)
            {
                m_PixelAspectRun.Foreground = redIconBrush;
            }

            // Color Depth
            m_ColorDepthRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.ColorDepth)
            {
                m_ColorDepthRun.Foreground = redIconBrush;
            }

            // Color Space
            m_ColorSpaceRun.Foreground = textColorBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.ColorSpace)
            {
                m_ColorSpaceRun.Foreground = redIconBrush;
            }
        }

        #endregion

        #region Dialog Behaviour

        // Path Widget handled here

        private void m_ResetFileName_Click(object sender, RoutedEventArgs e)
        {
            // The text box's TextChanged handler hides this button again once the name equals
            // DefaultFileName.
            RenderSettings.ResetTargetFileName();
        }

        private void m_FileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The comparison is exact and case-sensitive: with a default of Untitled, typing
            // Untitled2 or untitled shows Reset.
            if (m_FileName.Text == RenderSettings.DefaultFileName)
            {
                m_ResetFileName.Visibility = Visibility.Collapsed;
            }
            else
            {
                m_ResetFileName.Visibility = Visibility.Visible;
            }
        }

        private void PickFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.InitialDirectory = RenderSettings.TargetDirectory;
            dialog.FileName = RenderSettings.ResultingFileName + RenderSettings.TargetFileExtension;
            string extension = RenderSettings.TargetFileExtension;
            // For an extension of .mp4, this builds "MP4 files (*.mp4)|*.mp4|All files (*.*)|*.*".
            dialog.Filter = extension.ToUpperInvariant() + " files (*" + extension + ")|*" + extension + "|" + "All files (*.*)|*.*";

            // A null result from ShowDialog counts as a cancel.
            if (dialog.ShowDialog() ?? false)
            {
                // For D:\out\clip.mp4, the directory becomes D:\out and the name becomes clip. The
                // chosen extension is dropped, and TargetFileExtension still decides the suffix.
                RenderSettings.TargetDirectory = Path.GetDirectoryName(dialog.FileName);
                RenderSettings.TargetFileName = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
        }

        private void m_ProjectFolder_Click(object sender, RoutedEventArgs e)
        {
            // A null project location leaves the target folder unchanged.
            if (RenderSettings.Project.Location != null)
            {
                RenderSettings.TargetDirectory = RenderSettings.Project.Location;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This undoes the underscore doubling from AddRecentDirectory, so D:\my__renders
            // becomes D:\my_renders again.
            RenderSettings.TargetDirectory = (sender as MenuItem).Header.ToString().Replace("__", "_");
        }

        // Template items handling
        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Passing the Win32 handle of the hosting window lets the renderer's about box open
            // against it. This requires a selected template.
            RenderSettings.RenderTemplateItem.Renderer.ShowAboutBox(new WindowInteropHelper(Window.GetWindow(this)).Handle);
        }

        private void Customize_Click(object sender, RoutedEventArgs e)
        {
            // The host window is passed so the controller's dialog can be owned by it; the same is
            // done for channel setup below.
            _controller.CustomizeTemplate(Window.GetWindow(this));
        }

        private void Channels_Click(object sender, RoutedEventArgs e)
        {
            _controller.SetupChannels(Window.GetWindow(this));
        }
    }

    #endregion
}
