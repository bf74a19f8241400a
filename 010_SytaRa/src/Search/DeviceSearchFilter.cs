using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SytaRa.Search
{
    /// <summary>
    /// Compiled form of a search string. Built once per keystroke; evaluated
    /// against every device.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Grammar, one token per space. Any token may be quoted
    /// (<c>"Smoke detector"</c>) to keep its spaces; a token that opens with a
    /// quote is never negated. A leading <c>!</c> or <c>-</c> negates, a
    /// leading <c>+</c> is dropped. <c>field:value</c> restricts the match to
    /// one field; the value still is the whole remainder, so
    /// <c>category:"Smoke detector"</c> works.
    /// </para>
    /// <para>
    /// Any-field terms are ANDed. Values under the same field are ORed:
    /// <c>manufacturer:e manufacturer:f</c> means manufacturer E or F, while
    /// <c>manufacturer:e range:detectors</c> requires both. <c>e -e</c> can
    /// never match.
    /// </para>
    /// </remarks>
    public sealed class DeviceFilter
    {
        /// <summary>The filter that matches everything.</summary>
        public static readonly DeviceFilter Empty = new(Array.Empty<DeviceSearchTerm>(),
                                                        Array.Empty<string>());

        /// <summary>
        /// Field prefixes Parse recognises. The first prefix of each field is
        /// the one <see cref="PrefixFor"/> returns.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, DeviceSearchField> Prefixes =
            new Dictionary<string, DeviceSearchField>(StringComparer.OrdinalIgnoreCase)
            {
                ["manufacturer"]  = DeviceSearchField.Manufacturer,
                ["make"]          = DeviceSearchField.Manufacturer,
                ["category"]      = DeviceSearchField.Category,
                ["device"]        = DeviceSearchField.Category,
                ["part"]          = DeviceSearchField.PartNo,
                ["model"]         = DeviceSearchField.PartNo,
                ["desc"]          = DeviceSearchField.Description,
                ["prop"]          = DeviceSearchField.Properties,
                ["range"]         = DeviceSearchField.ProductLine,
            };

        private readonly IReadOnlyList<DeviceSearchTerm> _terms;
        private readonly IReadOnlyList<string> _rawTokens;
        private readonly DeviceSearchTerm[] _any;
        private readonly (DeviceSearchField Field, string[] Values)[] _fields;

        private DeviceFilter(IReadOnlyList<DeviceSearchTerm> terms,
                             IReadOnlyList<string> rawTokens)
        {
            _terms = terms;
            _rawTokens = rawTokens;
            _any = terms.Where(t => t.Field == DeviceSearchField.Any || t.Negated).ToArray();
            // Positive field-scoped terms are grouped once per parse, not once per device. Each
            // group keeps its values in typed order, and only the values are carried into Matches.
            // Negated field-scoped terms go with the conjunctive terms above.
            _fields = terms.Where(t => t.Field != DeviceSearchField.Any && !t.Negated)
                           .GroupBy(t => t.Field)
                           .Select(g => (g.Key, g.Select(t => t.Value).ToArray()))
                           .ToArray();
        }

        /// <summary>Every term, in typed order.</summary>
        public IReadOnlyList<DeviceSearchTerm> Terms => _terms;

        /// <summary>
        /// The parsed tokens as typed, quotes and negation included, one per
        /// term: token <c>i</c> is the text of term <c>i</c> in
        /// <see cref="Terms"/>.
        /// </summary>
        public IReadOnlyList<string> RawTokens => _rawTokens;

        /// <summary>True when the filter matches everything.</summary>
        public bool IsEmpty => _terms.Count == 0;

        /// <summary>
        /// Parses <paramref name="text"/>. Input is typed by humans
        /// mid-keystroke, so an unbalanced quote just runs to the end and a
        /// token that yields no term is skipped.
        /// </summary>
        public static DeviceFilter Parse(string? text)
        {
            // Blank input skips tokenizing and returns the shared Empty filter.
            if (string.IsNullOrWhiteSpace(text))
                return Empty;

            List<DeviceSearchTerm> terms = [];
            List<string> tokens = [];

            foreach (Tok tok in Tokenize(text))
            {
                DeviceSearchTerm? term = ParseOne(tok);
                if (term is null)
                    continue;

                terms.Add(term);
                // tokens and terms are added together, so index i of RawTokens always refers to
                // the same token as Terms[i]; TextWithout relies on this pairing.
                tokens.Add(tok.Raw);
            }

            // Text whose tokens all yield no term returns the shared Empty instance, so IsEmpty
            // holds and Matches accepts every device.
            return terms.Count == 0 ? Empty : new(terms, tokens);
        }

        /// <summary>
        /// The prefix Parse recognises for a field - the help text's column 1.
        /// </summary>
        public static string? PrefixFor(DeviceSearchField field)
            => field switch
           {
                DeviceSearchField.Manufacturer => "manufacturer",
                DeviceSearchField.Category     => "category",
                DeviceSearchField.PartNo       => "part",
                DeviceSearchField.Description  => "desc",
                DeviceSearchField.Properties   => "prop",
                DeviceSearchField.ProductLine  => "range",
                _                              => null,
            };

        /// <summary>
        /// The plain-English field name the help text gives a term - the help
        /// text's column 2.
        /// </summary>
        public static string DisplayName(DeviceSearchField field)
            => field switch
           {
                DeviceSearchField.Manufacturer => "Manufacturer",
                DeviceSearchField.Category     => "Category",
                DeviceSearchField.PartNo       => "Part number",
                DeviceSearchField.Description  => "Description",
                DeviceSearchField.Properties   => "Properties",
                DeviceSearchField.ProductLine  => "Product line",
                _                              => "Any field",
           };

        /// <summary>
        /// The canonical token Parse reads back to <paramref name="term"/>:
        /// negation back to <c>-</c>, the field back to its prefix, and quotes
        /// back on when the value would not survive unquoted.
        /// </summary>
        public static string Format(DeviceSearchTerm term)
        {
            StringBuilder b = new();
            if (term.Negated)
                b.Append('-');

            string? prefix = PrefixFor(term.Field);
            if (prefix is not null)
                b.Append(prefix).Append(':');

            // Any-field values starting with !, + or - are quoted because ParseOne strips those
            // leading characters only from unquoted tokens; quoting makes Format round-trip.
            // Value[0] relies on Parse never producing an empty value. Field-scoped values need no
            // such guard, since the prefix comes first and the sign check only looks at the
            // token's first character.
            bool quote = term.Value.Any(char.IsWhiteSpace)
                      || (term.Field == DeviceSearchField.Any && term.Value[0] is '!' or '+' or '-');
            if (quote)
                b.Append('"');
            b.Append(term.Value);
            if (quote)
                b.Append('"');

            return b.ToString();
        }

        /// <summary>
        /// <paramref name="text"/> with <paramref name="term"/> on its end, or
        /// untouched when an equal term is already there - re-seeding cannot
        /// duplicate.
        /// </summary>
        public static string Append(string? text, DeviceSearchTerm term)
        {
            string value = text ?? string.Empty;
            // Equality here is record value equality on field, value and negation, so e and -e are
            // different terms and both get appended. The check re-parses the whole text, so a term
            // the user typed differently, such as make:E, still counts as present.
            if (Parse(value).Terms.Contains(term))
                return value;

            string tok = Format(term);
            // Trailing spaces are cut before the separator, so appending never doubles spaces.
            // Text that is blank or only spaces is replaced by the new token alone.
            return value.Trim().Length == 0 ? tok : value.TrimEnd() + " " + tok;
        }

        /// <summary>
        /// <see cref="RawTokens"/> joined back up, minus the one at
        /// <paramref name="termIndex"/>. Quoting is kept as typed.
        /// </summary>
        public string TextWithout(int termIndex)
        {
            // An out-of-range index removes nothing but still rejoins with single spaces, so the
            // result can differ from the typed text in spacing.
            if (termIndex < 0 || termIndex >= RawTokens.Count)
                return string.Join(" ", RawTokens);

            // Tokens are rejoined with single spaces, so the original spacing between tokens is
            // not kept even when nothing else changes.
            return string.Join(" ", RawTokens.Where((_, i) => i != termIndex));
        }

        /// <summary>True when <paramref name="index"/> satisfies every term.</summary>
        public bool Matches(DeviceSearchIndex index)
        {
            if (IsEmpty)
                return true;

            // Any-field terms are conjunctive: a negative one rejects the
            // device outright.
            foreach (DeviceSearchTerm term in _any)
            {
                // For Any, FieldText returns the Haystack, so an any-field term can match across
                // the boundary between two fields, for example the end of the manufacturer plus
                // the start of the part number.
                bool contains = index.FieldText(term.Field)
                                     .Contains(term.Value, StringComparison.Ordinal);
                // A positive term fails when the text is absent and a negated term fails when it
                // is present; both cases come down to contains equalling Negated. Example: -beam
                // against "optical beam" gives contains true, Negated true, so the device is
                // rejected.
                if (contains == term.Negated)
                    return false;
            }

            // Each field group must match at least once; one group with no match rejects the
            // device.
            foreach ((DeviceSearchField field, string[] values) in _fields)
            {
                string value = index.FieldText(field);
                bool all = false;
                // The loop stops at the first value found in the field. This makes the values of
                // one field an OR: with manufacturer:e manufacturer:f, a manufacturer of "fike"
                // passes on f.
                for (int i = 0; i < values.Length && !all; i++)
                    all = value.Contains(values[i], StringComparison.Ordinal);

                // None of the field's values occurs in it.
                if (!all)
                    return false;
            }

            return true;
        }

        // --- tokenizer -----------------------------------------------------

        internal readonly record struct Tok(string Text, bool Quoted, string Raw);

        // Iterator-shaped only to keep the lexer in one place. Any unbalanced
        // quote simply consumes the rest of the string.
        internal static IEnumerable<Tok> Tokenize(string s)
        {
            StringBuilder word = new();
            bool quoted = false;
            int start = -1;

            static Tok Make(string src, int from, int to, StringBuilder b)
                => new(b.ToString(), src[from] == '"', src.Substring(from, to - from));

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (start >= 0)
                        yield return Make(s, start, i, word);
                    word.Clear();
                    start = -1;
                    continue;
                }

                if (start < 0)
                    start = i;

                // A quote anywhere toggles quoting and is dropped from the text, so "smoke
                // det"ector reads as smoke detector. An unmatched quote leaves quoted set, and the
                // rest of the string, spaces included, becomes one token.
                if (c == '"')
                    quoted = !quoted;
                else
                    word.Append(c);
            }

            if (start >= 0)
                yield return Make(s, start, s.Length, word);
        }

        private static DeviceSearchTerm? ParseOne(Tok tok)
        {
            string word = tok.Text;
            bool negated = false;

            if (!tok.Quoted && word.Length > 0)
            {
                switch (word[0])
                {
                    case '!' or '-':
                        negated = true;
                        // Only one sign character is stripped, so --x is negated with value -x.
                        // !"a b" keeps the quotes' spaces but stays unquoted for this check,
                        // because Quoted looks only at the first character.
                        word = word[1..];
                        break;
                    case '+':
                        word = word[1..];
                        break;
                }
            }

            // A bare !, - or + is skipped as half-typed, for the same reason as an empty field
            // value below. An empty term would make Contains match every device.
            if (word.Length == 0)
                return null;

            DeviceSearchField field = DeviceSearchField.Any;
            int colon = word.IndexOf(':');
            // colon > 0 keeps a leading colon as ordinary text. An unknown prefix such as foo:bar
            // stays a single any-field term, colon included. Prefix lookup ignores case because
            // Prefixes uses OrdinalIgnoreCase.
            if (colon > 0 && Prefixes.TryGetValue(word[..colon], out DeviceSearchField p))
            {
                string value = word[(colon + 1)..];

                // "manufacturer:" is a half-typed term, not a miss: ignore it,
                // keep what is typed, let the next keystroke finish. It must
                // not reach Contains("") below either - that matches every row
                // and silently flips negation.
                if (value.Length == 0)
                    return null;

                field = p;
                word = value;
            }

            // Lowercasing matches DeviceSearchIndex, which lowercases its text with the same
            // invariant culture. Ordinal Contains then behaves case-insensitively.
            string lower = word.ToLowerInvariant();
            return lower.Length == 0 ? null : new DeviceSearchTerm(field, lower, negated);
        }
    }

    /// <summary>
    /// One device's searchable text, computed once - per row, not per
    /// keystroke, so a field-scoped term costs the same as a global one.
    /// </summary>
    public sealed class DeviceSearchIndex
    {
        /// <summary>An index with no searchable text.</summary>
        public static readonly DeviceSearchIndex Empty = new(null, null, null, null, null, null);

        /// <param name="manufacturer">Manufacturer value.</param>
        /// <param name="category">Device category value.</param>
        /// <param name="partNo">Part number value.</param>
        /// <param name="description">Description value.</param>
        /// <param name="properties">Concatenated property names/values.</param>
        /// <param name="productLine">Product line value.</param>
        public DeviceSearchIndex(
            string? manufacturer,
            string? category,
            string? partNo,
            string? description,
            string? properties = null,
            string? productLine = null)
        {
            Manufacturer = Norm(manufacturer);
            Category = Norm(category);
            PartNo = Norm(partNo);
            Description = Norm(description);
            Properties = Norm(properties);
            ProductLine = Norm(productLine);
            // Empty fields are left out so no runs of spaces appear. The field order here sets
            // which neighbouring fields an any-field term can span.
            Haystack = string.Join(" ", new[]
            {
                Properties, Manufacturer, PartNo, Description, Category, ProductLine,
            }.Where(s => s.Length > 0));
        }

        /// <summary>Lowercased manufacturer text.</summary>
        public string Manufacturer { get; }

        /// <summary>Lowercased category text.</summary>
        public string Category { get; }

        /// <summary>Lowercased part-number text.</summary>
        public string PartNo { get; }

        /// <summary>Lowercased description text.</summary>
        public string Description { get; }

        /// <summary>Lowercased properties text.</summary>
        public string Properties { get; }

        /// <summary>Lowercased product-line text.</summary>
        public string ProductLine { get; }

        /// <summary>
        /// Lowercased and space-joined - backs any-field terms.
        /// </summary>
        public string Haystack { get; }

        public string FieldText(DeviceSearchField field) => field switch
        {
            DeviceSearchField.Manufacturer => Manufacturer,
            DeviceSearchField.Category     => Category,
            DeviceSearchField.PartNo       => PartNo,
            DeviceSearchField.Description  => Description,
            DeviceSearchField.Properties   => Properties,
            DeviceSearchField.ProductLine  => ProductLine,
            _                              => Haystack,
        };

        /// <summary>
        /// Whitespace-only or null input becomes an empty string, so FieldText never returns null
        /// and Contains can be called on it without a check.
        /// </summary>
        static string Norm(string? s) => string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// <paramref name="Value"/> is lowercased at parse time; the caller matches
    /// against an already-lowercased haystack.
    /// </summary>
    /// <param name="Field">The schema row to match against, or <see cref="DeviceSearchField.Any"/> for a global term.</param>
    /// <param name="Value">The term text to match.</param>
    /// <param name="Negated">Whether this term excludes matches instead of requiring them.</param>
    public sealed record DeviceSearchTerm(DeviceSearchField Field, string Value,
                                   bool Negated);
}
