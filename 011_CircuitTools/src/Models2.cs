/*
 * Declares immutable value types passed between layout passes. Positional records and record
 * structs compare by value, and LayoutSummary is filled through init-only properties. Collection
 * members are compared by reference, not by content.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Value records exchanged between the layout passes.
/// </summary>
internal static class Models2
{
    /// <summary>
    /// Options that control how a laid-out graph is rendered.
    /// </summary>
    internal sealed record RenderOptions(
        string LayoutType,
        bool ShowLabels,
        bool ShowGrid,
        string Alignment,
        bool ShowDimensions,
        bool AutoCenter = true,
        bool Compact = false,
        bool ShowTooltips = true,
        bool RouteEdges = true);

    /// <summary>
    /// Equality compares RelatedIds by reference, so two records listing the same ids in different
    /// collections are unequal.
    /// </summary>
    internal readonly record struct SourceRecord(
        Guid Id,
        IReadOnlyCollection<Guid> RelatedIds,
        decimal Amount,
        double Weight);

    /// <summary>
    /// Entries defaults to null, not an empty list, so readers must check it before enumerating.
    /// </summary>
    internal sealed record DocumentEntry(
        string Title,
        string Number,
        string Revision,
        string Author,
        string Description,
        IReadOnlyList<NameValueEntry> Entries = null);

    /// <summary>
    /// Carries the same Guid, string, int, double sequence as the Measures tuples of LayoutSummary.
    /// </summary>
    internal readonly record struct NamedMeasure(
        Guid Id,
        string Name,
        int Count,
        double Length);

    /// <summary>
    /// Figures collected after a layout pass.
    /// </summary>
    internal sealed record LayoutSummary
    {
        public int NodeCount { get; init; }
        public int EdgeCount { get; init; }
        public int LevelCount { get; init; }
        public int LeafCount { get; init; }
        public int CrossingCount { get; init; }
        /// <summary>
        /// The string and collection properties below default to empty values, so an initializer
        /// that skips them leaves no null there unless null is assigned.
        /// </summary>
        public string LayoutName { get; init; } = string.Empty;
        public double Width { get; init; }
        public double Height { get; init; }
        public double TotalLength { get; init; }
        public double AverageLength { get; init; }
        public IReadOnlyList<(Guid, string, int, double)> Measures { get; init; } = Array.Empty<(Guid, string, int, double)>();
        public IReadOnlyCollection<Guid> UnplacedIds { get; init; } = Array.Empty<Guid>();
        public double Score { get; init; }
        public IReadOnlyList<TaggedItem> Items { get; init; } = Array.Empty<TaggedItem>();
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    internal sealed record NameValueEntry(
        Guid Id,
        string Name,
        string Description,
        string Value);

    internal readonly record struct TaggedItem(
        string Tag,
        Guid Id,
        string Name,
        double Value,
        bool IsSelected);
}
