/*
 * Backs the stock-footage panel's WPF parts. The footer binds to itself. Its commands cancel one
 * or all downloads through the configured download manager and move between result pages. The page
 * commands are re-queried whenever the search manager reports a change in page availability, and
 * every download count or byte change re-raises a formatted statistics string. VideoSearchFilter
 * holds the release and usage-rights choices and derives IsDefault from them, while
 * VideoSearchFilterMenu edits one filter and raises FilterChanged once when its submenu closes
 * after any change. A converter renders one download as title and size, and the item menu binds to
 * the item's MediaNode.
 */
#nullable enable
#pragma warning disable CS8618 // Non-nullable variable must contain a non-null value when exiting constructor. Consider declaring as nullable.


using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO.Packaging;
using CalsaVel.Lordedor.LordedorControls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public partial class StoryblocksFooter : UserControl, INotifyPropertyChanged
    {
        private StoryblocksIntegrationConfig _config;
        public StoryblocksFooter(StoryblocksIntegrationConfig config, ISearchManager searchManager) {
            // Must be assigned first, because the DownloadManager property used further down reads
            // through _config on every access.
            _config = config;
            SearchManager = searchManager;

            // The XAML bindings, such as DownloadStatistics and the command properties, resolve
            // against this control because of this assignment.
            this.DataContext = this;

            // Commands are created before InitializeComponent so the XAML bindings find them set;
            // these get-only properties raise no change notification later.
            CancelDownloadCommand = new GenericCommand(param =>
            {
                // The row passes its download item as CommandParameter; any other value becomes
                // null and the cancel does nothing.
                OnCancelDownload(param as StoryblocksItemDownloadManager.DownloadItem);
            });

            CancelAllDownloadsCommand = new GenericCommand(param =>
            {
                OnCancelAllDownloads();
            });

            // The second delegate is the can-execute check, so the page menu items stay disabled
            // while the search manager reports no further page.
            NextPageCommand = new GenericCommand(param =>
            {
                SearchManager.NextPage();
            },
            param =>
            {
                return SearchManager.HasNextPage;
            });

            PreviousPageCommand = new GenericCommand(param =>
            {
                SearchManager.PreviousPage();
            },
            param =>
            {
                return SearchManager.HasPreviousPage;
            });

            // Relays page-availability changes so WPF queries the can-execute delegates again;
            // other property names are ignored.
            SearchManager.PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName) {
                    case nameof(SearchManager.HasNextPage):
                        NextPageCommand.RaiseCanExecuteChanged();
                        break;

                    case nameof(SearchManager.HasPreviousPage):
                        PreviousPageCommand.RaiseCanExecuteChanged();
                        break;
                }
            };

            // Any change to the counters or byte totals refreshes the statistics text through
            // OnDownloadManagerPropertyChanged.
            DownloadManager.PropertyChanged += OnDownloadManagerPropertyChanged;

            this.InitializeComponent();
        }

        public ISearchManager SearchManager { get; }
        public StoryblocksItemDownloadManager DownloadManager { 
            get { 
                return _config.DownloadManager;
            }
        }

        public GenericCommand CancelDownloadCommand { get; }

        public GenericCommand CancelAllDownloadsCommand { get; }

        public GenericCommand NextPageCommand { get; }

        public GenericCommand PreviousPageCommand { get; }

        private void OnCancelDownload(StoryblocksItemDownloadManager.DownloadItem? downloadItem) {
            // A null item, or an item without a handler, makes this a no-op.
            downloadItem?.DownloadHandler?.CancelDownload();
        }

        private void OnCancelAllDownloads() {
            DownloadManager.CancelAllDownloads();
        }

        public string DownloadStatistics {
            get {
                // Returning empty while the total is zero hides the text when nothing is queued,
                // and it keeps the percentage below from dividing by zero.
                if (DownloadManager.TotalDownloadSizeBytes == 0) {
                    return string.Empty;
                }
                var downloadsCount = DownloadManager.DownloadsCount;
                var finishedDownloadsCount = DownloadManager.FinishedDownloadsCount;
                var totalSizeBytes = DownloadManager.TotalDownloadSizeBytes;
                var currentSizeBytes = DownloadManager.CurrentDownloadSizeBytes;
                // Truncates toward zero: 1999 of 2000 bytes gives 199900 / 2000, shown as 99, so
                // 100 appears only once every byte is in.
                var percentage = (int)((currentSizeBytes * 100) / totalSizeBytes);
                
                var fileSizeConverter = new FileSizeStringConverter();
                var total = fileSizeConverter.Convert(totalSizeBytes, typeof(string), null, null) as string;
                var current = fileSizeConverter.Convert(currentSizeBytes, typeof(string), null, null) as string;

                // Format arguments in order are finished count, total count, percentage, current
                // size and total size, matching placeholders {0} to {4}.
                return string.Format(Localization.Storyblocks.DownloadStatistics, 
                    finishedDownloadsCount, downloadsCount, percentage, current, total
                );
            }
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? memberName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only the four inputs of DownloadStatistics trigger a refresh; the text itself is
        /// recomputed on each read and never stored.
        /// </summary>
        private void OnDownloadManagerPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
                case nameof(DownloadManager.DownloadsCount):
                case nameof(DownloadManager.FinishedDownloadsCount):
                case nameof(DownloadManager.TotalDownloadSizeBytes):
                case nameof(DownloadManager.CurrentDownloadSizeBytes):
                    NotifyPropertyChanged(nameof(DownloadStatistics));
                    break;
            }
        }
    }  

    public partial class StoryblocksItemContextMenu : ContextMenu, IExplorerItemMenu
    {
        public StoryblocksItemContextMenu() {
            InitializeComponent();
        }

        public void ExecuteCommand(string tagOrCommand)
        {
            
        }

        public void SetupMenu(ExplorerItem context)
        {
            // If the context's Impl is not a MediaNode, the DataContext becomes null and the
            // menu's MediaId binding yields nothing.
            this.DataContext = context.Impl as MediaNode;
        }
    }

    public partial class StoryblocksResourceDictionary : ResourceDictionary
    {
        public StoryblocksResourceDictionary() {
            InitializeComponent();
        }
    }

    [ValueConversion(typeof(IDownloadInfo), typeof(string))]
    public class DownloadInfoStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-IDownloadInfo input renders as an empty string; otherwise the result is
            // the title, a dash and the formatted size, using the binding culture.
            var info = value as IDownloadInfo;
            if (info != null) { 
                var fileSizeConverter = new FileSizeStringConverter();
                var fileSize = fileSizeConverter.Convert(info.FileSizeBytes, typeof(string), null, culture) as string;
                return string.Format(culture, "{0} - {1}", info.Title, fileSize);
            }
            return string.Empty;
        }

        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class VideoSearchFilter : INotifyPropertyChanged
    {
        private bool _modelReleased = false;
        private bool _propertyReleased = false;
        private UsageRights _usageRights;
        public VideoSearchFilter() {
            // Listening to its own event turns every change of the three filter values into an
            // IsDefault notification, so the setters need no extra calls.
            PropertyChanged += ForwardPropertyChanged;
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetAndNotifyProptery<T>(ref T prop, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Setting an equal value raises nothing, so re-selecting the current choice does not
            // mark VideoSearchFilterMenu dirty.
            if (!EqualityComparer<T>.Default.Equals(prop, value))
            {
                prop = value;
                NotifyPropertyChanged(propertyName);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void ForwardPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ModelReleased):
                case nameof(PropertyReleased):
                case nameof(UsageRights):
                    // IsDefault is not among the cases, so raising it here re-enters this handler
                    // once and stops there.
                    NotifyPropertyChanged(nameof(IsDefault));
                    break;
            }
        }

        /// <summary>
        /// True only with both release flags off and usage rights at All; turning ModelReleased on,
        /// for example, makes it false.
        /// </summary>
        public bool IsDefault => !ModelReleased && !PropertyReleased &&
            UsageRights == UsageRights.All;

        public bool ModelReleased 
        {
            get => _modelReleased;
            set => SetAndNotifyProptery(ref _modelReleased, value);
        }

        public bool PropertyReleased
        {
            get => _propertyReleased;
            set => SetAndNotifyProptery(ref _propertyReleased, value);
        }

        public UsageRights UsageRights
        {
            get => _usageRights;
            set => SetAndNotifyProptery(ref _usageRights, value);
        }
    }

    public partial class VideoSearchFilterMenu : Menu
    {
        public VideoSearchFilterMenu() {
            // Set before InitializeComponent so the Filter bindings resolve against this menu;
            // Filter already exists because its initializer runs before this body.
            DataContext = this;

            InitializeComponent();

            // Any property change, including the derived IsDefault notice, marks the filter dirty;
            // nothing is reported until the submenu closes.
            Filter.PropertyChanged += (s, e) =>
            {
                _isDirty = true;
            };
        }

        private bool _isDirty = false;

        public VideoSearchFilter Filter { get; } = new VideoSearchFilter();

        private void FilterMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Fires once per close however many toggles happened, and also when a value was
            // changed and then changed back, since only a flag is kept.
            if (_isDirty)
            {
                FilterChanged?.Invoke();
                // Cleared so that closing the menu again without changes fires nothing.
                _isDirty = false;
            }
        }

        /// <summary>
        /// An entry of the usage-rights list sets its value as the filter's.
        /// </summary>
        private void UsageRights_Click(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is UsageRights usageRights)
            {
                Filter.UsageRights = usageRights;
            }
        }

        public event Action? FilterChanged;
    }
}
