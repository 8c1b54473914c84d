/*
 * Turns a chosen download option into a URL string, asynchronously.
 */
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks;

public interface IDownloadUrlLoader
{
    Task<string> GetDownloadUrl(IDownloadInfo downloadInfo);
}
