using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Settings
{
    /// <summary>
    /// Common access to the per-report settings, so flags and the overall width can be
    /// read and applied across all generated reports at once.
    /// </summary>
    public static class ReportDefaults
    {
        /// <summary>
        /// Scope for the "List Existing Parts" flag; these names must match the generator names in
        /// Reports exactly, or that report drops out of the flag.
        /// </summary>
        private static readonly string[] ComponentReports =
        {
            "PTP", "Lump Sum", "MTG Device Schedule", "Audio DbLoss", "Battery Calculations", "Legend", "BOM",
        };

        /// <summary>Flags surfaced as checkboxes in the "All Reports" panel.</summary>
        public static readonly IReadOnlyList<Flag> Flags = new[]
        {
            new Flag("Include Formulas",              "Include the Formula/Qty in the report when the component is assembled by a Formula.",
                get: s => s.IncludeFormulas,        set: (s, v) => s.IncludeFormulas = v),
            new Flag("List Assembly Parts",           "List the sub-parts of an assembled component alongside it (where the report supports it).",
                get: s => s.IncludeAssemblyComponents, set: (s, v) => s.IncludeAssemblyComponents = v),
            new Flag("Use Short Description",         "Use each part's short description where one exists.",
                get: s => s.UseShortDescription,    set: (s, v) => s.UseShortDescription = v),
            new Flag("Place Assembly Parts Last",     "List assemblies after their parts, rather than before them.",
                get: s => s.PlaceAssemblyComponentsLast, set: (s, v) => s.PlaceAssemblyComponentsLast = v),
            new Flag("Include Child Circuits",        "Include child circuits of the selected parent(s).",
                get: s => s.IncludeChildCircuits,   set: (s, v) => s.IncludeChildCircuits = v),
            new Flag("List Existing Parts",           "Include parts already on the drawing, not only parts added by this tool.",
                get: s => s.IncludeExistingParts,    set: (s, v) => s.IncludeExistingParts = v, ComponentReports),
            new Flag("Show Hierarchy Part Number",    "Show the panel hierarchy's part number instead of the component's own.",
                get: s => s.ShowHierarchyPartNumber, set: (s, v) => s.ShowHierarchyPartNumber = v, "Legend", "BOM"),
        };

        /// <summary>Each generated report and its settings object, in a stable order.</summary>
        public static IReadOnlyList<(string GeneratorName, ReportSettings Settings)> Reports(ProjectSettings p) => new[]
        {
            ("PTP",                       p.PTPReportSettings),
            ("Lump Sum",                  p.LumpSumReportSettings),
            ("Lump Sum DbLoss",           p.LumpSumDbLossSettings),
            ("MTG Device Schedule",       p.DeviceScheduleReportSettings),
            ("Audio DbLoss",              p.DbLossReportSettings),
            ("Battery Calculations",      p.BatteryCalcSettings),
            ("Panel Summary",             p.PanelSummarySettings),
            ("Speaker Summary",           p.SpeakerSummarySettings),
            ("PTP Summary",               p.PTPSummarySettings),
            ("Legend",                    p.LegendReportSettings),
            ("BOM",                       p.BOMReportSettings),
            ("Cable/Conductor Schedule",  p.CableReportSettings),
            ("Conduit Fill Schedule",     p.CondiutFillScheduleSettings),
        };

        /// <summary>One boolean flag: its label, tooltip, the getter/setter over a
        /// <see cref="ReportSettings"/>, and an optional generator-name filter.</summary>
        public sealed class Flag
        {
            public string Label { get; }
            public string ToolTip { get; }
            private readonly Func<ReportSettings, bool> _get;
            private readonly Action<ReportSettings, bool> _set;
            private readonly string[] _names;   // null = all reports

            internal Flag(string label, string toolTip, Func<ReportSettings, bool> get, Action<ReportSettings, bool> set, params string[] names)
            {
                Label = label; ToolTip = toolTip; _get = get; _set = set;
                // An empty names array means the flag applies to every report; a list limits it to
                // those generator names.
                _names = names.Length == 0 ? null : names;
            }

            /// <summary>
            /// Reports whose settings object is null are skipped, so Common and Apply work only on
            /// the settings that exist.
            /// </summary>
            private IEnumerable<ReportSettings> Scope(ProjectSettings p)
                => ReportDefaults.Reports(p).Where(Match).Select(r => r.Settings);

            /// <summary>The flag's shared value across the scoped reports, or null when
            /// they disagree (so a checkbox can show indeterminate rather than guessing).</summary>
            public bool? Common(ProjectSettings p)
            {
                // With no reports in scope the list is empty, so Common returns null, just as it
                // does when values disagree.
                var distinct = Scope(p).Select(_get).Distinct().ToList();
                return distinct.Count == 1 ? distinct[0] : (bool?)null;
            }

            /// <summary>Writes the flag across every scoped report.</summary>
            public void Apply(ProjectSettings p, bool value)
            {
                // Each setter raises its own change notification, so listeners see one event per
                // report whose value really changes.
                foreach (var s in Scope(p)) _set(s, value);
            }

            /// <summary>
            /// Name matching is exact and case-sensitive, so a misspelled filter name matches
            /// nothing.
            /// </summary>
            private bool Match((string, ReportSettings) r)
                => r.Item2 != null && (_names == null || _names.Contains(r.Item1));
        }

        /// <summary>The overall report width shared by all reports. Returns null and sets
        /// <paramref name="agree"/> false when reports disagree, so callers can show a
        /// mixed state rather than guess.</summary>
        public static int? CommonWidth(ProjectSettings p, out bool agree)
        {
            // A null width counts as its own value, so a mix of null and 120 gives two entries and
            // no agreement.
            var widths = Reports(p).Where(r => r.Settings != null).Select(r => r.Settings.OverallReportWidthUnits).Distinct().ToList();
            agree = widths.Count == 1;
            // Null is also returned when every report agrees on null, so agree is what separates
            // "all unset" from "mixed".
            return agree ? widths[0] : null;
        }

        /// <summary>Applies one width to every report, or clears it when null.</summary>
        public static void ApplyWidth(ProjectSettings p, int? width)
        {
            // Null settings are skipped; passing null clears the width on every report that
            // exists.
            foreach (var (_, s) in Reports(p))
                if (s != null) s.OverallReportWidthUnits = width;
        }
    }
}
