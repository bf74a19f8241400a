/*
 * Defines the catalogue of columns offered for a cable report, using the same ReportColumn layout
 * and change-notification pattern as the bill-of-materials columns. The constructor seeds the
 * columns in display order starting at 1. PropertyChanged fires only when the whole collection
 * reference is replaced, through SetField's equality check.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class CableColumns : INotifyPropertyChanged
    {
        /// <summary>
        /// Header of the resistance column. The constructor refers to this constant, so the header
        /// text is defined in one place.
        /// </summary>
        public const string ResistanceColumnName = "Resistance (Ω/kFt)";
        public const string LegacyResistanceColumnName = "Resistance Mft";

        private ObservableCollection<ReportColumn> _availableColumns = new ObservableCollection<ReportColumn>();

        public CableColumns()
        {
            // ID is first in display order and is the only column here that sets SortAscending.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "ID", QueryColumnName = "ID", DefaultListDisplayColumnOrder = 1, ColumnWidth = 10.0, IsDefault = true, SortAscending = true });
            // The header "Category" reads CableCategory, so headers and query names differ here
            // too.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Category", QueryColumnName = "CableCategory", DefaultListDisplayColumnOrder = 2, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Manufactor", QueryColumnName = "Manufactor", DefaultListDisplayColumnOrder = 3, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Type", QueryColumnName = "CableType", DefaultListDisplayColumnOrder = 4, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Gauge", QueryColumnName = "Gauge", DefaultListDisplayColumnOrder = 5, ColumnWidth = 15.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Circuits", QueryColumnName = "Circuits", DefaultListDisplayColumnOrder = 6, ColumnWidth = 10.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Ciruits%", QueryColumnName = "CircuitsPercent", DefaultListDisplayColumnOrder = 7, ColumnWidth = 10.0, IsDefault = true });
            // The header "ΣCircuits%" reads SUMMATIONCIRCUITS, and the next two summed columns
            // read SumCircuits and SumEQCircuits.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "ΣCircuits%", QueryColumnName = "SUMMATIONCIRCUITS", DefaultListDisplayColumnOrder = 8, ColumnWidth = 10.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "ΣCircuits", QueryColumnName = "SumCircuits", DefaultListDisplayColumnOrder = 9, ColumnWidth = 10.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "ΣEQ Circuits", QueryColumnName = "SumEQCircuits", DefaultListDisplayColumnOrder = 10, ColumnWidth = 10.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Description", QueryColumnName = "Description", DefaultListDisplayColumnOrder = 11, ColumnWidth = 35.0, IsDefault = true });
            // This and the next two headers are percentage bands. Each reads its own Range…Percent
            // field.
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "5%-2%", QueryColumnName = "Range5_2Percent", DefaultListDisplayColumnOrder = 12, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "2-1%", QueryColumnName = "Range2_1Percent", DefaultListDisplayColumnOrder = 13, ColumnWidth = 15.0 });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "5%-1%", QueryColumnName = "Range5_1Percent", DefaultListDisplayColumnOrder = 14, ColumnWidth = 15.0 });
            // The header carries its units, but the source field is plain "Resistance".
            this.AvailableColumns.Add(new ReportColumn { ColumnName = CableColumns.ResistanceColumnName, QueryColumnName = "Resistance", DefaultListDisplayColumnOrder = 15, ColumnWidth = 10.0, IsDefault = true });
            this.AvailableColumns.Add(new ReportColumn { ColumnName = "Capacitance", QueryColumnName = "Capacitance", DefaultListDisplayColumnOrder = 16, ColumnWidth = 25.0 });
        }

        public ObservableCollection<ReportColumn> AvailableColumns
        {
            get { return _availableColumns; }
            // Only replacing the whole collection raises PropertyChanged.
            set { SetField(ref _availableColumns, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For the collection this is a reference comparison, so reassigning the same instance
            // raises nothing and returns false.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
