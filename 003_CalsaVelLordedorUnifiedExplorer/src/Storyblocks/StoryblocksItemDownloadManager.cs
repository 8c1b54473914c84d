/*
 * Keeps the list of downloads started for stock items and exposes counts and byte totals as
 * bindable properties. Download gets the link through a per-item URL loader that it reuses. Then,
 * under a lock, it either returns the handler of a matching download already in the list or starts
 * a new one under a free file name. Collection changes adjust the total size and raise count
 * notifications. Each DownloadItem relays its handler's progress, cancel and finish back to the
 * manager. Once every listed download has completed, the next Download or CancelAllDownloads
 * clears the list.
 */
using CalsaVel.Lordedor.UnifiedExplorer.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class StoryblocksItemDownloadManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Every add, remove or clear raises CollectionChanged. That event keeps
        /// TotalDownloadSizeBytes and the count notifications in step, whichever code changes the
        /// list.
        /// </summary>
        public ObservableCollection<DownloadItem> Downloads { get; } = new ObservableCollection<DownloadItem>();

        private StoryblocksIntegrationConfig _config;
        public StoryblocksItemDownloadManager(StoryblocksIntegrationConfig config)
        {
            _config = config;
            Downloads.CollectionChanged += OnDownloadsCollectionChanged;
            // The manager listens to its own event so that a DownloadsCount notification also
            // raises HasDownloads.
            PropertyChanged += ForwardPropertyNotifications;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int DownloadsCount => Downloads.Count;
        public bool HasDownloads => DownloadsCount > 0;
        /// <summary>
        /// This is recounted on every read by scanning the list. It is not cached.
        /// </summary>
        public int FinishedDownloadsCount => Downloads.Count(d => d.DownloadHandler.IsCompleted);


        private long _totalDownloadSizeBytes;

        /// <summary>
        /// Sum of the FileSizeBytes values from the listed items' download infos, not of bytes
        /// actually received. It is changed only by the collection handler. Example: adding items
        /// of 10 and 30 bytes gives 40, removing the 10-byte one leaves 30, and a Clear sets 0.
        /// </summary>
        public long TotalDownloadSizeBytes
        {
            get => _totalDownloadSizeBytes;
            set
            {
                if(_totalDownloadSizeBytes != value)
                {
                    _totalDownloadSizeBytes = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Sums bytes read across every listed handler, including finished ones. This keeps it
        /// comparable with TotalDownloadSizeBytes until the list is cleared.
        /// </summary>
        public long CurrentDownloadSizeBytes => Downloads.Sum(d => d.DownloadHandler.BytesRead);

        private object _downloadInfoLoaderLock = new object();
        /// <summary>
        /// Holds one loader per item ID for the manager's whole lifetime, shared by every download
        /// format of that item.
        /// </summary>
        Dictionary<long, IDownloadUrlLoader> _downloadUrlLoader = new Dictionary<long, IDownloadUrlLoader>();

        /// <summary>
        /// The item must have an ID, because .Value on a null ID throws InvalidOperationException.
        /// The lock makes concurrent requests for the same ID receive the same loader.
        /// </summary>
        private IDownloadUrlLoader RequestDownloadUrlLoader(IStoryblocksItem item)
        {
            lock (_downloadInfoLoaderLock)
            {
                if (!_downloadUrlLoader.TryGetValue(item.ID.Value, out var loader))
                {
                    loader = DownloadUrlLoaderFactory.Create(_config, item);
                    _downloadUrlLoader[item.ID.Value] = loader;
                }
                return loader;
            }
        }

        /// <summary>
        /// With an empty list both counts are 0, so Clear still runs and raises a Reset. Any listed
        /// download that has not completed keeps the whole list in place.
        /// </summary>
        private void CleanupDownloadsIfAllFinished()
        {
            if(FinishedDownloadsCount == DownloadsCount)
            {
                Downloads.Clear();
            }
        }

        /// <summary>
        /// Returns null when the loader yields no URL. The URL is awaited outside the lock, so two
        /// calls for the same item and format may both reach the loader. Only the first to enter
        /// the lock starts a download; the second gets that download's handler. Matches use the
        /// item ID and the download info Title.
        /// </summary>
        public async Task<DownloadHandler> Download(IStoryblocksItem item, IDownloadInfo downloadInfo)
        {
            CleanupDownloadsIfAllFinished();

            var loader = RequestDownloadUrlLoader(item);
            var info = await loader.GetDownloadUrl(downloadInfo);
            var url = info;

            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            lock (Downloads)
            {
                var download = Downloads.FirstOrDefault(download => download.Item.ID == item.ID && download.DownloadInfo.Title == downloadInfo.Title);
                if(download != null)
                {
                    return download.DownloadHandler;
                }

                var filename = _config.FilenameBuilder.GetTargetFilename(item, downloadInfo);
                filename = FileDownloader.GetNextFreeFilename(filename);

                var downloadHandler = _config.FileDownloader.BeginDownload(url, filename);

                download = new DownloadItem(item, downloadInfo, downloadHandler);
                // Adding raises CollectionChanged before the handler is returned. That handler
                // wires the item's events and adds its size to the total.
                Downloads.Add(download);

                return downloadHandler;
            }
        }

        public void CancelAllDownloads()
        {
            // ToList takes a snapshot because each cancellation can remove items from Downloads
            // through the Canceled handler, and changing a collection during a foreach over it
            // throws. Downloads already completed or cancelled are skipped.
            var downloads = Downloads.Where(d => !d.DownloadHandler.IsCompleted && !d.DownloadHandler.IsCanceled).ToList();
            foreach (var download in downloads)
            {
                download.DownloadHandler.CancelDownload();
            }
            CleanupDownloadsIfAllFinished();
        }

        /// <summary>
        /// The first switch keeps the total size in step. Add sums and wires the new items, Remove
        /// subtracts, and Reset zeroes the total because Clear supplies no OldItems. Replace and
        /// Move change nothing here.
        /// </summary>
        private void OnDownloadsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch(e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:

                    var added = 0L;
                    foreach(DownloadItem download in e.NewItems)
                    {
                        ConnectDownloadItem(download);
                        added += download.DownloadInfo.FileSizeBytes;
                    }

                    TotalDownloadSizeBytes += added;
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    var removed = 0L;
                    foreach (DownloadItem download in e.OldItems)
                    {
                        removed += download.DownloadInfo.FileSizeBytes;
                    }

                    TotalDownloadSizeBytes -= removed;
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    TotalDownloadSizeBytes = 0;
                    break;
            }

            switch(e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:

                    // The three values are computed on read, so raising a notification is all that
                    // bindings need.
                    NotifyPropertyChanged(nameof(DownloadsCount));
                    NotifyPropertyChanged(nameof(CurrentDownloadSizeBytes));
                    NotifyPropertyChanged(nameof(FinishedDownloadsCount));
                    break;
            }
        }

        private void ForwardPropertyNotifications(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(DownloadsCount):
                    NotifyPropertyChanged(nameof(HasDownloads));
                    break;
            }
        }

        // Connects callbacks for the Canceled and Finished events
        private void ConnectDownloadItem(DownloadItem downloadItem)
        {
            downloadItem.Canceled += () =>
            {
                Downloads.Remove(downloadItem);
            };

            downloadItem.Finished += () =>
            {
                NotifyPropertyChanged(nameof(FinishedDownloadsCount));
            };

            // Bytes arriving on each handler refresh CurrentDownloadSizeBytes.
            downloadItem.DownloadHandler.PropertyChanged += (s,e) =>
            {
                if(e.PropertyName == nameof(DownloadHandler.BytesRead))
                {
                    NotifyPropertyChanged(nameof(CurrentDownloadSizeBytes));
                }
            };
        }

        /// <summary>
        /// Pairs an item and its chosen format with the handler running the download. Handler
        /// property changes become Progress notifications or Canceled and Finished events. Each
        /// event fires only when its flag has turned true.
        /// </summary>
        public class DownloadItem : INotifyPropertyChanged
        {
            public IStoryblocksItem Item { get; }
            public IDownloadInfo DownloadInfo { get; }
            public DownloadHandler DownloadHandler { get; }

            public DownloadItem(IStoryblocksItem item, IDownloadInfo downloadInfo, DownloadHandler downloadHandler)
            {
                Item = item;
                DownloadInfo = downloadInfo;
                DownloadHandler = downloadHandler;

                DownloadHandler.PropertyChanged += (s, e) =>
                {
                    switch (e.PropertyName)
                    {
                        case nameof(DownloadHandler.BytesRead):
                            NotifyPropertyChanged(nameof(Progress));
                            break;

                        case nameof(DownloadHandler.IsCanceled):
                            if(DownloadHandler.IsCanceled)
                            {
                                Canceled?.Invoke();
                            }
                            break;

                        case nameof(DownloadHandler.IsCompleted):
                            if (DownloadHandler.IsCompleted)
                            {
                                Finished?.Invoke();
                            }
                            break;
                    }
                };
            }

            public event Action Canceled;
            public event Action Finished;

            public string Title => Item.Name;
            /// <summary>
            /// Percentage of bytes read against the expected size, worked out in long arithmetic
            /// before the int cast. For example, 2,500 of 10,000 bytes gives 25. A size of 0 or
            /// less yields 0, which avoids dividing by zero. More bytes than expected gives over
            /// 100.
            /// </summary>
            public int Progress => 
                DownloadInfo.FileSizeBytes > 0 
                ? (int)(DownloadHandler.BytesRead * 100 / DownloadInfo.FileSizeBytes) 
                : 0;


            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
