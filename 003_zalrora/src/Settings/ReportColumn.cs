/*
 * Holds one report column's display and query settings. Every property except ColumnWidth changes
 * only through SetField, which assigns and raises PropertyChanged only when the new value differs
 * under the type's default equality. ReportSettings.EnsureDefaultColumns uses Required and
 * DefaultListDisplayColumnOrder to pick and sort columns for an empty list. ShallowCopy keeps the
 * source's PropertyChanged subscribers, while DeepCopy starts the copy with none.
 */
using zalrora.Enums;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class ReportColumn : INotifyPropertyChanged
    {
        private double _columnWidth;
        /// <summary>
        /// Backs DefaultListDisplayColumnOrder, not a field named for column order elsewhere;
        /// ReportSettings.EnsureDefaultColumns sorts required columns on it.
        /// </summary>
        private int _columnOrder;
        private string _columnName;
        private bool _sortAscending;
        private bool _isDefault;
        private string _queryColumnName;
        private TableSelector _table;
        /// <summary>
        /// Backs Required; only columns with this true are copied into an empty list by
        /// ReportSettings.EnsureDefaultColumns.
        /// </summary>
        private bool _required;
        private string _formatString;

        /// <summary>
        /// Leaves every field at its default: width 0, order 0, strings null, all flags false.
        /// </summary>
        public ReportColumn()
        {

        }

        public ReportColumn ShallowCopy()
        {
            // MemberwiseClone also copies the PropertyChanged delegate, so the copy notifies the
            // same handlers as the source.
            return (ReportColumn)this.MemberwiseClone();
        }

        /// <summary>
        /// The copy gets separate string instances for the two names, though all other fields are
        /// copied by value; the copy starts with no PropertyChanged subscribers.
        /// </summary>
        public ReportColumn DeepCopy()
        {
            var result = (ReportColumn)this.MemberwiseClone();
            // Cleared before the setters below run, so handlers attached to the source are never
            // called by edits made to the copy.
            result.PropertyChanged = null;

            if (this.ColumnName != null)
            {
                result.ColumnName = string.Copy(ColumnName);
            }

            if (this.QueryColumnName != null)
            {
                result.QueryColumnName = string.Copy(QueryColumnName);
            }

            return result;
        }

        public bool SortAscending
        {
            get => _sortAscending;
            set
            {
                SetField(ref _sortAscending, value);
            }
        }

        public int DefaultListDisplayColumnOrder
        {
            get => _columnOrder;
            set
            {
                SetField(ref _columnOrder, value);
            }
        }

        public string ColumnName
        {
            get => _columnName;
            set
            {
                SetField(ref _columnName, value);
            }
        }

        public double ColumnWidth
        {
            get => _columnWidth;
            set
            {
                // Equal widths return here before anything is raised. A changed width is raised
                // once by SetField and once more by the explicit call below.
                if (value.Equals(this._columnWidth))
                    return;
                SetField(ref _columnWidth, value);
                this.OnPropertyChanged(nameof(ColumnWidth));
            }
        }

        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                SetField(ref _isDefault, value);
            }
        }

        public string FormatString
        {
            get => _formatString;
            set
            {
                SetField(ref _formatString, value);
            }
        }

        public string QueryColumnName
        {
            get => _queryColumnName;
            set
            {
                SetField(ref _queryColumnName, value);
            }
        }

        public TableSelector Table
        {
            get => _table;
            set
            {
                SetField(ref _table, value);
            }
        }

        public bool Required
        {
            get => _required;
            set
            {
                SetField(ref _required, value);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call lets a column with no subscribers change values without error.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal, for example setting
        /// ColumnName to an equal string. Otherwise it assigns and raises with the caller's
        /// property name, supplied by CallerMemberName.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
