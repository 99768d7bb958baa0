/*
 * Lets the user edit a list of filter strings. The constructor copies the initial list into an
 * observable collection, and the add and delete handlers change only that collection. After OK
 * sets a true result, the caller reads the edited list back through ResultFilters.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class AutoTextFilterDialog : Dialog
    {
        private string _selectedFilter;

        public ObservableCollection<string> Filters { get; }

        public string SelectedFilter
        {
            get { return _selectedFilter; }
            set { _selectedFilter = value; RaisePropertyChanged(nameof(SelectedFilter)); }
        }

        /// <summary>
        /// Builds a new list on each read, so later edits to Filters do not change a list the
        /// caller has already taken.
        /// </summary>
        public List<string> ResultFilters => [.. Filters];

        public AutoTextFilterDialog(List<string> initialFilters)
        {
            // A null list becomes an empty collection, and the elements are copied, so edits never
            // touch the caller's list.
            Filters = new ObservableCollection<string>(initialFilters ?? []);
            this.InitializeComponent();
        }

        private void AddFilter_Click(object sender, RoutedEventArgs e)
        {
            var text = NewFilterTextBox.Text.Trim();
            // Blank input and exact duplicates are ignored. For example, " abc " is added as
            // "abc", but if "abc" is already present nothing is added and the box keeps its text.
            if (!string.IsNullOrEmpty(text) && !Filters.Contains(text))
            {
                Filters.Add(text);
                NewFilterTextBox.Clear();
            }
        }

        private void DeleteFilter_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFilter != null)
            {
                Filters.Remove(SelectedFilter);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
