/*
 * Translates legacy report column records into ColumnDefinition objects. Each record's query
 * column name is parsed by ReportColumnMapping.ParseSqlColumnName, and then its display name, sort
 * direction, width and order are copied onto the result. CreateLegacyColumn builds the legacy
 * records themselves. The nested LegendColumns class supplies ready-made legend definitions that
 * skip parsing: each sets its Source directly and, for cache-backed columns, a DeviceLabelData
 * property name. Every LegendColumns property builds a new instance on each read, so the default
 * and full lists never share objects.
 */
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.ReportEngine.Configuration;
using AlriMex.ReportEngine.Generators;

namespace AlriMex.ReportEngine.Compatibility
{
    /// <summary>
    /// Converts legacy report columns to ColumnDefinition.
    /// </summary>
    public static class ReportSettingsAdapter
    {
        /// <summary>
        /// Converts a sequence of legacy report columns.
        /// </summary>
        public static List<ColumnDefinition> ConvertColumns(IEnumerable<LegacyReportColumn> legacyColumns)
        {
            // ToList reads the whole sequence once, here, passing each element through
            // ConvertColumn; a null sequence throws ArgumentNullException from Select.
            return legacyColumns.Select(ConvertColumn).ToList();
        }

        /// <summary>
        /// Converts a single legacy report column.
        /// </summary>
        public static ColumnDefinition ConvertColumn(LegacyReportColumn legacy)
        {
            // A null QueryColumnName is parsed as an empty string, which gives a Custom column
            // with an empty property name. For example, "CACHE_LIGHTLEGENDLABELS.Number_Candelas"
            // yields Source Cache with PropertyName DynCandelaString, and
            // "COUNT(EntitiesTable.EntityHandle)" yields a Computed Count column over
            // EntityHandle.
            var column = ReportColumnMapping.ParseSqlColumnName(legacy.QueryColumnName ?? string.Empty);
            column.DisplayName = legacy.ColumnName ?? string.Empty;
            // LegacySqlName keeps the raw, possibly null query name, not the empty-string
            // substitute used for parsing.
            column.LegacySqlName = legacy.QueryColumnName;
            column.SortAscending = legacy.SortAscending;
            column.Width = legacy.ColumnWidth;
            // The legacy order replaces SortOrder's int.MaxValue default, so every converted
            // column carries an explicit order.
            column.SortOrder = legacy.DefaultListDisplayColumnOrder;
            return column;
        }

        /// <summary>
        /// Creates a legacy report column.
        /// </summary>
        public static LegacyReportColumn CreateLegacyColumn(string columnName, string queryColumnName, bool sortAscending = false, double width = 15.0, int order = 0)
        {
            // Defaults match ColumnDefinition (width 15.0, descending sort); order defaults to 0,
            // which ConvertColumn copies into SortOrder.
            return new LegacyReportColumn
            {
                ColumnName = columnName,
                QueryColumnName = queryColumnName,
                SortAscending = sortAscending,
                ColumnWidth = width,
                DefaultListDisplayColumnOrder = order
            };
        }

        /// <summary>
        /// Predefined columns for legend reports.
        /// </summary>
        public static class LegendColumns
        {
            /// <summary>
            /// Each property is expression-bodied, so every read returns a new ColumnDefinition
            /// that callers may change without affecting other lists. None of the legend columns
            /// sets SortOrder or Width, so they keep int.MaxValue and 15.0.
            /// </summary>
            public static ColumnDefinition Symbol => new()
            {
                DisplayName = "",
                Source = ColumnSource.Entity,
                PropertyName = "",
                LegacySqlName = ""
            };

            /// <summary>
            /// Quantity is the only legend column with a Computation, so it alone has
            /// IncludeInGrouping false. ReportColumnResolver returns null for Computed sources.
            /// </summary>
            public static ColumnDefinition Quantity => new()
            {
                DisplayName = "Qty",
                Source = ColumnSource.Computed,
                PropertyName = "Qty",
                Computation = ComputationType.Count,
                LegacySqlName = ""
            };

            /// <summary>
            /// Manufacturer and PartNo are the only legend columns that sort ascending; the rest
            /// keep the default false.
            /// </summary>
            public static ColumnDefinition Manufacturer => new()
            {
                DisplayName = "",
                Source = ColumnSource.Manufacturer,
                PropertyName = "",
                LegacySqlName = "",
                SortAscending = true
            };

            public static ColumnDefinition PartNo => new()
            {
                DisplayName = "",
                Source = ColumnSource.Device,
                PropertyName = "",
                LegacySqlName = "",
                SortAscending = true
            };

            public static ColumnDefinition Description => new()
            {
                DisplayName = "",
                Source = ColumnSource.Device,
                PropertyName = "",
                LegacySqlName = ""
            };

            public static ColumnDefinition Model => new()
            {
                DisplayName = "",
                Source = ColumnSource.Device,
                PropertyName = "",
                LegacySqlName = ""
            };

            public static ColumnDefinition Category => new()
            {
                DisplayName = "",
                Source = ColumnSource.Category,
                PropertyName = "",
                LegacySqlName = ""
            };

            public static ColumnDefinition ProductLine => new()
            {
                DisplayName = "",
                Source = ColumnSource.ProductLine,
                PropertyName = "",
                LegacySqlName = ""
            };

            /// <summary>
            /// Cache-backed columns name their DeviceLabelData property through nameof, which
            /// matches what ReportColumnMapping's cache map produces for the legacy names.
            /// ReportColumnResolver therefore reads the same property whether the column came from
            /// here or from ConvertColumn.
            /// </summary>
            public static ColumnDefinition IsExisting => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.IsExisting),
                LegacySqlName = ""
            };

            public static ColumnDefinition Candelas => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynCandelaString),
                LegacySqlName = ""
            };

            public static ColumnDefinition Watts => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynWattString),
                LegacySqlName = ""
            };

            public static ColumnDefinition Decibels => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynDecibelString),
                LegacySqlName = ""
            };

            public static ColumnDefinition DeviceAddressLabels => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynDeviceAddressLabels),
                LegacySqlName = ""
            };

            public static ColumnDefinition CustomProperties => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynCustomProperties),
                LegacySqlName = ""
            };

            public static ColumnDefinition EntityProperties => new()
            {
                DisplayName = "",
                Source = ColumnSource.Cache,
                PropertyName = nameof(DeviceLabelData.DynEntityProperties),
                LegacySqlName = ""
            };

            public static ColumnDefinition BlockName => new()
            {
                DisplayName = "",
                Source = ColumnSource.BlockDefinition,
                PropertyName = "",
                LegacySqlName = ""
            };

            /// <summary>
            /// Gets the columns shown by default.
            /// </summary>
            public static List<ColumnDefinition> GetDefaultColumns()
            {
                // Five new instances in the order Symbol, Quantity, Manufacturer, PartNo,
                // Description, all of which also appear in GetAllColumns.
                return new List<ColumnDefinition> { Symbol, Quantity, Manufacturer, PartNo, Description };
            }

            /// <summary>
            /// Gets every available legend column.
            /// </summary>
            public static List<ColumnDefinition> GetAllColumns()
            {
                // Lists all sixteen legend properties once each, in an order that differs from
                // their declarations: IsExisting follows Manufacturer, and Model comes before
                // Description.
                return new List<ColumnDefinition>
                {
                    Symbol,
                    Quantity,
                    Manufacturer,
                    IsExisting,
                    PartNo,
                    Model,
                    Description,
                    Category,
                    ProductLine,
                    Candelas,
                    Watts,
                    Decibels,
                    DeviceAddressLabels,
                    CustomProperties,
                    EntityProperties,
                    BlockName
                };
            }
        }
    }
}
