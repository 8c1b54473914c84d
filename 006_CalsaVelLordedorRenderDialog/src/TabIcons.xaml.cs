/*
 * The icon templates of TabIcons.xaml, one instance shared by all template items.
 */
using System.Windows;

namespace CalsaVel.Lordedor.RenderDialog
{
    public partial class TabIcons : ResourceDictionary
    {
        public TabIcons()
        {
            InitializeComponent();
        }

        public DataTemplate VideoFile => (DataTemplate)this["VideoFile"];
    }
}
