/*
 * Builds a fixed catalogue of report column definitions and exposes it as a change-notifying
 * collection. The constructor appends one ReportColumn per column. Each pairs a localized header
 * with a query column name, a display-order key and a width, and some also carry a default flag,
 * ascending sort or numeric format string. Format strings are built from precision values in
 * SettingsHelper.CurrentProjectSettings while the constructor runs, so that object must be
 * non-null by then or construction throws. Replacing the whole collection goes through SetField
 * and raises PropertyChanged; adding or removing single entries is reported only by the
 * collection's own CollectionChanged event.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace zalrora.Settings
{
    /// <summary>
    /// Carries no state beyond the column collection and the change event. Every entry comes from
    /// the constructor, so each new instance starts from the same list, with formats reflecting the
    /// precision settings current at creation.
    /// </summary>
    [Serializable]
    public class LumpSumDbLossColumns : INotifyPropertyChanged
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the Add calls there always
        /// find a collection. Only the setter can swap it out afterwards, and a null passed there
        /// is stored as-is.
        /// </summary>
        private ObservableCollection<ReportColumn> _availableColumns = new ObservableCollection<ReportColumn>();
        /// <summary>
        /// Entries are appended in ascending DefaultListDisplayColumnOrder, so collection position
        /// and order value give the same sequence. Values mostly step by ten, with gaps (160, 200,
        /// 210, 340, 350, 380 to 400, 480) and two off-step values, 15 and 215. A new entry can
        /// take a free value between neighbours without renumbering the rest.
        /// </summary>
        public LumpSumDbLossColumns()
        {
            // IsDefault is set on six entries in this list, the ones with order values 10, 15,
            // 100, 150, 180 and 215; the rest do not set it.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTypeColumnName, IsDefault = true, QueryColumnName = "Type" , DefaultListDisplayColumnOrder = 10, ColumnWidth = 10});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBDescColumnName, IsDefault = true, QueryColumnName = "LumpSumLossNote" , DefaultListDisplayColumnOrder = 15, ColumnWidth = 10 });

            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBFromColumnName, QueryColumnName = "EquipAid" , DefaultListDisplayColumnOrder = 20 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSizeFColumnName, QueryColumnName = "Type", DefaultListDisplayColumnOrder = 30 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBToColumnName, QueryColumnName = "EquipAid" , DefaultListDisplayColumnOrder = 40 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSizeTColumnName, QueryColumnName = "ToDevice", DefaultListDisplayColumnOrder = 50 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLTypeColumnName, QueryColumnName = "LibRef", DefaultListDisplayColumnOrder = 60 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLengthColumnName, QueryColumnName = "FromDevice" , DefaultListDisplayColumnOrder = 70 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1ColumnName, QueryColumnName = "unitCode", DefaultListDisplayColumnOrder = 80, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1WColumnName, QueryColumnName = "eLumpSumLosses.Ac_Row_ID", DefaultListDisplayColumnOrder = 90 , ColumnWidth = 20});
            // One of four entries setting SortAscending, with order values 100, 180, 420 and 430;
            // every other entry leaves it unset.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZComputedColumnName, SortAscending = true, IsDefault = true, QueryColumnName = "eLumpSumLosses.Kit_Name", DefaultListDisplayColumnOrder = 100 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1WComputedColumnName, QueryColumnName = "eLumpSumLosses.Ac_Global_ID", DefaultListDisplayColumnOrder = 110 , ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRGroupColumnName, QueryColumnName = "eLumpSumLosses.Ac_Inline_Subtotal_Flag", DefaultListDisplayColumnOrder = 120 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBIECProductIDColumnName, QueryColumnName = "eLumpSumLosses.Item_Product_ID", DefaultListDisplayColumnOrder = 130 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRDocRefColumnName, QueryColumnName = "PCodes", DefaultListDisplayColumnOrder = 140 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDB20YearAcquisitionCostColumnName, IsDefault = true, QueryColumnName = "EstimatedPriceNoDiscount", DefaultListDisplayColumnOrder = 150 , ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDB20YearOperatingHoursColumnName, QueryColumnName = "OperatingHrPer20Year" , DefaultListDisplayColumnOrder = 170 , ColumnWidth = 15});
            // The format is built once from WattsPrecision: a precision of 2 gives "0." followed
            // by "00", i.e. "0.00", while 0 gives "0." with no digits after the point.
            // Enumerable.Repeat throws ArgumentOutOfRangeException for a negative count, which
            // would abort the constructor.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEAComputedColumnName, SortAscending = true, IsDefault = true, QueryColumnName = "eCircuit.connected_eq_element", DefaultListDisplayColumnOrder = 180 , ColumnWidth = 20,FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRGroupConsumerColumnName, QueryColumnName = "eLumpSumLosses.Item_Description", DefaultListDisplayColumnOrder = 190, ColumnWidth = 15 });
            // Built from WattsPrecision like the entry above. The resulting string stays fixed on
            // this instance, so a later change to the project precision does not update it.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLineFrom20YearLossesColumnName, IsDefault = true, QueryColumnName = "LineLoss", DefaultListDisplayColumnOrder = 215 , ColumnWidth = 20, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRLossesg20YearDemandclumnName, QueryColumnName = "eLumpSumLosses.PeakDemand", DefaultListDisplayColumnOrder = 220 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEQty20YearDemandColumnName, QueryColumnName = "Quantity", DefaultListDisplayColumnOrder = 230 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEQuntilizationPrColumnName, QueryColumnName = "Load", DefaultListDisplayColumnOrder = 240 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEDiversityFactorColumnName, QueryColumnName = "DiversityFactor", DefaultListDisplayColumnOrder = 250 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEGeneratedLosesColumnName, QueryColumnName = "NonScndary_Generated_Losses", DefaultListDisplayColumnOrder = 260 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEGenratedLossesColumnName, QueryColumnName = "eLumpSumLosses.GenratedLosses", DefaultListDisplayColumnOrder = 270 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEHpyColumnName, QueryColumnName = "eLumpSumLosses.HoursPerYear", DefaultListDisplayColumnOrder = 280 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBELConsumerLosses20YearsColumnName, QueryColumnName = "eLumpSumLosses.20YLosses", DefaultListDisplayColumnOrder = 290 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJRLDemandColumnName, QueryColumnName = "eLumpSumLosses.Length", DefaultListDisplayColumnOrder = 300 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJREUIdColumnName, QueryColumnName = "eLumpSumLosses.EUID", DefaultListDisplayColumnOrder = 310 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBELabelIdColumnName, QueryColumnName = "eLumpSumLosses.Element_ID", DefaultListDisplayColumnOrder = 320 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJRDistanceFrom20YearLossesColumnName, QueryColumnName = "eLumpSumLosses.TotDist", DefaultListDisplayColumnOrder = 330 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.WattsPrecision)) });
            // Uses LengthPrecision rather than WattsPrecision; with LengthPrecision 3 the format
            // is "0.000".
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBESegLenColumnName, QueryColumnName = "eLumpSumLosses.SegmentLength", DefaultListDisplayColumnOrder = 360 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.LengthPrecision)) });
            // Digits come from CurrentPrecision, a third independent setting, so columns in this
            // list can show different decimal counts.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBECurrentColumnName, QueryColumnName = "eLumpSumLosses.Ampacity", DefaultListDisplayColumnOrder = 370, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLineColumnName, QueryColumnName = "unitType", DefaultListDisplayColumnOrder = 410 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSafetyFactorColumnName, QueryColumnName = "eLumpSumLosses.Safety_Factor", DefaultListDisplayColumnOrder = 420 , ColumnWidth = 10, SortAscending = true});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBMinScColumnName, QueryColumnName = "eLumpSumLosses.Min_SC_Amps", DefaultListDisplayColumnOrder = 430, ColumnWidth = 10, SortAscending = true });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBMaxActualColumnName, QueryColumnName = "eLumpSumLosses.Max_Actual_Amps", DefaultListDisplayColumnOrder = 440 , ColumnWidth = 10});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLUClumnName, QueryColumnName = "eLumpSumLosses.LU_Unit", DefaultListDisplayColumnOrder = 450, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLRColumnName, QueryColumnName = "eLumpSumLosses.LU_Ref", DefaultListDisplayColumnOrder = 460, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLIDColumnName, QueryColumnName = "eLumpSumLosses.LU_Ref_ID", DefaultListDisplayColumnOrder = 470, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBFLocationColumnName, QueryColumnName = "Fac_Locn", DefaultListDisplayColumnOrder = 490, ColumnWidth = 35 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTLocationColumnName, QueryColumnName = "destLoc", DefaultListDisplayColumnOrder = 500 , ColumnWidth = 20});
            // Order value 510 is the highest, so this entry comes last whether the list is read by
            // position or ranked by value.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTVLevelFolumnName, QueryColumnName = "voltagelevel", DefaultListDisplayColumnOrder = 510 , ColumnWidth = 20});

        }

        /// <summary>
        /// The getter returns the stored reference, so any code that adds to or removes from the
        /// result edits the list that every other holder of this object sees.
        /// </summary>
        public ObservableCollection<ReportColumn> AvailableColumns
        {
            get { return _availableColumns; }
            // Routes through SetField: assigning the instance already held raises nothing, while
            // any other reference, null included, is stored and announced as AvailableColumns.
            set { SetField(ref _availableColumns, value); }
        }
        /// <summary>
        /// Raised only when the whole collection is replaced; changes inside the collection do not
        /// pass through here.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling member's name. The
        /// null-conditional invoke skips the call when there are no subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true and notifies only when the value differs. Its CallerMemberName is filled at
        /// the setter's call site, e.g. "AvailableColumns", and passed on explicitly, so
        /// OnPropertyChanged does not substitute SetField's own name.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // EqualityComparer<T>.Default falls back to reference equality for
            // ObservableCollection, which does not override Equals, so a new collection with
            // identical entries still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // Notifying after the assignment means handlers that read the property already see the
            // new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
