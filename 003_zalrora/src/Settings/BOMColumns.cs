/*
 * Defines the catalogue of columns offered for a bill-of-materials report. Each ReportColumn pairs
 * a header (ColumnName) with the source field it reads (QueryColumnName), along with a default
 * display order and a width. Some entries also set IsDefault or SortAscending. The constructor
 * fills the collection in order each time an instance is built. SetField raises PropertyChanged
 * only when the whole collection reference is replaced. Adding or removing items is reported by
 * the ObservableCollection's own events instead.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class BOMColumns : INotifyPropertyChanged
    {
        private ObservableCollection<ReportColumn> _availableColumns = new ObservableCollection<ReportColumn>();

        /// <summary>
        /// Creates an instance of <see cref="BOMColumns"/>.
        /// Initializes list of available columns.
        /// </summary>
        public BOMColumns()
        {
            // Headers and query names can differ, so code matching against the data source has to
            // use QueryColumnName. Here the two agree.
            this.AvailableColumns.Add(new ReportColumn
            {
                ColumnName = "Mark",
                QueryColumnName = "Mark",
                DefaultListDisplayColumnOrder = 2,
                ColumnWidth = 10.0,
                IsDefault = true
            })
            ;
            // The header "Device No" reads the IDC field. This entry and Category are the ones in
            // this list that set SortAscending.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Device No", QueryColumnName = "IDC", DefaultListDisplayColumnOrder = 3, ColumnWidth = 15.0, IsDefault = true, SortAscending = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Manufactor", QueryColumnName = "Manufactor", DefaultListDisplayColumnOrder = 4, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Category", QueryColumnName = "Category", DefaultListDisplayColumnOrder = 5, ColumnWidth = 15.0, IsDefault = true, SortAscending = true });
            // The header "Type" reads the DEPENDENCY field.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Type", QueryColumnName = "DEPENDENCY", DefaultListDisplayColumnOrder = 6, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Description", QueryColumnName = "Description", DefaultListDisplayColumnOrder = 7, ColumnWidth = 25.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Floor Name", QueryColumnName = "FloorName", DefaultListDisplayColumnOrder = 8, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Zone Name", QueryColumnName = "ZoneName", DefaultListDisplayColumnOrder = 9, ColumnWidth = 15.0 });
            // The header "Circuit" is filled from the BusLines field.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Circuit", QueryColumnName = "BusLines", DefaultListDisplayColumnOrder = 10, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Loop", QueryColumnName = "Loop", DefaultListDisplayColumnOrder = 11, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Bus", QueryColumnName = "Bus", DefaultListDisplayColumnOrder = 12, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Switch", QueryColumnName = "Switch", DefaultListDisplayColumnOrder = 13, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Address", QueryColumnName = "Address", DefaultListDisplayColumnOrder = 14, ColumnWidth = 15.0, IsDefault = true });
            // The header "NAC Power" reads NetPower, while the header "Net Power" below reads
            // I2CNet_Power. Header text alone does not show which field a column uses.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "NAC Power", QueryColumnName = "NetPower", DefaultListDisplayColumnOrder = 15, ColumnWidth = 15.0, IsDefault = true });
            // This entry and the one two lines down share the header "Gross Power". They are told
            // apart only by QueryColumnName: GrossPower here and I2CGross_Power there.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Gross Power", QueryColumnName = "GrossPower", DefaultListDisplayColumnOrder = 16, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Net Power", QueryColumnName = "I2CNet_Power", DefaultListDisplayColumnOrder = 17, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Gross Power", QueryColumnName = "I2CGross_Power", DefaultListDisplayColumnOrder = 18, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Power Supplier", QueryColumnName = "PowerSupply", DefaultListDisplayColumnOrder = 19, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Alarm Voltage", QueryColumnName = "Alarm_Voltage", DefaultListDisplayColumnOrder = 20, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Alarm Tap", QueryColumnName = "Alarm_Tap", DefaultListDisplayColumnOrder = 21, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Alarm Resistance", QueryColumnName = "Alarm_Resistance", DefaultListDisplayColumnOrder = 22, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Alarm dBA", QueryColumnName = "Alarm_DBA", DefaultListDisplayColumnOrder = 23, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Tamper", QueryColumnName = "Tamper", DefaultListDisplayColumnOrder = 24, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Distance", QueryColumnName = "Distance", DefaultListDisplayColumnOrder = 25, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Fire Alarm", QueryColumnName = "FireAlarm", DefaultListDisplayColumnOrder = 26, ColumnWidth = 15.0 });
            // Its header and query name are generic labels derived from its position.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Column 27", QueryColumnName = "Column27", DefaultListDisplayColumnOrder = 27, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Riser", QueryColumnName = "RISER", DefaultListDisplayColumnOrder = 28, ColumnWidth = 15.0 });
            // Notes gets the widest default width in the list, 35.0, and is among the default
            // columns.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Notes", QueryColumnName = "Notes", DefaultListDisplayColumnOrder = 30, ColumnWidth = 35.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Watch Notes", QueryColumnName = "WATCHNOTES", DefaultListDisplayColumnOrder = 31, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Guide", QueryColumnName = "GUIDE", DefaultListDisplayColumnOrder = 32, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Entities", QueryColumnName = "ENTITIES", DefaultListDisplayColumnOrder = 33, ColumnWidth = 25.0 });
            // The header "Monitored Address" reads the ADDRESS2 field, not Address.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Monitored Address", QueryColumnName = "ADDRESS2", DefaultListDisplayColumnOrder = 34, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Area Block Name", QueryColumnName = "AreaBlockName", DefaultListDisplayColumnOrder = 35, ColumnWidth = 15.0 });
        }

        /// <summary>
        /// Gets or sets list of available columns.
        /// </summary>
        public ObservableCollection<ReportColumn> AvailableColumns
        {
            get { return _availableColumns; }
            // Assigning a new collection notifies listeners. Assigning the same reference again is
            // ignored by SetField.
            set { SetField(ref _availableColumns, value); }
        }

        /// <summary>
        /// Event for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property changed event
        /// </summary>
        /// <param name="propertyName">Name of the property</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising the event when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Updates field value and raised property changed event
        /// </summary>
        /// <typeparam name="T">Type of the field</typeparam>
        /// <param name="field">Field to be updated</param>
        /// <param name="value">Field value</param>
        /// <param name="propertyName">Name of the property</param>
        /// <returns>False if the field value is already equal to the provided value</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // EqualityComparer<T>.Default uses T's own Equals. For an ObservableCollection that is
            // reference equality, so only a different collection instance counts as a change.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
