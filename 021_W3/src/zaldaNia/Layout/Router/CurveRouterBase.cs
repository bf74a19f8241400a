// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;
  using CanBeNullAttribute = zaldaNia.Annotations.CanBeNullAttribute;
  using LayoutInternals;

  /// <summary>
  /// The curve router iHw under the names CurveRoutingStage's router uses: each setting that iHw
  /// asks for is answered by the matching member below.
  /// </summary>
  internal abstract partial class CurveRouterBase : iHw
  {
    /// <summary>
    /// Passes the graph on to iHw's constructor unchanged.
    /// </summary>
    protected CurveRouterBase(LayoutGraph graph) : base(graph)
    {
    }

    /// <summary>The graph whose edges are routed.</summary>
    protected LayoutGraph RoutedGraph => Tb5;

    /// <summary>Routes the registered edges.</summary>
    public virtual void Route() => qNob();

    /// <summary>
    /// RegisterEdge, IsRegistered, AddEdgeLabels and AssignEdgeGroups only forward to iHw's members
    /// and add no checks of their own.
    /// </summary>
    protected void RegisterEdge(Edge edge) => OHn(edge);

    protected bool IsRegistered(Edge edge) => tKY(edge);

    /// <summary>Moves the edge label boxes to their owners' source nodes.</summary>
    protected void PrepareLabels() => dKJ();

    protected void AddEdgeLabels(YList<Edge> edges) => cKT(edges);

    protected void AssignEdgeGroups(YList<Edge> edges, IMapper<Edge, object> sourceGroupIds, IMapper<Edge, object> targetGroupIds) =>
      EKV(edges, sourceGroupIds, targetGroupIds);

    /// <summary>
    /// Calls base.MNoa explicitly because plain MNoa is sealed below to call GetLabelInfos, and
    /// leaving out base would recurse until the stack overflows.
    /// </summary>
    protected virtual EQJ[] GetLabelInfos(Node node) => base.MNoa(node);
    protected virtual EQJ[] GetLabelInfos(Edge edge) => base.MNoa(edge);

    /// <summary>
    /// Each setting iHw asks for comes from these abstract members, which every concrete subclass
    /// must supply.
    /// </summary>
    protected abstract double GetMinimumFirstSegmentLength(Edge a);
    protected abstract double GetMinimumLastSegmentLength(Edge a);
    protected abstract double GetMinimumEdgeDistance(Edge a);
    protected abstract double GetMinimumNodeToEdgeDistance(Node a);
    protected abstract double GetMinimumNodeToEdgeDistance(Edge a);
    protected abstract bool ShouldCreateControlPoints(Edge a);
    protected abstract bool IsRoutable(Edge a);
    protected abstract bool AllowsShortcuts(Edge a, bool b);
    protected abstract double GetUTurnSymmetry(Edge a);
    protected abstract CurveConnectionStyle GetConnectionStyle(Edge a, bool b);

    /// <summary>
    /// These overrides are sealed, so a subclass changes routing settings only through the named
    /// members above and never by overriding iHw's hooks directly.
    /// </summary>
    protected sealed override double tNoD(Edge e) => GetMinimumFirstSegmentLength(e);
    protected sealed override double JNoj(Edge e) => GetMinimumLastSegmentLength(e);
    protected sealed override double xNoQ(Edge e) => GetMinimumEdgeDistance(e);
    protected sealed override double UNoi(Node n) => GetMinimumNodeToEdgeDistance(n);
    protected sealed override double UNoi(Edge e) => GetMinimumNodeToEdgeDistance(e);
    protected sealed override bool uNow(Edge e) => ShouldCreateControlPoints(e);
    protected sealed override bool rNoJ(Edge e) => IsRoutable(e);
    protected sealed override bool kNov(Edge e, bool b) => AllowsShortcuts(e, b);
    protected sealed override double tNoU(Edge e) => GetUTurnSymmetry(e);
    protected sealed override CurveConnectionStyle ONoT(Edge e, bool b) => GetConnectionStyle(e, b);
    /// <summary>
    /// The label overrides go to the virtual GetLabelInfos, whose default returns to iHw's own
    /// MNoa, so the label data stays iHw's unless a subclass overrides GetLabelInfos.
    /// </summary>
    protected sealed override EQJ[] MNoa(Node n) => GetLabelInfos(n);
    protected sealed override EQJ[] MNoa(Edge e) => GetLabelInfos(e);
  }
}
