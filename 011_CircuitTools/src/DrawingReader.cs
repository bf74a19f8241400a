/*
 * Holds shared settings for reading drawings: a case-insensitive set of reserved device names and
 * JSON serializer options. Two immutable records capture constructor arguments into private
 * readonly fields, matched by position rather than by name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

internal static partial class DrawingReader
{
    /// <summary>
    /// Ordinal ignore-case comparison makes lookups match regardless of letter case, so "group" and
    /// "GROUP" are treated alike.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        AppTerms.PolygonDevice,
        AppTerms.TextDevice,
        AppTerms.GroupDevice,
        AppTerms.LineDevice,
        AppTerms.SocketDevice,
        AppTerms.CameraDevice,
        AppTerms.BlockDevice,
    };

    /// <summary>
    /// Output is written on a single line, and properties whose value is null are left out instead
    /// of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Parameter names differ from field names, so mapping follows position only: drawingNumber
    /// goes to blockName and aiD goes to outputPath. Reordering either list silently swaps stored
    /// values.
    /// </summary>
    private sealed record ExtractionOptions
    {
        private readonly string blockName;
        private readonly string layerName;
        private readonly string styleName;
        private readonly List<PathFillets.Feature> includedEntities;
        private readonly LookupTables lookupTables;
        private readonly List<PathFillets.Feature> excludedEntities;
        private readonly int maxDepth;
        private readonly bool includeHidden;
        private readonly List<string> fieldNames;
        private readonly string outputPath;

        public ExtractionOptions(
            string drawingNumber,
            string projectNumber,
            string number,
            List<PathFillets.Feature> devices,
            LookupTables summary,
            List<PathFillets.Feature> catalog,
            int count,
            bool aiE,
            List<string> warnings,
            string aiD)
        {
            blockName = drawingNumber;
            layerName = projectNumber;
            styleName = number;
            // The lists and the summary tables are stored by reference, so later changes made by
            // the caller remain visible through these fields.
            includedEntities = devices;
            lookupTables = summary;
            excludedEntities = catalog;
            maxDepth = count;
            includeHidden = aiE;
            fieldNames = warnings;
            outputPath = aiD;
        }
    }

    private sealed record LookupTables
    {
        private readonly int Version;

        private readonly Dictionary<string, int> NameIndex;

        private readonly List<string> ColumnNames;

        private readonly List<string> ColumnTypes;

        private readonly Dictionary<string, int> KeyIndex;

        private readonly List<string> KeyNames;

        /// <summary>
        /// Parameters are again mapped by position, so count becomes Version, areaSummary becomes
        /// NameIndex and typeSummary becomes KeyIndex.
        /// </summary>
        public LookupTables(int count, Dictionary<string, int> areaSummary, List<string> warnings, List<string> dimensionWarnings, Dictionary<string, int> typeSummary, List<string> areaWarnings)
        {
            Version = count;
            NameIndex = areaSummary;
            ColumnNames = warnings;
            ColumnTypes = dimensionWarnings;
            KeyIndex = typeSummary;
            KeyNames = areaWarnings;
        }
    }
}
