/*
 * Search bar control that binds to itself and exposes the typed text, a placeholder shown as the
 * tool tip, and an optional filter menu. Pressing Return in the text box or clicking the button
 * raises Accepted, and listeners read SearchText themselves. Setters notify only when the value
 * actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public partial class SearchHeader : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Both fields start empty rather than null, so an untouched header reads as empty text.
        /// </summary>
        private string _searchText = "";
        private string _searchPlaceholder = "";
        public SearchHeader(ISearchManager searchManager)
        {
            this.SearchManager = searchManager;
            DataContext = this;
            InitializeComponent();
        }

        public ISearchManager SearchManager { get; }

        public event Action Accepted;

        public string SearchText
        {
            get => _searchText;
            set
            {
                if(_searchText != value)
                {
                    _searchText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string SearchPlaceholder
        {
            get => _searchPlaceholder;
            set
            {
                if (_searchPlaceholder != value)
                {
                    _searchPlaceholder = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The preview event sees Return before the TextBox does. It is not marked handled, so the
        /// key still reaches the box.
        /// </summary>
        private void SearchField_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    Accepted?.Invoke();
                    break;
            }
        }

        private void SearchButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Accepted?.Invoke();
        }

        private Menu _filterMenu = null;
        
        public bool HasFilterMenu => FilterMenu != null;
        /// <summary>
        /// Changing the menu also raises HasFilterMenu, which is derived from it. The XAML shows
        /// the menu through a ContentControl bound to this property.
        /// </summary>
        public Menu FilterMenu
        { 
            get => _filterMenu; 
            set
            {
                if(_filterMenu != value)
                {
                    _filterMenu = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(HasFilterMenu));
                }
            }
        }
    }
}
