/*
 * Describes where an edge label may go: along-edge and edge-side flag sets in which zero allows
 * every choice, a side reference, an angle kept wrapped to [0, 2π) with right-side rotation rules,
 * and a distance. Every setter goes through CheckFrozen, so an instance becomes read-only once
 * frozen, while the copy constructor yields an unfrozen copy that callers can edit.
 * CreateSharedPlacement hands out one frozen instance per along-edge and side combination from a
 * lazily filled 256-slot cache. The Allows and Is predicates turn the flags into single-choice
 * questions, and Equals, GetHashCode and ToString all cover the same eight values.
 */
using System;
using System.Globalization;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
    public class EdgeLabelPreferredPlacement
    {
        /// <summary>
        /// Stays in [0, 2π) because it is only written through the Angle setter, which wraps every
        /// value.
        /// </summary>
        private double angle;
        private bool addHalfRotationOnRightSide;
        private double distanceToEdge;
        /// <summary>
        /// Set by Freeze and never cleared; the copy constructor does not carry it over.
        /// </summary>
        private bool frozen;
        /// <summary>
        /// These defaults, together with a zero angle and no half turn, are what CreateFrozen and
        /// the parameterless constructor leave in place.
        /// </summary>
        private LabelAlongEdgePlacements placementAlongEdge = LabelAlongEdgePlacements.AtCenter;
        private LabelEdgeSides edgeSide = LabelEdgeSides.OnEdge;
        private LabelSideReferences sideReference = LabelSideReferences.RelativeToEdgeFlow;
        private LabelAngleReferences angleReference = LabelAngleReferences.Absolute;
        private LabelAngleOnRightSideRotations angleRotationOnRightSide = LabelAngleOnRightSideRotations.Clockwise;

        /// <summary>
        /// Goes through the setters, so DistanceToEdge starts at -1 rather than at the field
        /// default 0.
        /// </summary>
        public EdgeLabelPreferredPlacement()
        {
            Angle = 0d;
            DistanceToEdge = -1;
        }

        /// <summary>
        /// Copies through the setters, so the angle is re-wrapped and the side reference
        /// re-validated. The frozen flag is not copied, which makes this the way to get an editable
        /// copy of a shared, frozen instance.
        /// </summary>
        public EdgeLabelPreferredPlacement(
            [NotNull] EdgeLabelPreferredPlacement other)
        {
            PlacementAlongEdge = other.PlacementAlongEdge;
            EdgeSide = other.EdgeSide;
            SideReference = other.SideReference;
            Angle = other.Angle;
            AngleReference = other.AngleReference;
            AngleRotationOnRightSide = other.AngleRotationOnRightSide;
            AddHalfRotationOnRightSide = other.AddHalfRotationOnRightSide;
            DistanceToEdge = other.DistanceToEdge;
        }

        [NotNull]
        public static readonly EdgeLabelDataKey<EdgeLabelPreferredPlacement>
            EdgeLabelPreferredPlacementDataKey = W3.bXdP.TXWA;

        [NotNull]
        public static EdgeLabelPreferredPlacement CreateSharedPlacement(
            LabelAlongEdgePlacements placementAlongEdge,
            LabelEdgeSides edgeSides)
        {
            // The along-edge flags supply the low bits, and the side flags add 32, 64 or -128.
            // For example, OnEdge with LeftOfEdge adds 32 | 64 = 96.
            int hashCode = (sbyte)placementAlongEdge |
                           GetMajorHashCode(edgeSides);

            // The slot index keeps the low eight bits, so the -128 contributed by RightOfEdge
            // lands in slot 128. Check and fill happen under one lock, so each slot receives a
            // single instance, and repeated calls return that same frozen object, which callers
            // must copy before changing.
            lock (sharedPlacements)
            {
                int index = ((sbyte)hashCode) & 0xFF;
                EdgeLabelPreferredPlacement placement = sharedPlacements[index];
                if (placement == null)
                {
                    placement = CreateFrozen(placementAlongEdge,
                                                       edgeSides);
                    sharedPlacements[index] = placement;
                }
                return placement;
            }
        }

        // create frozen instances for cached sharing
        private static EdgeLabelPreferredPlacement CreateFrozen(
            LabelAlongEdgePlacements placementAlongEdge,
            LabelEdgeSides edgeSides)
        {
            // Every other field keeps its default: angle 0, distance -1, relative side reference,
            // absolute angle reference, clockwise rotation and no half turn.
            var edgeLabelPlacement = new EdgeLabelPreferredPlacement()
            {
                PlacementAlongEdge = placementAlongEdge,
                EdgeSide = edgeSides
            };
            edgeLabelPlacement.Freeze();
            return edgeLabelPlacement;
        }

        /// <summary>
        /// Initialized before sharedPlacements in textual order, which works because CreateFrozen
        /// does not touch the cache.
        /// </summary>
        internal static readonly EdgeLabelPreferredPlacement AnywherePlacement =
            CreateFrozen(LabelAlongEdgePlacements.Anywhere,
                     LabelEdgeSides.Anywhere);

        /// <summary>
        /// One slot for each index the byte mask in CreateSharedPlacement can produce, 0 to 255.
        /// </summary>
        private static readonly EdgeLabelPreferredPlacement[] sharedPlacements =
            new EdgeLabelPreferredPlacement[256];

        public bool IsFrozen()
        {
            return frozen;
        }

        /// <summary>
        /// One-way: no member unfreezes, so a frozen instance stays read-only for its lifetime.
        /// </summary>
        public void Freeze()
        {
            frozen = true;
        }


        public LabelAlongEdgePlacements PlacementAlongEdge
        {
            get { return placementAlongEdge; }
            set
            {
                CheckFrozen();
                placementAlongEdge = value;
            }
        }

        public LabelEdgeSides EdgeSide
        {
            get { return edgeSide; }
            set
            {
                CheckFrozen();
                edgeSide = value;
            }
        }

        public LabelSideReferences SideReference
        {
            get { return sideReference; }
            set
            {
                // The frozen check comes before validation, so a frozen instance throws
                // InvalidOperationException even for an invalid value.
                CheckFrozen();
                // Keeps only the three known reference bits; a value with none of them throws
                // ArgumentException, and a value with several keeps them all, which the Is
                // predicates then report together.
                LabelSideReferences firstSet =
                    (LabelSideReferences.RelativeToEdgeFlow |
                     LabelSideReferences.AbsoluteWithLeftAbove |
                     LabelSideReferences.AbsoluteWithRightAbove) & value;
                if ((sbyte)firstSet == 0)
                    throw new ArgumentException(Convert.ToString((sbyte)value));
                sideReference = firstSet;
            }
        }


        public double Angle
        {
            get { return angle; }
            set
            {
                CheckFrozen();
                angle = WrapAngle(value);
            }
        }

        public LabelAngleReferences AngleReference
        {
            get { return angleReference; }
            set
            {
                CheckFrozen();
                angleReference = value;
            }
        }

        public LabelAngleOnRightSideRotations AngleRotationOnRightSide
        {
            get { return angleRotationOnRightSide; }
            set
            {
                CheckFrozen();
                angleRotationOnRightSide = value;
            }
        }

        public bool AddHalfRotationOnRightSide
        {
            get { return addHalfRotationOnRightSide; }
            set
            {
                CheckFrozen();
                addHalfRotationOnRightSide = value;
            }
        }

        public double DistanceToEdge
        {
            get { return distanceToEdge; }
            set
            {
                // Validation runs before CheckFrozen, so a non-finite value throws
                // ArgumentException even on a frozen instance; zero and negative values are
                // accepted.
                if (Double.IsInfinity(value) || Double.IsNaN(value))
                {
                    throw new ArgumentException(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                CheckFrozen();
                distanceToEdge = value;
            }
        }

        /// <summary>
        /// Produces text such as placement=source|target, side=left and so on. Flag sets are joined
        /// with a bar, AngleRotationOnRightSide prints under its enum name, and the half-turn flag
        /// prints as 180 or 0.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("placement=");
            AddEnumToString(sb, PlacementAlongEdge);
            sb.Append(", side=");
            AddEnumToString(sb, EdgeSide);
            sb.Append(", sideReference=");
            AddEnumToString(sb, SideReference);
            sb.Append(", angle=");
            sb.Append(Angle);
            sb.Append(", angleReference=");
            AddEnumToString(sb, AngleReference);
            sb.Append(", angleRotation=");
            sb.Append(AngleRotationOnRightSide);
            sb.Append(", angleOffset=");
            AddBoolean(sb, AddHalfRotationOnRightSide);
            sb.Append(", distance=");
            sb.Append(distanceToEdge);
            return sb.ToString();
        }

        public override bool Equals(Object o)
        {
            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance, and the doubles are compared through CompareValues rather than ==. The
            // frozen flag is not compared, so a frozen shared instance equals an editable copy
            // holding the same values.
            if (this == o)
            {
                return true;
            }
            if (o == null || GetType() != o.GetType())
            {
                return false;
            }

            EdgeLabelPreferredPlacement place = (EdgeLabelPreferredPlacement)o;

            if (CompareValues(place.Angle, Angle) != 0)
            {
                return false;
            }
            if (AddHalfRotationOnRightSide != place.AddHalfRotationOnRightSide)
            {
                return false;
            }
            if (AngleReference != place.AngleReference)
            {
                return false;
            }
            if (AngleRotationOnRightSide != place.AngleRotationOnRightSide)
            {
                return false;
            }
            if (CompareValues(place.DistanceToEdge, distanceToEdge) != 0)
            {
                return false;
            }
            if (PlacementAlongEdge != place.PlacementAlongEdge)
            {
                return false;
            }
            if (EdgeSide != place.EdgeSide)
            {
                return false;
            }
            if (SideReference != place.SideReference)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the same eight values Equals compares, leaving out the frozen flag just as
            // Equals does.
            return System.HashCode.Combine(Angle,
                                    AddHalfRotationOnRightSide,
                                    AngleReference,
                                    AngleRotationOnRightSide,
                                    DistanceToEdge,
                                    PlacementAlongEdge,
                                    EdgeSide,
                                    SideReference);
        }

        private void CheckFrozen()
        {
            if (IsFrozen())
            {
                throw new InvalidOperationException("Immutable instance!");
            }
        }

        /// <summary>
        /// Subtracts whole turns so that the result lands in [0, 2π): −π/2 becomes 3π/2, and 7
        /// becomes 7 − 2π ≈ 0.7168.
        /// </summary>
        private static double WrapAngle(double value)
        {
            double angle = value - 2 * Math.PI * Math.Floor(value / (2 * Math.PI));
            return angle;
        }

        internal static int CompareValues(
            double a, double b)
        {
            return W3.ArrayOps.Compare(a, b);
        }

        private void AddEnumToString(
            [NotNull] StringBuilder sb,
            LabelAlongEdgePlacements handle)
        {
            // A zero flag set prints as anywhere; otherwise each set bit is appended in
            // source-to-target order.
            if ((sbyte)handle == 0)
            {
                sb.Append("anywhere");
                return;
            }
            if ((handle & LabelAlongEdgePlacements.AtSourcePort) != 0)
            {
                AddStringToBuilder(sb, "source_port");
            }
            if ((handle & LabelAlongEdgePlacements.AtSource) != 0)
            {
                AddStringToBuilder(sb, "source");
            }
            if ((handle & LabelAlongEdgePlacements.AtCenter) != 0)
            {
                AddStringToBuilder(sb, "center");
            }
            if ((handle & LabelAlongEdgePlacements.AtTarget) != 0)
            {
                AddStringToBuilder(sb, "target");
            }
            if ((handle & LabelAlongEdgePlacements.AtTargetPort) != 0)
            {
                AddStringToBuilder(sb, "target_port");
            }
        }

        private void AddEnumToString(
            [NotNull] StringBuilder sb,
            LabelEdgeSides handle)
        {
            if ((sbyte)handle == 0)
            {
                sb.Append("anywhere");
                return;
            }
            if ((handle & LabelEdgeSides.LeftOfEdge) != 0)
            {
                AddStringToBuilder(sb, "left");
            }
            if ((handle & LabelEdgeSides.OnEdge) != 0)
            {
                AddStringToBuilder(sb, "onEdge");
            }
            if ((handle & LabelEdgeSides.RightOfEdge) != 0)
            {
                AddStringToBuilder(sb, "right");
            }
        }

        private void AddEnumToString(
            [NotNull] StringBuilder sb,
            LabelSideReferences handle)
        {
            // No zero case is needed here, since the field starts non-zero and the setter rejects
            // zero.
            if ((handle & LabelSideReferences.AbsoluteWithLeftAbove) != 0)
            {
                AddStringToBuilder(sb, "absolute_left_above");
            }
            if ((handle & LabelSideReferences.AbsoluteWithRightAbove) != 0)
            {
                AddStringToBuilder(sb, "absolute_right_above");
            }
            if ((handle & LabelSideReferences.RelativeToEdgeFlow) != 0)
            {
                AddStringToBuilder(sb, "relative_to_edge_flow");
            }
        }

        private void AddEnumToString(
            [NotNull] StringBuilder sb,
            LabelAngleReferences handle)
        {
            // Values other than these two append nothing after the label name.
            switch (handle)
            {
                case LabelAngleReferences.Absolute:
                    AddStringToBuilder(sb, "absolute");
                    break;
                case LabelAngleReferences.RelativeToEdgeFlow:
                    AddStringToBuilder(sb, "relative_to_edge_flow");
                    break;
            }
        }

        private void AddBoolean(
            [NotNull] StringBuilder sb, bool value)
        {
            if (value)
            {
                AddStringToBuilder(sb, "180");
            }
            else
            {
                AddStringToBuilder(sb, "0");
            }
        }

        private void AddStringToBuilder([NotNull] StringBuilder sb, string value)
        {
            // Adds a bar unless the builder ends with '=', so the first flag after a label name
            // has no separator: placement= then source, then |target.
            if (sb.Length != 0 && sb[sb.Length - 1] != '=')
            {
                sb.Append('|');
            }
            sb.Append(value);
        }

        private static sbyte GetMajorHashCode(LabelEdgeSides handle)
        {
            // A zero (anywhere) side set gives 0, so its cache slot depends on the along-edge
            // flags alone.
            sbyte result = 0;
            if ((handle & LabelEdgeSides.OnEdge) != 0)
            {
                result |= 32;
            }
            if ((handle & LabelEdgeSides.LeftOfEdge) != 0)
            {
                result |= 64;
            }
            if ((handle & LabelEdgeSides.RightOfEdge) != 0)
            {
                result |= -128;
            }
            return result;
        }

        /// <summary>
        /// Zero along-edge flags mean anywhere, so this and the other along-edge Allows predicates
        /// return true for them; an anywhere placement allows both source and target at once.
        /// </summary>
        internal bool AllowsSource()
        {
            return (sbyte)PlacementAlongEdge == 0 ||
                   (PlacementAlongEdge & LabelAlongEdgePlacements.AtSource) != 0;
        }

        internal bool AllowsSourcePort()
        {
            return (sbyte)PlacementAlongEdge == 0 ||
                   (PlacementAlongEdge &
                    LabelAlongEdgePlacements.AtSourcePort) != 0;
        }

        internal bool AllowsCenter()
        {
            return (sbyte)PlacementAlongEdge == 0 ||
                   (PlacementAlongEdge & LabelAlongEdgePlacements.AtCenter) != 0;
        }

        internal bool AllowsTargetPort()
        {
            return (sbyte)PlacementAlongEdge == 0 ||
                   (PlacementAlongEdge &
                    LabelAlongEdgePlacements.AtTargetPort) != 0;
        }

        internal bool AllowsTarget()
        {
            return (sbyte)PlacementAlongEdge == 0 ||
                   (PlacementAlongEdge & LabelAlongEdgePlacements.AtTarget) != 0;
        }

        internal bool AllowsOnEdge()
        {
            // The same zero rule applies to the side flags: zero allows on-edge, left and right
            // alike.
            return (sbyte)EdgeSide == 0 ||
                   (EdgeSide & LabelEdgeSides.OnEdge) != 0;
        }

        internal bool AllowsLeftOfEdge()
        {
            return (sbyte)EdgeSide == 0 ||
                   (EdgeSide & LabelEdgeSides.LeftOfEdge) != 0;
        }

        internal bool AllowsRightOfEdge()
        {
            return (sbyte)EdgeSide == 0 ||
                   (EdgeSide & LabelEdgeSides.RightOfEdge) != 0;
        }

        internal bool IsRelativeToEdgeFlow()
        {
            // These test single bits, so a side reference holding several bits can satisfy more
            // than one of them.
            return (SideReference &
                    LabelSideReferences.RelativeToEdgeFlow) != 0;
        }

        internal bool IsAbsoluteWithLeftAbove()
        {
            return (SideReference &
                    LabelSideReferences.AbsoluteWithLeftAbove) != 0;
        }

        internal bool IsAbsoluteWithRightAbove()
        {
            return (SideReference &
                    LabelSideReferences.AbsoluteWithRightAbove) != 0;
        }

        /// <summary>Whether the label's place depends on the edge's source end (at the source or its port).</summary>
        internal bool IsSourceDependent()
        {
            // Unlike AllowsSource and AllowsSourcePort, zero flags give false here.
            return (PlacementAlongEdge & (LabelAlongEdgePlacements.AtSource | LabelAlongEdgePlacements.AtSourcePort)) != 0;
        }

        /// <summary>Whether the label's place depends on the edge's target end (at the target or its port).</summary>
        internal bool IsTargetDependent()
        {
            // Zero flags give false here, unlike AllowsTarget and AllowsTargetPort.
            return (PlacementAlongEdge & (LabelAlongEdgePlacements.AtTarget | LabelAlongEdgePlacements.AtTargetPort)) != 0;
        }
    }
}
