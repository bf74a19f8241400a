using System;
using SytaRa.Search;

namespace CircuitTools.WPF_Controls
{
    /// <summary>
    /// A single attribute filter as shown in the filter bar chip.
    /// </summary>
    public sealed class FilterToken : IEquatable<FilterToken>
    {
        private readonly DeviceSearchField _field;
        private readonly string _value;
        private readonly bool _negated;
        private readonly string _label;
        private readonly string _searchKey;

        private FilterToken(DeviceSearchField field, string value, bool negated,
            string label, string searchKey)
        {
            _field = field;
            _value = value;
            _negated = negated;
            _label = label;
            _searchKey = searchKey;
        }

        /// <summary>The column this chip filters on.</summary>
        public DeviceSearchField Field { get { return _field; } }

        /// <summary>The chip's value.</summary>
        public string Value { get { return _value; } }

        /// <summary><see langword="true"/> for an exclusion,
        /// <see langword="false"/> to include.</summary>
        public bool Negated { get { return _negated; } }

        /// <summary>The chip's display text.</summary>
        public string Label { get { return _label; } }

        /// <summary>
        /// The value as written into the search box.
        /// </summary>
        public string SearchKey { get { return _searchKey; } }

        /// <summary>
        /// Creates a facet chip from what the user <i>typed</i>.
        /// </summary>
        /// <param name="field">The recognised column.</param>
        /// <param name="spelled">The typed value.</param>
        public static FilterToken Facet(DeviceSearchField field, string spelled)
        {
            // Leading and trailing whitespace is dropped before anything else, so "  Foo " and
            // "Foo" yield the same chip; the untrimmed text reaches neither the label nor the
            // search key.
            var trimmed = spelled.Trim();
            // Value is lower-cased for comparison while the label and search key keep the typed
            // casing, so "ABC" and "abc" make equal chips with different display text. Facet chips
            // always include, never exclude.
            return new FilterToken(field, trimmed.ToLowerInvariant(), false,
                DeviceFilter.DisplayName(field) + StringLookup.LookupString(735454579) + trimmed, trimmed);
        }

        /// <summary>
        /// Creates a chip from an already-structured search term, taking
        /// the value from the term without re-parsing it.
        /// </summary>
        public static FilterToken FromTerm(DeviceSearchTerm term, string label)
        {
            // Value is taken as given, without trimming or lower-casing, so a term chip equals a
            // typed chip only if the term's value is already in that form.
            return new FilterToken(term.Field, term.Value, term.Negated, label,
                term.Value);
        }

        /// <summary>
        /// The term this chip represents.
        /// </summary>
        public DeviceSearchTerm ToTerm()
        {
            return new DeviceSearchTerm(Field, Value, Negated);
        }

        /// <inheritdoc/>
        public bool Equals(FilterToken other)
        {
            // Label and SearchKey are ignored, so chips with different display text but the same
            // column, value and exclusion are equal.
            return other != null && Field == other.Field &&
                Negated == other.Negated &&
                string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FilterToken);
        }

        public override int GetHashCode()
        {
            // Uses the same three members as Equals, so equal chips always hash alike.
            return HashCode.Combine(Field, Value, Negated);
        }

        public override string ToString()
        {
            return Label;
        }
    }
}
