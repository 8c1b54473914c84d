/*
 * The context menus of disk items. SetupMenu binds the menu to the clicked item and enables what
 * the item allows; each entry runs ExecuteCommand with its tag: Rename asks for the new name,
 * Delete sends the item to the recycle bin, Copy and Cut put it aside for Paste on a folder, and
 * Refresh lists the folder again.
 */
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public abstract class ExplorerContextMenu : ContextMenu, IExplorerItemMenu
    {
        private ExplorerItem _context;

        protected ExplorerContextMenu(params string[] commands)
        {
            foreach (var command in commands)
            {
                var menuItem = new MenuItem { Header = Lordedor.LRZ("UnifiedExplorer.Menu." + command), Tag = command };
                menuItem.Click += (sender, e) => ExecuteCommand(command);
                Items.Add(menuItem);
            }
        }

        public void SetupMenu(ExplorerItem context)
        {
            _context = context;
            foreach (MenuItem menuItem in Items)
            {
                switch ((string)menuItem.Tag)
                {
                    case "Rename": menuItem.IsEnabled = context.Impl.IsRenamable; break;
                    case "Delete": menuItem.IsEnabled = context.Impl.IsDeletable; break;
                    case "Paste": menuItem.IsEnabled = ExplorerActions.ClipboardItem != null; break;
                }
            }
        }

        public void ExecuteCommand(string tagOrCommand)
        {
            if (_context == null)
            {
                return;
            }

            switch (tagOrCommand)
            {
                case "Rename":
                    var name = Microsoft.VisualBasic.Interaction.InputBox(Lordedor.LRZ("UnifiedExplorer.Menu.Rename"), _context.DisplayName, _context.Impl.PathPartName);
                    if (!string.IsNullOrWhiteSpace(name) && name != _context.Impl.PathPartName)
                    {
                        _context.Rename(name);
                    }
                    break;
                case "Delete":
                    _context.Delete();
                    break;
                case "Copy":
                case "Cut":
                    ExplorerActions.ClipboardItem = _context;
                    ExplorerActions.ClipboardIsMove = tagOrCommand == "Cut";
                    break;
                case "Paste":
                    if (ExplorerActions.ClipboardItem != null)
                    {
                        _context.Paste(ExplorerActions.ClipboardItem, ExplorerActions.ClipboardIsMove);
                        if (ExplorerActions.ClipboardIsMove)
                        {
                            ExplorerActions.ClipboardItem = null;
                        }
                    }
                    break;
                case "Refresh":
                    _context.Refresh();
                    break;
            }
        }
    }

    public class FileContextMenu : ExplorerContextMenu
    {
        public FileContextMenu() : base("Rename", "Delete", "Copy", "Cut")
        {
        }
    }

    public class FolderContextMenu : ExplorerContextMenu
    {
        public FolderContextMenu() : base("Rename", "Delete", "Copy", "Cut", "Paste", "Refresh")
        {
        }
    }
}
