/*
 * Find and replace over the words of the script view. While a search text is entered, every word
 * is flagged as searched, the words that contain the text as found, and the found words as to be
 * replaced once a replacement is entered. Replace all swaps the text in the found words, clears the
 * search and asks the panel to rebuild, which stores the changed words on their events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers
{
    /// <summary>
    /// Interaction logic for FindAndReplaceControl.xaml
    /// </summary>
    public partial class FindAndReplaceControl : UserControl
    {
        public FindAndReplaceControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The words of every script item; the control sits in the script view, whose data
        /// context it inherits.
        /// </summary>
        private IEnumerable<ScriptEvent.WordItem> Words
        {
            get
            {
                var scriptEventControl = DataContext as ScriptEventControl;
                if (scriptEventControl == null)
                {
                    return Enumerable.Empty<ScriptEvent.WordItem>();
                }
                return scriptEventControl.ScriptEventList
                    .Where(item => item.WordList != null)
                    .SelectMany(item => item.WordList);
            }
        }

        private void FindText_TextChanged(object sender, TextChangedEventArgs e)
        {
            string find = FindText.Text;
            bool searching = !string.IsNullOrEmpty(find);
            bool replacing = !string.IsNullOrEmpty(ReplaceText.Text);
            foreach (ScriptEvent.WordItem word in Words)
            {
                bool found = searching && word.Word != null && word.Word.IndexOf(find, StringComparison.CurrentCultureIgnoreCase) >= 0;
                word.isSearching = searching;
                word.isFound = found;
                word.toReplace = found && replacing;
            }
        }

        private void ReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            string find = FindText.Text;
            if (string.IsNullOrEmpty(find))
            {
                return;
            }

            foreach (ScriptEvent.WordItem word in Words.Where(word => word.isFound).ToList())
            {
                word.Word = word.Word.Replace(find, ReplaceText.Text, StringComparison.CurrentCultureIgnoreCase);
            }

            ResetAll();
            ArrangersUserControl.ArrangersUserControlInstance.UpdateFullUserControls();
        }

        /// <summary>
        /// Empties both boxes and clears the search flags of every word.
        /// </summary>
        public void ResetAll()
        {
            FindText.Text = string.Empty;
            ReplaceText.Text = string.Empty;
            foreach (ScriptEvent.WordItem word in Words)
            {
                word.isSearching = false;
                word.isFound = false;
                word.toReplace = false;
            }
        }
    }
}
