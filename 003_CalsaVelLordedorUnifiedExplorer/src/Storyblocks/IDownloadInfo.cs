/*
 * Describes one downloadable file option by its title and size in bytes.
 */
namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public interface IDownloadInfo
    {
        string Title { get; }
        long FileSizeBytes { get; }
    }
}
