/*
 * Modal picker that lists the caller's sheet rows in a grid and narrows them with a
 * case-insensitive search on Abbreviation. On Add or a double-click it copies the grid's selected
 * rows into SelectedParts and closes with DialogResult true. The caller reads SelectedParts after
 * the dialog returns.
 */
using zalrora.Helpers;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for SubmittalAddPartsWindow.xaml
    /// </summary>
    public partial class SubmittalAddPartsWindow : Window
    {
        private readonly List<SubmittalSheetsWindow.SheetRow> availableParts;

        private readonly List<SubmittalSheetsWindow.SheetRow> selectedParts = new List<SubmittalSheetsWindow.SheetRow>();
        public SubmittalAddPartsWindow(List<SubmittalSheetsWindow.SheetRow> available)
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            availableParts = available;
            // The grid is bound to the caller's own list instance.
            PartsGrid.ItemsSource = availableParts;
            SearchTextBox.Focus();
        }

        public List<SubmittalSheetsWindow.SheetRow> SelectedParts
        {
            get
            {
                return selectedParts;
            }
        }

        private void SearchTextBox_TextChanged(object a, TextChangedEventArgs b)
        {
            ICollectionView defaultView = CollectionViewSource.GetDefaultView(PartsGrid.ItemsSource);
            string filter = SearchTextBox.Text.Trim();
            // A blank or whitespace-only search removes the filter. Otherwise a row matches only
            // if its Abbreviation is non-empty and contains the text, so "ab" keeps "TAB" and
            // hides rows with no abbreviation.
            defaultView.Filter = string.IsNullOrEmpty(filter) ? null : ((object item) => item is SubmittalSheetsWindow.SheetRow sheetRow && !string.IsNullOrEmpty(sheetRow.Abbreviation) && sheetRow.Abbreviation.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// If no rows are selected, the list is left empty and the dialog stays open, so Add or a
        /// double-click then has no visible effect.
        /// </summary>
        private void AcceptSelection()
        {
            SelectedParts.Clear();
            SelectedParts.AddRange(PartsGrid.SelectedItems.OfType<SubmittalSheetsWindow.SheetRow>());
            if (SelectedParts.Count == 0)
            {
                return;
            }
            DialogResult = true;
        }

        private void AddButton_Click(object a, RoutedEventArgs b)
        {
            AcceptSelection();
        }

        private void PartsGrid_MouseDoubleClick(object a, MouseButtonEventArgs b)
        {
            AcceptSelection();
        }

        private void OnSourceInitialized(object a, EventArgs b)
        {
            WindowHelper.DisableMinimize(this);
        }
    }
}
