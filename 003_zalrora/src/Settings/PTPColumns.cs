/*
 * Builds a second fixed catalogue of report column definitions and exposes it as a
 * change-notifying collection. It uses the same ReportColumn shape: localized header, query column
 * name, display-order key and width, with default, sort and format settings on some entries. The
 * constructor fills the collection once; format strings read CurrentPrecision, LengthPrecision and
 * VoltagePrecision from SettingsHelper.CurrentProjectSettings at that moment, so that object must
 * be non-null before construction. Insertion order departs from DefaultListDisplayColumnOrder in
 * places, so showing columns by position and ranking them by order value give different sequences.
 * Whole-collection replacement raises PropertyChanged through SetField; edits inside the
 * collection raise only CollectionChanged.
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
    /// Holds only the column collection and the change event; each new instance rebuilds the same
    /// list in its constructor.
    /// </summary>
    [Serializable]
    public class PTPColumns : INotifyPropertyChanged
    {
        /// <summary>
        /// Initialized before the constructor body runs, so the Add calls always have a collection.
        /// After construction only the setter replaces it, and it stores null if given null.
        /// </summary>
        private ObservableCollection<ReportColumn> _availableColumns = new ObservableCollection<ReportColumn>();
        /// <summary>
        /// Order values mostly step by ten, with two irregular ones (382, 384) and free values such
        /// as 320 and 480. A new entry can take an unused value between neighbours without
        /// renumbering the others.
        /// </summary>
        public PTPColumns()
        {
            // Unlike LumpSumDbLossColumns, this first entry leaves IsDefault unset, so the default
            // set here starts further down the list.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTypeColumnName, QueryColumnName = "Type" , DefaultListDisplayColumnOrder = 10, ColumnWidth = 10});
            
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBFromColumnName, QueryColumnName = "EquipAid" , DefaultListDisplayColumnOrder = 20 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSizeFColumnName, QueryColumnName = "Type", DefaultListDisplayColumnOrder = 30 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBToColumnName, QueryColumnName = "EquipAid" , DefaultListDisplayColumnOrder = 40 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSizeTColumnName, QueryColumnName = "ToDevice", DefaultListDisplayColumnOrder = 50 , ColumnWidth = 25});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLTypeColumnName, QueryColumnName = "LibRef", DefaultListDisplayColumnOrder = 60 , ColumnWidth = 20});
            // IsDefault is set here and on eleven later entries, those with order values 100, 150,
            // 250, 260, 340, 350, 360, 370, 380, 390 and 400. Two entries, 382 and 384, spell it
            // out as false, and the rest leave it unset.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLengthColumnName, QueryColumnName = "FromDevice" , DefaultListDisplayColumnOrder = 70 , ColumnWidth = 20, IsDefault = true});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1ColumnName, QueryColumnName = "unitCode", DefaultListDisplayColumnOrder = 80, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1WColumnName, QueryColumnName = "eLumpSumLosses.Ac_Row_ID", DefaultListDisplayColumnOrder = 90 , ColumnWidth = 20});
            // This entry has no SortAscending, so in this catalogue only the entries with order
            // values 420 and 430 set it.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZComputedColumnName, IsDefault = true, QueryColumnName = "eLumpSumLosses.Kit_Name", DefaultListDisplayColumnOrder = 100 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBZ1WComputedColumnName, QueryColumnName = "eLumpSumLosses.Ac_Global_ID", DefaultListDisplayColumnOrder = 110 , ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRGroupColumnName, QueryColumnName = "eLumpSumLosses.Ac_Inline_Subtotal_Flag", DefaultListDisplayColumnOrder = 120 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBIECProductIDColumnName, QueryColumnName = "eLumpSumLosses.Item_Product_ID", DefaultListDisplayColumnOrder = 130 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRDocRefColumnName, QueryColumnName = "PCodes", DefaultListDisplayColumnOrder = 140 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDB20YearAcquisitionCostColumnName, IsDefault = true, QueryColumnName = "EstimatedPriceNoDiscount", DefaultListDisplayColumnOrder = 150 , ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRLossesg20YearDemandclumnName, QueryColumnName = "eLumpSumLosses.PeakDemand", DefaultListDisplayColumnOrder = 160, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEQty20YearDemandColumnName, QueryColumnName = "Quantity", DefaultListDisplayColumnOrder = 170 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEQuntilizationPrColumnName, QueryColumnName = "Load", DefaultListDisplayColumnOrder = 180 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEDiversityFactorColumnName, QueryColumnName = "DiversityFactor", DefaultListDisplayColumnOrder = 190 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEGeneratedLosesColumnName, QueryColumnName = "NonScndary_Generated_Losses", DefaultListDisplayColumnOrder = 200 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEGenratedLossesColumnName, QueryColumnName = "eLumpSumLosses.GenratedLosses", DefaultListDisplayColumnOrder = 210 , ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEHpyColumnName, QueryColumnName = "eLumpSumLosses.HoursPerYear", DefaultListDisplayColumnOrder = 220, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBELConsumerLosses20YearsColumnName, QueryColumnName = "eLumpSumLosses.20YLosses", DefaultListDisplayColumnOrder = 230 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = "", QueryColumnName = "", DefaultListDisplayColumnOrder = 240, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            // Appended before the 250 entry on the next line but given 260, so ranking by order
            // value swaps the two. Its digits come from CurrentPrecision: a precision of 1 yields
            // "0.0", and a negative value makes Enumerable.Repeat throw.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBELCLosses20YearsOperationalCostColumnName, IsDefault = true, QueryColumnName = "ePTPLosses.20YLosses", DefaultListDisplayColumnOrder = 260, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDB20YearOperatingHoursColumnName, IsDefault = true, QueryColumnName = "OperatingHrPer20Year" , DefaultListDisplayColumnOrder = 250 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEAComputedColumnName, QueryColumnName = "eCircuit.connected_eq_element", DefaultListDisplayColumnOrder = 270 , ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBRGroupConsumerColumnName, QueryColumnName = "eLumpSumLosses.Item_Description", DefaultListDisplayColumnOrder = 280, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJRLDemandColumnName, QueryColumnName = "eLumpSumLosses.Length", DefaultListDisplayColumnOrder = 290 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJREUIdColumnName, QueryColumnName = "eLumpSumLosses.EUID", DefaultListDisplayColumnOrder = 300 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBELabelIdColumnName, QueryColumnName = "eLumpSumLosses.Element_ID", DefaultListDisplayColumnOrder = 310, ColumnWidth = 15 });
            // Reads the ePTPLosses prefix like the 260 entry, while its neighbours read
            // eLumpSumLosses, and takes its digits from CurrentPrecision. No entry uses 320, so by
            // value it follows 310 directly.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBEJRDistanceFrom20YearLossesColumnName, QueryColumnName = "ePTPLosses.TotDist", DefaultListDisplayColumnOrder = 330 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "", IsDefault = true, QueryColumnName = "", DefaultListDisplayColumnOrder = 340, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });

            // LengthPrecision governs this format; a LengthPrecision of 2 gives "0.00" regardless
            // of the other precision settings.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBESegLenColumnName, IsDefault = true, QueryColumnName = "eLumpSumLosses.SegmentLength", DefaultListDisplayColumnOrder = 350 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.LengthPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBECurrentColumnName, IsDefault = true, QueryColumnName = "eLumpSumLosses.Ampacity", DefaultListDisplayColumnOrder = 360 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            // VoltagePrecision drives this and the next four entries: with VoltagePrecision 3 each
            // gets "0.000". The strings are fixed once built, so later precision changes do not
            // reach this instance.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltageColumnName, IsDefault = true, QueryColumnName = "LL_Volt", DefaultListDisplayColumnOrder = 370, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)) });
            // Added before the 380 entry two lines down, yet numbered 382. Ranking by order value
            // places this and the 384 entry after 380 and before 390.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltageDropPercentColumnName, IsDefault = false, QueryColumnName = "LL_VPO", DefaultListDisplayColumnOrder = 382, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltageDropColumnName, IsDefault = false, QueryColumnName = "LL_VPO1", DefaultListDisplayColumnOrder = 384, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltageAtFLocationSetQSettingsColumnName, IsDefault = true, QueryColumnName = "V_LL", DefaultListDisplayColumnOrder = 380 , ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltageAtTLocationSetQSettingsColumnName, IsDefault = true, QueryColumnName = "V_LL_To", DefaultListDisplayColumnOrder = 390, ColumnWidth = 15, FormatString = "0." + string.Concat(Enumerable.Repeat("0", SettingsHelper.CurrentProjectSettings.VoltagePrecision)) });
            // Fixed one-decimal format that ignores VoltagePrecision: as a custom numeric format,
            // "0.0" renders 12.345 as 12.3 and 7 as 7.0.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.PTPVoltagePCUColumnName, IsDefault = true, QueryColumnName = "OCPDDevice_LL_Volt", DefaultListDisplayColumnOrder = 400, ColumnWidth = 15, FormatString = "0.0" });
            // From here on, order values ascend again in step with position, ending at 510.
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLineColumnName, QueryColumnName = "unitType", DefaultListDisplayColumnOrder = 410 , ColumnWidth = 15});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBSafetyFactorColumnName, QueryColumnName = "eLumpSumLosses.Safety_Factor", DefaultListDisplayColumnOrder = 420 , ColumnWidth = 10, SortAscending = true});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBMinScColumnName, QueryColumnName = "eLumpSumLosses.Min_SC_Amps", DefaultListDisplayColumnOrder = 430, ColumnWidth = 10, SortAscending = true });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBMaxActualColumnName, QueryColumnName = "eLumpSumLosses.Max_Actual_Amps", DefaultListDisplayColumnOrder = 440 , ColumnWidth = 10});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLUClumnName, QueryColumnName = "eLumpSumLosses.LU_Unit", DefaultListDisplayColumnOrder = 450, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLRColumnName, QueryColumnName = "eLumpSumLosses.LU_Ref", DefaultListDisplayColumnOrder = 460, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBLIDColumnName, QueryColumnName = "eLumpSumLosses.LU_Ref_ID", DefaultListDisplayColumnOrder = 470, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBFLocationColumnName, QueryColumnName = "Fac_Locn", DefaultListDisplayColumnOrder = 490, ColumnWidth = 35 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTLocationColumnName, QueryColumnName = "destLoc", DefaultListDisplayColumnOrder = 500 , ColumnWidth = 20});
            AvailableColumns.Add(new ReportColumn() { ColumnName = Localizations.LSDBTVLevelFolumnName, QueryColumnName = "voltagelevel", DefaultListDisplayColumnOrder = 510 , ColumnWidth = 20});
        }

        /// <summary>
        /// Returns the stored reference, so edits made through it change the list that every holder
        /// of this object sees.
        /// </summary>
        public ObservableCollection<ReportColumn> AvailableColumns
        {
            get { return _availableColumns; }
            // Replacing the collection goes through SetField: the same reference raises nothing,
            // and any other, null included, is stored and announced under AvailableColumns.
            set { SetField(ref _availableColumns, value); }
        }
        /// <summary>
        /// Fires only for whole-collection replacement; additions and removals inside the
        /// collection are reported by its own CollectionChanged.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// If called without an argument, CallerMemberName fills in the caller's name. The
        /// null-conditional invoke does nothing when no handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and notifies only on a real change, returning whether one happened. The property
        /// name is captured at the setter's call site and forwarded explicitly, so the event names
        /// AvailableColumns rather than SetField.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The default comparer uses reference equality for ObservableCollection, since it does
            // not override Equals, so a distinct collection with identical entries still counts as
            // new.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // Raising after the assignment lets handlers read the new value through the property.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
