/*
 * Builds the text labels for one conduit segment from the project cache. GenerateSegmentLabels
 * caches its result on the segment under the key "Label" and computes it on a miss. The
 * computation combines wire fill figures from WireFillCalculator, one wire line per distinct
 * circuit template (grouped by SegmentLabelOverride), and the segment's stored override text.
 * PreviewWireFill reuses the same line building without the cache to show how override text would
 * resolve. The two Invalidate methods must be called after data changes, or cached labels stay
 * stale.
 */
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;
using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.EntityCache.LabelGenerators
{
    public class SegmentLabelGenerator : ISegmentLabelGenerator
    {
        private readonly ProjectCache _cache;
        private readonly WireFillCalculator _wireFillCalculator;
        private readonly WirePathLabelGenerator _wirePathLabelGenerator;
        /// <summary>
        /// Optional; every log call uses ?. so a null logger just disables logging.
        /// </summary>
        private readonly ILogger<SegmentLabelGenerator> _logger;

        /// <summary>
        /// The cache, fill calculator and wire path generator are required and throw
        /// ArgumentNullException when null; the logger may be omitted.
        /// </summary>
        public SegmentLabelGenerator(
            ProjectCache cache,
            WireFillCalculator wireFillCalc,
            WirePathLabelGenerator wirePathGen,
            ILogger<SegmentLabelGenerator> logger = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _wireFillCalculator = wireFillCalc ?? throw new ArgumentNullException(nameof(wireFillCalc));
            _wirePathLabelGenerator = wirePathGen ?? throw new ArgumentNullException(nameof(wirePathGen));
            _logger = logger;
        }

        public SegmentLabelResult GenerateSegmentLabels(Guid segmentId)
        {
            var segment = _cache.Segments.Get(segmentId);
            if (segment == null)
            {
                _logger?.LogWarning("Segment not found: {SegmentId}", segmentId);
                // A missing segment yields a fresh result whose untouched text properties are
                // null, apart from the ones initialised to empty.
                return new SegmentLabelResult();
            }

            // Use entity cache for label generation
            return segment.GetOrCompute("Label", () => GenerateSegmentLabelsInternal(segment.Entity));
        }

        public void InvalidateSegment(Guid segmentId)
        {
            // Both caches are cleared because the label is built from the fill result; clearing
            // only the calculator would leave the old label returned from the segment cache.
            var segment = _cache.Segments.Get(segmentId);
            segment?.InvalidateCache("Label");
            _wireFillCalculator.InvalidateSegment(segmentId);
        }

        public void InvalidateAll()
        {
            foreach (var segment in _cache.Segments.GetAll())
            {
                segment.InvalidateCache("Label");
            }
            _wireFillCalculator.InvalidateAll();
        }

        /// <summary>
        /// Resolves the final wire-line text for a segment using the supplied
        /// override text, returning the joined preview string. When the text
        /// is null/empty/whitespace the calculated lines are returned joined.
        /// </summary>
        public string PreviewWireFill(Guid segmentId, string overrideText)
        {
            try
            {
                // The project options are the row whose OptionsId is Guid.Empty; when that row is
                // missing, quantities are not shown.
                bool showQty = _cache.Options.GetAll()
                    .FirstOrDefault(o => o.Entity.OptionsId == Guid.Empty)?.Entity?.ShowQtyInWireLabel ?? false;

                // Null as the third argument builds the calculated lines; the override template is
                // passed instead only when the override uses per-circuit tokens.
                var calcLines = GenerateWirepathLabels(segmentId, showQty, null);
                string previewLineBreak = LabelFormattingSettings.WirepathLabelLines == WirepathLabelLineMode.SingleLine ? LabelFormattingSettings.WirepathSingleLineBreak : "\n";
                var lines = SegmentLabelOverride.Resolve(overrideText, calcLines, template => GenerateWirepathLabels(segmentId, showQty, template), previewLineBreak);
                // Unlike the stored label, the preview has only wire lines, without conductor
                // count or conduit fill, and any exception becomes an empty string.
                return CleanupTruncatedText(string.Join(previewLineBreak, lines));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error previewing wire fill for segment {SegmentId}", segmentId);
                return string.Empty;
            }
        }

        private SegmentLabelResult GenerateSegmentLabelsInternal(SegmentTable segment)
        {
            try
            {
                // The fill is computed first because CableIdQty, the conductor count and the
                // conduit fill percentage all come from it.
                var wireFill = _wireFillCalculator.CalculateWireFill(segment.SegmentId);
                
                var result = new SegmentLabelResult
                {
                    SegmentLabel = string.Empty,
                    ConduitLabel = string.Empty,
                    LineTypeLabel = string.Empty,
                    ConduitId = string.Empty,
                    CableIdQty = wireFill.CableIdQty
                };

                var option = _cache.Options.GetAll()
                    .FirstOrDefault(o => o.Entity.OptionsId == Guid.Empty)?.Entity;

                // Equivalent to the ?? false form in PreviewWireFill: quantities are shown only
                // when the options row exists and its flag is true.
                bool showQty = option?.ShowQtyInWireLabel == true;

                string joiner = LabelFormattingSettings.WirepathLabelLines == WirepathLabelLineMode.SingleLine ? LabelFormattingSettings.WirepathSingleLineBreak : "\n";

                // The calculated lines are the basis that an override is
                // applied to, and they feed the calculated* fields.
                var calcLines = GenerateWirepathLabels(segment.SegmentId, showQty, null);
                string overrideText = segment.LabelOverride;
                result.IsOverridden = SegmentLabelOverride.IsSet(overrideText);
                // Resolve returns the calculated lines unchanged when the override is blank, the
                // plain text lines when it has no tokens, one line with [fill] replaced by the
                // joined calculated lines, or the per-circuit lines.
                var resolvedLines = SegmentLabelOverride.Resolve(
                    overrideText, calcLines, template => GenerateWirepathLabels(segment.SegmentId, showQty, template), joiner);
                result.CalculatedWireFillLabel = CleanupTruncatedText(string.Join(joiner, calcLines));

                // Conductor count and conduit size/type with fill follow the
                // wire lines in the segment label.
                var labels = new List<string>();
                if (segment.ShowConductorCount == true && wireFill.ConductorCount > 0)
                    labels.Add($"{(int)wireFill.ConductorCount} CONDUCTORS");
                if (segment.ShowFill == true && segment.ConduitId.HasValue)
                {
                    var conduitPart = GetConduitInfo(segment.ConduitId.Value, wireFill);
                    if (!string.IsNullOrEmpty(conduitPart))
                        labels.Add(conduitPart);
                }

                string ComposeSegmentLabel(IReadOnlyList<string> lines)
                    => CleanupTruncatedText(string.Join(joiner, lines.Concat(labels)));

                result.SegmentLabel = ComposeSegmentLabel(resolvedLines);
                // Recomposed from the calculated lines only when an override applies; otherwise it
                // equals SegmentLabel.
                result.CalculatedSegmentLabel = result.IsOverridden
                    ? ComposeSegmentLabel(calcLines)
                    : result.SegmentLabel;

                result.WireFillLabel = segment.ShowWireFill == true
                    ? CleanupTruncatedText(string.Join(joiner, resolvedLines))
                    : string.Empty;

                // ConduitLabel is the conductor count and the conduit size/type
                // with fill, one per line.
                var conduitLines = new List<string>();
                // Same parts as the labels list above, but always joined with "\n" rather than the
                // configured joiner.
                if (segment.ShowConductorCount == true && wireFill.ConductorCount > 0)
                    conduitLines.Add($"{(int)wireFill.ConductorCount} CONDUCTORS");
                if (segment.ShowFill == true && segment.ConduitId.HasValue)
                {
                    var conduitStackLabel = GetConduitInfo(segment.ConduitId.Value, wireFill);
                    if (!string.IsNullOrEmpty(conduitStackLabel))
                        conduitLines.Add(conduitStackLabel);
                }
                result.ConduitLabel = CleanupTruncatedText(string.Join("\n", conduitLines));

                // LineTypeLabel is the resolved wire lines on a single line,
                // shown only when the segment shows its wire fill.
                var routingOverrideLines = SegmentLabelOverride.Resolve(
                    overrideText, calcLines, template => GenerateWirepathLabels(segment.SegmentId, showQty, template), LabelFormattingSettings.WirepathSingleLineBreak);
                // Left empty unless wire fill is shown and at least one line resolved.
                if (segment.ShowWireFill == true && routingOverrideLines.Any())
                    result.LineTypeLabel = CleanupTruncatedText(string.Join(LabelFormattingSettings.WirepathSingleLineBreak, routingOverrideLines));

                result.ConduitId = string.Empty;
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error generating labels for segment {SegmentId}", segment.SegmentId);
                // On failure every label falls back to an empty result instead of propagating the
                // exception.
                return new SegmentLabelResult();
            }
        }

        private List<string> GenerateWirepathLabels(Guid segmentId, bool showQty, string separator)
        {
            var labels = new List<string>();

            // Each link row for the segment contributes a circuit: rows with a CircuitDeviceId are
            // mapped through CircuitDevices, and rows with a CircuitId add it directly, so a row
            // with both adds two entries.
            var dbLinks = _cache.PreviousSegments
                .GetAll()
                .Where(d => d.Entity.SegmentId == segmentId)
                .Select(d => d.Entity)
                .ToList();

            if (!dbLinks.Any())
                return labels;

            var wirepaths = new List<Guid>();

            foreach (var pnl in dbLinks.Where(d => d.CircuitDeviceId.HasValue))
            {
                // A device id missing from the cache is skipped silently.
                var ckt = _cache.CircuitDevices.Get(pnl.CircuitDeviceId.Value)?.Entity;
                if (ckt != null)
                {
                    // Duplicates are kept on purpose, because GroupAndCount counts identical
                    // templates; two links producing template "A" with showQty on give "2-A".
                    wirepaths.Add(ckt.CircuitId);
                }
            }

            foreach (var node in dbLinks.Where(d => d.CircuitId.HasValue))
            {
                wirepaths.Add(node.CircuitId.Value);
            }

            // Empty templates are dropped here; GroupAndCount then merges identical ones and sorts
            // them.
            var allLabels = wirepaths
                .Select(id => separator == null
                    ? _wirePathLabelGenerator.GenerateWirePathLabelTemplate(id)
                    : _wirePathLabelGenerator.GenerateWirePathLabelTemplate(id, separator))
                .Where(l => !string.IsNullOrEmpty(l))
                .ToList();

            labels.AddRange(SegmentLabelOverride.GroupAndCount(allLabels, showQty));
            return labels;
        }

        private string GetConduitInfo(Guid conduitId, WireFillResult wireFill)
        {
            // An unknown conduit gives an empty string, which the caller leaves out of the label.
            var conduit = _cache.Conduits.Get(conduitId)?.Entity;
            if (conduit == null) return string.Empty;

            string size = conduit.Size ?? string.Empty;
            string type = conduit.Name ?? string.Empty;
            decimal fillPct = wireFill.ConduitFillPercentage;
            // For size "3/4", name "EMT" and fill 38.46 this gives "3/4-EMT", the fill prefix,
            // "38.5%" and the unit suffix; F1 rounds to one decimal place.
            return $"{size}-{type}{LabelFormattingSettings.AnnotationFillPrefix}{fillPct:F1}%{LabelFormattingSettings.AnnotationUnitSuffix}";
        }

        /// <summary>
        /// Trims surrounding line breaks, spaces and tabs from a finished
        /// label; returns an empty string for null or empty text.
        /// </summary>
        private string CleanupTruncatedText(string text)
        {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            // Only leading and trailing breaks and blanks are removed; blank lines inside the text
            // stay.
            return text.Trim(new[] { '\r', '\n', ' ', '\t' });
        }
    }
}
