/*
 * Filter menu for audio searches that reports edits once instead of per change. Any filter
 * property change marks it dirty. When the submenu closes, FilterChanged fires and the flag is
 * reset, so several edits made while it was open cause one notification.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public partial class AudioSearchFilterMenu : Menu
    {
        bool _isDirty = false;
        public event Action FilterChanged;

        public AudioSearchFilter Filter { get; } = new AudioSearchFilter();
        public AudioSearchFilterMenu()
        {
            DataContext = this;
            InitializeComponent();

            Filter.PropertyChanged += (sender, e) => _isDirty = true;
        }

        private void FilterMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (_isDirty)
            {
                FilterChanged?.Invoke();
                _isDirty = false;
            }
        }

        /// <summary>
        /// The chosen media type's item is the one checked.
        /// </summary>
        private void MediaType_Click(object sender, RoutedEventArgs e)
        {
            var clicked = (MenuItem)sender;
            Filter.MediaType = (CalsaVel.Lordedor.Storyblocks.Request.AudioContentType)clicked.Tag;
            foreach (var item in ((ItemsControl)clicked.Parent).Items.OfType<MenuItem>())
            {
                item.IsChecked = item == clicked;
            }
        }
    }
}
