/*
 * Shows the notices of ErrorNotificationService below the transcript panel. The panel shows itself
 * while undismissed notices exist and hides again when the last one is dismissed or all are
 * cleared.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Services;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    /// Interaction logic for NotificationPanel.xaml
    /// </summary>
    public partial class NotificationPanel : UserControl
    {
        private readonly ErrorNotificationService _notificationService = ErrorNotificationService.Instance;

        public NotificationPanel()
        {
            DataContext = _notificationService;
            InitializeComponent();
            _notificationService.PropertyChanged += NotificationService_PropertyChanged;
        }

        private void NotificationService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ErrorNotificationService.HasNotifications))
            {
                Dispatcher.InvokeAsync(() =>
                {
                    Visibility = _notificationService.HasNotifications ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            _notificationService.DismissNotification((sender as FrameworkElement)?.DataContext as NotificationMessage);
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            _notificationService.ClearAll();
        }
    }
}
