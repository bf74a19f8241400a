/*
 * Edits an ordered list of text patterns in a dialog hosted by a RadWindow. The constructor copies
 * the non-blank input patterns and binds the list control to Patterns. The add, delete and move
 * handlers change Patterns directly and keep the selection on the affected item. Save and Cancel
 * set Host's DialogResult and close it, and do nothing while Host is unset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace zalrora.UI
{
    public partial class CircuitLabelOrderEditor : System.Windows.Controls.UserControl
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<string> _patterns = new System.Collections.ObjectModel.ObservableCollection<string>();
        private Telerik.Windows.Controls.RadWindow _host;

        public CircuitLabelOrderEditor(System.Collections.Generic.IEnumerable<string> patterns)
        {
            InitializeComponent();
            // A null input gives an empty list, and blank entries are dropped. Duplicates in the
            // input are not checked here.
            foreach (var p in patterns ?? System.Linq.Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(p)) Patterns.Add(p);
            }
            lstPatterns.ItemsSource = Patterns;
        }

        public RadWindow Host
        {
            get => _host;
            set => _host = value;
        }

        public ObservableCollection<string> Patterns => _patterns;

        private void AddNew_Click(object sender, RoutedEventArgs e)
        {
            var newPat = txtNewPattern.Text?.Trim();
            if (string.IsNullOrEmpty(newPat)) return;
            // The comparison ignores case, so "abc" is rejected when "ABC" exists. The text is
            // selected so the user can correct it.
            if (Patterns.Any(p => string.Equals(p, newPat, StringComparison.OrdinalIgnoreCase)))
            {
                txtNewPattern.SelectAll();
                return;
            }
            Patterns.Add(newPat);
            txtNewPattern.Clear();
            lstPatterns.SelectedIndex = Patterns.Count - 1;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var i = lstPatterns.SelectedIndex;
            if (i < 0) return;
            Patterns.RemoveAt(i);
            // Deleting the last of three items (i = 2) selects index 1. Deleting the only item
            // selects -1, which means no selection.
            lstPatterns.SelectedIndex = Math.Min(i, Patterns.Count - 1);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var i = lstPatterns.SelectedIndex;
            // This covers both no selection (-1) and the top item.
            if (i <= 0) return;
            Patterns.Move(i, i - 1);
            lstPatterns.SelectedIndex = i - 1;
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            var i = lstPatterns.SelectedIndex;
            // This returns on no selection, and on the last item since it cannot move down.
            if (i < 0 || i >= Patterns.Count - 1) return;
            Patterns.Move(i, i + 1);
            lstPatterns.SelectedIndex = i + 1;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (Host == null) return;
            Host.DialogResult = true;
            Host.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (Host == null) return;
            Host.DialogResult = false;
            Host.Close();
        }
    }
}
