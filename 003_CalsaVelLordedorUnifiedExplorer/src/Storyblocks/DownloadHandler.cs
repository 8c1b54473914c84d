/*
 * Carries the state of one download between FileDownloader and the UI: the running task, a
 * cancellation source whose token the copy observes, the byte count polled while copying, and a
 * completion flag. Changes to these values are raised through INotifyPropertyChanged, so bound
 * views refresh.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class DownloadHandler : System.ComponentModel.INotifyPropertyChanged
    {
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// FileDownloader sets this to the whole download, which ends after the finished file is
        /// renamed into place.
        /// </summary>
        public Task DownloadTask { get; set ; }

        private bool _isCompleted = false;
        public bool IsCompleted
        {
            get { return _isCompleted; }
            set
            {
                if (_isCompleted !=  value)
                {
                    _isCompleted = value;
                    NotifyPropertyChanged(nameof(IsCompleted));
                }
                
            }
        }

        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        public bool IsCanceled => _cancellationTokenSource.IsCancellationRequested;

        public void CancelDownload()
        {
            // Signals the token shared with the running copy; the notification is raised again on
            // every repeated call.
            _cancellationTokenSource.Cancel();
            NotifyPropertyChanged(nameof(IsCanceled));
        }

        private long _bytesRead = 0;

        public long BytesRead
        {
            get { return _bytesRead; }
            set
            {
                if (_bytesRead != value)
                {
                    _bytesRead = value;
                    NotifyPropertyChanged(nameof(BytesRead));
                }
            }
        }
    }
}
