/*
 * Lets an item menu bind to its explorer item and run commands.
 */
namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public interface IExplorerItemMenu
    {
        void ExecuteCommand(string tagOrCommand);
        void SetupMenu(ExplorerItem context);
    }
}
