/*
 * Declares private nested types that hold state for block export analysis: mutable classes with
 * public fields, plus two records used as value keys. None has methods beyond constructors, so all
 * behavior lives in the code that fills and reads these fields. The classes create their
 * collections and most strings up front, so those are non-null right after construction.
 */
using System;

using System.Collections.Generic;

using System.Text.RegularExpressions;

using Autodesk.AutoCAD.DatabaseServices;

#pragma warning disable

internal static partial class BlockExportHelper
{
    private sealed class ParseState
    {
        public string first = string.Empty;
        public string second = string.Empty;
        public int position;
        public BoundingBox? sortOrder;
        public bool isComplete;
    }

    /// <summary>
    /// Every list, dictionary, set and buffer is created with the instance, so callers can add to
    /// them at once. Nullable doubles start at null, which keeps an unassigned limit apart from a
    /// real 0.0.
    /// </summary>
    private sealed class AnalysisContext
    {
        public List<Entity2> entities = new List<Entity2>();
        public List<Dimension> dimensions = new List<Dimension>();
        public List<Dimension> segments = new List<Dimension>();
        public int minX;
        public int minY;
        public int minZ;
        public int maxX;
        public int maxY;
        public int maxZ;
        public int columnCount;
        public int rowCount;
        public int pageCount;
        public int lineCount;
        public ComponentMatcher.ObjectBuffer rowHistory = new ComponentMatcher.ObjectBuffer(40);
        public ComponentMatcher.ObjectBuffer columnHistory = new ComponentMatcher.ObjectBuffer(10);
        public int textCount;
        public bool hasHeader;
        public bool hasFooter;
        public int startIndex;
        public int endIndex;
        public int stepCount;
        public int firstRow;
        public int lastRow;
        public int firstColumn;
        public int lastColumn;
        public int layerCount;
        public int sheetCount;
        public int groupCount;
        public double scaleX;
        public double scaleY;
        public double scaleZ;
        public double offsetX;
        public double offsetY;
        /// <summary>
        /// Lookups ignore case, so "Width" and "WIDTH" hit one entry, whereas ignoredNames below
        /// compares ordinally and treats them as distinct.
        /// </summary>
        public Dictionary<string, double> valuesByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public string title;
        public double? minLength;
        public double? maxLength;
        public double? minWidth;
        public double? maxWidth;
        public string prefix = string.Empty;
        public string suffix = string.Empty;
        public double totalWidth;
        public double totalHeight;
        public HashSet<string> ignoredNames = new HashSet<string>(StringComparer.Ordinal);
        public string label;
        public double? minArea;
        /// <summary>
        /// Starts at 0.35 rather than zero, the same default as DisplayMode.tolerance.
        /// </summary>
        public double ratio = 0.35;
        public double? maxArea;
        public double? averageArea;
        public BoundingBox? primaryOrder;
        public List<ParseState> itemGroups = new List<ParseState>();
        public List<(string, int, BoundingBox)> namedCounts = new List<(string, int, BoundingBox)>();
        public BoundingBox? secondaryOrder;
        public int depth;
        public List<CacheKey> notes = new List<CacheKey>();
        public int rotation;
        public int priority;
        public List<double[]> coordinates = new List<double[]>();
        public Dimension dimension;
        public string note;
        public double tolerance;
    }

    /// <summary>
    /// As a record, Column gets value equality over all six private fields, so two instances built
    /// from the same arguments are equal and hash alike. Its synthesized ToString shows none of
    /// these fields, because they are private.
    /// </summary>
    private sealed record Column
    {
        private readonly string layerName;
        private readonly string lineType;
        private readonly string category;
        private readonly string style;
        private readonly double width;
        private readonly double height;

        public Column(string layerName, string lineType, string category, string style, double width, double height)
        {
            this.layerName = layerName;
            this.lineType = lineType;
            this.category = category;
            this.style = style;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// Equality covers layout, Handle and blockName together, so two keys with the same Handle but
    /// different block names are not equal.
    /// </summary>
    private sealed record BlockKey
    {
        private readonly ComponentMatcher.ComponentRecord layout;

        public Guid Handle { get; init; }

        private readonly string blockName;

        public BlockKey(ComponentMatcher.ComponentRecord layout, Guid handle, string blockName)
        {
            this.layout = layout;
            Handle = handle;
            this.blockName = blockName;
        }
    }

    /// <summary>
    /// color and description start empty, while caption keeps its default until assigned.
    /// </summary>
    private sealed class CurveConnection
    {
        public ObjectId objectId;
        public string color = string.Empty;
        public string description = string.Empty;
        public EntityRef startSection;
        public EntityRef endSection;
        public GroupingModel.Unit unit;
        public bool isVisible;
        public string caption;
    }

    /// <summary>
    /// includeRegexes and excludeRegexes are not created here, so they stay null until assigned and
    /// must be set before they are iterated.
    /// </summary>
    private sealed class DisplayMode
    {
        public string pattern;
        public List<Regex> includeRegexes;
        public List<Regex> excludeRegexes;
        public bool matchAll;
        public bool ignoreCase;
        public BoundingBox? sortOrder;
        public double tolerance = 0.35;
        public double? minValue;
        public double? maxValue;
        /// <summary>
        /// Readonly only fixes the dictionary reference; entries can still be added and removed.
        /// </summary>
        public readonly Dictionary<ObjectId, (bool, bool)> visibilityById = new Dictionary<ObjectId, (bool, bool)>();
        public readonly Dictionary<string, bool> flagsByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1 instead of 0, so a default instance can be told apart from one whose count
        /// was set to zero or more.
        /// </summary>
        public int maxCount = -1;
        public bool enabled;
    }
}
