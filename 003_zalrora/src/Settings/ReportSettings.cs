/*
 * Holds one report's options and its ordered column list. Scalar setters go through SetField, so
 * PropertyChanged fires only on a real change, while ReportColumns fires only when a different
 * collection is assigned. RemoveDataSheetLinkColumns strips columns matched by IsDataSheetLink.
 * EnsureDefaultColumns seeds an empty list from the required available columns. DeepCopy
 * duplicates the list column by column through ReportColumn.DeepCopy. ReportDefaults reads and
 * writes several of these flags and OverallReportWidthUnits across every report at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    [Serializable]
    public class ReportSettings : INotifyPropertyChanged
    {
        private ObservableCollection<ReportColumn> _reportColumns;
        private bool _includeAssemblyComponents = true;
        private bool _removeEmptyColumns = true;
        private bool _allCaps = true;
        /// <summary>
        /// Null means no overall width is set. ReportDefaults.ApplyWidth writes null to clear it,
        /// and CommonWidth counts null as one distinct value among the reports.
        /// </summary>
        private int? _overallReportWidthUnits = null;
        private bool _includeComponentsWithNoCurrent = true;
        private bool _includeFormulas = true;
        private bool _includeCardTotals = true;
        /// <summary>
        /// Nullable, but it starts at 0 rather than null; SetField treats null and 0 as different
        /// values.
        /// </summary>
        private double? _speakerCurrentPerWattFactor = 0;
        private bool _includeCircuitsWithNoCurrent = true;
        private bool _placeAssemblyComponentsLast = true;
        private bool _generatePreviousVersionReport = false;
        private bool _setPrecision = true;
        private bool _useShortDescription = false;
        private bool _includeExistingParts = true;
        private bool _showOnlyCurrentTotals = false;
        private bool _includeChildCircuits = true;
        private bool _showHierarchyPartNumber = false;
        private bool _convertWattsToAlarmCurrent = false;
        public ReportSettings()
        {
            // Assigned through the setter while no handler can be attached yet. The setter still
            // accepts null later, which is why RemoveDataSheetLinkColumns and EnsureDefaultColumns
            // check for it.
            ReportColumns = new ObservableCollection<ReportColumn>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ReportDefaults applies this flag only to the reports in its ComponentReports list.
        /// </summary>
        public bool IncludeExistingParts
        {
            get => _includeExistingParts;
            set
            {
                SetField(ref _includeExistingParts, value);
            }
        }
        public bool ShowOnlyCurrentTotals
        {
            get => _showOnlyCurrentTotals;
            set
            {
                SetField(ref _showOnlyCurrentTotals, value);
            }
        }

        public bool IncludeChildCircuits
        {
            get => _includeChildCircuits;
            set
            {
                SetField(ref _includeChildCircuits, value);
            }
        }

        /// <summary>
        /// ReportDefaults scopes this flag to the Legend and BOM reports only.
        /// </summary>
        public bool ShowHierarchyPartNumber
        {
            get => _showHierarchyPartNumber;
            set
            {
                SetField(ref _showHierarchyPartNumber, value);
            }
        }

        public bool ConvertWattsToAlarmCurrent
        {
            get => _convertWattsToAlarmCurrent;
            set
            {
                SetField(ref _convertWattsToAlarmCurrent, value);
            }
        }

        public bool UseShortDescription
        {
            get => _useShortDescription;
           set
            {
                SetField(ref _useShortDescription, value);
            }
        }

        public bool SetPrecision

        {
            get => _setPrecision;
            set
            {
                SetField(ref _setPrecision, value);
            }
        }

        public bool GeneratePreviousVersionReport
        {
            get => _generatePreviousVersionReport;
            set
            {
                SetField(ref _generatePreviousVersionReport, value);
            }
        }

        public bool PlaceAssemblyComponentsLast
        {
            get => _placeAssemblyComponentsLast;
            set
            {
                SetField(ref _placeAssemblyComponentsLast, value);
            }
        }

        public bool IncludeCircuitsWithNoCurrent
        {
            get => _includeCircuitsWithNoCurrent;
            set
            {
                SetField(ref _includeCircuitsWithNoCurrent, value);
            }
        }

        public double? SpeakerCurrentPerWattFactor
        {
            get => _speakerCurrentPerWattFactor;
            set
            {
                SetField(ref _speakerCurrentPerWattFactor, value);
            }
        }

        public bool IncludeFormulas
        {
            get => _includeFormulas;
            set
            {
                SetField(ref _includeFormulas, value);
            }
        }

        public bool IncludeCardTotals
        {
            get => _includeCardTotals;
            set
            {
                SetField(ref _includeCardTotals, value);
            }
        }

        public bool IncludeComponentsWithNoCurrent
        {
            get => _includeComponentsWithNoCurrent;
            set
            {
                SetField(ref _includeComponentsWithNoCurrent, value);
            }
        }

        public int? OverallReportWidthUnits
        {
            get => _overallReportWidthUnits;
            set
            {
                SetField(ref _overallReportWidthUnits, value);
            }
        }

        public bool AllCaps
        {
            get => _allCaps;
            set
            {
                SetField(ref _allCaps, value);
            }
        }

        public bool IncludeAssemblyComponents
        {
            get => _includeAssemblyComponents;
            set
            {
                SetField(ref _includeAssemblyComponents, value);
            }
        }

        public bool RemoveEmptyColumns
        {
            get => _removeEmptyColumns;
            set
            {
                SetField(ref _removeEmptyColumns, value);
            }
        }

        /// <summary>
        /// True when a column is a DataSheet link, matched by the "audiocatalog"
        /// substring in its query column name or by the "DataSheet" column label.
        /// </summary>
        public static bool IsDataSheetLink(ReportColumn column)
            => column != null &&
               ((column.QueryColumnName?.IndexOf("audiocatalog", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || string.Equals(column.ColumnName?.Trim(), "DataSheet", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Matches are collected into a list first, because removing from the ObservableCollection
        /// while enumerating it would throw. For example, columns Name, DataSheet and one with
        /// query name "AudioCatalogUrl" remove two columns and return 2. It returns 0 when the list
        /// is null or nothing matches.
        /// </summary>
        public int RemoveDataSheetLinkColumns()
        {
            if (this.ReportColumns == null) return 0;
            var toRemove = this.ReportColumns.Where(IsDataSheetLink).ToList();
            foreach (var col in toRemove) this.ReportColumns.Remove(col);
            return toRemove.Count;
        }

        public ReportSettings ShallowCopy()
        {
            // The copy shares the same ReportColumns collection and the same subscribers, so
            // column edits through either object show in both.
            return (ReportSettings)this.MemberwiseClone();
        }

        public ReportSettings DeepCopy()
        {
            var result = (ReportSettings)this.MemberwiseClone();
            // Cleared first so the ReportColumns assignment below raises nothing on handlers of
            // the source.
            result.PropertyChanged = null;

            var newCollection = new ObservableCollection<ReportColumn>();
            // ReportColumns must be non-null here; a null list makes the foreach throw.
            foreach (var col in ReportColumns)
            {
                newCollection.Add(col.DeepCopy());
            }
            result.ReportColumns = newCollection;
            return result;
        }

        /// <summary>
        /// Fills an empty column list with the required columns from the available ones,
        /// ordered by their default display order. A list that already holds columns is
        /// left untouched, so customised lists are kept.
        /// </summary>
        /// <param name="availableColumns"></param>
        /// <returns>True when columns were added.</returns>
        public bool EnsureDefaultColumns(IEnumerable<ReportColumn> availableColumns)
        {
            // Restores a list that was set to null, so callers can rely on a collection after this
            // call.
            if (ReportColumns == null)
            {
                this.ReportColumns = new ObservableCollection<ReportColumn>();
            }

            // An existing list is never merged with defaults, and a null source gives false
            // without changes.
            if (ReportColumns.Any() || availableColumns == null)
                return false;
            // OrderBy is stable, so ties keep source order. Required columns with orders 3, 1, 3
            // come out as the 1, then the two 3s as supplied.
            var defaultCols = availableColumns.Where(k => k.Required)
               .OrderBy(x => x.DefaultListDisplayColumnOrder);


            foreach (var col in defaultCols)
            {
                // The same instances are added, not copies, so later edits to these columns also
                // change the objects in availableColumns.
                this.ReportColumns.Add(col);
            }

            // False when availableColumns held no required column, leaving the list empty.
            return ReportColumns.Any();
        }

        public ObservableCollection<ReportColumn> ReportColumns
        {
            get => _reportColumns;
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check.
                // Adding or removing items raises CollectionChanged on the collection, not this
                // event.
                if (Equals(value, _reportColumns))
                    return;
                _reportColumns = value;
                OnPropertyChanged(nameof(ReportColumns));
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// For double? and int? the default comparer compares the wrapped values and treats two
        /// nulls as equal.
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
