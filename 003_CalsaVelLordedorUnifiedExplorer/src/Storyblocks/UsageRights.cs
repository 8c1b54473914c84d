/*
 * Lists the usage-rights choices for filtering results: all, commercial or editorial.
 */
namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public enum UsageRights
    {
        All,
        Commercial,
        Editorial,
    }
}
