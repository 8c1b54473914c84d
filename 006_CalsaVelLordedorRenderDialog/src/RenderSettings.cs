/*
 * Holds everything the dialog needs to start one output: the chosen template, target folder and
 * file name, output options, and derived values for the status bar and list view. Derived
 * properties have no storage of their own. Instead the class listens to its own PropertyChanged
 * and to the shared RenderOptions, and raises notices for whatever depends on the change. These
 * notices chain, so a new file name reaches ResultingFilePath in two steps. Before rendering,
 * Validate is called, then FillRenderArgs writes the settings into RenderArgs and trims what
 * cannot be supported.
 */
using CalsaVel.Lordedor.RenderDialog.Localization;
using CalsaVel.Lordedor.RenderDialog.ValueConverters;
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog {
    public class RenderSettings : INotifyPropertyChanged {
        // Events.

        public event PropertyChangedEventHandler PropertyChanged;

        // Helper methods.

        private void NotifyPropertyChanged([CallerMemberName] String name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // Event handlers.

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args) {
            // Each NotifyPropertyChanged here re-enters this handler. For example, a new
            // RenderTemplateItem raises TargetFileExtension, which in turn raises
            // ResultingFilePath.
            switch (args.PropertyName) {
                case nameof(RenderTemplateItem):
                    NotifyPropertyChanged(nameof(AutoReframeButtonText));
                    NotifyPropertyChanged(nameof(ShowAutoReframeOption));
                    NotifyPropertyChanged(nameof(FileSize));
                    NotifyPropertyChanged(nameof(TargetFileExtension));
                    NotifyPropertyChanged(nameof(CanSetupChannels));
                    break;
                case nameof(TargetDirectory):
                    NotifyPropertyChanged(nameof(DiskSpace));
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;
                case nameof(TargetFileName):
                    NotifyPropertyChanged(nameof(ResultingFileName));
                    break;
                case nameof(ResultingFileName):
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;
                case nameof(TargetFileExtension):
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;
            }
        }

        /// <summary>
        /// RenderOptions is a separate object, so its changes are forwarded here. The loop region
        /// changes the duration used by FileSize, and channel mapping feeds CanSetupChannels.
        /// </summary>
        private void ForwardRenderOptionsPropertyChanged(object sender, PropertyChangedEventArgs args) {
            switch (args.PropertyName) {
                case nameof(RenderOptions.UseLoopRegion):
                    NotifyPropertyChanged(nameof(FileSize));
                    break;
                case nameof(RenderOptions.UseChannelMapping):
                    NotifyPropertyChanged(nameof(CanSetupChannels));
                    break;
            }
        }

        private RenderDialogSettings _dialogSettings;

        public AvailableRenderOptions RenderOptionAvailability { get; set; } = new AvailableRenderOptions();
        private bool _outputFileEnabled = true;

        // Constructor.

        public RenderSettings(ILordedor lordedor, RenderDialogSettings settings) {
            Lordedor = lordedor;
            _dialogSettings = settings;

            // Both subscriptions come before InitializeDefaults, so setting the default folder and
            // file name already raises their dependent notices.
            PropertyChanged += OnPropertyChanged;
            // RenderOptions is read from _dialogSettings, which must be assigned before this line.
            RenderOptions.PropertyChanged += ForwardRenderOptionsPropertyChanged;

            InitializeDefaults();
        }

        private void InitializeDefaults() {
            ResetTargetDirectory();
            ResetTargetFileName();
        }

        public ILordedor Lordedor { get; }

        public IProject Project {
            get { return Lordedor.Project; }
        }

        private IRenderTemplateItem m_renderTemplateItem;
        public IRenderTemplateItem RenderTemplateItem {
            get {
                return m_renderTemplateItem;
            }
            set {
                // Reference comparison; only a different item raises the chain of
                // template-dependent notices.
                if (m_renderTemplateItem != value) {
                    m_renderTemplateItem = value;
                    NotifyPropertyChanged();
                }
            }
        }

        // AI Auto-Reframe

        public bool CanSetupChannels {
            get {
                // False when no template is selected, when the renderer lacks multichannel
                // support, or when channel mapping is off.
                bool? supportsMultichannel = RenderTemplateItem?.Renderer.SupportsMultichannel;
                return (supportsMultichannel ?? false) && RenderOptions.UseChannelMapping;
            }
        }
        public bool ShowAutoReframeOption {
            get {
                if (!RenderOptionAvailability.UseAutoReframe)
                    return false;

                // Hidden in several cases: no template, no PropertyMatch (through the ?? true), a
                // ratio that already matches, or Lordedor.HasAutoReframeFx reporting true.
                return !(RenderTemplateItem?.PropertyMatch?.Ratio ?? true) && !Lordedor.HasAutoReframeFx();
            }
        }

        public string AutoReframeButtonText {
            get {
                AspectRatioStringConverter converter = new AspectRatioStringConverter();
                // The project ratio includes pixel aspect, so its text can differ from plain
                // width:height. A null template ratio is handed to the converter as is.
                AspectRatio projectRatio = new AspectRatio(Project.Video.Width, Project.Video.Height, Project.Video.PixelAspectRatio);

                // display both
                object from = converter.Convert(projectRatio, typeof(string), null, CultureInfo.CurrentUICulture);
                object to = converter.Convert(RenderTemplateItem?.Ratio, typeof(string), null, CultureInfo.CurrentUICulture);
                return string.Format(Localization.RenderOptions.UseAutoReframe, from, to);
            }
        }

        // Target Directory

        private string _targetDirectory;

        public String TargetDirectory {
            get { return _targetDirectory; }
            set {
                // Null becomes empty and trailing slashes are removed, so C:\Out\ is stored as
                // C:\Out and ResultingFilePath adds exactly one separator.
                value = (value ?? "").TrimEnd('\\', '/');
                if (_targetDirectory != value) {
                    _targetDirectory = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public void ResetTargetDirectory() {
            string directory;
            try {
                directory = Project.RenderPath;
            }
            catch (Exception) {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            TargetDirectory = directory;
        }
        public RenderOptions RenderOptions {
            get {
                return _dialogSettings.RenderOptions;
            }
        }

        // Specify File Name

        public bool OutputFileEnabled {
            get { return _outputFileEnabled; }
            set {
                if (_outputFileEnabled != value) {
                    _outputFileEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String DefaultFileName {
            get { return Project.Name; }
        }

        private string _targetFileName;

        public String TargetFileName {
            get { return _targetFileName; }
            set {
                // Every invalid file-name character is removed, so a:b becomes ab. Null or empty
                // is kept, and ResultingFileName then falls back to the project name.
                if (!String.IsNullOrEmpty(value)) {
                    foreach (char c in Path.GetInvalidFileNameChars())
                        value = value.Replace(c.ToString(), String.Empty);
                }

                if (_targetFileName != value) {
                    _targetFileName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String TargetFileExtension {
            // Container is already lowercase without a leading dot; with no template this is just
            // a dot.
            get { return "." + RenderTemplateItem?.Container; }
        }

        public String ResultingFileName {
            get {
                if (!String.IsNullOrEmpty(TargetFileName))
                    return TargetFileName;
                return DefaultFileName;
            }
        }

        public String ResultingFilePath {
            get {
                // Example: folder C:\Out, name clip and container mp4 give C:\Out\clip.mp4.
                return TargetDirectory + "\\" + ResultingFileName + TargetFileExtension;
            }
        }

        public void ResetTargetFileName() {
            TargetFileName = DefaultFileName;
        }

        // Status Bar

        public double DiskSpace {
            get {
                // Any failure while creating DriveInfo or reading its free space yields 0 instead
                // of an exception.
                try {
                    DriveInfo info = new DriveInfo(TargetDirectory);
                    return info.AvailableFreeSpace;
                }
                catch { }
                return 0;
            }
        }

        public double FileSize {
            get {
                // Missing bitrates count as 0, so an audio-only template contributes only its
                // audio rate.
                double bps = (RenderTemplateItem?.Videobps ?? 0) + (RenderTemplateItem?.Audiobps ?? 0);
                // The loop region length is used only when the option is on and a loop region
                // exists; otherwise the whole project length is used.
                double duration = RenderOptions.UseLoopRegion && Lordedor.HasLoopRegion ? Lordedor.LoopRegionLength : Project.Length;
                // Trace: 8,000,000 plus 0 bps over a duration of 10,000 gives 8,000,000 × 10,000 ×
                // 0.001 / 8 = 10,000,000.
                return bps * duration * 0.001 / 8;
            }
        }

        // List View Style

        public int ZoomLevel {
            get {
                return _dialogSettings.ZoomLevel;
            }
            set {
                // Clamped to 0..10, so 15 is stored as 10 and -3 as 0. ListViewStyle is notified
                // too because it is derived from the level.
                value = Math.Max(0, Math.Min(value, 10));
                if (ZoomLevel != value) {
                    _dialogSettings.ZoomLevel = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(ListViewStyle));
                }
            }
        }

        public RenderDialogTemplates.ListViewStyle ListViewStyle {
            // Levels 2 through 10 all map to Thumbnail.
            get => ZoomLevel switch {
                0 => RenderDialogTemplates.ListViewStyle.List,
                1 => RenderDialogTemplates.ListViewStyle.Detail,
                _ => RenderDialogTemplates.ListViewStyle.Thumbnail
            }; 
            set {
                // The early return keeps a larger zoom such as 7 when Thumbnail is chosen again,
                // instead of resetting it to 2.
                if (ListViewStyle == value)
                    return;

                switch (value) {
                    case RenderDialogTemplates.ListViewStyle.List:
                        ZoomLevel = 0;
                        break;
                    case RenderDialogTemplates.ListViewStyle.Detail:
                        ZoomLevel = 1;
                        break;
                    case RenderDialogTemplates.ListViewStyle.Thumbnail:
                        ZoomLevel = 2;
                        break;
                }
            }
        }

        // Validation

        public bool Validate() {
            // Checks run in order, and the first failure shows its dialog and returns false. In
            // demo mode, templates the demo filter excludes are rejected.
            if (Lordedor.IsDemoMode && !UsecaseFilters.FilterForDemo(RenderTemplateItem)) {
                Lordedor.OpenInfoDialog(
                    ErrorDialog.DemoRestriction.Caption,
                    ErrorDialog.DemoRestriction.Message,
                    false,
                    false
                );
                return false;
            }

            // The folder and overwrite checks apply only when an output file is written.
            if (OutputFileEnabled && !Directory.Exists(TargetDirectory)) {
                Lordedor.OpenInfoDialog(
                    ErrorDialog.InvalidFolder.Caption,
                    String.Format(ErrorDialog.InvalidFolder.Message, TargetDirectory),
                    false,
                    false
                );
                return false;
            }

            // Overwriting an existing file is refused only when the confirmation dialog returns
            // false.
            if (
                OutputFileEnabled &&
                File.Exists(ResultingFilePath) &&
                !Lordedor.OpenInfoDialog(
                    ErrorDialog.FileExists.Caption,
                    String.Format(ErrorDialog.FileExists.Message, ResultingFilePath),
                    true,
                    true
                )
            ) {
                return false;
            }

            return true;
        }

        // Fill render args.

        public void FillRenderArgs(RenderArgs renderArgs) {
            // With the output file disabled, OutputFile is not assigned here.
            if (OutputFileEnabled)
                renderArgs.OutputFile = ResultingFilePath;
            // RenderTemplateItem must be set before this call, since it is dereferenced without a
            // null check.
            renderArgs.RenderTemplate = RenderTemplateItem.RenderTemplate;

            renderArgs.WaitForIdle = false;
            renderArgs.ShowOpenButtonsOnComplete = true;
            renderArgs.CancelRender = false;

            // Order matters: options are copied first and AdjustRenderArgs then masks them. In the
            // reverse order, unsupported flags would survive.
            RenderOptions.FillRenderArgs(renderArgs);
            AdjustRenderArgs(renderArgs);
        }

        private void AdjustRenderArgs(RenderArgs renderArgs) {
            // Each &= can only clear a flag. For example, IncludeMarkers ends up false for a
            // renderer without marker support even if the user ticked it.
            renderArgs.UseSelection &= Lordedor.HasLoopRegion;
            renderArgs.UseProjectRotation &= Project.Video.HasOutputRotation;
            renderArgs.UseChannelMapping &= RenderTemplateItem.Renderer.SupportsMultichannel;
            renderArgs.SaveProjectPathLink &= RenderTemplateItem.Renderer.SupportsLinkedProject;
            renderArgs.IncludeMarkers &= RenderTemplateItem.Renderer.SupportsMarkers;
        }

    }
}
