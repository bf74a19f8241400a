/*
 * Lets the user edit many circuits at once. On load it shows how many circuits are selected and
 * fills each editor only where every selected circuit shares the same value. It binds the cable
 * list to the cables the context already tracks and paints the color swatch. Apply writes into
 * each circuit only the fields the user opted into, counts the circuits touched and closes the
 * host with a positive result. The caller must set Host, SelectedCircuits and DbContext before the
 * control fires Loaded; saving to the database is not done here.
 */
using jalnenex.workingdb;
using zalrora.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace zalrora.UI
{
    public partial class BulkEditCircuits : UserControl
    {
        /// <summary>
        /// Both Apply and Cancel dereference this with the null-forgiving operator, so it must be
        /// set before either button can be clicked.
        /// </summary>
        public RadWindow? Host { get; set; }
        /// <summary>
        /// Read once in OnLoaded and again in OnApply; the circuit objects are edited in place, so
        /// changes show up on whatever entities the caller passed in.
        /// </summary>
        public List<Circuit>? SelectedCircuits { get; set; }
        public WorkingDbModel? DbContext { get; set; }
        /// <summary>
        /// Starting color index passed to the swatch and the picker dialog; it stays at this value
        /// unless LoadValues finds one shared index or the user picks a color.
        /// </summary>
        int _colorIndex = 256;

        public BulkEditCircuits()
        {
            InitializeComponent();

            // Setup waits for Loaded because the caller assigns the public properties after the
            // constructor has run.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fill the "Multiple Circuits Selected" label with the count
            if (SelectedCircuits is not null)
            {
                tbIntro.Text = $"Editing {SelectedCircuits.Count} circuits.";
                LoadValues();
            }

            // Set the list of cables
            if (FindResource("CablesViewSource") is CollectionViewSource csv && DbContext is not null)
            {
                // Local exposes only entities already loaded into the context, so no query runs
                // here and only cables loaded earlier appear in the combo.
                csv.Source = 
                    DbContext.Cables.Local.ToObservableCollection();
            }

            // Initialize the color picker
            UpdateColorPicker();
        }

        private void LoadValues()
        {
            // Running calculations here to determine which members have the same values
            if (SelectedCircuits is null || !SelectedCircuits.Any()) { return; }

            // Load the toggles
            tgIsLocked.IsChecked = GetToggleValue(c => c.IsLocked);
            // Each toggle receives null when the circuits disagree, leaving it indeterminate, and
            // OnApply skips indeterminate toggles, so mixed fields stay untouched unless the user
            // sets them.
            tgIsHidden.IsChecked = GetToggleValue(c => c.IsHidden);
            tgShowEOL.IsChecked = GetToggleValue(c => c.ShowEOL);
            tgGenerateCircuitReport.IsChecked = GetToggleValue(c => c.GenerateCircuitReport);
            tgIncludeInDeviceScheduleReport.IsChecked = GetToggleValue(c => c.IncludeInDeviceScheduleReport);
            tgIncludeInDecibelLossReport.IsChecked = GetToggleValue(c => c.IncludeInDecibelLossReport);
            tgTTapWirefill.IsChecked = GetToggleValue(c => c.TTapWirefill);
            tgUsePowerLimitedCurrent.IsChecked = GetToggleValue(c => c.UsePowerLimitedCurrent);

            // Load the color picker
            var unqValues = SelectedCircuits.Select(c => c.DefaultColorIndex).Distinct().ToList();
            // DefaultColorIndex is matched as a nullable int, so both mixed indices (1 and 5,
            // giving 2 distinct values) and a shared null leave the swatch at its starting index;
            // three circuits with index 1 give [1] and set _colorIndex to 1.
            if (unqValues.Count == 1 && unqValues.First() is int colorIndex)
            {
                _colorIndex = colorIndex;
                UpdateColorPicker();
            }

            // Load the combo
            var unqCableIDs = SelectedCircuits.Select(c => c.CableId).Distinct().ToList();
            // Same rule as the color: the combo is preselected only when every circuit has the
            // same non-null cable ID.
            if (unqCableIDs.Count == 1 && unqCableIDs.First() is Guid cableId)
                { cbCable.SelectedValue = cableId; }

            // Load the numerics
            LoadNumericValue(c => c.PowerLimitedStandbyCurrent, nmPowerLimitedStandbyCurrent);
            LoadNumericValue(c => c.CurrentLimit, nmCurrentLimit);
            LoadNumericValue(c => c.Watts, nmWatts);
            LoadNumericValue(c => c.Voltage, nmVoltage);
            LoadNumericValue(c => c.MinVoltage, nmMinVoltage);
            LoadNumericValue(c => c.MaxCircuitLength, nmMaxCircuitLength);
            LoadNumericValue(c => c.CurrentThreshhold, nmCurrentThreshhold);
            LoadNumericValue(c => c.WattThreshhold, nmWattThreshhold);
        }

        /// <summary>
        /// Used for nullable decimal fields; a shared null fails the pattern match and leaves the
        /// control empty, the same as mixed values.
        /// </summary>
        private void LoadNumericValue(Func<Circuit, decimal?> selector, RadNumericUpDown ctrl)
        {
            var unqValues = SelectedCircuits!.Select(selector).Distinct().ToList();
            if (unqValues.Count == 1 && unqValues.First() is decimal value)
            {
                // The control holds a double, and OnApply casts it back to decimal when writing.
                ctrl.Value = (double)value;
            }
        }

        /// <summary>
        /// Overload picked by the compiler for non-nullable decimal fields, where any single
        /// distinct value, zero included, is shown.
        /// </summary>
        private void LoadNumericValue(Func<Circuit, decimal> selector, RadNumericUpDown ctrl)
        {
            var unqValues = SelectedCircuits!.Select(selector).Distinct().ToList();
            if (unqValues.Count == 1)
            {
                ctrl.Value = (double)unqValues.First();
            }
        }

        /// <summary>
        /// Given a selector expression for a bool? type field, return the shared value if all the circuits have the same value, otherwise null.
        /// </summary>
        private bool? GetToggleValue(Func<Circuit, bool?> selector)
        {
            // A shared null and a mix of values both return null, so the toggle cannot tell "all
            // unset" from "differing".
            var unqValues = SelectedCircuits!.Select(selector).Distinct().ToList();
            if (unqValues.Count == 1)
                { return unqValues.First(); }
            else { return null; }
        }

        /// <summary>
        /// Given a selector expression for a bool type field, return the shared value if all the circuits have the same value, otherwise null.
        /// </summary>
        private bool? GetToggleValue(Func<Circuit, bool> selector)
        {
            // Distinct on a plain bool yields at most two values; an empty selection would yield
            // none and return null, but LoadValues returns early in that case.
            var unqValues = SelectedCircuits!.Select(selector).Distinct().ToList();
            if (unqValues.Count == 1)
            { return unqValues.First(); }
            else { return null; }
        }

        /// <summary>
        /// Opens the picker as a modal dialog owned by this window, seeded with the current index;
        /// cancelling the dialog changes nothing.
        /// </summary>
        private void btnColor_Click(object sender, RoutedEventArgs e)
        {
            // Use autocad colors
            var dialog = new AutoCadColorPicker(_colorIndex);
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                _colorIndex = dialog.SelectedColorIndex;
                // Picking a color also opts the color field into Apply, so the user does not have
                // to check it separately.
                tgColor.IsChecked = true;
                UpdateColorPicker();
            }
        }

        private void UpdateColorPicker()
        {
            // Both the brush and the label come from _colorIndex, so this must be called after
            // every change to that field to keep the swatch in sync.
            var color = Helpers.AutoCadColorHelper.GetColor(_colorIndex);
            var name = Helpers.AutoCadColorHelper.GetColorName(_colorIndex);

            rectangle.Fill = new SolidColorBrush(color);
            tbColorName.Text = name;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            if (SelectedCircuits is null || !SelectedCircuits.Any())
            {
                WindowHelper.ShowMessageBox("No circuits selected.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Counts circuits that had at least one field assigned, not ones whose value actually
            // changed: with three circuits and only IsLocked set to true, the count is 3 even if
            // all were already locked.
            int modifiedCount = 0;
            foreach (var circuit in SelectedCircuits)
            {
                bool circuitModified = false;

                // Cable
                if (tgCable.IsChecked == true && cbCable.SelectedValue is Guid cableId)
                {
                    circuit.CableId = cableId;
                    circuitModified = true;
                }

                // Color
                if (tgColor.IsChecked == true)
                {
                    circuit.DefaultColorIndex = _colorIndex;
                    circuitModified = true;
                }

                // Toggles
                if (tgIsLocked.IsChecked is not null)
                { 
                    // Unlike cable, color and the numerics, toggles have no separate opt-in box:
                    // any determinate state, false included, is written. The cast succeeds because
                    // null was excluded just above.
                    circuit.IsLocked = (bool)tgIsLocked.IsChecked;
                    circuitModified = true;
                }
                if (tgIsHidden.IsChecked is not null) 
                { 
                    circuit.IsHidden = (bool)tgIsHidden.IsChecked;
                    circuitModified = true;
                }
                if (tgShowEOL.IsChecked is not null) 
                { 
                    circuit.ShowEOL = (bool)tgShowEOL.IsChecked;
                    circuitModified = true;
                }
                if (tgGenerateCircuitReport.IsChecked is not null) 
                { 
                    circuit.GenerateCircuitReport = (bool)tgGenerateCircuitReport.IsChecked;
                    circuitModified = true;
                }
                if (tgIncludeInDeviceScheduleReport.IsChecked is not null) 
                { 
                    circuit.IncludeInDeviceScheduleReport = (bool)tgIncludeInDeviceScheduleReport.IsChecked;
                    circuitModified = true;
                }
                if (tgIncludeInDecibelLossReport.IsChecked is not null) 
                { 
                    circuit.IncludeInDecibelLossReport = (bool)tgIncludeInDecibelLossReport.IsChecked;
                    circuitModified = true;
                }
                if (tgTTapWirefill.IsChecked is not null) 
                { 
                    circuit.TTapWirefill = (bool)tgTTapWirefill.IsChecked;
                    circuitModified = true;
                }
                if (tgUsePowerLimitedCurrent.IsChecked is not null) 
                { 
                    circuit.UsePowerLimitedCurrent = (bool)tgUsePowerLimitedCurrent.IsChecked;
                    circuitModified = true;
                }

                // Numerics
                if (tgPowerLimitedStandbyCurrent.IsChecked == true && nmPowerLimitedStandbyCurrent.Value is not null) 
                { 
                    // Each numeric needs its opt-in box checked and a value in the control; a
                    // checked box over an empty control is skipped without notice.
                    circuit.PowerLimitedStandbyCurrent = (decimal)nmPowerLimitedStandbyCurrent.Value;
                    circuitModified = true;
                }
                if (tgCurrentLimit.IsChecked == true && nmCurrentLimit.Value is not null)
                {
                    circuit.CurrentLimit = (decimal)nmCurrentLimit.Value;
                    circuitModified = true;
                }
                if (tgWatts.IsChecked == true && nmWatts.Value is not null)
                {
                    circuit.Watts = (decimal)nmWatts.Value;
                    circuitModified = true;
                }
                if (tgVoltage.IsChecked == true && nmVoltage.Value is not null)
                {
                    circuit.Voltage = (decimal)nmVoltage.Value;
                    circuitModified = true;
                }
                if (tgMinVoltage.IsChecked == true && nmMinVoltage.Value is not null)
                {
                    circuit.MinVoltage = (decimal)nmMinVoltage.Value;
                    circuitModified = true;
                }
                if (tgMaxCircuitLength.IsChecked == true && nmMaxCircuitLength.Value is not null)
                {
                    circuit.MaxCircuitLength = (decimal)nmMaxCircuitLength.Value;
                    circuitModified = true;
                }
                if (tgCurrentThreshhold.IsChecked == true && nmCurrentThreshhold.Value is not null)
                {
                    circuit.CurrentThreshhold = (decimal)nmCurrentThreshhold.Value;
                    circuitModified = true;
                }
                if (tgWattThreshhold.IsChecked == true && nmWattThreshhold.Value is not null)
                {
                    circuit.WattThreshhold = (decimal)nmWattThreshhold.Value;
                    circuitModified = true;
                }

                // EF saves when the form is closed

                if (circuitModified) { ++modifiedCount; }   
            }

            // The message is shown before the host closes, and DialogResult true is what signals
            // the caller to keep these in-memory edits.
            WindowHelper.ShowMessageBox($"{modifiedCount} circuits will be modified when the form is closed.", "Information", 
                MessageBoxButton.OK, MessageBoxImage.Information);
            Host!.DialogResult = true;
            Host!.Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Cancel writes nothing to the circuits, because OnApply is the only method that
            // assigns their fields.
            Host!.DialogResult = false;
            Host!.Close();
        }
    }

    
}
