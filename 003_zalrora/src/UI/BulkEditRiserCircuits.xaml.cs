/*
 * Lets the user change settings on several CircuitRiserSettings objects at once. On load, each
 * checkbox shows the value that all selected circuits share, or stays indeterminate when they
 * differ. Apply writes back only the checkboxes that have a definite state, plus the priority and
 * quantity values whose apply boxes are ticked. It then closes Host with DialogResult true.
 * SelectedCircuits and Host must be set before the control loads or a button is clicked.
 */
using zalrora.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace zalrora.UI
{
    public partial class BulkEditRiserCircuits : UserControl
    {
        public RadWindow Host { get; set; }

        public BulkEditRiserCircuits()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private List<CircuitRiserSettings> selectedCircuits = new();
        public List<CircuitRiserSettings> SelectedCircuits
        {
            get => selectedCircuits;
            set => selectedCircuits = value;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            txtCount.Text = $"Editing {SelectedCircuits.Count} circuits";

            // With no circuits, every checkbox and numeric field keeps its initial state.
            if (!SelectedCircuits.Any())
                return;

            // Set initial states from values common to all selected circuits
            chkGenerate.IsChecked = GetCommonValue(SelectedCircuits.Select(c => c.GenerateCircuit));
            chkWrap.IsChecked = GetCommonValue(SelectedCircuits.Select(c => c.WrapCircuit));
            chkRtl.IsChecked = GetCommonValue(SelectedCircuits.Select(c => c.DrawRightToLeft));
            chkShowTypical.IsChecked = GetCommonValue(SelectedCircuits.Select(c => c.ShowTypicalWiring));

            // The priority field is prefilled only when all circuits share one priority, and its
            // apply box starts unticked, so priorities change only if the user ticks it.
            var priorities = SelectedCircuits.Select(c => c.Priority).Distinct().ToList();
            if (priorities.Count == 1)
            {
                chkApplyPriority.IsChecked = false; // Default off for safety
                numPriority.Value = priorities[0];
            }

            var qtys = SelectedCircuits.Select(c => c.WrapDeviceQty).Distinct().ToList();
            if (qtys.Count == 1)
            {
                chkApplyQty.IsChecked = false; // Default off for safety
                // When every circuit has a null WrapDeviceQty, the field shows 20.
                numQty.Value = qtys[0] ?? 20;
            }
        }

        private bool? GetCommonValue(IEnumerable<bool> values)
        {
            var distinct = values.Distinct().ToList();
            // For example, [true, true] gives true, while [true, false] gives null, which leaves
            // the checkbox indeterminate.
            return distinct.Count == 1 ? distinct[0] : null;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            foreach (var circuit in SelectedCircuits)
            {
                // A checkbox left indeterminate (null) keeps each circuit's own value for that
                // setting.
                if (chkGenerate.IsChecked.HasValue) circuit.GenerateCircuit = chkGenerate.IsChecked.Value;
                if (chkWrap.IsChecked.HasValue) circuit.WrapCircuit = chkWrap.IsChecked.Value;
                if (chkRtl.IsChecked.HasValue) circuit.DrawRightToLeft = chkRtl.IsChecked.Value;
                if (chkShowTypical.IsChecked.HasValue) circuit.ShowTypicalWiring = chkShowTypical.IsChecked.Value;

                if (chkApplyPriority.IsChecked == true)
                {
                    // An empty priority field writes 0 to every circuit.
                    circuit.Priority = (int)(numPriority.Value ?? 0);
                }

                if (chkApplyQty.IsChecked == true)
                {
                    // An empty quantity field writes 20.
                    circuit.WrapDeviceQty = (int)(numQty.Value ?? 20);
                }
            }

            // The edits were already made to the SelectedCircuits objects in place, so Cancel has
            // nothing to undo.
            Host.DialogResult = true;
            Host.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Host.DialogResult = false;
            Host.Close();
        }
    }
}
