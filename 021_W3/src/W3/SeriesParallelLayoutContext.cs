/*
 * Holds the per-run state of a series-parallel layout. It copies the settings from the layout
 * object, creates graph data maps for node shapes, node and edge data and edge points, and
 * resolves per-item settings such as the port assigner, edge descriptor and out-edge comparison.
 * Those are looked up in the graph context first, with the layout defaults as fallback. The
 * constructor replaces the context's edge-descriptor entry with a combining getter, so Cleanup
 * must run once the layout ends: it restores or removes that entry and disposes every map created
 * here.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
namespace W3{
internal sealed class SeriesParallelLayoutContext{
/// <summary>
/// Shapes cached per node; CreateDefaultSubtreeShape returns a cached shape before building
/// anything.
/// </summary>
readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, SeriesParallelShape> nodeShapes;
readonly zaldaNia.Layout.SeriesParallel.ISeriesParallelLayoutPortAssigner defaultPortAssigner;
readonly IComparer<Edge> defaultOutEdgeComparer;
readonly zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor defaultEdgeDescriptor;
readonly double preferredOctilinearSegmentLength;
readonly zaldaNia.Utils.IMapper<Edge,zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor> originalEdgeDescriptors;
/// <summary>
/// Descriptors written through SetEdgeDescriptor; GetCombinedEdgeDescriptor reads them only when
/// the pre-existing context mapping gives no value for the edge.
/// </summary>
readonly zaldaNia.Utils.IMapper<Edge,zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor> edgeDescriptorOverrides;
/// <summary>
/// Not readonly and not set by the constructor, so it stays null until SetEdgeFlags is called.
/// </summary>
zaldaNia.Utils.IMapper<Edge,bool> edgeFlags;
readonly zaldaNia.Layout.Graph.LayoutGraph layoutGraph;
readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, SeriesParallelLayout.E5MW> nodeData;
readonly zaldaNia.Utils.IMapper<Edge, SeriesParallelLayout.G5MX> edgeData;
readonly EdgeLabelOrientationSupport layoutHelper;
readonly double scaleFactor;
readonly zaldaNia.Utils.IMapper<Edge, PointD> edgePoints;
readonly double minimumNodeDistance;
readonly double minimumNodeToEdgeDistance;
readonly double minimumEdgeDistance;
readonly bool alternativeMode;
readonly double parallelSubgraphAlignment;
readonly SeriesParallelGroupSupport decomposition;
readonly bool shapeOptionEnabled;
readonly zaldaNia.Layout.SeriesParallel.RoutingStyle routingStyle;
readonly double minimumPolylineSegmentLength;
readonly double minimumSlope;
static readonly double Sqrt2=Math.Sqrt(2.0);
public SeriesParallelLayoutContext(zaldaNia.Layout.Graph.LayoutGraph graph,zaldaNia.Layout.SeriesParallel.SeriesParallelLayout layout){
layoutGraph=graph;
edgePoints=graph.CreateEdgeDataMap<PointD>();
nodeShapes=graph.CreateNodeDataMap<SeriesParallelShape>();
nodeData=graph.CreateNodeDataMap<SeriesParallelLayout.E5MW>();
edgeData=graph.CreateEdgeDataMap<SeriesParallelLayout.G5MX>();
scaleFactor=2.0;
layoutHelper=new EdgeLabelOrientationSupport();
decomposition=new SeriesParallelGroupSupport(graph,this);
defaultPortAssigner=layout.DefaultPortAssigner;
defaultOutEdgeComparer=Comparer<Edge>.Create(TreeRootHelpers.ByTargetPosition());
routingStyle=layout.EdgeRoutingStyle;
minimumPolylineSegmentLength=layout.MinimumPolylineSegmentLength;
minimumSlope=layout.MinimumSlope;
preferredOctilinearSegmentLength=layout.PreferredOctilinearSegmentLength;
// Must be read before the next lines register the combining getter under the same key; otherwise
// this field would hold that getter and GetCombinedEdgeDescriptor would call itself.
originalEdgeDescriptors=graph.Context.GetItemData<SeriesParallelLayoutEdgeDescriptor>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey);
edgeDescriptorOverrides=zaldaNia.Utils.Mappers.CreateEdgeMapper<SeriesParallelLayoutEdgeDescriptor>();
// From here on, any reader of this key in the context, including GetEdgeDescriptor, also sees the
// overrides.
graph.Context.AddItemData<SeriesParallelLayoutEdgeDescriptor>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey,new zaldaNia.Utils.DataGetter<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor> (GetCombinedEdgeDescriptor), null);
defaultEdgeDescriptor=layout.DefaultEdgeDescriptor;
minimumNodeDistance=layout.MinimumNodeDistance;
minimumNodeToEdgeDistance=layout.MinimumNodeToEdgeDistance;
minimumEdgeDistance=layout.MinimumEdgeDistance;
parallelSubgraphAlignment=layout.ParallelSubgraphAlignment;
shapeOptionEnabled=layout.mWgE();
alternativeMode=layout.XWgY();
}
/// <summary>
/// Prefers the descriptor that was registered before construction. If that mapping is absent or
/// returns null for the edge, the override is returned, which may itself be null; GetEdgeDescriptor
/// then falls back to the layout default.
/// </summary>
zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor GetCombinedEdgeDescriptor(
zaldaNia.Layout.Graph.Edge edge){
if(originalEdgeDescriptors?[edge]==null){
return edgeDescriptorOverrides[edge];
}
return originalEdgeDescriptors[edge];
}
public Edge ResolveEdge(zaldaNia.Layout.Graph.Edge edge){
return GetDecomposition().zWdk(edge);
}
/// <summary>
/// Starts from the node's current layout bounds. The builder then adds to the shape only when the
/// shape option is on or the graph has node margins.
/// </summary>
public SeriesParallelShape CreateNodeShape(zaldaNia.Layout.Graph.Node node){
LayoutGraph graph=GetGraph();
SeriesParallelShape shape=new SeriesParallelShape();
shape.hWXU(node.Layout.Bounds);
cWX1 builder=new cWX1(node,graph,GetNodeData(),GetEdgeData());
if(IsShapeOptionEnabled()){
builder.wWXr(shape);
}
if(NodeMarginSupport.HasMargins(graph)){
builder.SWXo(shape);
}
return shape;
}
/// <summary>
/// Returns the stored shape if SetNodeShape gave one. Otherwise it reads the node's component
/// terminals: with no component, the shape is built from the edge joining source and target; in
/// every other case it is empty.
/// </summary>
public SeriesParallelShape CreateDefaultSubtreeShape(zaldaNia.Layout.Graph.Node node){
SeriesParallelShape shape=nodeShapes[node];
if(shape!=null){
return shape;
}
ComponentTerminals info=node.Graph.Context.GetItemData<ComponentTerminals>(FW27.BW2Y)[node];
if(info.GetComponent()==default){
return new SeriesParallelShape(info.GetSource().GetConnectingEdge(info.GetTarget()));
}
return new SeriesParallelShape();
}
public void SetNodeShape(zaldaNia.Layout.Graph.Node node,SeriesParallelShape shape){
nodeShapes[node]=shape;
}
/// <summary>
/// Reverses the constructor: the earlier descriptor mapping is put back, or the key is removed if
/// there was none. All four data maps are then disposed, so no getter of this context may be used
/// afterwards.
/// </summary>
public void Cleanup(){
GetDecomposition().TWW2();
if(originalEdgeDescriptors!=null){
GetGraph().Context.AddItemData<SeriesParallelLayoutEdgeDescriptor>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey,originalEdgeDescriptors);
}else{
GetGraph().Context.Remove<SeriesParallelLayoutEdgeDescriptor>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey);
}
GetGraph().DisposeDataMap<SeriesParallelShape>(nodeShapes);
GetGraph().DisposeDataMap<SeriesParallelLayout.E5MW>(GetNodeData());
GetGraph().DisposeDataMap<SeriesParallelLayout.G5MX>(GetEdgeData());
GetGraph().DisposeDataMap<PointD>(GetEdgePoints());
}
public LayoutGraph GetGraph(){
return this.layoutGraph;
}
/// <summary>
/// A missing context mapping or a null entry for the node both yield the layout's default assigner.
/// </summary>
public ISeriesParallelLayoutPortAssigner GetPortAssigner(zaldaNia.Layout.Graph.Node node){
IMapper<Node, ISeriesParallelLayoutPortAssigner> assigners=GetGraph().Context.GetItemData<ISeriesParallelLayoutPortAssigner>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.PortAssignerDataKey);
if(assigners==null||(assigners[node]==null)){
return this.defaultPortAssigner;
}
return assigners[node];
}
public zaldaNia.Utils.IMapper<Node, SeriesParallelLayout.E5MW> GetNodeData(){
return this.nodeData;
}
public zaldaNia.Utils.IMapper<Edge, SeriesParallelLayout.G5MX> GetEdgeData(){
return this.edgeData;
}
public EdgeLabelOrientationSupport GetLayoutHelper(){
return this.layoutHelper;
}
public double GetScaleFactor(){
return this.scaleFactor;
}
public zaldaNia.Utils.IMapper<Edge, PointD> GetEdgePoints(){
return this.edgePoints;
}
public zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor GetEdgeDescriptor(zaldaNia.Layout.Graph.Edge edge){
IMapper<Edge, SeriesParallelLayoutEdgeDescriptor> descriptors=GetGraph().Context.GetItemData<SeriesParallelLayoutEdgeDescriptor>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey);
if(descriptors==null||(descriptors[edge]==null)){
return this.defaultEdgeDescriptor;
}
return descriptors[edge];
}
public void SetEdgeDescriptor(zaldaNia.Layout.Graph.Edge edge,zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor descriptor){
edgeDescriptorOverrides[edge]=descriptor;
}
/// <summary>
/// The default orders out-edges with TreeRootHelpers.ByTargetPosition; a non-null per-node
/// comparison from the context takes precedence.
/// </summary>
public Comparison<zaldaNia.Layout.Graph.Edge> GetOutEdgeComparison(zaldaNia.Layout.Graph.Node node){
IMapper<Node, Comparison<Edge>> comparisons=GetGraph().Context.GetItemData<Comparison<Edge>>(zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.OutEdgeComparisonDataKey);
if(comparisons!=null&&(comparisons[node]!=null)){
return comparisons[node];
}
return this.defaultOutEdgeComparer.Compare;
}
public double GetMinimumNodeDistance(){
return this.minimumNodeDistance;
}
public double GetMinimumNodeToEdgeDistance(){
return this.minimumNodeToEdgeDistance;
}
public double GetMinimumEdgeDistance(){
return this.minimumEdgeDistance;
}
public bool IsAlternativeMode(){
return this.alternativeMode;
}
public double GetParallelSubgraphAlignment(){
return this.parallelSubgraphAlignment;
}
public SeriesParallelGroupSupport GetDecomposition(){
return this.decomposition;
}
public bool IsShapeOptionEnabled(){
return this.shapeOptionEnabled;
}
public zaldaNia.Layout.SeriesParallel.RoutingStyle GetRoutingStyle(){
return this.routingStyle;
}
public double GetMinimumPolylineSegmentLength(){
return this.minimumPolylineSegmentLength;
}
/// <summary>
/// Offset on each axis of a diagonal whose length is half the preferred octilinear segment length;
/// for a length of 20 it is 20 / 2 * 1.414, about 14.14.
/// </summary>
public double GetOctilinearSegmentOffset(){
return preferredOctilinearSegmentLength/2.0*Sqrt2;
}
public double GetMinimumSlope(){
return this.minimumSlope;
}
/// <summary>
/// Also true when the assigner is not a SeriesParallelLayoutPortAssigner, because the cast then
/// gives null.
/// </summary>
public bool UsesDistributedPorts(zaldaNia.Layout.Graph.Node node){
SeriesParallelLayoutPortAssigner assigner=GetPortAssigner(node) as SeriesParallelLayoutPortAssigner;
return assigner==null||(assigner.Mode==zaldaNia.Layout.SeriesParallel.PortAssignmentMode.Distributed||(assigner.Mode==zaldaNia.Layout.SeriesParallel.PortAssignmentMode.DistributedOnSide));
}
/// <summary>
/// Custom assigner types never require port handling here; only a SeriesParallelLayoutPortAssigner
/// with side modes does.
/// </summary>
public bool RequiresPortHandling(zaldaNia.Layout.Graph.Node node){
SeriesParallelLayoutPortAssigner assigner=GetPortAssigner(node) as SeriesParallelLayoutPortAssigner;
return assigner!=null&&RequiresPortHandling(assigner);
}
public static bool RequiresPortHandling(SeriesParallelLayoutPortAssigner assigner){
return assigner.UsesSideModes;
}
public bool IsOctilinear(){
return GetRoutingStyle()==RoutingStyle.Octilinear;
}
internal void SetEdgeFlags(zaldaNia.Utils.IMapper<Edge, bool> flags){
edgeFlags=flags;
}
internal zaldaNia.Utils.IMapper<Edge,bool> GetEdgeFlags(){
return edgeFlags;
}
/// <summary>
/// The descriptor is looked up once on the original edge, so every edge in the list derives from
/// the same values.
/// </summary>
public void AssignEdgeDescriptors(zaldaNia.Layout.Graph.Edge originalEdge,zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges){
SeriesParallelLayoutEdgeDescriptor descriptor=GetEdgeDescriptor(originalEdge);
foreach(zaldaNia.Layout.Graph.Edge e in edges){
AssignEdgeDescriptor(originalEdge,descriptor,e);
}
}
/// <summary>
/// Gives one edge that stands in for originalEdge its own copy of the descriptor. End-segment
/// minimums are kept only at the original ends or at qualifying decomposition nodes.
/// </summary>
public void AssignEdgeDescriptor(zaldaNia.Layout.Graph.Edge originalEdge,SeriesParallelLayoutEdgeDescriptor descriptor,zaldaNia.Layout.Graph.Edge edge){
double firstSegmentLength;
double lastSegmentLength;
Node source=edge.Source;
Node target=edge.Target;
// The first-segment minimum applies at the original source, or at a node that passes NWdK and has
// in-degree 2. For example, if A->B becomes A->d and d->B, then A->d keeps it and d->B gets 0,
// unless d qualifies.
if(source.Equals(originalEdge.Source)||(GetDecomposition().NWdK(source)&&(source.InDegree==2))){
firstSegmentLength=descriptor.MinimumFirstSegmentLength;
}else{
firstSegmentLength=0.0;
}
// Mirrors the source rule: the last-segment minimum applies at the original target, or at a node
// that passes HWdH and has out-degree 2.
if(target.Equals(originalEdge.Target)||(GetDecomposition().HWdH(target)&&(target.OutDegree==2))){
lastSegmentLength=descriptor.MinimumLastSegmentLength;
}else{
lastSegmentLength=0.0;
}
// The shared descriptor is copied, so changing the segment lengths of one edge leaves the original
// edge and the other edges untouched.
zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor copy=descriptor.CreateCopy();
copy.MinimumFirstSegmentLength=firstSegmentLength;
copy.MinimumLastSegmentLength=lastSegmentLength;
SetEdgeDescriptor(edge,copy);
}
}}
