/*
 * Resolves the download URL of one video item for a chosen format and resolution. The first call
 * starts a single API request for all of the item's download links and caches its task, so later
 * and concurrent calls await that same result.
 */
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.UnifiedExplorer.ExplorerItemImpls;
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class VideoDownloadUrlLoader : IDownloadUrlLoader
    {
        StoryblocksIntegrationConfig _config;
        StoryblocksVideoItem _videoItem;
        private Task _downloadUrlsTask;
        private VideoDownloadResponse _downloadUrls;
        private object _downloadUrlsLock = new object();

        public VideoDownloadUrlLoader(
            StoryblocksIntegrationConfig config,
            StoryblocksVideoItem videoItem)
        {
            _config = config;
            _videoItem = videoItem;
        }

        private Task EnsureInitialized()
        {
            // The lock makes the check and the assignment atomic, so two first callers cannot
            // start two requests.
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
            // An item without an ID has nothing to look up; the completed task leaves the URL map
            // empty, so every lookup returns null.
            if (_videoItem.ID == null)
            {
                return Task.CompletedTask;
            }
            var response = _config.API.ExecuteRequest(new VideoDownload()
            {
                ItemId = _videoItem.ID.Value,
            });

            response.OnError += (error) =>
            {
                lock (_downloadUrlsLock)
                {
                    _downloadUrlsTask = null;
                }
            };

            // Stores the response's map for GetDownloadUrl; on error nothing is stored, so that
            // lookup returns null and the next one asks again.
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

            // Two-level lookup: the format key first, then the resolution key within that format;
            // any miss, or download info that is not for video, gives null.
            if (downloadInfo is VideoDownloadInfo videoDownloadInfo
                && _downloadUrls.TryGetValue(videoDownloadInfo.FormatKey, out var formatUrls)
                && formatUrls.TryGetValue(videoDownloadInfo.ResolutionKey, out var downloadUrl))
            {
                return downloadUrl;
            }

            return null;
        }
    }
}
