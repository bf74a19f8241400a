/*
 * Declares the internal contracts and small enumerations that W3's layout code uses to plug its
 * own steps into the zaldaNia layout types. The contracts cover weighting and handling
 * organic-layout items, routing series-parallel edges, reacting to partition cells during obstacle
 * routing, queuing nodes by priority, collecting placement constraints, and adapting an outside
 * graph model. Every member is abstract, so behaviour, call order and state all live in the
 * implementing classes. Many enumerations set explicit and sometimes gapped values, so any code
 * that casts integers to them or stores them as numbers depends on exactly those values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;
using OBNOTO;
namespace W3
{
    /// <summary>
    /// Pairs a yes/no test with a numeric weight for the same item. Nothing here says whether
    /// GetWeight may be called on an item that Accepts rejects, so callers should not rely on
    /// either behaviour.
    /// </summary>
    internal interface IItemEvaluator
    {
        bool Accepts(OrganicLayoutContext item);
        double GetWeight(OrganicLayoutContext item);
    }

    /// <summary>
    /// CanRoute takes the same start, end and descriptor as CreateRoute, without the offset, so it
    /// can be checked with exactly the values a later CreateRoute call would receive.
    /// </summary>
    internal interface ISeriesParallelEdgeRouter
    {
        double ComputeDistance(PointD start, PointD end, Edge edge);
        IList<SeriesParallelShape.ShapeBorderCrossing> GetItems();
        Node GetReferenceNode(Edge edge);
        PointD GetSourcePoint(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing item);
        PointD GetTargetPoint(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing item);
        IList<PointD> CreatePath(double start, double end, double offset);
        IList<PointD> CreateRoute(double start, double end, double offset, SeriesParallelLayoutEdgeDescriptor descriptor);
        bool CanRoute(double start, double end, SeriesParallelLayoutEdgeDescriptor descriptor);
        IList<PointD> CreateEdgePath(Edge edge, double start, double end);
    }

    /// <summary>
    /// Handle returns nothing, so any result must be written into the item or the shared state
    /// argument.
    /// </summary>
    internal interface IItemHandler
    {
        void Handle(OrganicLayoutContext item, OrganicLayoutState context);
    }

    /// <summary>
    /// Edges takes no argument, so its content can only come from an earlier Initialize call;
    /// reading it first gives whatever the implementation holds before initialization.
    /// </summary>
    internal interface IEdgeCollector
    {
        void Initialize(PlanarEmbeddingData source);
        YList<Edge> Edges { get; }
    }

    /// <summary>
    /// The nullable return marked CanBeNull makes "no location" a legal answer, so callers must
    /// check for null before using the point. The direction is passed as separate x and y
    /// components, not as a PointD.
    /// </summary>
    internal interface IPortLocationFinder
    {
        [CanBeNull]
        PointD? FindLocation([NotNull] NodeLayout nodeLayout, double x, double y, double directionX, double directionY);
    }

    internal enum SelectionMode : sbyte
    {
        Default = 0,
        Primary = 1,
        Secondary = 2,
    }

    internal enum AlignmentMode
    {
        Start = 0,
        Center = 1,
        End = 2,
    }

    /// <summary>
    /// This Dispose is an ordinary method that takes the graph, not IDisposable.Dispose, so a using
    /// block will not call it; pair it with Prepare on the same graph.
    /// </summary>
    internal interface IGraphPreparer
    {
        void Prepare(LayoutGraph graph);
        void Dispose(LayoutGraph graph);
    }

    internal interface IPartitionStep
    {
        void Apply(ForceDirectedLayoutCore data);
    }

    /// <summary>
    /// Numbered clockwise from Top, the same as SideIndex, FlowDirection and BorderSide. So (value
    /// + 1) % 4 gives the next side clockwise, for example Left (3) wraps to Top (0).
    /// </summary>
    internal enum QuadrantSide
    {
        Top = 0,
        Right = 1,
        Bottom = 2,
        Left = 3,
    }

    /// <summary>
    /// Describes one box in a nesting tree reached through GetParent and GetChildren. The four
    /// offset getters are separate members from GetInsets, and SetBounds is the only writer shown.
    /// </summary>
    internal interface IGroupBox
    {
        double GetSpacing();
        RectD GetBounds();
        InsetsD GetInsets();
        SizeD GetMinimumSize();
        IGroupBox GetParent();
        ArrayList<IGroupBox> GetChildren();
        bool IsGroup { get; }
        bool IsEmpty { get; }
        bool IsFixed { get; }
        void SetBounds(RectD bounds);
        bool IsRoot { get; }
        int Depth { get; }
        double GetLeftOffset();
        double GetTopOffset();
        double GetRightOffset();
        double GetBottomOffset();
        bool IsVisible { get; }
        object Item { get; }
    }

    /// <summary>
    /// Only 0, 3 and 4 are named, so casting 1 or 2 gives an unnamed value that equals none of the
    /// members.
    /// </summary>
    internal enum ProxyKind : sbyte
    {
        None = 0,
        Source = 3,
        Target = 4,
    }

    /// <summary>
    /// The two Contains overloads differ only by the group argument. AssignLayers writes into
    /// caller-supplied arrays, so they must be sized for the graph beforehand. Dispose is an
    /// ordinary method, not IDisposable.Dispose.
    /// </summary>
    internal interface IGroupLayeringHelper
    {
        bool Contains(LayoutGraph graph, Node node);
        bool Contains(LayoutGraph graph, Node group, Node node);
        void AssignLayers(LayoutGraph graph, int[] layers, int[] groupLayers);
        Comparison<Node> CreateComparison(LayoutGraph graph, YList<Node>[] layerLists, int[] layers, bool ascending);
        void PrepareLayers(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental);
        void FinishLayers(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental);
        void AssignSequence(LayoutGraph graph, HierarchicalLayoutContext context);
        void Dispose();
    }

    /// <summary>
    /// No member has value 1, so a cast from a plain 0/1 flag yields Vertical only for 2 and an
    /// unnamed value for 1.
    /// </summary>
    internal enum OrientationKind : sbyte
    {
        Horizontal = 0,
        Vertical = 2,
    }

    internal enum SubtreePlacement
    {
        Horizontal = 0,
        Vertical = 1,
        VerticalLeafs = 2,
        Stacked = 3,
        Assistant = 4,
        Chain = 5,
        Custom = 6,
    }

    internal enum CompactionMode : sbyte
    {
        Off = 0,
        On = 1,
    }

    /// <summary>
    /// Numbering starts at 1, so default(RoutingPhase), which is 0, is not a named phase. A field
    /// that has never been assigned therefore compares unequal to Initial.
    /// </summary>
    internal enum RoutingPhase
    {
        Initial = 1,
        Intermediate = 2,
        Final = 3,
    }

    /// <summary>
    /// Extends IPartitionListener, so every implementation must also handle the four cell events
    /// besides PreparePartition and CleanUp.
    /// </summary>
    internal interface IPartitionProcessor : IPartitionListener
    {
        void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition partition);
        void CleanUp();
    }

    internal enum SegmentKind : sbyte
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Diagonal = 3,
        Curved = 4,
        Mixed = 5,
    }

    internal enum PlacementPreference : sbyte
    {
        Any = 0,
        Before = 1,
        After = 2,
    }

    internal enum TraversalOrder : sbyte
    {
        Forward = 0,
        Backward = 1,
    }

    /// <summary>
    /// Next has no "none left" result in its signature, so callers should test HasNext before each
    /// call.
    /// </summary>
    internal interface IIterator<T>
    {
        bool HasNext { get; }
        T Next();
    }

    /// <summary>
    /// Min reads the lowest-priority node without removing it, while RemoveMin removes it. Empty
    /// reports whether any node remains. Dispose is a plain method, not IDisposable.Dispose.
    /// </summary>
    internal interface INodePriorityQueue
    {
        bool Empty { get; }
        bool Contains(Node node);
        void Add(Node node, int priority);
        Node Min { get; }
        Node RemoveMin();
        void DecreasePriority(Node node, int priority);
        void Clear();
        int GetPriority(Node node);
        void Dispose();
    }

    /// <summary>
    /// Less, Equal and Greater follow the -1, 0, 1 sign convention of Comparison&lt;T&gt;. A raw
    /// compare result maps onto a member only if it is exactly -1, 0 or 1; a result of 5 casts to
    /// an unnamed value.
    /// </summary>
    internal enum ComparisonResult : sbyte
    {
        Less = -1,
        Greater = 1,
        Equal = 0,
    }

    public enum BusAlignment : sbyte
    {
        None = 0,
        Leading = 1,
        Center = 2,
        Trailing = 3,
        Distributed = 4,
    }

    internal enum CornerPosition : sbyte
    {
        TopLeft = 0,
        TopRight = 1,
        BottomRight = 2,
        BottomLeft = 3,
    }

    internal enum LabelHandling
    {
        Ignore = 0,
        Consider = 1,
        Generic = 2,
    }

    internal enum SpacingPolicy
    {
        Fixed = 0,
        Proportional = 1,
        Adaptive = 2,
    }

    // An internal ILayerAssigner with IGraphLayerer's one member stood here. It repeated
    // IGraphLayerer, and inside namespace W3 it hid the public
    // zaldaNia.Layout.Hierarchical.ILayerAssigner that W3's layer assigners implement.

    internal enum LayerAlignment : sbyte
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
    }

    /// <summary>
    /// As flags, Source | Target gives 3 for both ends. Value 0 means neither end and has no name.
    /// </summary>
    [Flags]
    internal enum EdgeEnds
    {
        Source = 1,
        Target = 2,
    }

    /// <summary>
    /// Context can only be set, so an implementation receives the planarization data but exposes no
    /// getter for it.
    /// </summary>
    internal interface IRoutingListener
    {
        PlanarizationInfo Context { set; }
        void Reset();
        void Dispose();
    }

    internal enum ScopeKind
    {
        All = 0,
        Subset = 1,
    }

    /// <summary>
    /// Builds an OrientedRectangle for an edge label either from an existing box or from a size
    /// alone; the size-only overload must choose the position itself.
    /// </summary>
    internal interface IEdgeLabelBoxFactory
    {
        OrientedRectangle CreateFromBox(Edge edge, IOrientedRectangle box);
        OrientedRectangle CreateFromSize(Edge edge, ISize size);
    }

    internal interface INodeAggregationFilter
    {
        bool Accepts(NodeAggregationSettings item);
        bool Aggregate(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregationInfos, NodeAggregationSettings item);
    }

    internal enum GroupHandling : sbyte
    {
        Ignore = 0,
        Fixed = 1,
        Adaptive = 2,
    }

    /// <summary>
    /// The values 0, 1, 3, 4 and 9 leave gaps, so arithmetic on states or casts from consecutive
    /// integers do not land on members.
    /// </summary>
    internal enum CellState : sbyte
    {
        Empty = 0,
        Occupied = 1,
        Blocked = 3,
        Locked = 4,
        Final = 9,
    }

    internal enum StageKind : sbyte
    {
        None = 0,
        Preprocessing = 1,
        Core = 2,
        Postprocessing = 3,
        Finished = 4,
    }

    /// <summary>
    /// Every argument is marked NotNull. OnCellSubdivided receives both the cell and the list of
    /// cells that replace it.
    /// </summary>
    internal interface IPartitionListener
    {
        void OnCellCreated([NotNull] PartitionCell createdCell);
        void OnCellSubdivided([NotNull] PartitionCell cell, [NotNull] IList<PartitionCell> subCells);
        void OnCellFinalized([NotNull] PartitionCell finalizedCell);
        void OnCellUnlocked([NotNull] PartitionCell unlockedCell);
    }

    internal enum PathCostMode : sbyte
    {
        Lowest = 0,
        Balanced = 1,
        Highest = 2,
    }

    /// <summary>
    /// Constraints arrive through overloaded Add methods: spacing with one range or with separate x
    /// and y ranges, and alignment and distribution with or without an explicit offset or distance.
    /// Nodes can only be set. Apply, SetDefaults and SetStrict take no node list and act on the
    /// collector's current contents.
    /// </summary>
    internal interface IConstraintCollector
    {
        void AddSpacing(YList<Node> nodes, double minimum, double maximum);
        void AddSpacing(YList<Node> nodes, double minimumX, double maximumX, double minimumY, double maximumY);
        void AddAlignment(YList<Node> nodes, ConstraintOrientation orientation, double offset);
        void AddAlignment(YList<Node> nodes, ConstraintOrientation orientation);
        void AddOrder(YList<Node> nodes, ConstraintOrientation orientation);
        void AddSeparation(YList<Node> first, YList<Node> second, ConstraintOrientation orientation, double distance);
        void AddDistribution(YList<Node> nodes, ConstraintOrientation orientation);
        void AddDistribution(YList<Node> nodes, ConstraintOrientation orientation, double distance);
        void AddCentering(YList<Node> nodes, ConstraintOrientation orientation);
        YList<Node> Nodes { set; }
        void SetDefaults(double horizontal, double vertical);
        void AddDistance(Node first, Node second, double distance, ConstraintOrientation orientation);
        void Apply();
        void SetStrict(bool strict);
        void AddEdgeLengths(YList<Edge> edges, IMapper<Edge, double?> lengths);
    }

    internal enum ChainStyle : sbyte
    {
        Straight = 0,
        Curved = 1,
        Orthogonal = 2,
    }

    internal interface ITreeItem
    {
        ITreeItem Parent { get; }
        IEnumerable<ITreeItem> Children { get; }
        bool IsLeaf { get; }
        bool IsRoot { get; }
        int Depth { get; }
    }

    internal interface ITreeRootProvider
    {
        ITreeItem Root { get; }
    }

    /// <summary>
    /// MaximumDuration is write-only; this contract does not state the unit of the long value.
    /// </summary>
    internal interface ITimeLimited
    {
        long MaximumDuration { set; }
    }

    internal enum FlowDirection : sbyte
    {
        Up = 0,
        Right = 1,
        Down = 2,
        Left = 3,
    }

    internal enum PortAssignment
    {
        Default = 0,
        Center = 1,
        Distributed = 2,
        Grouped = 3,
        Sorted = 4,
        Fixed = 5,
        Custom = 6,
    }

    /// <summary>
    /// Sides keep the 0 to 3 numbering of QuadrantSide, and None is -1, which the signed sbyte base
    /// allows. Declaration order is not numeric order.
    /// </summary>
    internal enum SideIndex : sbyte
    {
        Bottom = 2,
        Top = 0,
        Left = 3,
        Right = 1,
        None = -1,
    }

    /// <summary>
    /// The values are powers of two, but the type lacks [Flags], so combinations such as Horizontal
    /// | Vertical (3) are not named members.
    /// </summary>
    internal enum AxisKind
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Diagonal = 4,
    }

    internal enum OverlapHandling : sbyte
    {
        Allow = 0,
        Reduce = 1,
        Prevent = 2,
    }

    internal interface IRoutingStep
    {
        void Apply(WWzV data);
    }

    internal interface IRouteFactory
    {
        SeriesParallelShape Create(Node node, SeriesParallelLayoutContext data);
    }

    internal interface INodeLabelBoxFactory
    {
        OrientedRectangle CreateFromBox(Node node, IOrientedRectangle box);
        OrientedRectangle CreateFromSize(Node node, ISize size);
    }

    internal enum PriorityLevel : sbyte
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    internal enum ConstraintKind
    {
        None = 0,
        Align = 1,
        Distribute = 2,
        Order = 3,
        Spacing = 4,
        Above = 5,
        Below = 6,
        LeftOf = 7,
        RightOf = 8,
        Inside = 9,
        Outside = 10,
    }

    internal enum RankingPolicy : sbyte
    {
        Tight = 0,
        Simplex = 1,
        LongestPath = 2,
    }

    internal enum NumberKind : short
    {
        Integer = 0,
        Fraction = 1,
    }

    /// <summary>
    /// Returns an int result. The two list arguments are the only collection parameters, so any
    /// path found must be written into them. The forward and backward mappers relate edges in each
    /// direction.
    /// </summary>
    internal interface IFlowSolver
    {
        int Solve(LayoutGraph graph, Node source, Node target, IMapper<Edge, int> capacities, IMapper<Edge, int> costs, int limit, List<SharedCapacityEdges> path, List<List<SharedCapacityEdges>> paths, IMapper<Edge, Edge> forwardEdges, IMapper<Edge, Edge> backwardEdges);
    }

    internal interface IEdgeMapper
    {
        Edge GetOriginal(Edge edge);
    }

    /// <summary>
    /// Each arithmetic method returns a non-null INumber instead of changing its argument.
    /// CompareTo accepts any object, so mixed implementations must handle values they did not
    /// create.
    /// </summary>
    internal interface INumber
    {
        [NotNull]
        INumber Add([NotNull] INumber number);
        [NotNull]
        INumber Subtract([NotNull] INumber number);
        [NotNull]
        INumber Multiply([NotNull] INumber number);
        int Sign();
        [NotNull]
        INumber Negate();
        int CompareTo([NotNull] object number);
        double ToDouble();
    }

    /// <summary>
    /// Add returns a bool, so an implementation can report a rejected item. Comparator exposes the
    /// ordering the collection sorts by.
    /// </summary>
    internal interface ISortedCollection<T> : IEnumerable<T>, IEnumerable
    {
        int Count { get; }
        bool Add(T item);
        void AddAll(IEnumerable<T> items);
        bool IsEmpty();
        IComparer<T> Comparator();
    }

    internal enum ExtentKind : sbyte
    {
        Minimum = 1,
        Maximum = 2,
    }

    internal interface ITreeItemProvider
    {
        ITreeItem Item { get; }
    }

    internal interface IEdgeRoutingStep
    {
        void Apply(AreaEdgeRoutingData data);
        void RouteEdges(AreaEdgeRoutingData data);
        ILayoutAlgorithm GetRouter();
    }

    internal enum SweepDirection : sbyte
    {
        None = 0,
        Left = 1,
        Right = 2,
        Up = 3,
        Down = 4,
    }

    internal enum ShapeKind : sbyte
    {
        Rectangle = 0,
        Ellipse = 1,
        Polygon = 2,
    }

    internal enum NodeOrderPolicy : sbyte
    {
        Preserve = 0,
        Optimize = 1,
    }

    internal interface IPathBuilder
    {
        IList<PointD> BuildPath(IList<RadialItem> segments, RadialCircle[] data);
    }

    /// <summary>
    /// Curved (5) is declared between Straight (1) and Orthogonal (2), so declaration order differs
    /// from numeric order, and sorting by value puts Curved last.
    /// </summary>
    internal enum ConnectorType : sbyte
    {
        None = 0,
        Straight = 1,
        Curved = 5,
        Orthogonal = 2,
        Octilinear = 3,
        Polyline = 4,
    }

    internal enum VisitState : sbyte
    {
        Unvisited = 0,
        Visited = 1,
    }

    /// <summary>
    /// Disabled is 0, so an unassigned field of this type reads as Disabled, not Enabled.
    /// </summary>
    internal enum ActivationState
    {
        Enabled = 1,
        Disabled = 0,
    }

    internal enum CrossingCost : sbyte
    {
        None = 0,
        Low = 1,
        High = 2,
    }

    /// <summary>
    /// Insert and UpdatePriority both take an int priority. IsEmpty is a method here, unlike
    /// INodePriorityQueue's Empty property.
    /// </summary>
    internal interface INodeQueue
    {
        Node RemoveFirst();
        bool IsEmpty();
        void Clear();
        void Insert(Node node, int priority);
        void UpdatePriority(Node node, int priority);
    }

    internal enum QueueKind : sbyte
    {
        Fifo = 0,
        Lifo = 1,
        MinPriority = 2,
        MaxPriority = 3,
    }

    internal enum LevelKind
    {
        Regular = 0,
        Upper = 1,
        Lower = 2,
    }

    /// <summary>
    /// Every type parameter must be a reference type. The GetOriginal overloads map layout nodes
    /// and edges back to the adapted model, and the AddMapper overloads attach per-item data under
    /// the matching kind of data key.
    /// </summary>
    internal interface IGraphAdapter<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
    {
        void AddValue<TValue>(ValueDataKey<TValue> key, TValue value);
        void AddMapper<TValue>(NodeDataKey<TValue> key, IMapper<TNode, TValue> mapper);
        void AddMapper<TValue>(EdgeDataKey<TValue> key, IMapper<TEdge, TValue> mapper);
        void AddMapper<TValue>(NodeLabelDataKey<TValue> key, IMapper<TNodeLabel, TValue> mapper);
        void AddMapper<TValue>(EdgeLabelDataKey<TValue> key, IMapper<TEdgeLabel, TValue> mapper);
        IReadOnlyList<TNode> Nodes { get; }
        IReadOnlyList<TEdge> Edges { get; }
        TNode GetOriginal(Node node);
        TEdge GetOriginal(Edge edge);
        TNode GetSource(TEdge edge);
        TNode GetTarget(TEdge edge);
        IEnumerable<TNodeLabel> GetNodeLabels(TNode node);
        IEnumerable<TEdgeLabel> GetEdgeLabels(TEdge edge);
        bool IsGroupNode(TNode node);
        IEnumerable<TNode> GetChildren(TNode node);
    }

    internal interface ICellEntranceHandler
    {
        void HandleEntrance([NotNull] CellEntrance currentEntrance, [NotNull] PartitionCell enteredCell, [NotNull] OrthogonalInterval commonInterval, [NotNull] IList<OrthogonalInterval> allEnterIntervals, [NotNull] PathSearchContext context);
    }

    /// <summary>
    /// Adds a write-only Step to the base listener, so an implementation receives both a context
    /// and a step but exposes neither.
    /// </summary>
    internal interface IRoutingStepListener : IRoutingListener
    {
        F2Tn Step { set; }
    }

    /// <summary>
    /// Combine takes the previous rgKi and returns a new one, so a caller can fold it over items by
    /// feeding each result back in as the next previous.
    /// </summary>
    internal interface IResultCombiner
    {
        rgKi Combine(OrganicLayoutState.OrganicNodeInfo state, OrganicLayoutContext item, rgKi previous);
    }

    internal interface ITreeItemVisitor
    {
        void Visit(ITreeItem item);
    }

    internal enum BorderSide : sbyte
    {
        North = 0,
        East = 1,
        South = 2,
        West = 3,
    }

    internal enum RotationKind : sbyte
    {
        None = 0,
        Clockwise = 1,
        CounterClockwise = 2,
    }
}
