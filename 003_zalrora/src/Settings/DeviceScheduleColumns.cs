/*
 * Builds the list of columns a device schedule report can offer. Each entry pairs a heading with a
 * query field name, a default display order and a width, and some also carry a numeric format, a
 * default flag or a sort flag. The constructor fills the list once, and every format string is
 * built from the current project's precision settings at that moment, so changing a precision
 * later only affects instances created afterwards. Replacing the whole collection raises
 * PropertyChanged through SetField. Adding or removing single entries is reported only by the
 * collection's own change events.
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
    public class DeviceScheduleColumns : INotifyPropertyChanged
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the collection already exists
        /// when the constructor adds to it through the AvailableColumns getter.
        /// </summary>
        private ObservableCollection<ReportColumn> _availableColumns = new ObservableCollection<ReportColumn>();

        public DeviceScheduleColumns()
        {
            // Entries are added in this order, but DefaultListDisplayColumnOrder is stored
            // separately and does not always follow it. The numbers mostly step by 10, which
            // leaves room to slot new columns between existing ones.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Model", QueryColumnName = "ModelName", DefaultListDisplayColumnOrder = 10, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Description", QueryColumnName = "AssetDescription", DefaultListDisplayColumnOrder = 20, ColumnWidth = 25 });
            // This column and the "Model" column both read ModelName, and "Device Name" below
            // shares AssetDescription with "Description". Each pair shows the same query field
            // under two different headings.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Model Description", QueryColumnName = "ModelName", DefaultListDisplayColumnOrder = 30, ColumnWidth = 25 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Device Name", QueryColumnName = "AssetDescription", DefaultListDisplayColumnOrder = 40, ColumnWidth = 25 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Circuit", QueryColumnName = "CircuitNumber", DefaultListDisplayColumnOrder = 50, ColumnWidth = 25 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Protocol", QueryColumnName = "ProtocolName", DefaultListDisplayColumnOrder = 60, ColumnWidth = 20 });
            // IsDefault is set on only seven entries: Address, Y, Room, Level, Site, Facility and
            // Category. Every other entry is left at the property's default.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Address", IsDefault = true, QueryColumnName = "Address", DefaultListDisplayColumnOrder = 70, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "ID/Zone", QueryColumnName = "AddressableModuleIndex", DefaultListDisplayColumnOrder = 80, ColumnWidth = 15 });
            // This entry is added after ID/Zone but has order 75. Sorting by
            // DefaultListDisplayColumnOrder therefore places it between Address (70) and ID/Zone
            // (80), not where it sits in the collection.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Is Network Module", QueryColumnName = "IsNetworkModule", DefaultListDisplayColumnOrder = 75, ColumnWidth = 18 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "X", QueryColumnName = "X", DefaultListDisplayColumnOrder = 90, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Y", IsDefault = true, QueryColumnName = "Y", DefaultListDisplayColumnOrder = 100, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Z", QueryColumnName = "Z", DefaultListDisplayColumnOrder = 110, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Room", IsDefault = true, QueryColumnName = "RoomName", DefaultListDisplayColumnOrder = 120, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Level", IsDefault = true, QueryColumnName = "LevelStr", DefaultListDisplayColumnOrder = 130, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Site", IsDefault = true, QueryColumnName = "SiteStr", DefaultListDisplayColumnOrder = 140, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Facility", IsDefault = true, QueryColumnName = "FacilityStr", DefaultListDisplayColumnOrder = 150, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "External Text", QueryColumnName = "ExternalText", DefaultListDisplayColumnOrder = 160, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Zone", QueryColumnName = "ZoneName", DefaultListDisplayColumnOrder = 170, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Qty", QueryColumnName = "Quantity", DefaultListDisplayColumnOrder = 180, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Qty with Children", QueryColumnName = "QuantityWithChildren", DefaultListDisplayColumnOrder = 190, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Qty Not Hosted", QueryColumnName = "QuantityNotHosted", DefaultListDisplayColumnOrder = 200, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Qty Not Hosted with Children", QueryColumnName = "QuantityNotHostedWithChildren", DefaultListDisplayColumnOrder = 210, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Quantity Per Unit", QueryColumnName = "QuantityWithChildrenPerLoadUnit", DefaultListDisplayColumnOrder = 220, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Quantity Left", QueryColumnName = "QuantityLeft", DefaultListDisplayColumnOrder = 230, ColumnWidth = 20 });
            // The format is "f" followed by one '#' for each unit of CurrentPrecision. For
            // example, precision 3 gives "f###" and precision 0 gives just "f". The value is read
            // from SettingsHelper.CurrentProjectSettings here, so that object must be available
            // whenever this class is constructed.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Class", QueryColumnName = "ClassName", DefaultListDisplayColumnOrder = 240, ColumnWidth = 15 ,FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Firecad Size", QueryColumnName = "FirecadSize", DefaultListDisplayColumnOrder = 250, ColumnWidth = 15 ,FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.CurrentPrecision))});
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Organisation", QueryColumnName = "OrganisationName", DefaultListDisplayColumnOrder = 260, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Organisation Category", QueryColumnName = "DesignGuideCategory", DefaultListDisplayColumnOrder = 270, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Product Category", QueryColumnName = "ProductCategory", DefaultListDisplayColumnOrder = 280, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Product Sub-Category", QueryColumnName = "ProductSubCategory", DefaultListDisplayColumnOrder = 290, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Make", QueryColumnName = "Make", DefaultListDisplayColumnOrder = 300, ColumnWidth = 15 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Product Line", QueryColumnName = "ProductLine", DefaultListDisplayColumnOrder = 310, ColumnWidth = 15 });
            // Watts is the only column whose format is built from WattsPrecision. The other
            // formatted columns use CurrentPrecision, apart from Category, which uses
            // LengthPrecision.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Watts", QueryColumnName = "Watts", DefaultListDisplayColumnOrder = 320, ColumnWidth = 15 ,FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.WattsPrecision))});
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Standby Current", QueryColumnName = "StandbyCurrentForSchedule", DefaultListDisplayColumnOrder = 330, ColumnWidth = 15 ,FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.CurrentPrecision))});
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Alarm Current", QueryColumnName = "AlarmCurrent", DefaultListDisplayColumnOrder = 340, ColumnWidth = 15 ,FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.CurrentPrecision))});
            // This entry combines IsDefault with a format string built from LengthPrecision rather
            // than CurrentPrecision. With LengthPrecision 2, for example, the string is "f##".
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Category", IsDefault = true, QueryColumnName = "CategoryName", DefaultListDisplayColumnOrder = 350, ColumnWidth = 15 , FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.LengthPrecision)) });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Hide-O-Hole Diameter", QueryColumnName = "HideOHoleDiameter", DefaultListDisplayColumnOrder = 360, ColumnWidth = 15 , FormatString = "f" + string.Concat(Enumerable.Repeat("#", SettingsHelper.CurrentProjectSettings.CurrentPrecision)) });
            // The query name here is a dotted path through Model rather than a single field name.
            // The order also jumps from 360 to 410.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Custom: Product", QueryColumnName = "Model.CustomProductId", DefaultListDisplayColumnOrder = 410, ColumnWidth = 15 });
            // SortAscending is set only on this entry and on "Next Level". All other columns keep
            // whatever default ReportColumn gives that property.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Distance To Next Area Changed", QueryColumnName = "DistanceToNextAreaChanged", DefaultListDisplayColumnOrder = 420, ColumnWidth = 10, SortAscending = true });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Next Level", QueryColumnName = "NextLevel", DefaultListDisplayColumnOrder = 430, ColumnWidth = 10, SortAscending = true });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Next Site", QueryColumnName = "NextSite", DefaultListDisplayColumnOrder = 440, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Next Room", QueryColumnName = "NextRoom", DefaultListDisplayColumnOrder = 450, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Next Facility", QueryColumnName = "NextFacility", DefaultListDisplayColumnOrder = 460, ColumnWidth = 10 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Distance To Next In Same Area", QueryColumnName = "DistanceToNextInSameArea", DefaultListDisplayColumnOrder = 470, ColumnWidth = 10 });

            
            // The order jumps from 470 to 490 here. The last three entries use orders 490, 500 and
            // 510, so they come last in default display order.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "Locations", QueryColumnName = "DevicelocationslocationlistingGrouped", DefaultListDisplayColumnOrder = 490, ColumnWidth = 35 });
            // The query name is a dotted path that ends in Count, so this column is fed a count
            // taken through Model rather than a plain value.
            AvailableColumns.Add(new ReportColumn() { ColumnName = "is not mapped to layout", QueryColumnName = "Model.ModelMappingsDisclude.Count", DefaultListDisplayColumnOrder = 500, ColumnWidth = 20 });
            AvailableColumns.Add(new ReportColumn() { ColumnName = "excess quantity", QueryColumnName = "DeviceExcessIncludesNotPlaced", DefaultListDisplayColumnOrder = 510, ColumnWidth = 20 });
            

            

        }
        /// <summary>
        /// Replacing the collection with a different instance notifies listeners under the name
        /// "AvailableColumns". Binding code watching only this property will not see items added to
        /// the existing collection.
        /// </summary>
        public ObservableCollection<ReportColumn> AvailableColumns
        {
            get { return _availableColumns; }
            // The name is passed explicitly. It matches what CallerMemberName would supply from
            // this property, so either form reports the same property.
            set { SetField(ref _availableColumns, value, "AvailableColumns"); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When no handler is attached, the null-conditional call does nothing, so raising the
        /// event is harmless with no subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the stored value actually changed and the event was raised. This
        /// lets callers skip follow-up work when the assignment changed nothing.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For ObservableCollection, the default comparer falls back to reference equality.
            // Assigning the same instance is therefore a no-op, while assigning a different
            // collection with identical contents still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            // The field is written before the event is raised, so handlers that read the property
            // during PropertyChanged see the new value. A null value is stored and reported like
            // any other change.
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
