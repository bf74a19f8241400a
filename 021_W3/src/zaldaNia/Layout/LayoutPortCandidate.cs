using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
    /// <summary>
    /// Describes a potential end point of an <see cref="Edge" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A port candidate is either a free port on the given sides of a node, a port fixed at a given offset
    /// relative to the node, or a port fixed at the position taken from the current sketch.
    /// See <see cref="PortCandidateType" /> for the available kinds.
    /// </para>
    /// <para>
    /// Additionally a port candidate contains its <see cref="Side" />, an associated <see cref="Cost" /> value and a <see cref="Capacity" />.
    /// The cost value describes the quality of this position relative to other available candidates.
    /// The greater the cost, the less the port of the current candidate should be used. The capacity describes
    /// how often this candidate access may be used. Once all capacity has been taken, another candidate instance
    /// must be taken.
    /// </para>
    /// </remarks>
    public sealed class LayoutPortCandidate
    {
        static readonly LayoutPortCandidate[] instances =
            new LayoutPortCandidate[256];

        static readonly LayoutPortCandidate[] freeCandidates =
            new LayoutPortCandidate[256];

        private readonly PortCandidateType type;
        private readonly PortSides side;
        private readonly PointD offset;
        private readonly double cost;
        private readonly object matchingId;
        private readonly int capacity;

        private LayoutPortCandidate(PointD offset, PortCandidateType type, PortSides sideMask, double cost, [CanBeNull] object matchingId, int capacity)
        {
            this.offset = offset;
            this.type = type;
            // Only bits inside Any are stored. Equality, hashing and every side test compare this
            // masked value.
            this.side = sideMask & PortSides.Any;
            this.cost = cost;
            this.matchingId = matchingId;
            this.capacity = capacity;
        }

        /// <summary>
        /// Creates a free candidate on the given sides of the node boundary.
        /// The side parameter specifies whether a candidate is at the top, bottom, left or right end.
        /// </summary>
        [NotNull]
        public static LayoutPortCandidate CreateFree(PortSides side, double cost = 0.0d, int capacity = 1, [CanBeNull] object matchingId = null)
        {
            // A candidate with a matching id or a non-default capacity is never shared, so each
            // call with such values returns a new instance.
            if (matchingId != null || capacity != 1)
            {
                return new LayoutPortCandidate(PointD.Origin, PortCandidateType.Free, side, cost, matchingId, capacity);
            }

            // Bits outside Any are dropped before indexing, which keeps the index inside the
            // 256-entry caches.
            PortSides realSide = side & PortSides.Any;
            // Free candidates with cost 0 are cached per side mask, so repeated calls return the
            // same instance. Only the default capacity of 1 reaches this branch.
            if (cost == 0.0d)
            {
                LayoutPortCandidate result = freeCandidates[(int)realSide];
                if (result == null)
                {
                    freeCandidates[(int)realSide] = result = new LayoutPortCandidate(PointD.Origin, PortCandidateType.Free, side, 0d, null, capacity);
                }

                return result;
            }

            // Cost 1 has a second cache of its own. Any other cost always creates a new instance.
            if (cost == 1.0d)
            {

                LayoutPortCandidate result = instances[(int)realSide];
                if (result == null)
                {
                    instances[(int)realSide] = result = new LayoutPortCandidate(PointD.Origin, PortCandidateType.Free, side, 1.0d, null, capacity);
                }

                return result;
            }

            return new LayoutPortCandidate(PointD.Origin, PortCandidateType.Free, side, cost, null, capacity);
        }

        [NotNull]
        internal static LayoutPortCandidate CreateFree(PortSides a, bool b, Edge c, bool d)
        {
            // When the second argument is false, the result is a free candidate with cost 0.
            // Otherwise the port is fixed at the edge's current offset.
            return !b ? CreateFree(a, 0.0d) : CreateFixed(c, d, a);
        }

        [NotNull]
        internal static LayoutPortCandidate CreateFixed(Edge a, bool b, PortSides c)
        {
            // The first flag selects the source offset of the edge. When it is false, the target
            // offset is used.
            PointD d = b ? a.SourcePortOffset : a.TargetPortOffset;
            return CreateFixed(c, new PointD?(d), 0.0d, 1, null);
        }

        /// <summary>
        /// Creates a new instance of a fixed port candidate on the given side of a node.
        /// If an offset is given, the port is fixed at that offset relative to the node; otherwise
        /// the position is taken from the current sketch.
        /// </summary>
        [NotNull]
        public static LayoutPortCandidate CreateFixed(PortSides side, [CanBeNull] PointD? offset = null,
            double cost = 0.0d, int capacity = 1, [CanBeNull] object matchingId = null)
        {
            // A null offset produces a FixedFromSketch candidate, which reads its position from
            // the current drawing. Its stored offset stays at the origin.
            if (offset == null)
            {
                return CreateFixed(side, cost, capacity, matchingId);
            }

            return CreateFixed(side, offset.Value, cost, capacity, matchingId);
        }

        private static LayoutPortCandidate CreateFixed(PortSides a, double b, int c = 1, [CanBeNull] object matchingId = null)
        {
            return new LayoutPortCandidate(PointD.Origin, PortCandidateType.FixedFromSketch, a, b, matchingId, c);
        }

        [NotNull]
        private static LayoutPortCandidate CreateFixed(PortSides a, PointD b, double c = 0, int d = 1, [CanBeNull] object type = null)
        {
            return new LayoutPortCandidate(b, PortCandidateType.FixedOffset, a, c, type, d);
        }

        [NotNull]
        private static LayoutPortCandidate CreateInternal(PointD a, PortCandidateType b, PortSides c, double d, int e, [CanBeNull] object type)
        {
            // Free candidates go through CreateFree so that cached instances are reused where
            // possible.
            if (b == PortCandidateType.Free)
            {
                return CreateFree(c, d, e, type);
            }

            return new LayoutPortCandidate(a, b, c, d, type, e);
        }

        private static readonly PortSides[] LinesToPortSidesUp =
        {
            0,
            PortSides.Top,
            PortSides.Bottom,
            PortSides.Top | PortSides.Bottom,
            PortSides.Left,
            PortSides.Top | PortSides.Left,
            PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Left | PortSides.Bottom,
            PortSides.Right,
            PortSides.Top | PortSides.Right,
            PortSides.Right | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Bottom,
            PortSides.Right | PortSides.Left,
            PortSides.Top | PortSides.Right | PortSides.Left,
            PortSides.Right | PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom
        };

        private static readonly PortSides[] LinesToPortSidesRight =
        {
            0,
            PortSides.Right,
            PortSides.Left,
            PortSides.Right | PortSides.Left,
            PortSides.Top,
            PortSides.Top | PortSides.Right,
            PortSides.Top | PortSides.Left,
            PortSides.Top | PortSides.Right | PortSides.Left,
            PortSides.Bottom,
            PortSides.Right | PortSides.Bottom,
            PortSides.Left | PortSides.Bottom,
            PortSides.Right | PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Bottom,
            PortSides.Top | PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom
        };

        private static readonly PortSides[] LinesToPortSidesDown =
        {
            0,
            PortSides.Bottom,
            PortSides.Top,
            PortSides.Top | PortSides.Bottom,
            PortSides.Right,
            PortSides.Right | PortSides.Bottom,
            PortSides.Top | PortSides.Right,
            PortSides.Top | PortSides.Right | PortSides.Bottom,
            PortSides.Left,
            PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Left,
            PortSides.Top | PortSides.Left | PortSides.Bottom,
            PortSides.Right | PortSides.Left,
            PortSides.Right | PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Left,
            PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom
        };

        private static readonly PortSides[] LinesToPortSidesLeft =
        {
            0,
            PortSides.Left,
            PortSides.Right,
            PortSides.Right | PortSides.Left,
            PortSides.Bottom,
            PortSides.Left | PortSides.Bottom,
            PortSides.Right | PortSides.Bottom,
            PortSides.Right | PortSides.Left | PortSides.Bottom,
            PortSides.Top,
            PortSides.Top | PortSides.Left,
            PortSides.Top | PortSides.Right,
            PortSides.Top | PortSides.Right | PortSides.Left,
            PortSides.Top | PortSides.Bottom,
            PortSides.Top | PortSides.Left | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Bottom,
            PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom
        };

        /// <summary>
        /// Gets the symbolic marker value describing the type of this port candidate.
        /// </summary>
        public PortCandidateType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Gets the mask of one or multiple sides of a node on which the end point can be located.
        /// </summary>
        /// <remarks>
        /// The least four bits of this mask specify that a port candidate can be located at the top, at the left,
        /// at the bottom and/or at the right side of a node. The next four bits specify sides relative to the flow direction.
        /// </remarks>
        public PortSides Side
        {
            get { return side; }
        }

        internal bool IsConcrete
        {
            get { return Type != PortCandidateType.Free; }
        }

        /// <summary>
        /// Gets the geometric end point of an edge iff applicable.
        /// </summary>
        /// <remarks>
        /// The result of this method is a position relative to the node.
        /// </remarks>
        public PointD Offset
        {
            get { return offset; }
        }

        /// <summary>
        /// Gets the symbolic cost that should be covered if this port candidate is chosen.
        /// </summary>
        public double Cost
        {
            get { return cost; }
        }

        /// <summary>
        /// Gets an optional object that identifies this port candidate.
        /// </summary>
        /// <returns>
        /// A non-<c>null</c> value if the candidate is identified with a client-specific injected object.
        /// </returns>
        [CanBeNull]
        public object MatchingId
        {
            get { return matchingId; }
        }

        /// <summary>
        /// Gets the capacity of port candidates, i.e. the number of edges that this candidate represents.
        /// </summary>
        /// <returns>a value of >= 1</returns>
        public int Capacity
        {
            get { return capacity; }
        }

        /// <summary>
        /// Obtains the target port candidates of the given edge, if any.
        /// </summary>
        [CanBeNull]
        internal static IEnumerable<LayoutPortCandidate> Target([NotNull] Edge e)
        {
            // Returns null when the context has no candidate data or when the edge has no entry.
            var data = e.Graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            return data?[e]?.Candidates;
        }

        /// <summary>
        /// Obtains the source port candidates of the given edge, if any.
        /// </summary>
        [CanBeNull]
        internal static IEnumerable<LayoutPortCandidate> Source([NotNull] Edge e)
        {
            var data = e.Graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
            return data?[e]?.Candidates;
        }

        /// <summary>
        /// Returns whether this candidate is located on the specified side of a node.
        /// </summary>
        /// <param name="testSide">A symbolic value of the desired side</param>
        public bool IsOnSide(PortSides testSide)
        {
            return (Side & testSide) != 0;
        }


        /// <summary>
        /// Returns whether this candidate is located on the specified side of a node. If flow values are set, the in-flow coordinates are taken.
        /// </summary>
        /// <param name="testSide">A symbolic value of the desired side</param>
        /// <param name="flowDirection">The main flow direction to consider </param>
        public bool IsOnSide(PortSides testSide, [CanBeNull] Direction? flowDirection)
        {
            // Any matches every candidate, whatever side mask the candidate has.
            if (testSide == PortSides.Any)
            {
                return true;
            }

            return (GetSideForFlow(flowDirection) & testSide) != 0;
        }



        /// <summary>
        /// Returns whether this candidate is located only on the top side of a node.
        /// </summary>
        internal bool IsOnTopSide
        {
            // The test is true only when Top is the single absolute side. Flow-relative bits are
            // ignored.
            get { return (Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == PortSides.Top; }
        }

        /// <summary>
        /// Returns whether this candidate is located only on the right side of a node.
        /// </summary>
        internal bool IsOnRightSide
        {
            get { return (Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == PortSides.Right; }
        }

        /// <summary>
        /// Returns whether this candidate is located only on the bottom side of a node.
        /// </summary>
        internal bool IsOnBottomSide
        {
            get { return (Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == PortSides.Bottom; }
        }

        /// <summary>
        /// Returns whether this candidate is located only on the left side of a node.
        /// </summary>
        internal bool IsOnLeftSide
        {
            get { return (Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == PortSides.Left; }
        }

        /// <summary>
        /// Returns whether this candidate is located on all four absolute sides of a node.
        /// </summary>
        internal bool IsOnAllSides
        {
            // All four absolute bits must be set. Flow-relative bits are not mapped here.
            get { return (Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom); }
        }

        /// <summary>
        /// Returns whether this candidate is located on all four sides of a node.
        /// </summary>
        public bool IsOnAnySide([CanBeNull] Direction? flowDirection = null)
        {
            // Side equal to Any counts as all sides without any flow mapping being applied.
            if (Side == PortSides.Any)
            {
                return true;
            }

            return (GetSideForFlow(flowDirection) & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) == (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom);
        }

        internal static List<PortSides> Sides(PortSides a, [CanBeNull] Direction? flowDirection = null)
        {
            // A throwaway free candidate is used so that the flow mapping in IsOnSide can be
            // reused. It is taken from the cache, so no allocation happens here.
            LayoutPortCandidate c = CreateFree(a);
            List<PortSides> b = new List<PortSides>();
            // The sides are added in the order bottom, top, left, right. An empty list is returned
            // when no side matches.
            if (c.IsOnSide(PortSides.Bottom, flowDirection))
            {
                b.Add(PortSides.Bottom);
            }

            if (c.IsOnSide(PortSides.Top, flowDirection))
            {
                b.Add(PortSides.Top);
            }

            if (c.IsOnSide(PortSides.Left, flowDirection))
            {
                b.Add(PortSides.Left);
            }

            if (c.IsOnSide(PortSides.Right, flowDirection))
            {
                b.Add(PortSides.Right);
            }

            return b;
        }

        /// <summary>
        /// Obtains the side mask of this candidate given relative to the current flow.
        /// </summary>
        /// <param name="flowDirection">The flow direction skew from what we look at the mask. Use null to look at the mask relative to the given layout direction.</param>
        /// <returns>a mask that has a nonempty intersection with <see cref="Side" /> and is a subset of (TOP|RIGHT|BOTTOM|LEFT) or any</returns>
        /// <remarks>Realistically, the value must pass the predicate <c>IsOnSide(mask, flowDirection) =&gt; (result &amp; (TOP|RIGHT|BOTTOM|LEFT)) != 0 </c> </remarks>
        public PortSides GetSideForFlow([CanBeNull] Direction? flowDirection)
        {
            // Any is returned unchanged, so flow mapping never narrows a candidate that may sit on
            // any side.
            if (Side == PortSides.Any)
            {
                return PortSides.Any;
            }

            // Without a flow direction, only the absolute sides are returned. If there are none,
            // the result falls back to Any.
            if (flowDirection == null)
            {
                if ((Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom)) != 0)
                {
                    return Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom);
                }

                return PortSides.Any;
            }

            // The upper four bits of Side hold the flow-relative sides; shifting them down gives
            // an index 0..15 into the table for the flow direction. Example: with flow Down, the
            // index 1 maps to Bottom and 2 maps to Top.
            int a = ((int)Side & 0xF0) >> 4;
            PortSides[] b;
            if (flowDirection == Direction.Up)
            {
                b = LinesToPortSidesUp;
            }
            else if (flowDirection == Direction.Right)
            {
                b = LinesToPortSidesRight;
            }
            else if (flowDirection == Direction.Down)
            {
                b = LinesToPortSidesDown;
            }
            else
            {
                // Every direction other than Up, Right and Down uses the Left table.
                b = LinesToPortSidesLeft;
            }

            // The absolute sides are kept unchanged and the mapped flow sides are OR-ed in, so the
            // result always contains every absolute side the candidate already had.
            return Side & (PortSides.Top | PortSides.Right | PortSides.Left | PortSides.Bottom) | b[a];
        }


        /// <summary>
        /// The hash uses the same fields that Equals compares, so equal candidates produce equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Type, Side, Cost, Offset.X, Offset.Y, MatchingId, Capacity);
        }

        [NotNull]
        internal LayoutPortCandidate WithCost(double newCost)
        {
            // Returning this when the cost is unchanged keeps cached instances shared.
            if (newCost == cost)
            {
                return this;
            }

            return CreateInternal(offset, type, side, newCost, capacity, matchingId);
        }

        [NotNull]
        internal LayoutPortCandidate WithSide(PortSides newSide)
        {
            if (newSide == side)
            {
                return this;
            }

            return CreateInternal(offset, type, newSide, cost, capacity, matchingId);
        }

        [NotNull]
        internal LayoutPortCandidate WithSideForFlow([CanBeNull] Direction? flowDirection)
        {
            return WithSide(GetSideForFlow(flowDirection));
        }

        [NotNull]
        internal LayoutPortCandidate WithOffset(PointD newOffset)
        {
            // A new candidate is created when the type is not FixedOffset or when the offset
            // differs. Otherwise this instance is kept.
            if (Type != PortCandidateType.FixedOffset || !(Offset == newOffset))
            {
                return CreateFixed(Side, newOffset, Cost, Capacity, MatchingId);
            }

            return this;
        }

        [NotNull]
        internal LayoutPortCandidate WithOffset()
        {
            // Converts any other type to FixedFromSketch while keeping the side, cost, capacity
            // and id.
            if (Type != PortCandidateType.FixedFromSketch)
            {
                return CreateFixed(Side, Cost, Capacity, MatchingId);
            }

            return this;
        }

        [NotNull]
        internal LayoutPortCandidate AsFree()
        {
            if (Type == PortCandidateType.Free)
            {
                return this;
            }

            // The conversion goes through CreateFree, so a candidate with cost 0 or 1, capacity 1
            // and no id comes back as a cached instance.
            return CreateFree(Side, Cost, Capacity, MatchingId);
        }

        /// <summary>
        /// Tests the equality on the current port candidate instance.
        /// </summary>
        /// <param name="other">another candidate instance</param>
        /// <returns>whether both candidates are of the same type, side, offset and cost value</returns>
        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!(other is LayoutPortCandidate))
            {
                return false;
            }

            LayoutPortCandidate otherCandidate = other as LayoutPortCandidate;
            if (otherCandidate.GetType() != GetType())
            {
                return false;
            }

            // Doubles are compared exactly, so -0.0 equals 0.0 but NaN costs never compare equal.
            if (otherCandidate.Type == Type
                && otherCandidate.Offset == Offset
                && otherCandidate.Cost == Cost
                && otherCandidate.Side == Side
                && (MatchingId == null ? otherCandidate.MatchingId == null : MatchingId.Equals(otherCandidate.MatchingId))
                && Capacity == otherCandidate.Capacity)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The candidate for the given end of the given edge. Candidates cannot change, so the copy
        /// is this instance.
        /// </summary>
        [NotNull]
        internal LayoutPortCandidate Copy(Edge edge, bool source)
        {
            return this;
        }

        /// <summary>
        /// Converts this candidate instance into a String.
        /// </summary>
        /// <returns> a string version of this candidates</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder(50);
            b.Append("PortCandidate(");
            if (Type == PortCandidateType.FixedOffset)
            {
                b.Append('(').Append(Offset.X).Append(':').Append(Offset.Y).Append(')');
                b.Append("[fixed]");
            }
            else if (Type == PortCandidateType.FixedFromSketch)
            {
                b.Append("[fixed-dynamic]");
            }
            else if (Type == PortCandidateType.Free)
            {
                b.Append("[free]");
            }

            if (Side == PortSides.Any)
            {
                b.Append(" ANY");
            }
            else
            {
                if (IsOnSide(PortSides.Top))
                {
                    b.Append(" TOP");
                }

                if (IsOnSide(PortSides.Right))
                {
                    b.Append(" RIGHT");
                }

                if (IsOnSide(PortSides.Bottom))
                {
                    b.Append(" BOTTOM");
                }

                if (IsOnSide(PortSides.Left))
                {
                    b.Append(" LEFT");
                }

                if (IsOnSide(PortSides.StartInFlow))
                {
                    b.Append(" START_IN_FLOW");
                }

                if (IsOnSide(PortSides.EndInFlow))
                {
                    b.Append(" END_IN_FLOW");
                }

                if (IsOnSide(PortSides.LeftInFlow))
                {
                    b.Append(" LEFT_IN_FLOW");
                }

                if (IsOnSide(PortSides.RightInFlow))
                {
                    b.Append(" RIGHT_IN_FLOW");
                }
            }

            b.Append(", cost=");
            b.Append(Cost);
            if (MatchingId != null)
            {
                b.Append(", id=");
                b.Append(MatchingId);
            }

            b.Append(", cap=");
            b.Append(Capacity);
            b.Append(')');
            return b.ToString();
        }
    }

    public abstract class LayoutStageBase : ILayoutStage, ILayoutAlgorithm
    {
        private ILayoutAlgorithm coreLayout;

        protected LayoutStageBase([CanBeNull] ILayoutAlgorithm coreLayout = null)
        {
            CoreLayout = coreLayout;
        }

        [CanBeNull]
        public ILayoutAlgorithm CoreLayout { get => coreLayout; set => coreLayout = value; }

        internal void ApplyCoreLayout([NotNull] LayoutGraph graph)
        {
            CoreLayout?.ApplyLayout(graph);
        }

        /// <summary>
        /// A disabled stage skips its own work but still runs its core layout, so the chain after
        /// it keeps running.
        /// </summary>
        public void ApplyLayout(LayoutGraph graph)
        {
            if (Enabled)
            {
                ApplyLayoutImpl(graph);
            }
            else
            {
                ApplyCoreLayout(graph);
            }
        }

        /// <summary>
        /// Implementations are expected to call ApplyCoreLayout themselves if the rest of the chain
        /// should run.
        /// </summary>
        protected abstract void ApplyLayoutImpl([NotNull] LayoutGraph graph);

        private bool enabled = true;

        /// <inheritdoc cref="ILayoutStage.Enabled" />
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
            }
        }
    }

    public sealed class LayoutStageStack
    {
        [NotNull]
        private readonly IList<ILayoutStage> stages = new List<ILayoutStage>();

        [NotNull]
        public IList<ILayoutStage> Stack
        {
            get { return stages; }
        }

        [NotNull]
        public ILayoutStage Append([NotNull] ILayoutStage stage)
        {
            // Adding a stage instance that is already in the stack throws ArgumentException.
            AssertNoDuplicateStages(stage, Stack);
            Stack.Add(stage);
            return stage;
        }

        [NotNull]
        public ILayoutStage Prepend([NotNull] ILayoutStage stage)
        {
            AssertNoDuplicateStages(stage, Stack);
            Stack.Insert(0, stage);
            return stage;
        }

        [NotNull]
        public ILayoutStage Replace<T>([NotNull] T stage) where T : ILayoutStage
        {
            AssertNoDuplicateStages(stage, Stack);
            int replaced = -1;
            for (int i = 0; i < Stack.Count; i++)
            {
                if (Stack[i] is T)
                {
                    replaced = i;
                    break;
                }
            }

            if (replaced >= 0)
            {
                Stack[replaced] = stage;
            }
            else
            {
                throw new ArgumentException("Could not find stage of the given type to replace");
            }

            return stage;
        }

        internal void EnableDefaults()
        {
            // The order of these defaults is the order in which the stages wrap each other. The
            // disabled stages are present but are skipped when the chain is linked.
            Append(new Grouping.GroupHidingStage());
            Append(new SubgraphLayoutStage { Enabled = false });
            Append(new ComponentLayout());
            Append(new Labeling.GenericLabeling { Enabled = false, StopDuration = TimeSpan.Zero });
            Append(new W3.LabelPositionKeeperStage { Enabled = false });
            Append(new OrientationStage(null, LayoutOrientation.TopToBottom));
            Append(new Router.SelfLoopRouter());
            Append(new Router.ParallelEdgeRouter());
        }

        [NotNull]
        public ILayoutStage AddPreprocessor([NotNull] ILayoutAlgorithm algorithm)
        {
            return Prepend(CreateStage(algorithm.ApplyLayout, null));
        }

        [NotNull]
        public ILayoutStage AddPostprocessor([NotNull] ILayoutAlgorithm algorithm)
        {
            // The postprocessor stage is inserted at the front, so its action runs after
            // everything that follows it in the stack has finished.
            return Prepend(CreateStage(null, algorithm.ApplyLayout));
        }

        [NotNull]
        public ILayoutStage AppendCoreLayout([NotNull] ILayoutAlgorithm algorithm)
        {
            // With no preprocess action, the algorithm runs only after this stage's own core
            // layout has completed.
            return Append(CreateStage(null, algorithm.ApplyLayout));
        }

        public void Remove([NotNull] ILayoutStage stage)
        {
            Stack.Remove(stage);
        }

        [CanBeNull]
        public T Get<T>()
            where T : ILayoutStage
        {
            // Returns the default value when no stage matches. GetRequired throws
            // InvalidOperationException instead.
            return Stack.OfType<T>().FirstOrDefault();
        }

        [NotNull]
        internal T GetRequired<T>()
            where T : ILayoutStage
        {
            return Stack.OfType<T>().First();
        }

        private static void AssertNoDuplicateStages([NotNull] ILayoutStage stage, [NotNull] ICollection<ILayoutStage> stages)
        {
            if (stages.Contains(stage))
            {
                throw new ArgumentException("Cannot add the same instance twice.");
            }
        }


        /// <summary>
        /// A null argument removes the first stage assignable to T. If no stage matches,
        /// ArgumentException is thrown.
        /// </summary>
        internal void ReplaceOrRemove<T>([CanBeNull] T newStage)
            where T : ILayoutStage
        {
            int replaced = -1;
            for (int i = 0; i < Stack.Count; i++)
            {
                if (Stack[i] is T)
                {
                    replaced = i;
                    break;
                }
            }

            if (replaced >= 0)
            {
                if (newStage != null)
                    Stack[replaced] = newStage;
                else
                    Stack.RemoveAt(replaced);
            }
            else
            {
                throw new ArgumentException("Could not find stage of the given type to replace");
            }
        }


        [NotNull]
        public static ILayoutAlgorithm LinkCoreLayouts([NotNull] IEnumerable<ILayoutStage> stages,
            [CanBeNull] Action<LayoutGraph> coreLayout = null)
        {
            // Disabled stages are left out of the chain completely, and the CoreLayout of a
            // disabled stage is not touched.
            var list = stages.Where(stage => stage.Enabled).ToList();
            // Repeating an instance would make a stage its own successor somewhere down the chain,
            // so duplicates throw InvalidOperationException.
            AssertNoDuplicateInstances(list);
            ILayoutStage first = null;
            ILayoutStage lastStage = null;

            foreach (ILayoutStage stage in list)
            {
                if (lastStage != null)
                {
                    // Each enabled stage wraps the next one, so the first stage in the list is the
                    // outermost.
                    lastStage.CoreLayout = stage;
                }
                else
                {
                    first = stage;
                }

                lastStage = stage;
            }

            // The end of the chain is a stage whose pre-process action is the given core layout.
            // With a null core layout, that stage does nothing.
            var last = CreateStage(coreLayout, null);
            if (lastStage != null)
            {
                lastStage.CoreLayout = last;
                return first;
            }

            // When no stage is enabled, the chain consists of the terminal stage alone.
            return last;
        }

        private static void AssertNoDuplicateInstances(List<ILayoutStage> a)
        {
            if (new HashSet<ILayoutStage>(a).Count < a.Count)
            {
                throw new InvalidOperationException("Layout stages stack must not contain duplicate instances.");
            }
        }

        internal static void ApplyStage(ILayoutStage stage, LayoutGraph graph, [CanBeNull] Action<LayoutGraph> coreLayout = null)
        {
            // This replaces any CoreLayout the stage already had.
            stage.CoreLayout = CreateStage(coreLayout, null);
            stage.ApplyLayout(graph);
        }

        private sealed class Stage : ILayoutStage, ILayoutAlgorithm
        {
            [CanBeNull]
            private readonly Action<LayoutGraph> beforeCoreLayout;

            [CanBeNull]
            private readonly Action<LayoutGraph> afterCoreLayout;

            public Stage([CanBeNull] Action<LayoutGraph> preProcess, [CanBeNull] Action<LayoutGraph> postProcess)
            {
                beforeCoreLayout = preProcess;
                afterCoreLayout = postProcess;
            }

            public void ApplyLayout(LayoutGraph graph)
            {
                // When enabled, the pre action runs before the wrapped layout and the post action
                // runs after it. When disabled, only the wrapped layout runs.
                if (enabled)
                {
                    beforeCoreLayout?.Invoke(graph);
                    CoreLayout?.ApplyLayout(graph);
                    afterCoreLayout?.Invoke(graph);
                }
                else
                {
                    CoreLayout?.ApplyLayout(graph);
                }
            }

            private ILayoutAlgorithm coreLayout;

            public ILayoutAlgorithm CoreLayout { get => coreLayout; set => coreLayout = value; }

            private bool enabled = true;

            public bool Enabled
            {
                get { return enabled; }
                set { enabled = value; }
            }
        }

        [NotNull]
        internal static ILayoutStage CreateStage([CanBeNull] Action<LayoutGraph> preProcess, [CanBeNull] Action<LayoutGraph> postProcess)
        {
            return new Stage(preProcess, postProcess);
        }

        public void DisableAll()
        {
            foreach (var stage in Stack)
            {
                stage.Enabled = false;
            }
        }
    }
}
