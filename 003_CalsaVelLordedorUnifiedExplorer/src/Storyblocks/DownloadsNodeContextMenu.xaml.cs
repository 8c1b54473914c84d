/*
 * Context menu whose bindings work against the DownloadsNode behind the clicked explorer item.
 * SetupMenu sets that node as DataContext, which is null when the item is another kind.
 * ExecuteCommand does nothing.
 */
using CalsaVel.Lordedor.UnifiedExplorer;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public partial class DownloadsNodeContextMenu : ContextMenu, IExplorerItemMenu
    {
        public DownloadsNodeContextMenu()
        {
            InitializeComponent();
        }

        public void SetupMenu(ExplorerItem context)
        {
            DataContext = context.Impl as DownloadsNode;
        }

        public void ExecuteCommand(string tagOrCommand)
        {
           
        }
    }
}
