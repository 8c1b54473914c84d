/*
 * Downloads a URL to a file in the background and reports progress and supports cancellation
 * through the returned DownloadHandler. Data is written to a .download file beside the target and
 * is renamed to the target name only after the copy completes, so a partial download never carries
 * the final name. GetNextFreeFilename is also used by the content move code so that existing files
 * are not overwritten.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class FileDownloader
    {

        /// <summary>
        /// Returns the path unchanged when no file exists there. Otherwise it appends _1, _2 and so
        /// on before the extension until it finds a free name: with take.mp4 and take_1.mp4
        /// present, it gives take_2.mp4.
        /// </summary>
        public static string GetNextFreeFilename(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            string directory = "";
            string filename = "";
            string extension = ""; //including dot
            if (fileInfo.Exists)
            {
                directory = fileInfo.DirectoryName;
                filename = Path.GetFileNameWithoutExtension(filePath);
                extension = fileInfo.Extension;
            }

            int nextNumber = 1;
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(directory, string.Format("{0}_{1}{2}", filename, nextNumber++, extension));
            }

            return filePath;
        }

        public DownloadHandler BeginDownload(string url, string targetFilePath)
        {
            DownloadHandler downloadHandler = new DownloadHandler();
            // Starts the download without awaiting it; the caller follows progress and completion
            // through the handler.
            downloadHandler.DownloadTask = DownloadFileAsync(url, targetFilePath, downloadHandler);
            return downloadHandler;
        }

        async Task DownloadFileAsync(string url, string targetFilePath, DownloadHandler downloadHandler)
        {

            // For a target of clip.mp4, the data goes to clip.mp4.download until the download
            // finishes.
            string tempFilePath = targetFilePath + ".download";

            try
            {
                if (File.Exists(tempFilePath))
                {
                    System.IO.File.Delete(tempFilePath);
                }
            }
            catch (Exception)
            {
                // attempting to delete a temp file that has been accidentally locked is unlikely
                // continuing to downloading again would result in a potential losse of content - so we just stop here and do not attempt further
                // consequent operations or false metadata updates
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

                HttpWebRequest request = HttpWebRequest.CreateHttp(url);
                using (WebResponse httpResponse = await request.GetResponseAsync())
                {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var cancellationToken = downloadHandler.CancellationToken;

                            // Check cancellation here
                            cancellationToken.ThrowIfCancellationRequested();

                            // Copies in 81920-byte chunks and ends with OperationCanceledException
                            // once the handler's token is cancelled.
                            var copyTask = responseStream.CopyToAsync(fileStream, 81920, cancellationToken);

                            try
                            {
                                // Polls every 100 ms and publishes the file position as BytesRead;
                                // a cancel ends the polling early, and the await that follows then
                                // raises the cancellation.
                                while (!copyTask.IsCompleted && !downloadHandler.IsCanceled)
                                {
                                    await Task.Delay(100);

                                    downloadHandler.BytesRead = fileStream.Position;
                                }


                                await copyTask;
                            }
                            catch (OperationCanceledException)
                            {
                                // Handle cancellation if needed
                                fileStream.Dispose();
                                // Disposing the stream first releases its FileShare.None handle;
                                // without that, deleting the partial file here would fail.
                                File.Delete(tempFilePath);
                                return;
                            }
                        }
                    }

                    // this is not exactly thread safe - but we don't expect a race condition on downloads
                    // since we add a (1) to the filename if needed
                    // However, if we run into such a situation and we don't overwrite everything with the one that happened to complete first
                    // but instead check for a collision at the time of download completion
                    if (File.Exists(targetFilePath))
                    {
                        File.Delete(targetFilePath);
                    }

                    // The rename runs only after the using blocks have closed the streams, so the
                    // finished file is not held open.
                    File.Move(tempFilePath, targetFilePath);

                    // Set only after full success; cancellation and errors return without setting
                    // it, so a false IsCompleted covers every outcome that did not finish.
                    downloadHandler.IsCompleted = true;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
