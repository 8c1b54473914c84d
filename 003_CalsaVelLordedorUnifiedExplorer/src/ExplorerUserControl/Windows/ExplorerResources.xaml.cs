/*
 * The explorer's shared templates, read by key through Explorer.Resources.
 */
using System.Windows;

namespace ExplorerUserControl.Windows
{
    public partial class ExplorerResources : ResourceDictionary
    {
        public ExplorerResources()
        {
            InitializeComponent();
        }
    }
}
