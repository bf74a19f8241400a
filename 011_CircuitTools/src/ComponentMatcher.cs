/*
 * Declares the data shapes for matching placed circuit components against part and price data,
 * such as parts, queries, filter criteria, search requests, price entries and placements, along
 * with a mutable options class and a generic sheet container. The static state is a JSON options
 * instance, a column-name array and four regexes. All of it is built once, when the class is first
 * used, from strings returned by StringLookup. SheetData<T> carries record-style equality,
 * hashing, printing, cloning and deconstruction written out by hand, and compares its lists by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

internal static class ComponentMatcher
{
    /// <summary>
    /// Writes compact JSON and leaves out properties whose value is null, so a null field is absent
    /// from the output rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Holds five names, in the order their lookups appear. If a lookup throws here, type
    /// initialization fails, and every later use of ComponentMatcher then throws
    /// TypeInitializationException.
    /// </summary>
    internal static readonly string[] ColumnNames = new string[]
    {
        StringLookup.LookupString(735230076),
        StringLookup.LookupString(735230030),
        StringLookup.LookupString(735230047),
        StringLookup.LookupString(735230890),
        StringLookup.LookupString(735230884)
    };

    /// <summary>
    /// The first three patterns match case-insensitively and are interpreted, while the fourth is
    /// compiled and case-sensitive. Only the fourth pays compile cost at type initialization.
    /// </summary>
    private static readonly Regex FirstMatchRegex = new Regex(StringLookup.LookupString(735230900), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SecondMatchRegex = new Regex(StringLookup.LookupString(735230963), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ThirdMatchRegex = new Regex(StringLookup.LookupString(735230760), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CompiledMatchRegex = new Regex(StringLookup.LookupString(735230723), RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal sealed record PartRecord(Guid Id, string PartNo, string Description, string Manufacturer);

    internal sealed record PatternRule(string Name, Regex Pattern, string Value, int Priority);

    /// <summary>
    /// Value defaults to null, so new LabelValue(PlacementStatus.NotFound) carries a status with no
    /// text.
    /// </summary>
    internal readonly record struct LabelValue(PlacementStatus Status, string Value = null);

    /// <summary>
    /// The nullable settings let a caller tell "not given" (null) apart from an explicit false or
    /// 0.
    /// </summary>
    internal sealed record ComponentQuery(string Name, string Title, bool? UseHeader, bool? IgnoreCase, double? Tolerance, List<string> IncludeNames, (double Min, double Max)? Origin, List<(double Min, double Max)> Waypoints);

    /// <summary>
    /// Fields start at their defaults: false flags, row bounds 0, and null for lists and nullable
    /// values, except waypoints, which begins as an empty list.
    /// </summary>
    internal sealed class MatchOptions
    {
        public string title;

        public bool useHeader;

        public bool ignoreCase;

        public bool trimValues;

        public bool allowEmpty;

        public bool strict;

        public double? tolerance;

        public int startRow;

        public int endRow;

        public List<string> includeNames;

        public List<string> excludeNames;

        public List<string> columnOrder;

        public BoundingBox? boundary;

        public double? minWidth;

        public double? maxWidth;

        public double? gap;

        public List<(double Min, double Max)> waypoints = new List<(double, double)>();

        public (double Min, double Max)? origin;
    }

    internal sealed record FilterCriteria(List<PlacementItem> Items, List<object> Objects, bool? UseHeader, bool? IgnoreCase, bool Strict, double? Tolerance, List<string> IncludeNames);

    internal sealed record RowSpan(int StartRow, int EndRow, int Column, bool HasHeader, int? HeaderRow = null);

    /// <summary>
    /// Behaves like a record but is written as a class. It holds priced entries paired with a T
    /// value, plus four name lists, and exposes the lists through get/set methods instead of
    /// properties.
    /// </summary>
    internal sealed class SheetData<T> : IEquatable<SheetData<T>>
    {
        private readonly List<(PriceEntry, T)> entries;

        private List<string> headerNames;

        private List<string> footerNames;

        private List<string> ignoredNames;

        private List<string> extraNames;

        public SheetData(List<(PriceEntry Value, T Total)> entries, List<string> headerNames, List<string> footerNames, List<string> ignoredNames, List<string> extraNames)
        {
            this.entries = entries;
            this.headerNames = headerNames;
            this.footerNames = footerNames;
            this.ignoredNames = ignoredNames;
            this.extraNames = extraNames;
        }

        /// <summary>
        /// Copies references only, so a clone shares every list with its source. Adding to
        /// clone.Entries therefore also changes the original's entries.
        /// </summary>
        private SheetData(SheetData<T> original)
        {
            entries = original.entries;
            headerNames = original.headerNames;
            footerNames = original.footerNames;
            ignoredNames = original.ignoredNames;
            extraNames = original.extraNames;
        }

        /// <summary>
        /// Because the class is sealed this always returns typeof(SheetData&lt;T&gt;). Equals and
        /// GetHashCode use it as the type check.
        /// </summary>
        private Type GetContractType() => typeof(SheetData<T>);

        public List<(PriceEntry, T)> Entries
        {
            get
            {
                return entries;
            }
            // The init accessor lets an object initializer replace the entry list, but only during
            // construction.
            init
            {
                entries = value;
            }
        }

        public List<string> GetHeaderNames() => headerNames;

        public void SetHeaderNames(List<string> value)
        {
            headerNames = value;
        }

        public List<string> GetFooterNames() => footerNames;

        public void SetFooterNames(List<string> value)
        {
            footerNames = value;
        }

        public List<string> GetIgnoredNames() => ignoredNames;

        public void SetIgnoredNames(List<string> value)
        {
            ignoredNames = value;
        }

        public List<string> GetExtraNames() => extraNames;

        public void SetExtraNames(List<string> value)
        {
            extraNames = value;
        }

        /// <summary>
        /// Output is the first lookup string, then the second, then the member text, then a space
        /// and '}'. PrintMembers always returns true, so the space is always written.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(StringLookup.LookupString(735229671));
            builder.Append(StringLookup.LookupString(735470405));
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is close to exhausted,
            // before printing goes deeper.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(StringLookup.LookupString(735229643));
            // StringBuilder.Append(object) calls List<T>.ToString(), which gives the list's type
            // name, not its contents.
            builder.Append(Entries);
            builder.Append(StringLookup.LookupString(735229636));
            builder.Append(GetHeaderNames());
            builder.Append(StringLookup.LookupString(735229484));
            builder.Append(GetFooterNames());
            builder.Append(StringLookup.LookupString(735229450));
            builder.Append(GetIgnoredNames());
            builder.Append(StringLookup.LookupString(735229459));
            builder.Append(GetExtraNames());
            return true;
        }

        public static bool operator !=(SheetData<T> left, SheetData<T> right)
        {
            return !(left == right);
        }

        public static bool operator ==(SheetData<T> left, SheetData<T> right)
        {
            // Two nulls compare equal. A null left operand with a non-null right gives false, and
            // otherwise the check goes to Equals.
            return (object)left == right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Combines the type hash and the five list hashes by repeatedly multiplying by
            // -1521134295 and adding, with overflow wrapping in the default unchecked context.
            // List hash codes depend on reference, so two instances holding different lists with
            // equal contents usually hash differently.
            return ((((EqualityComparer<Type>.Default.GetHashCode(GetContractType()) * -1521134295 + EqualityComparer<List<(PriceEntry, T)>>.Default.GetHashCode(entries)) * -1521134295 + EqualityComparer<List<string>>.Default.GetHashCode(headerNames)) * -1521134295 + EqualityComparer<List<string>>.Default.GetHashCode(footerNames)) * -1521134295 + EqualityComparer<List<string>>.Default.GetHashCode(ignoredNames)) * -1521134295 + EqualityComparer<List<string>>.Default.GetHashCode(extraNames);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SheetData<T>);
        }

        public bool Equals(SheetData<T> other)
        {
            // EqualityComparer<List<...>>.Default uses reference equality for lists, so Equals is
            // true only when each of the five fields points to the same list instance, or both are
            // null.
            return (object)this == other || ((object)other != null && GetContractType() == other.GetContractType() && EqualityComparer<List<(PriceEntry, T)>>.Default.Equals(entries, other.entries) && EqualityComparer<List<string>>.Default.Equals(headerNames, other.headerNames) && EqualityComparer<List<string>>.Default.Equals(footerNames, other.footerNames) && EqualityComparer<List<string>>.Default.Equals(ignoredNames, other.ignoredNames) && EqualityComparer<List<string>>.Default.Equals(extraNames, other.extraNames));
        }

        public SheetData<T> Clone() => new SheetData<T>(this);

        /// <summary>
        /// Outputs come in constructor order: entries, then the header, footer, ignored and extra
        /// lists.
        /// </summary>
        public void Deconstruct(out List<(PriceEntry Value, T Total)> entries, out List<string> headerNames, out List<string> footerNames, out List<string> ignoredNames, out List<string> extraNames)
        {
            entries = Entries;
            headerNames = GetHeaderNames();
            footerNames = GetFooterNames();
            ignoredNames = GetIgnoredNames();
            extraNames = GetExtraNames();
        }
    }

    internal sealed record ScanSettings(bool UseHeader, bool IgnoreCase, string SheetName, bool Strict, HashSet<string> ExcludedNames, Dictionary<string, string> Aliases);

    internal sealed record SearchRequest(List<string> Names, string PartNo, string Manufacturer, Guid? Id, bool IgnoreCase, bool Strict, bool IncludeAll);

    internal sealed record MatchGroup(List<ComponentRecord> Components, bool IsComplete, bool HasConflict);

    internal sealed record ComponentGroup(string Name, string Manufacturer, bool IsOptional, List<PriceEntry> Prices);

    internal readonly record struct CellBox(int Row, int Column, double Width, double Height, int Span);

    internal sealed class ObjectBuffer
    {
        private readonly int capacity;

        private int count;

        private readonly List<object> items = new List<object>();

        /// <summary>
        /// When no capacity is given it is 40. The value is fixed after construction.
        /// </summary>
        public ObjectBuffer(int capacity = 40)
        {
            this.capacity = capacity;
        }
    }

    internal readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY);

    internal sealed record CellAddress(int Row, int Column, string Sheet, string Text);

    internal sealed record ComponentRecord(string Handle, double X, double Y, double Rotation, string PartNo, string Manufacturer, Guid? Id, string Description)
    {
        /// <summary>
        /// Joins PartNo, Manufacturer and Id, with the looked-up separator after each of the first
        /// two. A null PartNo or Manufacturer adds nothing but its separator, and a null Id adds
        /// nothing. For example, PartNo "R1", Manufacturer "M" and Id null give "R1", the
        /// separator, "M", then the separator.
        /// </summary>
        public string Key => $"{PartNo + StringLookup.LookupString(735557267)}{Manufacturer + StringLookup.LookupString(735557267)}{Id}";
    }

    /// <summary>
    /// Quantity is optional and defaults to null. Price and IsIncluded are nullable but must be
    /// passed.
    /// </summary>
    internal sealed record PriceEntry(string Name, decimal? Price, bool? IsIncluded, int? Quantity = null);

    /// <summary>
    /// IsEnabled defaults to true, so an item counts as enabled unless the caller passes false.
    /// </summary>
    internal sealed record PlacementItem(string Name, (double X, double Y)? Position, List<(double Min, double Max)> Ranges, string Label, bool IsEnabled = true)
    {
        internal sealed class PointValue
        {
            public double x;

            public double y;
        }
    }

    /// <summary>
    /// Assign has value 0, which makes it the default, so default(LabelValue) has Status Assign and
    /// a null Value.
    /// </summary>
    internal enum PlacementStatus
    {
        Assign,
        Keep,
        NotFound,
        NoRoom,
        Unnamed,
        Skip
    }
}
