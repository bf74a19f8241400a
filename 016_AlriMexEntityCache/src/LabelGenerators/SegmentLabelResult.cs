namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Labels produced for one segment. The default result, used on errors and missing segments,
    /// leaves the first five strings null.
    /// </summary>
    public class SegmentLabelResult
    {
        public string SegmentLabel { get; set; }
        public string ConduitLabel { get; set; }
        public string LineTypeLabel { get; set; }
        public string ConduitId { get; set; }
        public string CableIdQty { get; set; }

        /// <summary>The segment's resolved wire-line block.</summary>
        public string WireFillLabel { get; set; } = string.Empty;

        /// <summary>The calculated (never override-substituted) wire-fill label
        /// - the plain calculated line(s).</summary>
        public string CalculatedWireFillLabel { get; set; } = string.Empty;

        /// <summary>The calculated (never override-substituted) segment label.</summary>
        public string CalculatedSegmentLabel { get; set; } = string.Empty;

        /// <summary>
        /// True when the stored override has any non-whitespace content, even if it resolves to no
        /// lines.
        /// </summary>
        public bool IsOverridden { get; set; }
    }
}
