using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Sheet, polygon and product data used when laying out drawings for a report
/// </summary>
internal static class SheetLayout
{
    /// <summary>
    /// Six label strings, each resolved once through StringLookup.LookupString when SheetLayout is
    /// first initialized.
    /// </summary>
    internal static readonly string[] labels = new string[]
    {
        StringLookup.LookupString(735297799),
        StringLookup.LookupString(735424589),
        StringLookup.LookupString(735441633),
        StringLookup.LookupString(735298656),
        StringLookup.LookupString(735297811),
        StringLookup.LookupString(735297896)
    };

    /// <summary>
    /// One report sheet with its size, segments, weights and tags
    /// </summary>
    internal sealed class Sheet
    {
        public double Width;
        public double Height;
        /// <summary>
        /// Title and Category start as empty strings, so reading them on a fresh Sheet yields an
        /// empty string rather than null.
        /// </summary>
        public string Title = string.Empty;
        public string Category = string.Empty;
        /// <summary>
        /// Each segment key maps to a list of bounds. The dictionaries and the tag set are created
        /// with the sheet, so callers can add entries without first checking for null.
        /// </summary>
        public Dictionary<string, List<Bounds3>> Segments = new Dictionary<string, List<Bounds3>>();
        public Dictionary<string, double> Weights = new Dictionary<string, double>();
        public HashSet<string> Tags = new HashSet<string>();
    }

    /// <summary>
    /// Only Name can be read from outside; source, target and enabled live in private fields set by
    /// the constructor. The record's generated equality still compares all four fields, so two
    /// links with the same name but different endpoints are not equal.
    /// </summary>
    internal sealed record Link
    {
        private readonly string source;
        private readonly string target;
        private readonly string name;
        private readonly bool enabled;

        public Link(string source, string target, string name, bool enabled)
        {
            this.source = source;
            this.target = target;
            this.name = name;
            this.enabled = enabled;
        }

        public string Name
        {
            get { return name; }
            // The init accessor lets a with expression or an object initializer replace the name
            // while the other fields keep their constructed values.
            init { name = value; }
        }
    }

    /// <summary>
    /// Only Manufacturer and Description are readable from outside. The other five constructor
    /// values count only toward the record's generated equality and hash code.
    /// </summary>
    internal sealed record ProductInfo
    {
        private readonly string code;
        private readonly string manufacturer;
        private readonly string model;
        private readonly string description;
        private readonly string type;
        private readonly string size;
        private readonly string notes;

        public ProductInfo(string code, string manufacturer, string model, string description, string type, string size, string notes)
        {
            this.code = code;
            this.manufacturer = manufacturer;
            this.model = model;
            this.description = description;
            this.type = type;
            this.size = size;
            this.notes = notes;
        }

        public string Manufacturer
        {
            get { return manufacturer; }
            init { manufacturer = value; }
        }

        public string Description
        {
            get { return description; }
            init { description = value; }
        }
    }

    /// <summary>
    /// Three dimensional bounds with rotation, scale and elevation
    /// </summary>
    internal sealed class Bounds3
    {
        public double MinX;
        public double MinY;
        public double MinZ;
        public double MaxX;
        public double MaxY;
        public double MaxZ;
        public double Rotation;
        public double Elevation;
        /// <summary>
        /// Scale starts at 1 while every other field starts at 0, so a new Bounds3 is unscaled.
        /// </summary>
        public double Scale = 1d;
    }

    /// <summary>
    /// Labelled outline with its placement and vertices
    /// </summary>
    internal sealed class Polygon
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public double Angle;
        public string Label = string.Empty;
        /// <summary>
        /// Vertices holds pairs of doubles in list order and begins empty.
        /// </summary>
        public List<(double, double)> Vertices = new List<(double, double)>();
    }

    /// <summary>
    /// Equality is written by hand here. It compares the five constructor values and the split word
    /// list, while GetHashCode uses only the five values.
    /// </summary>
    internal sealed record TagSet
    {
        private readonly string text;
        private readonly string family;
        private readonly string model;
        private readonly string description;
        private readonly string manufacturer;
        private readonly List<string> words;

        public TagSet(string text, string family, string model, string description, string manufacturer = null)
        {
            this.text = text;
            this.family = family;
            this.model = model;
            this.description = description;
            this.manufacturer = manufacturer;
            // Null text gives an empty list. Otherwise the text is split on spaces with empty
            // pieces dropped, so "  red  lamp " becomes ["red", "lamp"].
            words = (text ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(word => word.Trim())
                .ToList();
        }

        public string Manufacturer
        {
            get { return manufacturer; }
            init { manufacturer = value; }
        }

        public bool Equals(TagSet other)
        {
            return other is not null && text == other.text && family == other.family && model == other.model
                && description == other.description && manufacturer == other.manufacturer && words.SequenceEqual(other.words);
        }

        public override int GetHashCode()
        {
            // words is left out, but it is computed from text alone, so two TagSets that are equal
            // by Equals still get the same hash.
            return HashCode.Combine(text, family, model, description, manufacturer);
        }
    }
}

/// <summary>
/// Collects elapsed milliseconds per named step
/// </summary>
internal sealed partial class Profiler
{
    private readonly List<string> names = new List<string>();
    private readonly Dictionary<string, long> totals = new Dictionary<string, long>();

    /// <summary>Adds a step's elapsed milliseconds to its total; steps keep the order they were first seen in.</summary>
    private void Record(string name, long elapsedMilliseconds)
    {
        // The first time a name appears it is appended to names and its total is set to 0, so
        // names keeps first-seen order and holds no duplicates.
        if (!totals.ContainsKey(name))
        {
            names.Add(name);
            totals[name] = 0;
        }
        // Repeated steps add up: recording "load" with 5 and then 3 leaves totals["load"] at 8 and
        // names with a single "load" entry.
        totals[name] += elapsedMilliseconds;
    }

    /// <summary>
    /// Times one named step from construction until Dispose and then reports it to the owning
    /// Profiler, which suits a using block.
    /// </summary>
    private sealed class TimingScope : IDisposable
    {
        private readonly Profiler owner;
        private readonly string name;
        private bool disposed;
        /// <summary>
        /// The stopwatch starts when the scope is created, so the measured time covers everything
        /// between construction and the first Dispose.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        internal TimingScope(Profiler owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public void Dispose()
        {
            // Only the first Dispose records a time. Later calls return here, so a scope disposed
            // twice does not count its time twice.
            if (disposed)
                return;

            disposed = true;
            owner.Record(name, stopwatch.ElapsedMilliseconds);
        }
    }
}

internal static class Caches
{
}

internal static partial class Exporter
{
    /// <summary>
    /// Shared serializer options that leave out any property whose value is null when writing JSON.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
