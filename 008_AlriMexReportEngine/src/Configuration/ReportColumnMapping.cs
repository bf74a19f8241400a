using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AlriMex.EntityCache.LabelGenerators;
using jalnenex.workingdb;

namespace AlriMex.ReportEngine.Configuration
{
    /// <summary>
    /// Describes how to reference a column/property. Replaces legacy SQL-based column names.
    /// </summary>
    public class ColumnDefinition
    {
        /// <summary>
        /// Starts empty rather than null, so display code can read it without a null check.
        /// </summary>
        private string _displayName = string.Empty;
        private bool _sortAscending;
        /// <summary>
        /// Defaults to int.MaxValue so columns that never get an explicit order sort after every
        /// ordered column.
        /// </summary>
        private int _sortOrder = int.MaxValue;
        /// <summary>
        /// Default width of 15.0 matches the default width parameter of FromLegacySql and
        /// CreateLegacyColumn.
        /// </summary>
        private double _width = 15.0;
        private string? _formatString;

        public ColumnDefinition()
        {
        }

        /// <summary>
        /// The display name for this column (formerly ColumnName in legacy report columns).
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        /// <summary>
        /// Legacy SQL-like column name for backward compatibility.
        /// </summary>
        public string? LegacySqlName { get; set; }

        /// <summary>
        /// Where to get the value: Cache, Entity, Device, Manufacturer, etc.
        /// </summary>
        public ColumnSource Source { get; set; }

        /// <summary>
        /// The property name to access (e.g., "Number_Candelas", "Manufacturer_PartNo").
        /// </summary>
        public string PropertyName { get; set; } = string.Empty;

        /// <summary>
        /// Optional computation to aggregate this column.
        /// </summary>
        public ComputationType? Computation { get; set; }

        /// <summary>
        /// Whether this column should be used for grouping (GROUP BY).
        /// </summary>
        public bool IncludeInGrouping => !Computation.HasValue;

        /// <summary>
        /// Sort direction for this column.
        /// </summary>
        public bool SortAscending
        {
            get => _sortAscending;
            set => _sortAscending = value;
        }

        /// <summary>
        /// Display order of this column in the report.
        /// </summary>
        public int SortOrder
        {
            get => _sortOrder;
            set => _sortOrder = value;
        }

        /// <summary>
        /// Column width for display purposes.
        /// </summary>
        public double Width
        {
            get => _width;
            set => _width = value;
        }

        /// <summary>
        /// Optional format string for numeric values.
        /// </summary>
        public string? FormatString
        {
            get => _formatString;
            set => _formatString = value;
        }

        /// <summary>
        /// Creates a column definition from a legacy SQL-like column name (backward compatibility).
        /// </summary>
        public static ColumnDefinition FromLegacySql(string sqlColumnName, string displayName, bool sortAscending = false, double width = 15.0)
        {
            // Parsing runs first because it creates the instance. The display, legacy-name and
            // sort values set below overwrite whatever the parser left in place.
            var column = ReportColumnMapping.ParseSqlColumnName(sqlColumnName);
            column.DisplayName = displayName;
            // Keeps the raw input, not the trimmed form, so the column can be matched back to its
            // stored legacy setting.
            column.LegacySqlName = sqlColumnName;
            column.SortAscending = sortAscending;
            column.Width = width;
            return column;
        }
    }

    /// <summary>
    /// Utility class for converting between legacy SQL-like references and ColumnDefinition.
    /// </summary>
    public static class ReportColumnMapping
    {
        /// <summary>
        /// Maps legacy SQL table aliases to ColumnSource.
        /// </summary>
        private static readonly Dictionary<string, ColumnSource> TableAliasMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["EntitiesTable"] = ColumnSource.Entity,
            ["DeviceTable"] = ColumnSource.Device,
            ["Manufacturer"] = ColumnSource.Manufacturer,
            ["Category"] = ColumnSource.Category,
            ["ProductLine"] = ColumnSource.ProductLine,
            ["DefaultBlockDefinition"] = ColumnSource.BlockDefinition,
            ["AssemblyConfig"] = ColumnSource.AssemblyConfig,
            ["CACHE_LIGHTLEGENDLABELS"] = ColumnSource.Cache
        };

        /// <summary>
        /// Maps legacy cache column names to DeviceLabelData property names.
        /// </summary>
        private static readonly Dictionary<string, string> CachePropertyMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["IsExisting"] = nameof(DeviceLabelData.IsExisting),
            ["Number_Candelas"] = nameof(DeviceLabelData.DynCandelaString),
            ["NumberWatts"] = nameof(DeviceLabelData.DynWattString),
            ["Number_Decibels"] = nameof(DeviceLabelData.DynDecibelString),
            ["DevAddrLabelList"] = nameof(DeviceLabelData.DynDeviceAddressLabels),
            ["CustomProperties"] = nameof(DeviceLabelData.DynCustomProperties),
            ["EntityPropertiesSummary"] = nameof(DeviceLabelData.DynEntityProperties),
            ["MaintenanceDate"] = nameof(DeviceLabelData.MaintenanceDate),
            ["IsManufCode"] = nameof(DeviceLabelData.IsManufCode),
            ["Attr_MaintenanceDate"] = nameof(DeviceLabelData.Attr_MaintenanceDate),
            ["Attr_MaintenancePerformedBy"] = nameof(DeviceLabelData.Attr_MaintenancePerformedBy),
            ["Attr_PerformedBy"] = nameof(DeviceLabelData.Attr_PerformedBy),
            ["Attr_Tagnumber"] = nameof(DeviceLabelData.Attr_Tagnumber),
            ["Attr_Tagum"] = nameof(DeviceLabelData.Attr_Tagnum)
        };

        /// <summary>
        /// Parses legacy SQL-like column name to ColumnDefinition.
        /// </summary>
        public static ColumnDefinition ParseSqlColumnName(string sqlColumnName)
        {
            // Blank or whitespace-only input gives a Custom column with an empty property name.
            // The resolver returns null for such a column, so no exception is thrown.
            if (string.IsNullOrWhiteSpace(sqlColumnName))
            {
                return new ColumnDefinition { Source = ColumnSource.Custom, PropertyName = string.Empty };
            }

            // Trimming happens once here, so the anchored patterns below are not defeated by
            // leading or trailing spaces.
            var trimmed = sqlColumnName.Trim();

            // Check for COUNT/AVG/SUM computations
            if (TryParseComputation(trimmed, out var computation, out var innerColumn))
            {
                // Aggregates are checked before any prefix handling. Otherwise
                // "COUNT(EntitiesTable.EntityHandle)" would match the dotted-alias pattern and be
                // split at its dot.
                return new ColumnDefinition { Source = ColumnSource.Computed, PropertyName = innerColumn ?? string.Empty, Computation = computation };
            }

            // Check for cache prefix (fetch cache data)
            if (trimmed.StartsWith("CACHE_LIGHTLEGENDLABELS.", StringComparison.OrdinalIgnoreCase))
            {
                var propName = trimmed["CACHE_LIGHTLEGENDLABELS.".Length..].Trim();
                if (CachePropertyMap.TryGetValue(propName, out var labelProperty))
                {
                    return new ColumnDefinition { Source = ColumnSource.Cache, PropertyName = labelProperty };
                }
                return new ColumnDefinition { Source = ColumnSource.Custom, PropertyName = propName };
            }

            // Check for table alias prefix with dot notation (e.g., "EntitiesTable.EntityHandle")
            var match = Regex.Match(trimmed, @"^(\w+)\.q?(.+)$", RegexOptions.IgnoreCase);
            // Only the first dot splits the text: "A.B.C" gives alias "A" and property "B.C".
            if (match.Success)
            {
                var tableAlias = match.Groups[1].Value.Trim();
                var columnName = match.Groups[2].Value.Trim();

                // Only the alias part is passed here. It contains no dot, so ParsePropertyName
                // gives back Custom unless the alias was already known, and the property name is
                // then set from the second group.
                var column = ParsePropertyName(tableAlias);
                column.PropertyName = columnName;
                return column;
            }

            // Fallback: treat as property name
            return ParsePropertyName(trimmed);
        }

        /// <summary>
        /// Resolves "Alias.Property" to a source using the last dot. When the alias is unknown, or
        /// there is no dot, the whole name is kept as a Custom property.
        /// </summary>
        private static ColumnDefinition ParsePropertyName(string name)
        {
            // Try to resolve property name to a known source
            var lastDot = name.LastIndexOf('.');
            // A leading dot (lastDot == 0) would leave an empty alias, so that case is treated as
            // having no alias.
            if (lastDot > 0)
            {
                var tablePart = name[..lastDot].Trim();
                var propPart = name[(lastDot + 1)..].Trim();

                if (TableAliasMap.TryGetValue(tablePart, out var source))
                {
                    // A cache alias remaps a legacy cache column name to its DeviceLabelData
                    // property. Names that are not in the map fall through and keep the raw
                    // property text.
                    if (source == ColumnSource.Cache && CachePropertyMap.TryGetValue(propPart, out var cacheProp))
                    {
                        return new ColumnDefinition { Source = ColumnSource.Cache, PropertyName = cacheProp };
                    }
                    return new ColumnDefinition { Source = source, PropertyName = propPart };
                }
            }

            return new ColumnDefinition { Source = ColumnSource.Custom, PropertyName = name };
        }

        /// <summary>
        /// Recognises only whole-string COUNT(...), SUM(...) and AVG(...) with a single word
        /// inside. Anything else, including nested or multi-argument calls, returns false with
        /// computation left at its default.
        /// </summary>
        private static bool TryParseComputation(string text, out ComputationType computation, out string? innerColumn)
        {
            computation = default;
            innerColumn = null;

            // COUNT(EntitiesTable.EntityHandle) or COUNT(Qty)
            var countMatch = Regex.Match(text, @"^COUNT\((?:EntitiesTable\.)?(?:q)?(\w+)\)$", RegexOptions.IgnoreCase);
            // COUNT accepts an optional "EntitiesTable." prefix, so
            // "COUNT(EntitiesTable.EntityHandle)" yields the inner column "EntityHandle".
            if (countMatch.Success)
            {
                computation = ComputationType.Count;
                innerColumn = countMatch.Groups[1].Success ? countMatch.Groups[1].Value : "Qty";
                return true;
            }

            // SUM(Number_Candelas)
            var sumMatch = Regex.Match(text, @"^SUM\((?:q)?(\w+)\)$", RegexOptions.IgnoreCase);
            if (sumMatch.Success)
            {
                computation = ComputationType.Sum;
                innerColumn = sumMatch.Groups[1].Success ? sumMatch.Groups[1].Value : "Number_Candelas";
                return true;
            }

            // AVG(NumberWatts)
            var avgMatch = Regex.Match(text, @"^AVG\((?:DeviceTable\.)?(?:q)?(\w+)\)$", RegexOptions.IgnoreCase);
            if (avgMatch.Success)
            {
                computation = ComputationType.Average;
                innerColumn = avgMatch.Groups[1].Success ? avgMatch.Groups[1].Value : "NumberWatts";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets all supported cache property mappings.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetCachePropertyMappings() => CachePropertyMap;

        /// <summary>
        /// Gets all table alias mappings.
        /// </summary>
        public static IReadOnlyDictionary<string, ColumnSource> GetTableAliasMappings() => TableAliasMap;
    }
}
