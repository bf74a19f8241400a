using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Per-segment label override: the user can re-order/combine the
    /// internally calculated wire-fill/segment label per segment. When the
    /// stored text is blank the calculated label is authoritative; otherwise
    /// the override is resolved (plain text, [fill], or per-circuit).
    /// </summary>
    public static class SegmentLabelOverride
    {
        /// <summary>[fill] token (case-insensitive) - the calculated line(s).</summary>
        public const string FillToken = "[fill]";

        /// <summary>[fill] combined with a per-circuit token - shared message.</summary>
        public const string FillWithPerCircuitTokensMessage =
            "[fill] cannot be combined with per-circuit variables ([ckt], [node], [pnl], [awg], [cond], [lbl], [qty]). " +
            "Use [fill] with plain text (e.g. \"[fill] + SPARE\"), or the per-circuit variables without [fill].";

        /// <summary>Per-circuit variable tokens.</summary>
        public static readonly IReadOnlyList<string> PerCircuitTokens = new[] { "[ckt]", "[node]", "[pnl]", "[awg]", "[cond]", "[lbl]", "[qty]" };

        /// <summary>The variable table: (token, description), in display order.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> Variables = new[] {
            new KeyValuePair<string, string>(FillToken,
                "The calculated wire line(s) - the part the wire fill calculation generated, without the label cache default prefixes/suffixes applied to it."),
            new KeyValuePair<string, string>("[qty]",
                "The number of times the CircuitId appears in the calculated wire line(s) this token resolved for."),
            new KeyValuePair<string, string>("[lbl]",
                "As specified in the labeled by column in the wirepath for that circuit."),
            new KeyValuePair<string, string>("[ckt]",
                "The calculated circuit number. If not available, it contains the CircuitId."),
            new KeyValuePair<string, string>("[pnl]",
                "The calculated panel number. If not available, it contains the CircuitId."),
            new KeyValuePair<string, string>("[node]",
                "The calculated node number. If not available, it contains the CircuitId."),
            new KeyValuePair<string, string>("[awg]",
                "As specified in the size column in the wirepath for that circuit."),
            new KeyValuePair<string, string>("[cond]",
                "As specified in the conductor column in the wirepath for that circuit.")
        };

        /// <summary>
        /// True when <paramref name="isVirtual"/> is true AND
        /// <paramref name="circuitId"/> is a real (non-Empty) Guid AND
        /// <paramref name="circuitDeviceId"/> is null, otherwise false.
        /// </summary>
        public static bool IsLegacyCircuitPair(
            bool? isVirtual, Guid? circuitId, Guid? circuitDeviceId)
        {
            // A Guid.Empty circuit id counts as absent, the same as null.
            return isVirtual == true
                && circuitId.HasValue
                && circuitId.Value != Guid.Empty
                && !circuitDeviceId.HasValue;
        }

        /// <summary>True when the override has any non-whitespace content.</summary>
        public static bool IsSet(string overrideText) => !string.IsNullOrWhiteSpace(overrideText);

        /// <summary>Folds line endings to LF and trims; null when not set.</summary>
        public static string Normalize(string overrideText)
            => IsSet(overrideText)
                ? overrideText.Replace("\r\n", "\n").Replace('\r', '\n').Trim()
                : null;

        /// <summary>True when the text contains the [fill] token (case-insensitive).</summary>
        public static bool ContainsFillToken(string text)
            => !string.IsNullOrEmpty(text)
               && text.IndexOf(FillToken, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True when the text contains any per-circuit token.</summary>
        public static bool ContainsPerCircuitToken(string text)
            => !string.IsNullOrEmpty(text) && PerCircuitTokens.Any(text.Contains);

        /// <summary>
        /// Per-circuit tokens are tested before [fill], so text holding both is classed as
        /// PerCircuit; Validate reports that mix.
        /// </summary>
        public static SegmentLabelOverrideKind Classify(string overrideText)
        {
            if (!IsSet(overrideText)) return SegmentLabelOverrideKind.None;
            if (ContainsPerCircuitToken(overrideText)) return SegmentLabelOverrideKind.PerCircuit;
            if (ContainsFillToken(overrideText)) return SegmentLabelOverrideKind.Fill;
            return SegmentLabelOverrideKind.PlainText;
        }

        /// <summary>
        /// Returns a non-empty message when the override mixes [fill] with
        /// per-circuit tokens (invalid); otherwise null.
        /// </summary>
        public static string Validate(string overrideText)
        {
            if (!IsSet(overrideText)) return null;
            return ContainsFillToken(overrideText) && ContainsPerCircuitToken(overrideText)
                ? FillWithPerCircuitTokensMessage
                : null;
        }

        /// <summary>
        /// Substitutes [fill] into <paramref name="overrideText"/> with
        /// <paramref name="calculatedFill"/> (CRLF folds to LF).
        /// </summary>
        public static string SubstituteFill(string overrideText, string calculatedFill)
        {
            // The token is escaped for the regex and the replacement runs case-insensitively, so
            // "[FILL]" also matches. A "$" in the fill text is read as a substitution pattern by
            // Regex.Replace.
            if (string.IsNullOrEmpty(overrideText)) return string.Empty;
            var fill = (calculatedFill ?? string.Empty).Replace("\r\n", "\n");
            return Regex.Replace(
                    overrideText,
                    Regex.Escape(FillToken),
                    fill,
                    RegexOptions.IgnoreCase)
                .Trim();
        }

        /// <summary>
        /// Resolves the effective labels.
        /// </summary>
        /// <param name="overrideText">The stored label_override text (may be blank).</param>
        /// <param name="calculatedLabels">Calculated labels (no activation flag applied).</param>
        /// <param name="perCircuitLabels">
        /// Provider mapping a per-circuit override template to its labels.
        /// Null is treated as "no per-circuit labels available" - the result
        /// is empty.
        /// </param>
        /// <param name="fillJoiner">Joiner for calculated lines.</param>
        public static IReadOnlyList<string> Resolve(
            string overrideText,
            IReadOnlyList<string> calculatedLabels,
            Func<string, IReadOnlyList<string>> perCircuitLabels,
            string fillJoiner)
        {
            // A null calculated list becomes empty, so the default case never returns null.
            calculatedLabels ??= Array.Empty<string>();

            switch (Classify(overrideText))
            {
                case SegmentLabelOverrideKind.PlainText:
                    // Plain text keeps one entry per line; blank lines are dropped and only
                    // trailing whitespace is trimmed, so leading indentation survives.
                    return overrideText
                        .Split('\n')
                        .Select(l => l.TrimEnd('\r', ' ', '\t'))
                        .Where(l => l.Length > 0)
                        .ToArray();

                case SegmentLabelOverrideKind.Fill:
                {
                    var filled = SubstituteFill(overrideText, string.Join(fillJoiner, calculatedLabels));
                    // A [fill] override always yields a single entry, even when the calculated
                    // part spans several lines.
                    return filled.Length > 0 ? new[] { filled } : Array.Empty<string>();
                }

                case SegmentLabelOverrideKind.PerCircuit:
                {
                    // Per-circuit tokens are checked case-sensitively, unlike [fill].
                    var resolved = perCircuitLabels?.Invoke(overrideText.Trim());
                    return resolved ?? Array.Empty<string>();
                }

                default:
                    return calculatedLabels;
            }
        }

        /// <summary>
        /// Groups identical label templates, sorted ascending by template.
        /// A template containing a quantity token gets the group's count
        /// substituted; otherwise the count is prefixed as "&lt;qty&gt;-" when
        /// <paramref name="showQtyInLabel"/> is on.
        /// </summary>
        public static List<string> GroupAndCount(IEnumerable<string> templates, bool showQtyInLabel)
        {
            var labels = new List<string>();
            // Ordinal-free OrderBy uses the current culture's string comparison, so output order
            // can vary with culture. For example, "A","B","A" with showQty gives "2-A","1-B".
            var groups = templates
                .Where(l => !string.IsNullOrEmpty(l))
                .GroupBy(l => l)
                .OrderBy(g => g.Key);
            foreach (var g in groups)
            {
                // A template with its own quantity token gets the count substituted and never the
                // "n-" prefix as well.
                if (WirePathLabelGenerator.ContainsQuantityToken(g.Key))
                {
                    labels.Add(WirePathLabelGenerator.SubstituteQuantity(g.Key, g.Count()));
                }
                else if (showQtyInLabel)
                {
                    labels.Add($"{g.Count()}-{g.Key}");
                }
                else
                {
                    labels.Add(g.Key);
                }
            }
            return labels;
        }
    }

    /// <summary>Classification of a label override template.</summary>
    public enum SegmentLabelOverrideKind
    {
        /// <summary>No override - the calculated label applies.</summary>
        None,
        /// <summary>Plain override text.</summary>
        PlainText,
        /// <summary>Contains [fill].</summary>
        Fill,
        /// <summary>Contains a per-circuit token.</summary>
        PerCircuit
    }
}
