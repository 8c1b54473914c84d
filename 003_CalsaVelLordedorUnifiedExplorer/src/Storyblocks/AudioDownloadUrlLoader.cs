/*
 * Resolves the download URL of one audio item for a chosen format. It fetches all of the item's
 * links once, on first use, and shares that cached request with every later caller.
 */
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.UnifiedExplorer.ExplorerItemImpls;
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class AudioDownloadUrlLoader : IDownloadUrlLoader
    {
        StoryblocksIntegrationConfig _config;
        StoryblocksAudioItem _audioItem;
        private Task _downloadUrlsTask;
        private AudioDownloadResponse _downloadUrls;
        private object _downloadUrlsLock = new object();

        public AudioDownloadUrlLoader(
            StoryblocksIntegrationConfig config,
            StoryblocksAudioItem audioItem)
        {
            _config = config;
            _audioItem = audioItem;
        }

        private Task EnsureInitialized()
        {
            // Guards the lazy start, so concurrent first calls share one request task.
            lock (_downloadUrlsLock)
            {
                if (_downloadUrlsTask == null)
                {
                    _downloadUrlsTask = InitializeDownloadUrls();
                }

                return _downloadUrlsTask;
            }
        }

        private Task InitializeDownloadUrls()
        {
            // An item without an ID sends no request; the map stays null and every lookup returns
            // null.
            if (_audioItem.ID == null)
            {
                return Task.CompletedTask;
            }

            var response = _config.API.ExecuteRequest(new AudioDownload()
            {
                ItemId = _audioItem.ID.Value,
            });

            response.OnError += (error) =>
            {
                lock (_downloadUrlsLock)
                {
                    _downloadUrlsTask = null;
                }
            };

            // Only a successful response stores a map; after an error the cached task is dropped,
            // so the next lookup asks again.
            response.OnSuccess += (downloadResponse) =>
            {
                _downloadUrls = downloadResponse;
            };

            return response.Evaluate();
        }

        public async Task<string> GetDownloadUrl(IDownloadInfo downloadInfo)
        {
            await EnsureInitialized();

            if (_downloadUrls == null)
            {
                return null;
            }

            // Single-level lookup by format key; download info of another type, or an unknown
            // format, gives null.
            if (downloadInfo is AudioDownloadInfo audioDownloadInfo
                && _downloadUrls.TryGetValue(audioDownloadInfo.FormatKey, out var downloadUrl))
            {
                return downloadUrl;
            }

            return null;
        }
    }
}
