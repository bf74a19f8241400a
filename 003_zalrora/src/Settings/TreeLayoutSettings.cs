using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using zalrora.Enums;
using System.Runtime.CompilerServices;

namespace zalrora.Settings
{
    /// <summary>
    /// Settings are compared and copied as a whole. Derived XmlIgnore properties are recomputed
    /// from the stored flags rather than saved.
    /// </summary>
    [Serializable]
    public class TreeLayoutSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Per-circuit-type layout direction overrides.
        /// <para/>
        /// Deprecated: direction is now configured per grid (<see cref="CircuitRiserSettings.DrawRightToLeft"/>).
        /// One circuit type can span multiple grids, and different grids may need opposite directions,
        /// so applying a single direction by circuit type was ambiguous. This collection is retained only
        /// for backward-compatible JSON deserialization of older settings and is ignored at generation time.
        /// </summary>
        [Obsolete("Use CircuitRiserSettings.DrawRightToLeft for per-circuit direction instead of per-type direction.")]
        public List<CircuitTypeLayoutDirection> CircuitTypeLayoutDirectionSettings
        {
            get { return _circuitTypeLayoutDirectionSettings; }
            set
            {
                // List equality here is by reference. Assigning a new list with identical contents
                // still notifies, while editing the current list in place never notifies.
                if (Equals(value, _circuitTypeLayoutDirectionSettings)) return;
                _circuitTypeLayoutDirectionSettings = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One-elevation-per-partition / address override (the vine style). OBSOLETE and inert: the unified
        /// construction now always labels circuits by elevation/address. Kept only for the old
        /// JSON schema / UI; no-op at generation time.
        /// </summary>
        [Obsolete("Label construction is now unified; duplicating layouts show per-circuit address automatically")]
        public bool RiserDuplicateLabels
        {
            get => _riserDuplicateLabels;
            set
            {
                if (value == _riserDuplicateLabels) return;
                _riserDuplicateLabels = value;
                OnPropertyChanged();
            }
        }
        public bool RiserUseDeviceColors
        {
            get => _riserUseDeviceColors;
            set
            {
                if (value == _riserUseDeviceColors) return;
                _riserUseDeviceColors = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, colors come from each circuit's color index table (CircuitRiserSettings.ColorIndexes).
        /// When false, every edge/node uses circuitColorMask[0] (the first/original circuit color).
        /// </summary>
        public bool RiserApplyCircuitColorIndexes
        {
            get => _riserApplyCircuitColorIndexes;
            set
            {
                if (value == _riserApplyCircuitColorIndexes) return;
                _riserApplyCircuitColorIndexes = value;
                OnPropertyChanged();
            }
        }

        public bool RiserUseOriginEntityColorOverrides
        {
            get => _riserUseOriginEntityColorOverrides;
            set
            {
                if (value == _riserUseOriginEntityColorOverrides) return;
                _riserUseOriginEntityColorOverrides = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, circuits whose color masks are missing or zero (0) are assigned
        /// distinct colors by GenerateDefaultCircuitColors before rendering.
        /// </summary>
        public bool RiserAutoAssignMissingColors
        {
            get => _riserAutoAssignMissingColors;
            set
            {
                if (value == _riserAutoAssignMissingColors) return;
                _riserAutoAssignMissingColors = value;
                OnPropertyChanged();
            }
        }

        public bool RiserIgnoreLabelsForLineRouting
        {
            get => _riserIgnoreLabelsForLineRouting;
            set
            {
                if (value == _riserIgnoreLabelsForLineRouting) return;

                _riserIgnoreLabelsForLineRouting = value;
                OnPropertyChanged();
            }
        }

        public double RiserMinimumOctilinearSegmentLength
        {
            get => _riserMinimumOctilinearSegmentLength;
            set
            {
                // double.Equals treats NaN as equal to NaN, so storing NaN twice notifies once. No
                // range check is applied, so zero or negative lengths are stored as given.
                if (value.Equals(_riserMinimumOctilinearSegmentLength)) return;

                _riserMinimumOctilinearSegmentLength = value;
                OnPropertyChanged();
            }
        }

        public double RiserNodeToEdgeDistance
        {
            get => _riserNodeToEdgeDistance;
            set
            {
                if (value.Equals(_riserNodeToEdgeDistance)) return;

                _riserNodeToEdgeDistance = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Distance between parallel router lines used when routing self-loops.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserSelfLoopRouterLineDistance
        {
            get => _riserSelfLoopRouterLineDistance;
            set
            {
                if (value.Equals(_riserSelfLoopRouterLineDistance)) return;

                _riserSelfLoopRouterLineDistance = value;
                OnPropertyChanged();
            }
        }
        public double RiserNodePlacerMinimumSublayerDistance
        {
            get => _riserNodePlacerMinimumSublayerDistance;
            set
            {
                if (value.Equals(_riserNodePlacerMinimumSublayerDistance)) return;

                _riserNodePlacerMinimumSublayerDistance = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Distance between parallel router lines used when routing parallel edges.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserParallelEdgeRouterLineDistance
        {
            get => _riserParallelEdgeRouterLineDistance;
            set
            {
                if (value.Equals(_riserParallelEdgeRouterLineDistance)) return;

                _riserParallelEdgeRouterLineDistance = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Minimum distance between two joined ends of adjacent parallel edge sections.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserParallelEdgeRouterAbsJoinEndDistance
        {
            get => _riserParallelEdgeRouterAbsJoinEndDistance;
            set
            {
                if (value.Equals(_riserParallelEdgeRouterAbsJoinEndDistance)) return;

                _riserParallelEdgeRouterAbsJoinEndDistance = value;
                OnPropertyChanged();
            }
        }
        public double RiserComponentLayoutComponentSpacing
        {
            get => _riserComponentLayoutComponentSpacing;
            set
            {
                if (value.Equals(_riserComponentLayoutComponentSpacing)) return;

                _riserComponentLayoutComponentSpacing = value;
                OnPropertyChanged();
            }
        }
        public double RiserComponentLayoutPreferredSize
        {
            get => _riserComponentLayoutPreferredSize;
            set
            {
                if (value.Equals(_riserComponentLayoutPreferredSize)) return;

                _riserComponentLayoutPreferredSize = value;
                OnPropertyChanged();
            }
        }

        public double RiserLineTypeLabelHeight
        {
            get => _riserLineTypeLabelHeight;
            set
            {
                if (value.Equals(_riserLineTypeLabelHeight)) return;

                _riserLineTypeLabelHeight = value;
                OnPropertyChanged();
            }
        }

        public double RiserFilletRadius
        {
            get => _riserFilletRadius;
            set
            {
                if (value.Equals(_riserFilletRadius)) return;

                _riserFilletRadius = value;
                OnPropertyChanged();
            }
        }

        public bool RiserIgnoreLabels
        {
            get => _riserIgnoreLabels;
            set
            {
                if (value == _riserIgnoreLabels) return;

                _riserIgnoreLabels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Distance from bottom router line to bottom edge of a lane.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserLaneInsets
        {
            get => _riserLaneInsets;
            set
            {
                if (value.Equals(_riserLaneInsets)) return;

                _riserLaneInsets = value;
                OnPropertyChanged();
            }
        }

        public double RiserMinimumEdgeDistance
        {
            get => _riserMinimumEdgeDistance;
            set
            {
                if (value.Equals(_riserMinimumEdgeDistance)) return;

                _riserMinimumEdgeDistance = value;
                OnPropertyChanged();
            }
        }

        public double RiserMinimumEdgeLength
        {
            get => _riserMinimumEdgeLength;
            set
            {
                if (value.Equals(_riserMinimumEdgeLength)) return;

                _riserMinimumEdgeLength = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Spacing used by LabelPlacer to avoid label overlaps.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserMinimumLabelDistance
        {
            get => _riserMinimumLabelDistance;
            set
            {
                if (value.Equals(_riserMinimumLabelDistance)) return;

                _riserMinimumLabelDistance = value;
                OnPropertyChanged();
            }
        }
        public double RiserMinimumNodeDistance
        {
            get => _riserMinimumNodeDistance;
            set
            {
                if (value.Equals(_riserMinimumNodeDistance)) return;

                _riserMinimumNodeDistance = value;
                OnPropertyChanged();
            }
        }

        public bool RiserSnapToGrid
        {
            get => _riserSnapToGrid;
            set
            {
                if (value == _riserSnapToGrid) return;

                _riserSnapToGrid = value;
                OnPropertyChanged();
            }
        }

        public double RiserGridSpacing
        {
            get => _riserGridSpacing;
            set
            {
                if (value.Equals(_riserGridSpacing)) return;

                _riserGridSpacing = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Minimum distance between nodes in different pools.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public double RiserMinimumPoolDistance
        {
            get => _riserMinimumPoolDistance;
            set
            {
                if (value.Equals(_riserMinimumPoolDistance)) return;

                _riserMinimumPoolDistance = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Deprecated inert stub: the old circuit-order-constraint toggle. It always reads false, the
        /// setter is a no-op, and it is never serialized. Kept only so old settings strings still deserialize.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool RiserOrderCircuits
        {
            // The getter is a constant and the setter discards its value, so any stored or bound
            // value reads back as false. XmlIgnore keeps it out of XML output.
            get => false;
            set { }
        }

        /// <summary>
        /// Deprecated inert stub: position-constraints are always on. Use
        /// <see cref="RiserApplyUserVerticalConstraints"/> for the orthogonal user/preferred-height pin binding.
        /// </summary>
        public bool RiserApplyVerticalConstraints
        {
            // Always reads true no matter what is assigned, and no change notification is ever
            // raised for it.
            get => true;
            set { }
        }

        /// <summary>
        /// Orthogonal to <see cref="RiserApplyVerticalConstraints"/>: that governs whether vertical
        /// position-constraints are applied at all; this governs whether designer-set vertical
        /// routing constraints (e.g. TOP/BOTTOM/CENTER placement pins) are honored.
        /// </summary>
        public bool RiserApplyUserVerticalConstraints
        {
            // Independent of RiserApplyVerticalConstraints, which is pinned true. Only this flag
            // actually varies, and it defaults to false.
            get => _riserApplyUserVerticalConstraints;
            set
            {
                if (value == _riserApplyUserVerticalConstraints) return;
                _riserApplyUserVerticalConstraints = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, grids containing a trunk column get their own column instance —
        /// trunk columns are never shared (unified circuit).
        /// </summary>
        public bool RiserIsolateTrunkColumns
        {
            get => _riserIsolateTrunkColumns;
            set
            {
                if (value == _riserIsolateTrunkColumns) return;
                _riserIsolateTrunkColumns = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, Class-A circuits get a return wire routed in parallel to the
        /// supply wire. When false, Class-A circuits share the same connection path.
        /// </summary>
        public bool RiserShowSeparateReturnPath
        {
            get => _riserShowSeparateReturnPath;
            set
            {
                if (value == _riserShowSeparateReturnPath) return;
                _riserShowSeparateReturnPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true (default), Class-A circuits that have a separate return path
        /// (supply + return combos) draw a dedicated return wire. When false, the
        /// return path is suppressed — only the supply wire is drawn.
        /// </summary>
        public bool RiserDrawClassAReturnPaths
        {
            get => _riserDrawClassAReturnPaths;
            set
            {
                if (value == _riserDrawClassAReturnPaths) return;
                _riserDrawClassAReturnPaths = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, per-EdgeInfo PointInfo labels are emitted as MLeader+MText instead of the legacy
        /// script-generated point info annotations. Default OFF.
        /// </summary>
        public bool RiserUseMLeaderLabels
        {
            get => _riserUseMLeaderLabels;
            set
            {
                if (value == _riserUseMLeaderLabels) return;
                _riserUseMLeaderLabels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Custom (EntityProperties) per-entity property names a circuit data-labels paragraph renders.
        /// Empty = render all (back-compatible). When populated, circuit labels render exactly these.
        /// </summary>
        public List<string> RiserEntityPropertyNames
        {
            get => _riserEntityPropertyNames;
            set
            {
                // Compared by reference. Adding or removing names inside the current list raises
                // no PropertyChanged; only assigning another list instance does.
                if (Equals(value, _riserEntityPropertyNames)) return;
                _riserEntityPropertyNames = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The Custom (EntityProperties) names the designer has reviewed/decided — the diff baseline
        /// that lets the UI flag only NEW properties added to the drawings (vs those decided here).</summary>
        public List<string> RiserSeenEntityPropertyNames
        {
            get => _riserSeenEntityPropertyNames;
            set
            {
                if (Equals(value, _riserSeenEntityPropertyNames)) return;
                _riserSeenEntityPropertyNames = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Custom properties explicitly kept ON — survives the arrival of NEW properties in new
        /// drawings (the filter allow-list is the UNION of this and <see cref="RiserSeenEntityPropertyNames"/>).
        /// Scoped per graph key (prefix <c>"&lt;graphKey&gt;|"</c>); the bare <c>Custom#</c> tokens are the legacy
        /// shared-flat set, kept for back-compat read.</summary>
        public List<string> RiserPinnedEntityPropertyNames
        {
            get => _riserPinnedEntityPropertyNames;
            set
            {
                // Entries here may carry a "graphKey|" prefix or be bare tokens. This setter
                // stores them as given and does not split or check them.
                if (Equals(value, _riserPinnedEntityPropertyNames)) return;
                _riserPinnedEntityPropertyNames = value;
                OnPropertyChanged();
            }
        }

        public bool RiserShowVoltageAtDevice
        {
            get => _riserShowVoltageAtDevice;
            set
            {
                if (value == _riserShowVoltageAtDevice) return;
                _riserShowVoltageAtDevice = value;
                OnPropertyChanged();
            }
        }

        public bool RiserShowAllCircuitLabels
        {
            get => _riserShowAllCircuitLabels;
            set
            {
                if (value == _riserShowAllCircuitLabels) return;
                _riserShowAllCircuitLabels = value;
                OnPropertyChanged();
            }
        }

        public bool RiserAlignMainOriginPanels
        {
            get => _riserAlignMainOriginPanels;
            set
            {
                if (value == _riserAlignMainOriginPanels) return;
                _riserAlignMainOriginPanels = value;
                OnPropertyChanged();
            }
        }

        public bool RiserAutoAlignVerticalRuns
        {
            get => _riserAutoAlignVerticalRuns;
            set
            {
                if (value == _riserAutoAlignVerticalRuns) return;
                _riserAutoAlignVerticalRuns = value;
                OnPropertyChanged();
            }
        }

        public bool RiserAutoAlignBranchTaps
        {
            get => _riserAutoAlignBranchTaps;
            set
            {
                if (value == _riserAutoAlignBranchTaps) return;
                _riserAutoAlignBranchTaps = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// How gateway adornments (OutputPorts) attach to their host device. Stored in
        /// <see cref="RiserTapSpurStyle"/>; see that enum for the styles.
        /// </summary>
        public RiserTapSpurStyle RiserTapSpurStyle
        {
            get => _riserTapSpurStyle;
            set
            {
                if (value == _riserTapSpurStyle) return;
                _riserTapSpurStyle = value;
                OnPropertyChanged();
                // RiserSpursActive is computed from EffectiveTapSpurStyle, which reads this style,
                // so bound views must be told to re-read it as well.
                OnPropertyChanged(nameof(RiserSpursActive)); // ActiveSpurDevices count depends on the style
            }
        }

        /// <summary>Convenience: are tap spurs active at all (any non-InLine effective style)?</summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool RiserSpursActive => EffectiveTapSpurStyle != RiserTapSpurStyle.InLine;

        /// <summary>
        /// The tap-spurred OutputPort set is capped at this many of the most "important"
        /// gateway devices per panel. Clamped to 1..<see cref="MaxRiserMaxSpurDevices"/>.
        /// </summary>
        public int RiserMaxSpurDevices
        {
            // Holds a value from 1 to 50 whenever written through this setter. The field
            // initialiser starts it at the default of 4.
            get => _riserMaxSpurDevices;
            set
            {
                // Clamp before the equality check, so out-of-range writes collapse onto the
                // bounds. For example, 0 stores 1 and 80 stores 50. Writing 80 again while 50 is
                // stored then raises no notification.
                int clamped = System.Math.Clamp(value, MinRiserMaxSpurDevices, MaxRiserMaxSpurDevices);
                if (clamped == _riserMaxSpurDevices) return;
                _riserMaxSpurDevices = clamped;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true (and <see cref="RiserApplyLevels"/> is on), each partition is "paged": its circuits
        /// are packed into wrapping sub-rows that FIT the one-page width budget. Default OFF — one column
        /// per circuit, each its own row. Overflow circuits continue on extra partition pages.
        /// </summary>
        public bool RiserFitToPage
        {
            get => _riserFitToPage;
            set
            {
                if (value == _riserFitToPage) return;
                _riserFitToPage = value;
                OnPropertyChanged();
                // Both derived flags read RiserFitToPage through RiserPagingActive. Without these
                // two extra notifications, bound views would show stale paging and spur state.
                OnPropertyChanged(nameof(RiserPagingActive));
                OnPropertyChanged(nameof(RiserSpursActive)); // ActiveSpurDevices count depends on the effective style
            }
        }

        /// <summary>
        /// When true, the level bands align on their right boundary — every earlier sub-row pads its
        /// trailing rooms so each sub-row fills the same width. Pure display. Default OFF (the compact look).
        /// </summary>
        public bool RiserMatchLines
        {
            get => _riserMatchLines;
            set
            {
                if (value == _riserMatchLines) return;
                _riserMatchLines = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The display name the designer gave this grid's elevation column, or null when none.
        /// Panel labels and the legend join use this name, and two levels sharing a name share one joined label.</summary>
        public string ElevationNameOf(decimal elevation)
        {
            // A null list means no names at all. Entries that are null, or whose name is blank or
            // whitespace, are skipped.
            if (RiserElevationNames == null) return null;
            // The first matching entry wins, and later entries for the same elevation are never
            // read. Decimal equality ignores trailing zeros, so 3.0 matches 3.00.
            foreach (var entry in RiserElevationNames)
                if (entry != null && entry.Elevation == elevation && !string.IsNullOrWhiteSpace(entry.Name))
                    return entry.Name.Trim();
            // Reached when no non-blank name matches this elevation. Callers must handle null.
            return null;
        }

        /// <summary>
        /// The width-matched layout (<see cref="RiserMatchLines"/>) is only active together with
        /// level-banding (<see cref="RiserApplyLevels"/>). The raw flag stays for the XML round-trip.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool RiserMatchLinesActive => RiserMatchLines && RiserApplyLevels;

        /// <summary>
        /// Paging requires BOTH the fit-to-page flag AND level-banding: pages only make sense one per
        /// level row. The raw flag stays for the XML round-trip and the settings UI toggles.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool RiserPagingActive => RiserFitToPage && RiserApplyLevels;

        /// <summary>
        /// The effective OutputPort mode the engine actually runs. Under paging, <see cref="RiserTapSpurStyle.InLine"/>
        /// coerces to <see cref="RiserTapSpurStyle.Below"/>; with paging off every style stays exactly as configured.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RiserTapSpurStyle EffectiveTapSpurStyle =>
            RiserPagingActive && RiserTapSpurStyle == RiserTapSpurStyle.InLine
                ? RiserTapSpurStyle.Below
                : RiserTapSpurStyle;

        /// <summary>
        /// Row wraps apply when levels are honored and paging is not active.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool RiserWrapsByRows => !RiserPagingActive && RiserApplyLevels;

        /// <summary>
        /// The per-circuit wrapped settings; empty under paging, under row wrapping, or when no circuit
        /// settings exist.
        /// </summary>
        public IEnumerable<CircuitRiserSettings> WrappedCircuitSettings() =>
            RiserPagingActive || RiserWrapsByRows || CircuitRiserSettings == null
                ? Enumerable.Empty<CircuitRiserSettings>()
                : CircuitRiserSettings.Where(c => c.WrapCircuit);

        /// <summary>
        /// The ROW-WRAP set: the circuits that participate in row wrapping while row wraps apply.
        /// </summary>
        public IEnumerable<CircuitRiserSettings> RowWrappedCircuitSettings() =>
            !RiserWrapsByRows || CircuitRiserSettings == null
                ? Enumerable.Empty<CircuitRiserSettings>()
                : CircuitRiserSettings.Where(c => c.WrapCircuit);

        public double RiserPageWidth
        {
            get => _riserPageWidth;
            set
            {
                if (value.Equals(_riserPageWidth)) return;
                _riserPageWidth = value;
                OnPropertyChanged();
            }
        }

        public double RiserPageHeight
        {
            get => _riserPageHeight;
            set
            {
                if (value.Equals(_riserPageHeight)) return;
                _riserPageHeight = value;
                OnPropertyChanged();
            }
        }

        public bool RiserDrawDynamicPanels
        {
            get => _riserDrawDynamicPanels;
            set
            {
                if (value == _riserDrawDynamicPanels) return;
                _riserDrawDynamicPanels = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, level-jog edges snap to named ports that forward to the same element.
        /// Off (default) = direct connection to the device (no spur).
        /// </summary>
        public bool RiserSnapEdgesToNamedPorts
        {
            get => _riserSnapEdgesToNamedPorts;
            set
            {
                if (value == _riserSnapEdgesToNamedPorts) return;
                _riserSnapEdgesToNamedPorts = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Per-circuit auto-alignment: a circuit's row-sequenced chain members are placed flush so the
        /// chain reads as ONE line, with the chain's ends reaching their arteries by short spurs and
        /// collinear connectors between. Default OFF.
        /// </summary>
        public bool RiserAutoAlignChains
        {
            get => _riserAutoAlignChains;
            set
            {
                if (value == _riserAutoAlignChains) return;
                _riserAutoAlignChains = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Per-circuit chain-size gate for THE SAME alignment: only circuits whose longest
        /// row-sequenced chain has at least this many route members align (default 2).
        /// </summary>
        public int RiserAutoAlignMinChildChainSize
        {
            get => _riserAutoAlignMinChildChainSize;
            set
            {
                if (value == _riserAutoAlignMinChildChainSize) return;
                _riserAutoAlignMinChildChainSize = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The per-drawing diagram fit-width limit — how much model width one printable page holds
        /// after shrinking. Default 100.
        /// </summary>
        public double RiserPanelWidth
        {
            get => _riserPanelWidth;
            set
            {
                if (value.Equals(_riserPanelWidth)) return;
                _riserPanelWidth = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The kept TRUNK / device-stub length — the minimal connector that connects a panel's
        /// trunk to the device, preserved through path minimization. Default 30.
        /// </summary>
        public double RiserTrunkWidth
        {
            get => _riserTrunkWidth;
            set
            {
                if (value.Equals(_riserTrunkWidth)) return;
                _riserTrunkWidth = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Grouped = one merged circuit entity per type; Individual = one entity per circuit
        /// where each panel emits a single trunk connected straight to its devices.
        /// </summary>
        public CircuitViewMode CircuitViewMode
        {
            get => _circuitViewMode;
            set
            {
                if (value == _circuitViewMode) return;
                _circuitViewMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Inert stub: edge-based vertical constraints are always on; the setter is a no-op.
        /// </summary>
        public bool RiserEdgeBasedVerticalConstraints
        {
            // A constant true reading. Bindings that write to it see no effect and get no
            // notification.
            get => true;
            set { /* no-op, always on */ }
        }

        /// <summary>
        /// When on, every distinct level gets its own trunk→device branch from ITS OWN panel —
        /// no shared trunk serving several levels.
        /// </summary>
        public bool RiserBranchEachLevelFromOrigin
        {
            get => _riserBranchEachLevelFromOrigin;
            set
            {
                if (value == _riserBranchEachLevelFromOrigin) return;
                _riserBranchEachLevelFromOrigin = value;
                OnPropertyChanged();
            }
        }
    
        public bool RiserMergeSegments
        {
            get => _mergeSegments;
            set
            {
                if (value == _mergeSegments) return;

                _mergeSegments = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DEPRECATED (superseded): previously a single global toggle over the
        /// column-order constraint. Per-circuit <see cref="CircuitRiserSettings.IgnoreSequence"/>
        /// now expresses the same intent, so this global flag always reads false and its setter is a no-op.
        /// The property is retained only for settings round-trip compatibility.
        /// </summary>
        [Obsolete("Use CircuitRiserSettings.IgnoreSequence instead")]
        public bool RiserIgnoreSequence
        {
            // Always reads false, so code checking it never takes an ignore-sequence path.
            // Per-circuit IgnoreSequence is what varies.
            get => false;
            set { /* no-op: setting deprecated */ }
        }

        public bool RiserLabelPlacementCorners
        {
            get => _labelPlacementCorners;
            set
            {
                if (value == _labelPlacementCorners) return;

                _labelPlacementCorners = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelPosition RiserLabelPosition
        {
            get => _riserLabelPosition;
            set
            {
                if (value == _riserLabelPosition) return;

                _riserLabelPosition = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerAddress
        {
            get => _riserCornerAddress;
            set
            {
                if (value == _riserCornerAddress) return;

                _riserCornerAddress = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerVoltage
        {
            get => _riserCornerVoltage;
            set
            {
                if (value == _riserCornerVoltage) return;

                _riserCornerVoltage = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerCandela
        {
            get => _riserCornerCandela;
            set
            {
                if (value == _riserCornerCandela) return;

                _riserCornerCandela = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerWatts
        {
            get => _riserCornerWatts;
            set
            {
                if (value == _riserCornerWatts) return;

                _riserCornerWatts = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerCustomProperties
        {
            get => _riserCornerCustomProperties;
            set
            {
                if (value == _riserCornerCustomProperties) return;

                _riserCornerCustomProperties = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerEntityProperties
        {
            get => _riserCornerEntityProperties;
            set
            {
                if (value == _riserCornerEntityProperties) return;

                _riserCornerEntityProperties = value;
                OnPropertyChanged();
            }
        }

        public RiserLabelCorner RiserCornerExistingMarker
        {
            get => _riserCornerExistingMarker;
            set
            {
                if (value == _riserCornerExistingMarker) return;

                _riserCornerExistingMarker = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Deprecated back-compat shim: pinned to <see cref="RiserLayoutEngine.DirectHierarchical"/>; the setter is
        /// a no-op and the property is never serialized.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RiserLayoutEngine RiserLayoutEngine
        {
            // Always DirectHierarchical, whatever is assigned. The discard assignment keeps the
            // setter body non-empty while ignoring the value.
            get => RiserLayoutEngine.DirectHierarchical;
            set { _ = value; }
        }

        public bool RiserShowCircuitQty
        {
            get => _riserShowCircuitQty;
            set
            {
                if (value == _riserShowCircuitQty) return;

                _riserShowCircuitQty = value;
                OnPropertyChanged();
            }
        }

        public double RiserLineTypeLabelDistance
        {
            get => _lineTypeLabelDistance;
            set
            {
                if (value == _lineTypeLabelDistance) return;

                _lineTypeLabelDistance = value;
                OnPropertyChanged();
            }
        }

        public bool RiserAutoAssignColumns
        {
            get => _autoAssignColumns;
            set
            {
                if (value == _autoAssignColumns) return;

                _autoAssignColumns = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Give artery-touching circuits their own single-panel grid each, so the panel/branch separation
        /// independent circuits get applies to them too. Highly experimental.
        /// </summary>
        public bool RiserDetectColumnsByComponent
        {
            // This property reads and writes _riserColumnPerCircuit, not
            // _riserDetectColumnsByComponent, so the two fields hold separate values.
            get => _riserColumnPerCircuit;
            set
            {
                if (value == _riserColumnPerCircuit) return;
                _riserColumnPerCircuit = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Hide the debug tangle pre-check hint.
        /// </summary>
        public bool RiserSuppressTangleHint
        {
            get => _riserSuppressTangleHint;
            set
            {
                if (value == _riserSuppressTangleHint) return;
                _riserSuppressTangleHint = value;
                OnPropertyChanged();
            }
        }

        public bool RiserBundleInterfloorConnections
        {
            get => _riserBundleInterfloorConnections;
            set
            {
                if (value == _riserBundleInterfloorConnections) return;

                _riserBundleInterfloorConnections = value;
                OnPropertyChanged();
            }
        }

        public bool RiserBundleTrunkPerCircuitType
        {
            get => _riserBundleTrunkPerCircuitType;
            set
            {
                if (value == _riserBundleTrunkPerCircuitType) return;

                _riserBundleTrunkPerCircuitType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DEPRECATED (superseded by <see cref="RiserDrawLevelLines"/>): the old single
        /// debug toggle for the partition grid. Level lines and column lines are
        /// now independently controllable. Retained only for settings round-trip compatibility.
        /// </summary>
        [Obsolete("Dead setting — never consumed by layout engine")]
        public bool RiserDrawPartitionGrid
        {
            get => _riserDrawPartitionGrid;
            set
            {
                if (value == _riserDrawPartitionGrid) return;

                _riserDrawPartitionGrid = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Draw the thin gray elevation level lines (one per distinct elevation in the drawing)
        /// spanning each connected partition. Default ON.
        /// </summary>
        public bool RiserDrawLevelLines
        {
            get => _riserDrawLevelLines;
            set
            {
                if (value == _riserDrawLevelLines) return;

                _riserDrawLevelLines = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Draw the thin gray per-device column lines (one per distinct MasterDevice in the
        /// drawing) spanning all elevation levels. Default ON.
        /// </summary>
        public bool RiserDrawColumnLines
        {
            get => _riserDrawColumnLines;
            set
            {
                if (value == _riserDrawColumnLines) return;

                _riserDrawColumnLines = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Draw the connection-partition grid outlines (one bounding rectangle per connected
        /// partition).
        /// </summary>
        public bool RiserDrawGridOutline
        {
            get => _riserDrawGridOutline;
            set
            {
                if (value == _riserDrawGridOutline) return;

                _riserDrawGridOutline = value;
                OnPropertyChanged();
            }
        }

        public bool RiserGenerateSettingsTable
        {
            get => _riserGenerateSettingsTable;

            set
            {
                if (value == _riserGenerateSettingsTable) return;

                _riserGenerateSettingsTable = value;
                OnPropertyChanged();
            }
        }

        public bool RiserGroupIncomingEdges
        {
            get => _riserGroupIncomingEdges;
            set
            {
                if (value == _riserGroupIncomingEdges) return;

                _riserGroupIncomingEdges = value;
                OnPropertyChanged();
            }
        }

        public bool RiserTwoPassLayout
        {
            get => _riserTwoPassLayout;
            set
            {
                if (value == _riserTwoPassLayout) return;

                _riserTwoPassLayout = value;
                OnPropertyChanged();
            }
        }

        public bool RiserPostLayoutLabeling
        {
            get => _riserPostLayoutLabeling;
            set
            {
                if (value == _riserPostLayoutLabeling) return;

                _riserPostLayoutLabeling = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, layer groups are ignored as an ordering mechanism. Independent of
        /// <see cref="RiserApplyLevels"/>. Default OFF.
        /// </summary>
        public bool RiserIgnoreGroupLayers
        {
            get => _riserIgnoreGroupLayers;
            set
            {
                if (value == _riserIgnoreGroupLayers) return;

                _riserIgnoreGroupLayers = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// When true, level-jog edges are the baseline layout (also under flat elevation), so off-level
        /// devices route to their level-run terminal. Flat edges remain the default otherwise.
        /// </summary>
        public bool RiserFlatwiseEdges
        {
            get => _riserFlatwiseEdges;
            set
            {
                if (value == _riserFlatwiseEdges) return;
                _riserFlatwiseEdges = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Use EdgeInfo-aware spine sequencing (SpineEdgeSequencer) for the SpineMatrix horizontal order, with
        /// the neighbor-median sweep as fallback. Default OFF.
        /// </summary>
        public bool RiserUseSpineSequencer
        {
            get => _riserUseSpineSequencer;
            set
            {
                if (value == _riserUseSpineSequencer) return;

                _riserUseSpineSequencer = value;
                OnPropertyChanged();
            }
        }

        public bool RiserAutoAssignColors
        {
            // Backed by _legacyAutoAssignColors and defaults to true. This is separate from
            // RiserAutoAssignMissingColors, which defaults to false.
            get => _legacyAutoAssignColors;
            set
            {
                if (value == _legacyAutoAssignColors) return;

                _legacyAutoAssignColors = value;
                OnPropertyChanged();
            }
        }

        public bool RiserShowTTappedConnections
        {
            get => _legacyShowTTappedConnections;
            set
            {
                if (value == _legacyShowTTappedConnections) return;

                _legacyShowTTappedConnections = value;
                OnPropertyChanged();
            }
        }

        public bool RiserTypicalDashedLines
        {
            get => _riserTypicalDashedLines;
            set
            {
                if (value == _riserTypicalDashedLines) return;

                _riserTypicalDashedLines = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Per-subgraph elevation gate: ON (the default) = honor elevation for every circuit EXCEPT the ones
        /// the designer explicitly opted flat. OFF = flat edges for everything.
        /// </summary>
        public bool RiserApplyLevels
        {
            // Defaults to true, so paging, row wraps and matched lines can become active as soon
            // as their own flags are set.
            get => _legacyApplyLevels;
            set
            {
                if (value == _legacyApplyLevels) return;

                _legacyApplyLevels = value;
                OnPropertyChanged();
                // Levels feed RiserPagingActive, RiserWrapsByRows, RiserMatchLinesActive and
                // EffectiveTapSpurStyle. Only the paging and spur flags are re-announced here.
                OnPropertyChanged(nameof(RiserPagingActive));
                OnPropertyChanged(nameof(RiserSpursActive)); // ActiveSpurDevices count depends on honored levels
            }
        }

        public zalrora.Enums.LegacyLayoutType RiserLayoutType
        {
            // The backing field is named _legacyLayout, but this is the live value for
            // RiserLayoutType and defaults to NonDuplicating.
            get => _legacyLayout;
            set
            {
                if (value == _legacyLayout) return;

                _legacyLayout = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DEPRECATED (superseded by per-circuit <see cref="CircuitRiserSettings.ApplyLineWrapping"/>):
        /// retained for settings round-trip compatibility only.
        /// </summary>
        [Obsolete("Use CircuitRiserSettings.WrapCircuit instead")]
        public bool RiserApplyLineWrapping
        {
            // Still stored and notified on change. WrappedCircuitSettings reads only the
            // per-circuit ApplyLineWrapping, not this flag.
            get => _applyLineWrapping;
            set
            {
                if (value == _applyLineWrapping) return;
                _applyLineWrapping = value;
                OnPropertyChanged();
            }
        }

        public RiserWrappingStyle RiserWrappingStyle
        {
            get => _riserWrappingStyle;
            set
            {
                if (value == _riserWrappingStyle) return;

                _riserWrappingStyle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DEPRECATED (superseded by per-circuit <see cref="CircuitRiserSettings.WrapDeviceQty"/>):
        /// retained for settings round-trip compatibility only.
        /// </summary>
        [Obsolete("Use CircuitRiserSettings.WrapDeviceQty instead")]
        public int RiserLineWrappingDeviceQty
        {
            // Defaults to 20 and has no range check, so zero or negative values are stored as
            // given.
            get => _lineWrappingDeviceQty;
            set
            {
                if (value == _lineWrappingDeviceQty) return;

                _lineWrappingDeviceQty = value;
                OnPropertyChanged();
            }
        }

        public List<CircuitRiserSettings> CircuitRiserSettings
        {
            get => _circuitRiserSettings;
            set
            {
                // Reference comparison: replacing the list notifies, but changing a circuit's
                // settings inside the list does not raise this event.
                if (Equals(value, _circuitRiserSettings)) return;

                _circuitRiserSettings = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Per-grid elevation (level) display names — see <see cref="RiserElevationName"/>. Empty by default.
        /// Read through <see cref="ElevationNameOf"/>.
        /// </summary>
        public List<RiserElevationName> RiserElevationNames { get; set; } = new List<RiserElevationName>();

        private List<CircuitTypeLayoutDirection> _circuitTypeLayoutDirectionSettings =
            new List<CircuitTypeLayoutDirection>();
        private bool _riserDuplicateLabels;

        private bool _riserUseDeviceColors;
        /// <summary>
        /// Circuit color-index tables are applied by default, so rendering uses per-circuit colors
        /// unless this flag is cleared.
        /// </summary>
        private bool _riserApplyCircuitColorIndexes = true;
        private bool _riserUseOriginEntityColorOverrides = true;
        private bool _riserAutoAssignMissingColors;
        private bool _riserIgnoreLabelsForLineRouting = true;
        private double _riserMinimumOctilinearSegmentLength = 20;
        private double _riserNodeToEdgeDistance = 15;
        private double _riserSelfLoopRouterLineDistance = 5;
        private double _riserNodePlacerMinimumSublayerDistance = 15;
        private double _riserParallelEdgeRouterLineDistance = 10;
        private double _riserParallelEdgeRouterAbsJoinEndDistance = 20;
        private double _riserComponentLayoutComponentSpacing = 45;
        private double _riserComponentLayoutPreferredSize = 400;
        private double _riserLineTypeLabelHeight = 6;
        private double _riserFilletRadius = 4;
        private bool _riserIgnoreLabels;
        private double _riserLaneInsets = 10;
        private double _riserMinimumEdgeDistance = 10;
        private double _riserMinimumEdgeLength = 5;
        private double _riserMinimumLabelDistance = 20;
        /// <summary>
        /// The largest spacing default here is 70, compared with 10 for edge distance and 5 for
        /// edge length.
        /// </summary>
        private double _riserMinimumNodeDistance = 70;
        private bool _riserSnapToGrid = true;
        private double _riserGridSpacing = 10;
        private double _riserMinimumPoolDistance = 30;
        /// <summary>
        /// Backing store for <see cref="RiserApplyUserVerticalConstraints"/>. This gate is intentionally
        /// ORTHOGONAL to <c>ApplyVerticalConstraints</c> (the position-constraint gate) and defaults OFF.
        /// </summary>
        private bool _riserApplyUserVerticalConstraints = false;
        /// <summary>
        /// DEPRECATED, inert: previously the circuit-order-constraint toggle.
        /// </summary>
        private bool _riserOrderCircuits = true;
        // Backing store for <see cref="RiserMaxSpurDevices"/>.
        private int _riserMaxSpurDevices = DefaultRiserMaxSpurDevices;

        /// <summary>
        /// Default for <see cref="RiserMaxSpurDevices"/>.
        /// </summary>
        public const int DefaultRiserMaxSpurDevices = 4;
        /// <summary>Minimum of <see cref="RiserMaxSpurDevices"/> (the clamp lower bound).</summary>
        public const int MinRiserMaxSpurDevices = 1;
        /// <summary>Maximum of <see cref="RiserMaxSpurDevices"/> (the clamp upper bound).</summary>
        public const int MaxRiserMaxSpurDevices = 50;
        /// <summary>
        /// Page size defaults, 2880 wide by 2112 tall, in the same units as the other distances in
        /// this class.
        /// </summary>
        private double _riserPageWidth = 2880;
        private double _riserPageHeight = 2112;
        private bool _riserDrawDynamicPanels = true;
        private bool _riserBranchEachLevelFromOrigin;
        private bool _mergeSegments = true;
        private bool _labelPlacementCorners = true;
        private bool _riserTwoPassLayout;
        private bool _riserPostLayoutLabeling;
        private bool _riserIgnoreGroupLayers;
        private bool _riserFlatwiseEdges;
        // Spine sequencing — default OFF (the neighbor-median route stays).
        private bool _riserUseSpineSequencer;
        /// <summary>
        /// The comparison uses == rather than Equals. For ordinary values the two behave alike.
        /// </summary>
        private double _lineTypeLabelDistance = 100;
        private bool _riserShowCircuitQty = true;
        private bool _autoAssignColumns = true;
        /// <summary>Per-drawing diagram fit-width — <see cref="RiserPanelWidth"/>.</summary>
        private double _riserPanelWidth = 100;
        /// <summary>Kept trunk/device-stub length — <see cref="RiserTrunkWidth"/>. Preserved through path minimization.</summary>
        private double _riserTrunkWidth = 30;
        /// <summary>Grouped vs Individual circuit entity mode — <see cref="CircuitViewMode"/>.</summary>
        private CircuitViewMode _circuitViewMode = CircuitViewMode.Grouped;
        private bool _riserBundleInterfloorConnections = true;
        private bool _riserBundleTrunkPerCircuitType;
        /// <summary>
        /// DEPRECATED, UI-less: the follow-spine column-detection toggle. Inert; never consumed.
        /// </summary>
        private bool _riserDetectColumnsByComponent = false;
        private bool _riserColumnPerCircuit;
        private bool _riserSuppressTangleHint;
        private bool _riserDrawPartitionGrid = true;
        private bool _riserDrawLevelLines = true;
        private bool _riserDrawColumnLines = true;
        private bool _riserDrawGridOutline = true;
        private bool _riserGroupIncomingEdges;
        private bool _riserGenerateSettingsTable;
        private bool _riserTypicalDashedLines = true;
        private bool _riserIsolateTrunkColumns;
        // Suppress the Class-A return wire by default: draw supply-only unless the user opts in.
        private bool _riserShowSeparateReturnPath = false;
        // Class-A return gate: when true AND the user opted into a return wire, draw it;
        // when false, suppress the return path regardless of per-circuit opt-in.
        private bool _riserDrawClassAReturnPaths = true;
        // Relay data-label annotations as MLeader+MText.
        private bool _riserUseMLeaderLabels = false;
        // Explicit Custom (EntityProperties) allow-list; empty = render all (back-compat).
        private List<string> _riserEntityPropertyNames = new List<string>();
        private List<string> _riserSeenEntityPropertyNames = new List<string>();
        private List<string> _riserPinnedEntityPropertyNames = new List<string>();
        private bool _riserShowVoltageAtDevice;
        private bool _riserSnapEdgesToNamedPorts;
        private bool _riserAutoAlignChains;
        // Per-circuit chain-size gate for auto-alignment (default 2).
        private int _riserAutoAlignMinChildChainSize = 2;
        private bool _riserShowAllCircuitLabels;
        // Main/(origin) panel alignment defaults ON.
        private bool _riserAlignMainOriginPanels = true;
        private bool _riserAutoAlignVerticalRuns = true;
        /// <summary>Branch-tap alignment — ON by default.</summary>
        private bool _riserAutoAlignBranchTaps = true;
        /// <summary>OutputPort attachment style; fit-to-page coerces InLine through
        /// <see cref="EffectiveTapSpurStyle"/>.</summary>
        private RiserTapSpurStyle _riserTapSpurStyle = RiserTapSpurStyle.InLine;
        private bool _riserFitToPage;
        // Width-matched layout flag (see its property). Default OFF.
        private bool _riserMatchLines;
        private RiserLabelPosition _riserLabelPosition = RiserLabelPosition.Distributed;
        private RiserLabelCorner _riserCornerAddress = RiserLabelCorner.BottomRight;
        private RiserLabelCorner _riserCornerVoltage = RiserLabelCorner.BottomRight;
        private RiserLabelCorner _riserCornerCandela = RiserLabelCorner.TopRight;
        private RiserLabelCorner _riserCornerWatts = RiserLabelCorner.TopRight;
        private RiserLabelCorner _riserCornerCustomProperties = RiserLabelCorner.TopLeft;
        private RiserLabelCorner _riserCornerEntityProperties = RiserLabelCorner.BottomLeft;
        private RiserLabelCorner _riserCornerExistingMarker = RiserLabelCorner.BottomLeft;
        private RiserLayoutEngine _riserLayoutEngine = RiserLayoutEngine.DirectHierarchical;
        private bool _legacyApplyLevels = true;
        private bool _legacyAutoAssignColors = true;
        private zalrora.Enums.LegacyLayoutType _legacyLayout = zalrora.Enums.LegacyLayoutType.NonDuplicating;
        private bool _legacyShowTTappedConnections = true;
        private bool _applyLineWrapping = false;
        private RiserWrappingStyle _riserWrappingStyle = RiserWrappingStyle.Serpentine;
        private int _lineWrappingDeviceQty = 20;
        /// <summary>
        /// Starts as an empty list, not null. The null checks elsewhere only matter after null has
        /// been assigned.
        /// </summary>
        private List<CircuitRiserSettings> _circuitRiserSettings = new List<CircuitRiserSettings>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null and nothing is raised. CallerMemberName fills
            // in the calling property's name when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// All defaults come from the field initialisers, so this constructor sets nothing itself.
        /// </summary>
        public TreeLayoutSettings() { }

        /// <summary>
        /// Shallow copy of settings. Reference-type properties are shared between the copy and the original.
        /// Use for snapshot copies (e.g. renderer settings) where mutation isolation is not required.
        /// </summary>
        public TreeLayoutSettings ShallowCopy()
        {
            // MemberwiseClone copies every field, so the copy and the original hold the same list
            // instances, including CircuitRiserSettings and the property-name lists. A change to a
            // list through either instance shows in both.
            var copy = (TreeLayoutSettings)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        /// <summary>
        /// Deep copy of settings. The circuit lists and property-name lists are cloned so the
        /// returned instance is independent of the original.
        /// </summary>
        public TreeLayoutSettings DeepCopy()
        {
            // Start from a field-by-field clone, then swap in new lists below. Any reference field
            // not replaced here is still shared with the original.
            var copy = (TreeLayoutSettings)MemberwiseClone();
            copy.PropertyChanged = null;

            // A null list stays null on the copy, because the clone already carries the null
            // reference. Each item must be non-null, since DeepCopy is called on it.
            if (CircuitTypeLayoutDirectionSettings != null)
            {
                var list = new List<CircuitTypeLayoutDirection>();
                foreach (var item in CircuitTypeLayoutDirectionSettings)
                    list.Add(item.DeepCopy());
                // Assigning through the property raises PropertyChanged on the copy. The new list
                // is a different instance, so the Equals guard never short-circuits here.
                copy.CircuitTypeLayoutDirectionSettings = list;
            }

            // Same pattern as above: the items are deep-copied one by one, so editing a circuit on
            // the copy leaves the original's circuit untouched.
            if (CircuitRiserSettings != null)
            {
                var list = new List<CircuitRiserSettings>();
                foreach (var item in CircuitRiserSettings)
                    list.Add(item.DeepCopy());
                copy.CircuitRiserSettings = list;
            }

            // The List<string> settings are reference types — hand the deep copy its own after a
            // shallow clone, so an editor mutation never bleeds into the other instance.
            copy._riserEntityPropertyNames = _riserEntityPropertyNames != null
                ? new List<string>(_riserEntityPropertyNames) : new List<string>();
            // A null source list becomes an empty list on the copy, not null. A null list on the
            // original therefore gives a copy that can no longer be told apart from an empty one.
            copy._riserSeenEntityPropertyNames = _riserSeenEntityPropertyNames != null
                ? new List<string>(_riserSeenEntityPropertyNames) : new List<string>();
            copy._riserPinnedEntityPropertyNames = _riserPinnedEntityPropertyNames != null
                ? new List<string>(_riserPinnedEntityPropertyNames) : new List<string>();
            copy.RiserElevationNames = RiserElevationNames != null
                ? RiserElevationNames.Select(e => new RiserElevationName { Elevation = e.Elevation, Name = e.Name }).ToList() : null;

            // The lists created above are private to the copy. The copy is returned without any
            // further notification.
            return copy;
        }
    }
}
