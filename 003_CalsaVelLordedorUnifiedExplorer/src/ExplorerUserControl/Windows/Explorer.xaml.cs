/*
 * The explorer view: the item tree on the left; on the right the chosen item's header, its
 * children with their icons and buttons, and its footer. Choosing an item in the tree, or
 * double-clicking a folder in the list, makes it the current item and lists its children. Item
 * menus are bound to their item before they open. Resources holds the templates that items read
 * by key (FolderButtons, FileButtons and the ic_* icons).
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaVel.Lordedor.UnifiedExplorer;

namespace ExplorerUserControl.Windows
{
    public partial class Explorer : UserControl, INotifyPropertyChanged
    {
        public static new ResourceDictionary Resources { get; } = new ExplorerResources();

        private ExplorerItem _currentItem;

        public Explorer(params IExplorerItemImpl[] roots)
        {
            base.Resources.MergedDictionaries.Add(Resources);
            Roots = roots.Select(root => new ExplorerItem(root, null)).ToList();
            foreach (var root in Roots)
            {
                root.Load();
            }
            InitializeComponent();
        }

        public List<ExplorerItem> Roots { get; }

        public ExplorerItem CurrentItem
        {
            get => _currentItem;
            set
            {
                if (_currentItem != value)
                {
                    _currentItem = value;
                    _currentItem?.Load();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentItem)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            CurrentItem = e.NewValue as ExplorerItem;
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((ListView)sender).SelectedItem is ExplorerItem item && item.IsFolder)
            {
                CurrentItem = item;
            }
        }

        /// <summary>
        /// The row's tool tip is its item's media info, asked as it opens; an item that tells none
        /// shows no tool tip (the empty placeholder keeps the event coming).
        /// </summary>
        private void Item_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var row = (FrameworkElement)sender;
            var text = (row.DataContext as ExplorerItem)?.MediaInfoText;
            row.ToolTip = text ?? string.Empty;
            e.Handled = text == null;
        }

        private ContextMenuEventArgs _menuOpening;

        /// <summary>
        /// The event bubbles on through the enclosing tree items; only the innermost, the one
        /// clicked, binds the menu.
        /// </summary>
        private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (_menuOpening == e)
            {
                return;
            }
            _menuOpening = e;
            if (((FrameworkElement)sender).DataContext is ExplorerItem item && item.Menu is IExplorerItemMenu menu)
            {
                menu.SetupMenu(item);
            }
        }
    }
}
