/*
 * Supplies fixed string tables, read once through StringLookup by numeric key, and the data shapes
 * of a strip layout. A StripLayout gathers a LayoutMode, grid size, overall dimensions and three
 * lists: cells placed by row and column with spans, obstacles along one axis, and shapes assigned
 * to grid positions.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

internal static partial class ResourceStrings
{
    /// <summary>
    /// Writes compact single-line JSON with the relaxed encoder, which leaves characters such as
    /// non-ASCII letters as they are instead of writing escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions DeviceSpecificGroupingValueJsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// These thirteen names are resolved when the type initializes and stay fixed afterwards.
    /// </summary>
    internal static readonly IReadOnlyList<string> SupportedNames =
    [
        StringLookup.LookupString(735386906),
        StringLookup.LookupString(735392302),
        StringLookup.LookupString(735188408),
        StringLookup.LookupString(735212870),
        StringLookup.LookupString(735227477),
        StringLookup.LookupString(735195134),
        StringLookup.LookupString(735301487),
        StringLookup.LookupString(735440800),
        StringLookup.LookupString(735393466),
        StringLookup.LookupString(735394362),
        StringLookup.LookupString(735433387),
        StringLookup.LookupString(735190015),
        StringLookup.LookupString(735186533),
    ];

    /// <summary>
    /// The second and fifth values resolve through the same lookup keys as the first and fifth
    /// supported names, so those defaults match SupportedNames entries.
    /// </summary>
    internal static readonly IReadOnlyList<KeyValuePair<string, string>> KeyValueDefaults =
    [
        new(StringLookup.LookupString(735111113), StringLookup.LookupString(735111678)),
        new(StringLookup.LookupString(735111959), StringLookup.LookupString(735386906)),
        new(StringLookup.LookupString(735112027), StringLookup.LookupString(735111859)),
        new(StringLookup.LookupString(735111834), StringLookup.LookupString(735111897)),
        new(StringLookup.LookupString(735111695), StringLookup.LookupString(735227477)),
    ];

    private static readonly string[] DeviceSpecificMinPropertyDisplayNameNeedles =
    [
        StringLookup.LookupString(735200144),
        StringLookup.LookupString(735111794),
        StringLookup.LookupString(735111759),
        StringLookup.LookupString(735513993),
        StringLookup.LookupString(735111775),
    ];
}

internal static class GeometryHelpers
{
    internal static readonly string[] LayerNames =
    [
        StringLookup.LookupString(735514171),
        StringLookup.LookupString(735262440),
        StringLookup.LookupString(735262458),
        StringLookup.LookupString(735276671),
    ];

    internal sealed record StripCell(
        int Index,
        int Row,
        int Column,
        BlockExportHelper.BoundingBox Bounds,
        BlockExportHelper.BoundingBox ContentBounds,
        int RowSpan,
        int ColumnSpan);

    /// <summary>
    /// The lists are mutable List instances, so record equality compares list references rather
    /// than contents, and with-copies share the same lists.
    /// </summary>
    internal sealed record StripLayout(
        LayoutMode Mode,
        int RowCount,
        int ColumnCount,
        double TotalWidthMm,
        double TotalHeightMm,
        List<StripCell> Cells,
        List<ObstacleSpec> Obstacles,
        List<ShapeSpec> Shapes);

    /// <summary>
    /// Both flags default to false, so passing only the four required values gives an obstacle that
    /// is neither visible nor active.
    /// </summary>
    internal sealed record ObstacleSpec(
        bool IsHorizontal,
        double Position,
        double Start,
        double End,
        bool IsVisible = false,
        bool IsActive = false);

    internal sealed record ShapeSpec(
        double Width,
        double Height,
        bool IsRotated,
        int Row,
        int Column);

    /// <summary>
    /// The values are numbered explicitly, so a stored or serialized integer keeps its meaning only
    /// while these numbers stay unchanged.
    /// </summary>
    internal enum LayoutMode
    {
        Grid = 0,
        StackedStrips = 1,
        SideBySideStrips = 2,
    }
}
