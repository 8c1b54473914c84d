/*
 * Owns a WinForms NotifyIcon that represents the application in the system tray. It swaps the
 * icon, tooltip and balloon text as an ApplicationState changes, and passes icon clicks on through
 * TrayIconClicked. Initialize must run first: until it has created the icon, the update, tooltip,
 * visibility and balloon methods return without doing anything. UpdateStateIcon maps the state to
 * an icon file and loads it through LoadIcon, which tries an embedded resource, then several disk
 * paths, then the stock application icon, and then rewrites the tooltip. Texts come from UiText
 * with English defaults, and Dispose hides and releases the NotifyIcon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SoldaRia.Localization;
using SoldaRia.Models;

namespace SoldaRia.Utilities
{
    /// <summary>
    /// Manages system tray icon functionality with state-based visual feedback
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        private const string APP_NAME = "SoldaRia - Speech to Text";
        /// <summary>
        /// These file names are looked up by LoadIcon, first as the suffix of a manifest resource
        /// name and then on disk. Processing and Translating share one icon, and so do both
        /// finished states.
        /// </summary>
        private const string ICON_DEFAULT = "SoldaRia_Default.ico";
        private const string ICON_PROCESSING = "SoldaRia_Processing.ico";
        private const string ICON_SUCCESS = "SoldaRia_Ready.ico";
        private const string ICON_ERROR = "SoldaRia_Warning.ico";

        /// <summary>
        /// The getter runs on every access, so each tooltip or balloon set later shows whatever
        /// UiText returns at that moment.
        /// </summary>
        private static string AppName => UiText.Get("TrayAppName", APP_NAME);

        /// <summary>
        /// Null until Initialize succeeds and null again after Dispose. Every public member that
        /// touches it checks for null first.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private bool _disposed = false;

        /// <summary>
        /// Current application state affecting icon display
        /// </summary>
        public ApplicationState CurrentState { get; private set; } = ApplicationState.Default;

        /// <summary>
        /// Event raised when tray icon is clicked
        /// </summary>
        public event EventHandler? TrayIconClicked;

        /// <summary>
        /// Initializes the tray icon with specified custom icon or fallback
        /// </summary>
        public void Initialize(string? iconFileName = null)
        {
            try
            {
                string iconFile = string.IsNullOrEmpty(iconFileName) ? ICON_DEFAULT : iconFileName;
                // LoadIcon catches its own exceptions and returns SystemIcons.Application when no
                // file is found, so the outer catch here is reached by failures while building the
                // NotifyIcon or fetching texts.
                Icon icon = LoadIcon(iconFile);
                
                // The initial tooltip is the app name followed by "Ready" on a second line.
                // Visible is switched on only once Click is attached and CurrentState has been
                // reset.
                _notifyIcon = new NotifyIcon
                {
                    BalloonTipText = UiText.Get("TrayMinimizedText", "The application has been minimised. Click the tray icon to show."),
                    BalloonTipTitle = AppName,
                    Text = $"{AppName}\n{UiText.Get("TrayStatusReady", "Ready")}",
                    Icon = icon,
                    Visible = false // Start hidden
                };
                
                _notifyIcon.Click += OnTrayIconClick;
                CurrentState = ApplicationState.Default;
                _notifyIcon.Visible = true;
            }
            catch (Exception ex)
            {
                // Create minimal fallback
                try
                {
                    // The fallback icon uses the stock application icon and a tooltip without a
                    // status line. If this also fails, the InvalidOperationException thrown below
                    // wraps the first exception, not the second one.
                    _notifyIcon = new NotifyIcon
                    {
                        BalloonTipText = UiText.Get("TrayFallbackText", "LORDEDOR Tray App"),
                        BalloonTipTitle = AppName,
                        Text = AppName,
                        Icon = SystemIcons.Application,
                        Visible = true
                    };
                    _notifyIcon.Click += OnTrayIconClick;
                    CurrentState = ApplicationState.Default;
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(UiText.Get("TrayCreateFailed", "Could not create tray icon. System tray may not be available."), ex);
                }
            }
        }

        /// <summary>
        /// Updates tray icon based on application state
        /// </summary>
        /// <param name="state">New application state</param>
        /// <param name="statusText">Optional status text for tooltip</param>
        /// <param name="fileName">Optional filename for tooltip if provided</param>
        public void UpdateStateIcon(ApplicationState state, string? statusText = null, string? fileName = null)
        {
            // Before Initialize or after Dispose the call does nothing, and CurrentState keeps its
            // old value.
            if (_notifyIcon == null) return;

            CurrentState = state;
            
            // Get appropriate icon for state
            string iconFile = GetIconForState(state);
            Icon? oldIcon = _notifyIcon.Icon;
            // LoadIcon creates a new Icon object on every call, even when the state is unchanged,
            // so the previous icon is released below instead of piling up.
            Icon icon = LoadIcon(iconFile);
            _notifyIcon.Icon = icon;
            // SystemIcons.Application is a shared instance and must not be disposed. Because
            // LoadIcon returns that instance whenever an icon file is missing, moving between two
            // states whose icons are both missing keeps it untouched.
            if (oldIcon != null && !ReferenceEquals(oldIcon, icon) && !ReferenceEquals(oldIcon, SystemIcons.Application))
            {
                oldIcon.Dispose();
            }

            // Update tooltip with file info and optional detailed status
            UpdateTooltip(fileName ?? UiText.Get("TrayStatusReady", "Ready"), statusText ?? GetDefaultStatusForState(state));
        }

        /// <summary>
        /// Gets the appropriate icon file name for the given state
        /// </summary>
        private string GetIconForState(ApplicationState state)
        {
            // Default, FileLoaded, ShowAll and any value not listed all map to the default icon.
            return state switch
            {
                ApplicationState.Default => ICON_DEFAULT,
                ApplicationState.FileLoaded => ICON_DEFAULT,
                ApplicationState.Processing => ICON_PROCESSING,
                ApplicationState.Translating => ICON_PROCESSING,
                ApplicationState.Finished => ICON_SUCCESS,
                ApplicationState.TranslationFinished => ICON_SUCCESS,
                ApplicationState.Error => ICON_ERROR,
                ApplicationState.ShowAll => ICON_DEFAULT,
                _ => ICON_DEFAULT
            };
        }

        /// <summary>
        /// Gets default status text for state if no custom text provided
        /// </summary>
        private string GetDefaultStatusForState(ApplicationState state)
        {
            return state switch
            {
                ApplicationState.Default => UiText.Get("TrayStatusReady", "Ready"),
                ApplicationState.FileLoaded => UiText.Get("TrayStatusFileLoaded", "File loaded, ready to process"),
                ApplicationState.Processing => UiText.Get("TrayStatusProcessingAudio", "Processing audio..."),
                ApplicationState.Translating => UiText.Get("TrayStatusTranslating", "Translating..."),
                ApplicationState.Finished => UiText.Get("TrayStatusProcessingCompleted", "Processing completed"),
                ApplicationState.TranslationFinished => UiText.Get("TrayStatusTranslationCompleted", "Translation completed"),
                ApplicationState.Error => UiText.Get("TrayStatusErrorOccurred", "Error occurred"),
                ApplicationState.ShowAll => UiText.Get("TrayStatusDemoMode", "Demonstration mode"),
                _ => UiText.Get("TrayStatusReady", "Ready")
            };
        }

        /// <summary>
        /// Loads icon from assembly resources or file system
        /// </summary>
        private Icon LoadIcon(string iconFileName)
        {
            try
            {
                // First try to load from the current assembly resources
                var assemblyName = "SoldaRia.Icons." + iconFileName;
                // The resource is looked up as "SoldaRia.Icons." plus the file name, which matches
                // how embedded files in an Icons folder are named when the root namespace is
                // SoldaRia.
                var assembly = Assembly.GetExecutingAssembly();
                
                using (var stream = assembly.GetManifestResourceStream(assemblyName))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
                
                // Try to load from file system - multiple locations
                var possiblePaths = new[]
                {
                    Path.Combine("Icons", iconFileName),                    // Current directory
                    Path.Combine("SoldaRia", "Icons", iconFileName),      // Solution subfolder
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icons", iconFileName),  // Framework Icons folder
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoldaRia", "Icons", iconFileName),  // Framework subfolder SoldaRia
                    iconFileName,                                           // Direct in current directory
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iconFileName),  // Framework root
                    Path.Combine(Directory.GetCurrentDirectory(), iconFileName)  // Absolute current
                };
                
                // Paths are checked in order and the first existing file wins. Relative entries
                // resolve against the current working directory, which can differ from
                // AppDomain.BaseDirectory depending on how the process was started.
                foreach (var path in possiblePaths)
                {
                    if (File.Exists(path))
                    {
                        return new Icon(path);
                    }
                }
                
                // If custom icon not found, return system application icon
                return SystemIcons.Application;
            }
            catch (Exception)
            {
                // Any failure, such as an unreadable or malformed icon file, also yields the stock
                // icon, so callers cannot tell a missing icon from a broken one.
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// Sets tray icon visibility
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = visible;
            }
        }

        /// <summary>
        /// Updates tray icon tooltip with current file and status
        /// </summary>
        public void UpdateTooltip(string fileName, string status)
        {
            if (_notifyIcon != null)
            {
                // Windows tray tooltip has a 127 character limit
                string tooltipText = $"{AppName}\n{fileName}\n{status}";
                // For example, a 130-character text is cut to its first 124 characters plus "...",
                // which is exactly 127.
                if (tooltipText.Length > 127)
                {
                    tooltipText = tooltipText.Substring(0, 124) + "...";
                }
                _notifyIcon.Text = tooltipText;
            }
        }

        /// <summary>
        /// Shows balloon tip notification
        /// </summary>
        public void ShowBalloonTip(string title, string text, int timeout = 2000)
        {
            if (_notifyIcon != null)
            {
                // Empty values are replaced because NotifyIcon.ShowBalloonTip rejects an empty
                // BalloonTipText.
                string safeTitle = string.IsNullOrEmpty(title) ? AppName : title;
                string safeText = string.IsNullOrEmpty(text) ? UiText.Get("TrayNotificationFallback", "Notification") : text;
                
                _notifyIcon.BalloonTipTitle = safeTitle;
                _notifyIcon.BalloonTipText = safeText;
                _notifyIcon.ShowBalloonTip(timeout);
            }
        }

        /// <summary>
        /// Shows balloon tip notification for state changes
        /// </summary>
        public void ShowStateNotification(ApplicationState state, string? fileName = null, string? customMessage = null)
        {
            var (title, message) = GetNotificationForState(state, fileName, customMessage);
            
            ShowBalloonTip(title, message, 2000);
        }

        /// <summary>
        /// Gets notification title and message for state change
        /// </summary>
        private (string title, string message) GetNotificationForState(ApplicationState state, string? fileName, string? customMessage)
        {
            // A non-empty custom message overrides the state text entirely, and the title becomes
            // the app name whatever the state is.
            if (!string.IsNullOrEmpty(customMessage))
            {
                return (AppName, customMessage);
            }
            
            // For example, Finished with "talk.wav" gives "Speech-to-text processing finished -
            // talk.wav". Without a file name, the {0} placeholder is filled with an empty string.
            string suffix = !string.IsNullOrEmpty(fileName) ? $" - {fileName}" : string.Empty;
            
            // Default and ShowAll fall to the generic "Application ready" pair, and in that case
            // the file name is ignored.
            return state switch
            {
                ApplicationState.Processing => (UiText.Get("TrayProcessingStartedTitle", "Processing Started"), UiText.Format("TrayAudioAnalysisInProgress", "Audio analysis in progress{0}", suffix)),
                ApplicationState.Translating => (UiText.Get("TrayTranslationStartedTitle", "Translation Started"), UiText.Format("TrayTranslatingToEnglish", "Translating to English{0}", suffix)),
                ApplicationState.Finished => (UiText.Get("TrayAnalysisCompleteTitle", "Analysis Complete"), UiText.Format("TraySpeechToTextFinished", "Speech-to-text processing finished{0}", suffix)),
                ApplicationState.TranslationFinished => (UiText.Get("TrayTranslationCompleteTitle", "Translation Complete"), UiText.Format("TrayTranslationToEnglishFinished", "Translation to English finished{0}", suffix)),
                ApplicationState.Error => (UiText.Get("TrayErrorOccurredTitle", "Error Occurred"), UiText.Format("TrayProcessingError", "An error occurred during processing{0}", suffix)),
                ApplicationState.FileLoaded => (UiText.Get("TrayFileReadyTitle", "File Ready"), UiText.Format("TrayAudioFileReady", "Audio file loaded and ready for processing{0}", suffix)),
                _ => (AppName, UiText.Get("TrayApplicationReady", "Application ready"))
            };
        }

        /// <summary>
        /// Shows default minimize balloon tip
        /// </summary>
        public void ShowMinimizeBalloonTip()
        {
            ShowBalloonTip(AppName, UiText.Get("TrayMinimizedText", "The application has been minimised. Click the tray icon to show."));
        }

        /// <summary>
        /// Handles tray icon click events
        /// </summary>
        private void OnTrayIconClick(object? sender, EventArgs e)
        {
            // Raised again with the manager as sender, so subscribers never handle the NotifyIcon
            // directly.
            TrayIconClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_notifyIcon != null)
                    {
                        // Hidden before disposal so the tray entry is removed before the control
                        // is released.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }
                    // Set only on the disposing path. A call with false changes nothing and leaves
                    // a later Dispose(true) free to clean up.
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Disposes resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
