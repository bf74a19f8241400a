using System;
using System.Collections.Generic;
using AlriMex.ReportEngine.Configuration;

namespace AlriMex.ReportEngine.Core
{
    /// <summary>
    /// Report generation options
    /// </summary>
    public class ReportOptions
    {
        /// <summary>
        /// Type of report to generate
        /// </summary>
        public ReportType ReportType { get; set; }

        /// <summary>
        /// Columns to include in the report
        /// </summary>
        public List<ColumnDefinition> Columns { get; set; } = new List<ColumnDefinition>();

        /// <summary>
        /// Include existing parts in the report
        /// </summary>
        public bool IncludeExistingParts { get; set; } = false;

        /// <summary>
        /// Group by columns for PartsList (optional custom grouping)
        /// </summary>
        public bool GroupByColumns { get; set; } = true;

        /// <summary>
        /// Filter by specific device handles (optional)
        /// </summary>
        public List<string> HandleFilter { get; set; }

        /// <summary>
        /// Filter by specific drawing ID (optional)
        /// If null, all drawings will be included
        /// </summary>
        public Guid? DrawingId { get; set; }

        /// <summary>
        /// For PartsList: Include detected assembly components (Cap, Base, Sensor) separately
        /// </summary>
        public bool IncludeAssemblyComponents { get; set; } = false;

        /// <summary>
        /// For PartsList: Place assembly components last (after parent assemblies)
        /// </summary>
        public bool PlaceAssemblyComponentsLast { get; set; } = false;
    }

    /// <summary>
    /// Report row with dynamic column values
    /// </summary>
    public class ReportRow
    {
        /// <summary>
        /// Dictionary of column name to value
        /// </summary>
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Get value as string
        /// </summary>
        public string GetString(string columnName)
        {
            // A missing column and a column holding null both yield an empty string, so callers
            // cannot tell the two apart; any other value goes through its own ToString.
            return Values.TryGetValue(columnName, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Get value as specific type
        /// </summary>
        public T GetValue<T>(string columnName)
        {
            // Returns default(T) when the column is absent, holds null or holds a different type;
            // no conversion is tried, so a boxed int read as long gives 0 rather than the number.
            return Values.TryGetValue(columnName, out var value) && value is T typedValue ? typedValue : default(T);
        }
    }
}
