/*
 * Rewrites edge label placement preferences into single, edge-flow-relative choices for the
 * duration of a layout and later puts the originals back, correcting sides, angles, label rotation
 * and label centers for the layout orientation and mirroring. ReplaceStrategy saves each label's
 * placement in originalPlacements and swaps in an unambiguous copy, RestoreStrategy writes the
 * saved ones back, and AdjustPortLabelPlacement reads them in between. MemorizeLabel and
 * RestoreLabelPlacement form a second pair keyed by label in labelPlacementMatches: the first
 * stores the placement with an orientation-corrected segment direction and installs an adjusted,
 * rotated placement; the second rotates back and re-places the center. Orientation and mirroring
 * come from the graph's OrientationStage, read from context data while memorizing and from the
 * installed stage otherwise.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class EdgeLabelOrientationSupport
    {
        /// <summary>
        /// Keyed by label: the placement the label had when MemorizeLabel first saw it, paired with
        /// the corrected segment direction; RestoreLabelPlacement consumes and removes each entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<EQJ, DescriptorWithDirection> 
            labelPlacementMatches;
        /// <summary>
        /// Keyed by label: the placement each label had before ReplaceStrategy swapped it. No
        /// member here removes entries, so RestoreStrategy and AdjustPortLabelPlacement can both
        /// read them after a replacement.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<EQJ, 
            zaldaNia.Layout.EdgeLabelPreferredPlacement> originalPlacements;
        /// <summary>
        /// True only inside MemorizeLabel, which makes GetOrientationStage consult the context data
        /// under OrientationStageKey before the installed stage.
        /// </summary>
        private bool memorizing;

        public EdgeLabelOrientationSupport()
        {
            labelPlacementMatches = new System.Collections.Generic.Dictionary<EQJ, 
                DescriptorWithDirection>();
            originalPlacements = new System.Collections.Generic.Dictionary<EQJ, 
                zaldaNia.Layout.EdgeLabelPreferredPlacement>();
        }

        /// <summary>
        /// Falls back to TopToBottom when no stage is found, so the orientation-dependent methods
        /// below treat a graph without a stage as unrotated.
        /// </summary>
        private LayoutOrientation GetOrientation(LayoutGraph a)
        {
            OrientationStage orientationStage = GetOrientationStage(a);
            return orientationStage == null
                ? LayoutOrientation.TopToBottom
                : orientationStage.Orientation;
        }

        /// <summary>
        /// False without a stage; otherwise asks the stage whether its own current orientation is
        /// mirrored.
        /// </summary>
        private bool IsMirrored(LayoutGraph a)
        {
            OrientationStage orientationStage = GetOrientationStage(a);
            return orientationStage != null && orientationStage.IsMirrored(orientationStage.Orientation);
        }

        private OrientationStage GetOrientationStage(LayoutGraph a)
        {
            if (memorizing)
            {
                OrientationStage data = a.Context.GetData<OrientationStage>(OrientationStageKey);
                // A null entry in the context data falls through to the installed stage, just as
                // when not memorizing.
                if (data != null)
                    return data;
            }
            return OrientationStage.GetInstalledStage(a);
        }

        /// <summary>
        /// Replaces every label placement found in the translator item data with its unambiguous
        /// form, saving the old one first. Graphs without that data are left alone, and edges
        /// mapped to null are skipped. A second call before RestoreStrategy would record the
        /// already replaced placements as the originals.
        /// </summary>
        public void ReplaceStrategy([NotNull] LayoutGraph graph)
        {
            IMapper<Edge, EQJ[]> itemData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            if (itemData == null)
                return;
            foreach (Edge edge in graph.Edges)
            {
                EQJ[] eqjArray = itemData[edge];
                if (eqjArray != null)
                {
                    for (int index = 0; index < eqjArray.Length; ++index)
                    {
                        EQJ eqj = eqjArray[index];
                        EdgeLabelPreferredPlacement preferredPlacement = eqj.pQF;
                        EdgeLabelPreferredPlacement labelPreferredPlacement = CreateUnambiguousPlacement(preferredPlacement);
                        originalPlacements[eqj] = preferredPlacement;
                        eqj.pQF = labelPreferredPlacement;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the same item data as ReplaceStrategy and puts each saved placement back. Every
        /// label reached must have been recorded, because the dictionary indexer throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public void RestoreStrategy([NotNull] LayoutGraph graph)
        {
            IMapper<Edge, EQJ[]> itemData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            if (itemData == null)
                return;
            foreach (Edge edge in graph.Edges)
            {
                EQJ[] eqjArray = itemData[edge];
                if (eqjArray != null)
                {
                    for (int index = 0; index < eqjArray.Length; ++index)
                    {
                        EQJ eqj = eqjArray[index];
                        eqj.pQF = originalPlacements[eqj];
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for a label that is already memorized, so a repeated call cannot overwrite
        /// the saved original with the adjusted placement installed here.
        /// </summary>
        public void MemorizeLabel(
          [NotNull] LayoutGraph graph,
          [NotNull] EQJ label,
          [NotNull] Direction segmentDirection)
        {
            if (labelPlacementMatches.ContainsKey(label))
                return;
            memorizing = true;
            EdgeLabelPreferredPlacement preferredPlacement = label.pQF;
            // The stored direction is the orientation-corrected one, while the rotation below uses
            // the raw segmentDirection; RestoreLabelPlacement later rotates with the stored,
            // corrected direction.
            Direction direction = CorrectDirectionForReversal(graph, segmentDirection);
            DescriptorWithDirection memorized = new DescriptorWithDirection(preferredPlacement, direction);
            labelPlacementMatches[label] = memorized;
            // The adjustment works on an unambiguous copy, so the side and angle rules see exactly
            // one side, one along-edge choice and one side reference.
            EdgeLabelPreferredPlacement labelPreferredPlacement1 = CreateUnambiguousPlacement(preferredPlacement);
            EdgeLabelPreferredPlacement labelPreferredPlacement2 = CloneWithAdjustments(graph, labelPreferredPlacement1, direction);
            label.pQF = labelPreferredPlacement2;
            RotateToSegment(label, segmentDirection);
            // Cleared only at the end, so every IsMirrored and GetOrientation call made above
            // reads the context-data stage.
            memorizing = false;
        }

        /// <summary>
        /// Overridable hook used by ReplaceStrategy, MemorizeLabel and RestoreLabelPlacement; the
        /// default delegates to ToUnambiguousPlacement.
        /// </summary>
        [NotNull]
        protected virtual EdgeLabelPreferredPlacement CreateUnambiguousPlacement(
          [NotNull] EdgeLabelPreferredPlacement ambiguous)
        {
            return ToUnambiguousPlacement(ambiguous);
        }

        /// <summary>
        /// Returns a new, unfrozen copy that keeps one value per choice by fixed priority: center,
        /// source port, target port, source, then target; on edge, left, then right; relative,
        /// left-above, then right-above. Zero flags allow everything, so an anywhere placement
        /// becomes AtCenter and OnEdge, and AtSource|AtTarget becomes AtSource because the center
        /// and port checks fail first.
        /// </summary>
        internal static EdgeLabelPreferredPlacement ToUnambiguousPlacement(
          [NotNull] EdgeLabelPreferredPlacement ambiguous)
        {
            EdgeLabelPreferredPlacement labelPreferredPlacement = new EdgeLabelPreferredPlacement(ambiguous);
            if (ambiguous.AllowsCenter())
                labelPreferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtCenter;
            else if (ambiguous.AllowsSourcePort())
                labelPreferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSourcePort;
            else if (ambiguous.AllowsTargetPort())
                labelPreferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTargetPort;
            else if (ambiguous.AllowsSource())
                labelPreferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
            else
                labelPreferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
            if (ambiguous.AllowsOnEdge())
                labelPreferredPlacement.EdgeSide = LabelEdgeSides.OnEdge;
            else if (ambiguous.AllowsLeftOfEdge())
                labelPreferredPlacement.EdgeSide = LabelEdgeSides.LeftOfEdge;
            else
                labelPreferredPlacement.EdgeSide = LabelEdgeSides.RightOfEdge;
            if (ambiguous.IsRelativeToEdgeFlow())
                labelPreferredPlacement.SideReference = LabelSideReferences.RelativeToEdgeFlow;
            else if (ambiguous.IsAbsoluteWithLeftAbove())
                labelPreferredPlacement.SideReference = LabelSideReferences.AbsoluteWithLeftAbove;
            else
                labelPreferredPlacement.SideReference = LabelSideReferences.AbsoluteWithRightAbove;
            labelPreferredPlacement.AngleReference = ambiguous.AngleReference;
            labelPreferredPlacement.AngleRotationOnRightSide = ambiguous.AngleRotationOnRightSide;
            labelPreferredPlacement.AddHalfRotationOnRightSide = ambiguous.AddHalfRotationOnRightSide;
            return labelPreferredPlacement;
        }

        /// <summary>
        /// Captures the center before anything else and re-applies it last, transformed for the
        /// orientation, so the rotation step cannot leave the label at another center. The center
        /// is transformed even for labels that were never memorized.
        /// </summary>
        public void RestoreLabelPlacement([NotNull] LayoutGraph graph, [NotNull] EQJ label)
        {
            PointD center = label.DQa.Center;
            PointD pointD = TransformVectorForOrientation(graph, center);
            if (labelPlacementMatches.ContainsKey(label))
            {
                DescriptorWithDirection memorized = labelPlacementMatches[label];
                // The rotation is computed from the unambiguous form of the saved placement and
                // the corrected direction; then the saved placement itself is put back and the
                // entry dropped, so a second call for the same label only moves the center.
                label.pQF = CreateUnambiguousPlacement(memorized.Descriptor);
                RotateToSegment(label, memorized.SegmentDirection);
                label.pQF = memorized.Descriptor;
                labelPlacementMatches.Remove(label);
            }
            OrientedRectangle orientedRectangle = label.DQa;
            orientedRectangle.Center = pointD;
            label.DQa = orientedRectangle;
        }

        /// <summary>
        /// Builds the placement MemorizeLabel installs: a copy whose side and angle are corrected
        /// for direction and mirroring and expressed relative to the edge flow, with clockwise
        /// right-side rotation and no half turn, so the right-side rules end up folded into Angle.
        /// </summary>
        private EdgeLabelPreferredPlacement CloneWithAdjustments(
          LayoutGraph a,
          EdgeLabelPreferredPlacement b,
          Direction c)
        {
            EdgeLabelPreferredPlacement labelPreferredPlacement1 = new EdgeLabelPreferredPlacement(b);
            LabelEdgeSides labelEdgeSides = ComputeCorrectedEdgeSide(a, b, c);
            labelPreferredPlacement1.EdgeSide = labelEdgeSides;
            labelPreferredPlacement1.SideReference = LabelSideReferences.RelativeToEdgeFlow;
            double num = ComputeCorrectedAngle(a, b, c);
            if (b.AllowsRightOfEdge())
            {
                // Right-side rules only apply when the source allows the right side.
                // Counter-clockwise negates the angle, and a half turn adds π. The angle is
                // wrapped again when it is stored.
                if (labelPreferredPlacement1.AngleRotationOnRightSide == LabelAngleOnRightSideRotations.CounterClockwise)
                    num = -num;
                if (labelPreferredPlacement1.AddHalfRotationOnRightSide)
                    num += Math.PI;
            }
            // The Angle setter wraps the result; for example a right-side angle of 0.5 with
            // counter-clockwise rotation becomes −0.5 and is stored as 2π − 0.5 ≈ 5.7832.
            labelPreferredPlacement1.Angle = num;
            labelPreferredPlacement1.AngleReference = LabelAngleReferences.RelativeToEdgeFlow;
            labelPreferredPlacement1.AngleRotationOnRightSide = LabelAngleOnRightSideRotations.Clockwise;
            labelPreferredPlacement1.AddHalfRotationOnRightSide = false;
            return labelPreferredPlacement1;
        }

        /// <summary>
        /// Flips the side once when an absolute left-above reference meets Down or Left, or a
        /// right-above reference meets Down or Right, and once more when mirrored, so both together
        /// cancel. Example: LeftOfEdge with AbsoluteWithLeftAbove and Down gives RightOfEdge, and
        /// on a mirrored graph LeftOfEdge again.
        /// </summary>
        private LabelEdgeSides ComputeCorrectedEdgeSide(
          LayoutGraph a,
          EdgeLabelPreferredPlacement b,
          Direction c)
        {
            LabelEdgeSides a1 = b.EdgeSide;
            if (b.IsAbsoluteWithLeftAbove() && (c == Direction.Down || c == Direction.Left) || b.IsAbsoluteWithRightAbove() && (c == Direction.Down || c == Direction.Right))
                a1 = Invert(a1);
            if (IsMirrored(a))
                a1 = Invert(a1);
            return a1;
        }

        /// <summary>
        /// Absolute angles get the direction's base angle added (Right 0, Up π/2, Left π, Down
        /// 3π/2); relative angles and other directions keep their value. Mirroring reflects the
        /// result as π minus the angle. Example: 0.2 absolute with Up gives 0.2 + π/2 ≈ 1.7708, and
        /// mirrored π − 1.7708 ≈ 1.3708.
        /// </summary>
        private double ComputeCorrectedAngle(LayoutGraph a, EdgeLabelPreferredPlacement b, Direction c)
        {
            double num = b.Angle;
            if (b.AngleReference == LabelAngleReferences.RelativeToEdgeFlow)
            {
                num += 0.0;
            }
            else if (c == Direction.Right)
            {
                num += 0.0;
            }
            else if (c == Direction.Up)
            {
                num += 1.5707963267948966;
            }
            else if (c == Direction.Left)
            {
                num += Math.PI;
            }
            else if (c == Direction.Down)
            {
                num += 4.71238898038469;
            }
            if (IsMirrored(a))
                num = Math.PI - num;
            return num;
        }

        /// <summary>
        /// Maps a point by swapping and negating coordinates per orientation, with a separate table
        /// when mirrored; an orientation outside the four returns the point unchanged. Example:
        /// (10, 3) under LeftToRight gives (3, −10), and under mirrored TopToBottom gives (−10, 3).
        /// </summary>
        private PointD TransformVectorForOrientation(LayoutGraph a, PointD b)
        {
            LayoutOrientation orientation = GetOrientation(a);
            if (IsMirrored(a))
            {
                switch (orientation)
                {
                    case LayoutOrientation.TopToBottom:
                        return new PointD(-b.X, b.Y);
                    case LayoutOrientation.LeftToRight:
                        return new PointD(b.Y, b.X);
                    case LayoutOrientation.RightToLeft:
                        return new PointD(-b.Y, -b.X);
                    case LayoutOrientation.BottomToTop:
                        return new PointD(b.X, -b.Y);
                }
            }
            else
            {
                switch (orientation)
                {
                    case LayoutOrientation.TopToBottom:
                        return b;
                    case LayoutOrientation.LeftToRight:
                        return new PointD(b.Y, -b.X);
                    case LayoutOrientation.RightToLeft:
                        return new PointD(-b.Y, b.X);
                    case LayoutOrientation.BottomToTop:
                        return new PointD(-b.X, -b.Y);
                }
            }
            return b;
        }

        /// <summary>
        /// Brings a segment direction into the unrotated frame: when mirrored and KPz.YOg holds for
        /// it, KPz.MO2 is applied first, then one KPz mapping per orientation, with none for
        /// TopToBottom. Any other orientation throws ArgumentException naming the original
        /// direction.
        /// </summary>
        private Direction CorrectDirectionForReversal(LayoutGraph a, Direction b)
        {
            Direction direction = IsMirrored(a) && KPz.YOg(b) ? KPz.MO2(b) : b;
            switch (GetOrientation(a))
            {
                case LayoutOrientation.TopToBottom:
                    return direction;
                case LayoutOrientation.BottomToTop:
                    return KPz.MO2(direction);
                case LayoutOrientation.LeftToRight:
                    return KPz.BOW(direction);
                case LayoutOrientation.RightToLeft:
                    return KPz.lOd(direction);
                default:
                    throw new ArgumentException("Invalid direction: " + b.ToString());
            }
        }

        /// <summary>
        /// Same mapping as CorrectDirectionForReversal but driven by an explicit orientation and
        /// mirror flags instead of a graph's stage; keep the two in step when changing either.
        /// </summary>
        [NotNull]
        public static Direction GetCorrectedDirection(
          Direction a,
          LayoutOrientation b,
          MirroredOrientations c)
        {
            Direction direction = IsMirroredOrientation(b, c) && KPz.YOg(a) ? KPz.MO2(a) : a;
            switch (b)
            {
                case LayoutOrientation.TopToBottom:
                    return direction;
                case LayoutOrientation.BottomToTop:
                    return KPz.MO2(direction);
                case LayoutOrientation.LeftToRight:
                    return KPz.BOW(direction);
                case LayoutOrientation.RightToLeft:
                    return KPz.lOd(direction);
                default:
                    throw new ArgumentException("Invalid direction: " + a.ToString());
            }
        }

        /// <summary>
        /// Tests the orientation's own bit in the flag set; for example flags
        /// TopToBottom|LeftToRight report true for LeftToRight and false for RightToLeft.
        /// Orientations outside the four give false.
        /// </summary>
        public static bool IsMirroredOrientation(
          LayoutOrientation a,
          MirroredOrientations b)
        {
            switch (a)
            {
                case LayoutOrientation.TopToBottom:
                    return (b & MirroredOrientations.TopToBottom) != 0;
                case LayoutOrientation.RightToLeft:
                    return (b & MirroredOrientations.RightToLeft) != 0;
                case LayoutOrientation.BottomToTop:
                    return (b & MirroredOrientations.BottomToTop) != 0;
                case LayoutOrientation.LeftToRight:
                    return (b & MirroredOrientations.LeftToRight) != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only exact LeftOfEdge and RightOfEdge swap; every other value, including combined or
        /// zero sides, becomes OnEdge.
        /// </summary>
        private LabelEdgeSides Invert(LabelEdgeSides a)
        {
            if (a == LabelEdgeSides.RightOfEdge)
                return LabelEdgeSides.LeftOfEdge;
            if (a == LabelEdgeSides.LeftOfEdge)
                return LabelEdgeSides.RightOfEdge;
            return LabelEdgeSides.OnEdge;
        }

        /// <summary>
        /// Sets the up vector of the label's rectangle from TransformToSegment, then assigns the
        /// rectangle back to DQa.
        /// </summary>
        public static void RotateToSegment(
          [NotNull] EQJ label,
          [NotNull] Direction segmentDirection)
        {
            MutableVector2D rotation = TransformToSegment(label.pQF, segmentDirection);
            OrientedRectangle orientedRectangle = label.DQa;
            RectangleOps.SetUpVector(orientedRectangle, rotation.GetX(), rotation.GetY());
            label.DQa = orientedRectangle;
        }

        /// <summary>
        /// The base angle follows the segment direction for any angle reference other than Absolute
        /// (Right 0, Down π/2, Left π, Up 3π/2, anything else 0). The descriptor's angle is negated
        /// for counter-clockwise right-side rotation and reduced by π for a half turn, both only
        /// when the right side is allowed. Example: relative angle 0.3 on a Down segment gives π/2
        /// + 0.3 ≈ 1.8708.
        /// </summary>
        [NotNull]
        public static MutableVector2D TransformToSegment(
          [NotNull] EdgeLabelPreferredPlacement descriptor,
          [NotNull] Direction segmentDirection)
        {
            double num1 = 0.0;
            if (descriptor.AngleReference == LabelAngleReferences.Absolute)
            {
                num1 = 0.0;
            }
            else if (Direction.Right.Equals(segmentDirection))
            {
                num1 = 0.0;
            }
            else if (Direction.Down.Equals(segmentDirection))
            {
                num1 = 1.5707963267948966;
            }
            else if (Direction.Left.Equals(segmentDirection))
            {
                num1 = Math.PI;
            }
            else if (Direction.Up.Equals(segmentDirection))
            {
                num1 = 4.71238898038469;
            }
            double num2 = descriptor.Angle;
            if (descriptor.AllowsRightOfEdge())
            {
                if (descriptor.AngleRotationOnRightSide == LabelAngleOnRightSideRotations.CounterClockwise)
                    num2 = -num2;
                if (descriptor.AddHalfRotationOnRightSide)
                    num2 -= Math.PI;
            }
            return CreateRotation(num1 + num2);
        }

        /// <summary>
        /// Turns an angle into the up vector (sin a, −cos a): 0 gives (0, −1), and π/2 gives (1, 0)
        /// up to rounding.
        /// </summary>
        [NotNull]
        public static MutableVector2D CreateRotation(double a)
        {
            return new MutableVector2D(Math.Sin(a), -Math.Cos(a));
        }

        /// <summary>
        /// Resolves port placements to plain source or target ends, guided by the original
        /// placement that ReplaceStrategy must have saved for this label. A source-port placement,
        /// which includes zero flags, becomes AtTarget only when the original allowed target but
        /// not source; target-port placements follow the mirror rule, and otherwise the same end is
        /// kept. Example: original AtTarget with current AtSourcePort gives AtTarget. The current
        /// placement is changed in place, which throws InvalidOperationException if it is frozen.
        /// </summary>
        public void AdjustPortLabelPlacement([NotNull] EQJ portLabel)
        {
            EdgeLabelPreferredPlacement labelPreferredPlacement = originalPlacements[portLabel];
            EdgeLabelPreferredPlacement preferredPlacement = portLabel.pQF;
            if (preferredPlacement.AllowsSourcePort())
            {
                if (labelPreferredPlacement.AllowsTarget() && !labelPreferredPlacement.AllowsSource())
                    preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
                else
                    preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
            }
            else if (preferredPlacement.AllowsTargetPort())
            {
                if (labelPreferredPlacement.AllowsSource() && !labelPreferredPlacement.AllowsTarget())
                    preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
                else
                    preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
            }
            // Memorized labels get the same choice in their saved descriptor, so
            // RestoreLabelPlacement later writes back the resolved end rather than the port.
            DescriptorWithDirection match;
            if (!labelPlacementMatches.TryGetValue(portLabel, out match))
                return;
            match.Descriptor.PlacementAlongEdge = preferredPlacement.PlacementAlongEdge;
        }

        /// <summary>
        /// Context-data key that GetOrientationStage reads while memorizing.
        /// </summary>
        private static readonly ValueDataKey<OrientationStage> OrientationStageKey = bXdP.kXWm;

        /// <summary>
        /// Pair stored per memorized label; its fields cannot be reassigned, but the Descriptor
        /// object stays mutable, which AdjustPortLabelPlacement relies on.
        /// </summary>
        private sealed class DescriptorWithDirection
        {
            internal readonly zaldaNia.Layout.EdgeLabelPreferredPlacement Descriptor;
            internal readonly zaldaNia.Layout.Direction SegmentDirection;

            internal DescriptorWithDirection(zaldaNia.Layout.EdgeLabelPreferredPlacement descriptor, zaldaNia.Layout.Direction direction)
            {
                this.Descriptor = descriptor;
                this.SegmentDirection = direction;
            }
        }
    }
}
