/*
 * Keeps one process-wide list of info, warning and error notices for the interface to bind to, and
 * also writes each notice to log4net. The Log methods build a NotificationMessage and add it on
 * the WPF dispatcher thread when an application exists, trimming the list to the newest 50. The
 * HasNotifications, HasErrors and HasWarnings flags are recomputed from the list on each read and
 * announced whenever the collection changes. Every public method catches and logs its own
 * failures, so reporting a problem never throws back into the caller.
 */
using log4net;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Services
{
    public class NotificationMessage : INotifyPropertyChanged
    {
        private bool _isDismissed;

        public string Message { get; set; }
        public NotificationSeverity Severity { get; set; }
        public DateTime Timestamp { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// Raises PropertyChanged only on an actual change, so the constructor's false assignment
        /// raises nothing. The service's flags are announced only on collection changes, so setting
        /// this alone does not refresh them.
        /// </summary>
        public bool IsDismissed
        {
            get => _isDismissed;
            set
            {
                if (_isDismissed != value)
                {
                    _isDismissed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDismissed)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public NotificationMessage(string message, NotificationSeverity severity, string details = null)
        {
            Message = message;
            Severity = severity;
            Details = details;
            // Local time, taken when the message is created.
            Timestamp = DateTime.Now;
            IsDismissed = false;
        }
    }

    public class ErrorNotificationService : INotifyPropertyChanged
    {
        /// <summary>
        /// Created lazily by Instance under _lock with a second null check inside, so concurrent
        /// first reads still get a single instance.
        /// </summary>
        private static ErrorNotificationService _instance;
        private static readonly object _lock = new object();
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ErrorNotificationService));

        private ObservableCollection<NotificationMessage> _notifications;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<NotificationMessage> Notifications
        {
            get => _notifications;
            private set
            {
                if (_notifications != value)
                {
                    _notifications = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notifications)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNotifications)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasErrors)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasWarnings)));
                }
            }
        }

        /// <summary>
        /// Computed on each read by scanning the list, and dismissed items count toward none of the
        /// three flags.
        /// </summary>
        public bool HasNotifications => Notifications?.Any(n => !n.IsDismissed) ?? false;
        public bool HasErrors => Notifications?.Any(n => !n.IsDismissed && n.Severity == NotificationSeverity.Error) ?? false;
        public bool HasWarnings => Notifications?.Any(n => !n.IsDismissed && n.Severity == NotificationSeverity.Warning) ?? false;

        /// <summary>
        /// Private, so Instance is the only way to get the service. The handler announces all three
        /// flags again on every add, remove or clear, which is how bindings learn about new
        /// notices.
        /// </summary>
        private ErrorNotificationService()
        {
            Notifications = new ObservableCollection<NotificationMessage>();
            Notifications.CollectionChanged += (s, e) =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNotifications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasErrors)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasWarnings)));
            };
        }

        public static ErrorNotificationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ErrorNotificationService();
                        }
                    }
                }
                return _instance;
            }
        }

        public void LogInfo(string message, string details = null)
        {
            try
            {
                _logger.Info(message);
                if (!string.IsNullOrEmpty(details))
                {
                    _logger.Debug(details);
                }
                AddNotification(message, NotificationSeverity.Info, details);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log info message: {ex.Message}", ex);
            }
        }

        public void LogWarning(string message, string details = null)
        {
            try
            {
                _logger.Warn(message);
                if (!string.IsNullOrEmpty(details))
                {
                    _logger.Debug(details);
                }
                AddNotification(message, NotificationSeverity.Warning, details);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log warning: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// An empty message throws inside the try, so the catch only logs it and no notification is
        /// added. When an exception is given, its type, message and stack trace are appended to the
        /// details. Example: details "Server: h:1" with an IOException "disk full" give "Server:
        /// h:1", a blank line, then "IOException: disk full" and the trace.
        /// </summary>
        public void LogError(string message, Exception exception = null, string details = null)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    throw new ArgumentNullException(nameof(message), "Error message cannot be null or empty");
                }

                if (exception != null)
                {
                    _logger.Error(message, exception);
                }
                else
                {
                    _logger.Error(message);
                }

                string fullDetails = details;
                if (exception != null)
                {
                    fullDetails = string.IsNullOrEmpty(details)
                        ? $"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}"
                        : $"{details}\n\n{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}";
                }

                AddNotification(message, NotificationSeverity.Error, fullDetails);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the add synchronously on the UI thread, because
        /// ObservableCollection change events drive bound controls. The oldest entries at index 0
        /// are removed first, so the list keeps the newest 50. Without an application the item is
        /// added on the calling thread and the list is not trimmed.
        /// </summary>
        private void AddNotification(string message, NotificationSeverity severity, string details = null)
        {
            var notification = new NotificationMessage(message, severity, details);

            // Ensure we're on UI thread
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Notifications.Add(notification);

                    // Limit notification history to prevent memory issues
                    while (Notifications.Count > 50)
                    {
                        Notifications.RemoveAt(0);
                    }
                });
            }
            else
            {
                // Fallback if no application
                Notifications.Add(notification);
            }
        }

        /// <summary>
        /// Marks the message dismissed and also removes it, so the removal raises CollectionChanged
        /// and refreshes the flags; a null argument is ignored.
        /// </summary>
        public void DismissNotification(NotificationMessage notification)
        {
            try
            {
                if (notification != null)
                {
                    notification.IsDismissed = true;
                    Notifications.Remove(notification);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to dismiss notification: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Clears on the UI thread like AddNotification; the collection's reset event still
        /// refreshes the three flags.
        /// </summary>
        public void ClearAll()
        {
            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Notifications.Clear();
                    });
                }
                else
                {
                    Notifications.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to clear notifications: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes items whose IsDismissed was set directly rather than through
        /// DismissNotification. The ToList snapshot is needed because removing items from the
        /// collection while enumerating it would throw.
        /// </summary>
        public void ClearDismissed()
        {
            try
            {
                var dismissed = Notifications.Where(n => n.IsDismissed).ToList();
                foreach (var notification in dismissed)
                {
                    Notifications.Remove(notification);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to clear dismissed notifications: {ex.Message}", ex);
            }
        }
    }
}
