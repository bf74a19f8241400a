/*
 * Replaces grouped edges of a hierarchical layout with group nodes, helper edges and connector
 * edges, and later turns the routed helpers back into bends of the original edges. p7yp walks each
 * pair of adjacent layers and inserts a layer of source group nodes and a layer of target group
 * nodes. It registers every helper in replacedEdges and every group in sourceGroups, targetGroups
 * and the two by-node maps, then removes the original edges. v7yZ needs that state: it reinserts
 * each original, copies bends and port offsets from its chain of segments, and removes the group
 * nodes. q7y4 can then cut corners on octilinear or polyline grouped edges, and E7N5 drops the
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
namespace W3{sealed class K7yt{private YList<EdgeGroup>sourceGroups;private YList<EdgeGroup>targetGroups;private DefaultingHashMap<Node,EdgeGroup>sourceGroupByNode;private DefaultingHashMap<Node,EdgeGroup>targetGroupByNode;private LayoutGrid grid;private IMapper<Edge,YList<Edge>>replacedEdges;static readonly double Sqrt2=Math.Sqrt(2);internal K7yt(){}
/// <summary>
/// Returns false when there are no hints, so grouped helpers are marked SequenceIncrementally only
/// if every edge of the group carries that hint.
/// </summary>
internal void C7yq(LayoutGrid value){grid=value;}static bool AllSequencedIncrementally(EdgeGroup group,IMapper<Edge,IncrementalEdgeHint>hints){if(hints==null)return false;foreach(Edge edge in group.Edges){if(hints[edge]!=IncrementalEdgeHint.SequenceIncrementally)return false;}
// One helper can stand for many originals, so each helper keeps a list that is created on first
// use and appended to afterwards.
return true;}void AddReplacedEdge(Edge helperEdge,Edge original){YList<Edge>list=replacedEdges[helperEdge];if(list==null){list=new YList<Edge>();replacedEdges[helperEdge]=list;}
// Gives the original edges a helper stands for; this is null before p7yp, after E7N5, or when the
// edge was never registered.
list.Add(original);}internal YList<Edge>n7yV(Edge helperEdge){return replacedEdges==null?null:replacedEdges[helperEdge];}
/// <summary>
/// Grid columns are used only when grouping support has columns and C7yq supplied a grid. The outer
/// loop reads layers.Count on each pass, and layerIndex is moved past each inserted layer, so new
/// group layers are never scanned again. Only edges that point to a later layer and that the active
/// filter does not reject are grouped; ids are kept in first-seen order in layerGroupList.
/// </summary>
public void p7yp(LayoutGraph graph,HierarchicalLayoutContext context,IMapper<Edge,EQJ[]>labelMap,IMapper<Edge,IncrementalEdgeHint>hintMap,BusBundleHandler labelHelper){var useGrid=graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey).HasColumns()&&grid!=null;var filter=RecursiveEdgeSupport.GetInstance(graph);var filterActive=filter!=null&&filter.j7Hc();sourceGroupByNode=new DefaultingHashMap<Node,EdgeGroup>();targetGroupByNode=new DefaultingHashMap<Node,EdgeGroup>();replacedEdges=zaldaNia.Utils.Mappers.CreateMapper<Edge,YList<Edge>>();List<Edge>removedEdges=new List<Edge>(255);FYu<Edge>removedSet=new FYu<Edge>();sourceGroups=new YList<EdgeGroup>();targetGroups=new YList<EdgeGroup>();int layerIndex;IDictionary<object,EdgeGroup>openSourceGroups=new Myk<object,EdgeGroup>();IDictionary<object,EdgeGroup>openTargetGroups=new Myk<object,EdgeGroup>();IDictionary<object,EdgeGroup>layerGroups=new Myk<object,EdgeGroup>();IList<EdgeGroup>layerGroupList=new List<EdgeGroup>(255);IList<EQJ>sourceSideLabels=new List<EQJ>();IList<EQJ>targetSideLabels=new List<EQJ>();IList<EQJ>otherLabels=new List<EQJ>();var layers=context.Layers;var factory=context.ItemFactory;for(layerIndex=0;layerIndex<layers.Count-1;layerIndex++){var layer=layers[layerIndex];var nextLayer=layers[layerIndex+1];layerGroups.Clear();layerGroupList.Clear();for(var nodeCell=layer.Nodes.FirstCell;nodeCell!=null;nodeCell=nodeCell.Next){for(var edge=nodeCell.Info.FirstOutEdge;edge!=null;edge=edge.Next){if(context.GetNodeContext(edge.Target).Layer>layer.Index){if(!filterActive||!filter.E7Ht(edge)){object groupId=context.GetEdgeContext(edge).SourceGroup;if(groupId!=null){EdgeGroup group=layerGroups[groupId];if(group==null){group=new EdgeGroup(groupId);layerGroups[groupId]=group;layerGroupList.Add(group);}
group.Edges.Add(edge);}}}}}
// The source group layer goes right after the current layer and shares its row. An open group with
// the same id from an earlier layer is chained to the new group node by a connector that takes the
// strongest values of the earlier node's in-edges.
if(layerGroups.Count>0){layerIndex++;var groupLayer=context.InsertLayer(HierarchicalLayoutLayerType.SourceGroupNodes,layerIndex);groupLayer.Row=layer.Row;for(int gi=layerGroupList.Count-1;gi>=0;gi--){EdgeGroup group=layerGroupList[gi];bool sequenced=AllSequencedIncrementally(group,hintMap);sourceGroups.Add(group);Node groupNode=factory.CreateEdgeGroupNode(groupLayer,group.GroupId);group.GroupNode=groupNode;sourceGroupByNode[groupNode]=group;var previous=openSourceGroups[group.GroupId];LayoutGrid.Column minSourceColumn,maxSourceColumn,minTargetColumn,maxTargetColumn;Edge helperEdge;if(previous!=null){Edge firstPending=CollectionUtil.IsNullOrEmpty<Edge>(previous.PendingEdges)?null:CollectionUtil.CreateIterator<Edge>(previous.PendingEdges).Next();Edge connector=factory.CreateEdgeGroupingConnectorEdge(previous.GroupNode,groupNode,firstPending);foreach(Edge inEdge in previous.GroupNode.InEdges){AdoptThickness(connector,inEdge,context);AdoptCrossingCost(connector,inEdge,context);AdoptCriticalPriority(connector,inEdge,context);AddReplacedEdge(connector,inEdge);}
if(sequenced){hintMap[connector]=IncrementalEdgeHint.SequenceIncrementally;}
// Edges still pending in the earlier group move to this group, and the earlier group's pending
// collections become null, so only the newest group of an id holds pending edges.
previous.OutConnector=group.InConnector=connector;group.Predecessor=previous;previous.Successor=group;foreach(Edge pending in previous.PendingEdges){if(!group.PendingSet.JYr(pending)){group.PendingSet.hYP(pending);group.PendingEdges.Add(pending);}}
previous.PendingEdges.Clear();previous.PendingEdges=null;previous.PendingSet.vYM();previous.PendingSet=null;}
// Consecutive edges that share a source share one helper edge, so the source-side labels gathered
// so far are stored on the previous helper before a new one is made.
minSourceColumn=null;maxSourceColumn=null;minTargetColumn=null;maxTargetColumn=null;helperEdge=null;sourceSideLabels.Clear();for(var edgeCell=group.Edges.FirstCell;edgeCell!=null;edgeCell=edgeCell.Next){Edge edge=edgeCell.Info;otherLabels.Clear();Node source=edge.Source;if(helperEdge==null||source!=helperEdge.Source){if(sourceSideLabels.Count>0&&helperEdge!=null){labelMap[helperEdge]=sourceSideLabels.ToArray();sourceSideLabels.Clear();}
// The helper runs from the original source into the group node; Adopt* keeps the largest
// thickness, crossing cost and priority over all edges it stands for.
helperEdge=factory.CreateHelperEdge(source,groupNode,edge,true,false,false,false);AdoptThickness(helperEdge,edge,context);AdoptCrossingCost(helperEdge,edge,context);AdoptCriticalPriority(helperEdge,edge,context);AddReplacedEdge(helperEdge,edge);if(sequenced){hintMap[helperEdge]=IncrementalEdgeHint.SequenceIncrementally;}
// The range of source columns is tracked to clamp the group node's column later.
if(useGrid){var sourceContext=context.GetNodeContext(source);if(sourceContext!=null){var column=sourceContext.Column;if(column!=null){int columnIndex=column.Index;if(minSourceColumn==null||minSourceColumn.Index>columnIndex){minSourceColumn=column;}
if(maxSourceColumn==null||maxSourceColumn.Index<columnIndex){maxSourceColumn=column;}}}}}else{AdoptThickness(helperEdge,edge,context);AdoptCrossingCost(helperEdge,edge,context);AdoptCriticalPriority(helperEdge,edge,context);AddReplacedEdge(helperEdge,edge);}
// Labels are read back to front. A label goes to the source helper when its placement allows the
// source end, or the target end if BusBundleHandler reports it reversed; any other label waits for
// the target helper.
if(labelMap!=null){EQJ[] labels=labelMap[edge];if(labels!=null&&labels.Length!=0){for(int li=labels.Length-1;li>=0;li--){bool flipped=BusBundleHandler.isReversed(context,labelHelper,edge,labels[li]);var placement=labels[li].pQF;if((!flipped&&(placement.AllowsSourcePort()||placement.AllowsSource()))||(flipped&&(placement.AllowsTargetPort()||placement.AllowsTarget()))){sourceSideLabels.Add(labels[li]);}else{otherLabels.Add(labels[li]);}}}}
// Without a target group the edge gets its own helper from the group node to its target, which
// keeps the edge's incremental hint.
if(context.GetEdgeContext(edge).TargetGroup==null){Edge targetHelper=factory.CreateHelperEdge(groupNode,edge.Target,edge,false,true,false,false);AdoptThickness(targetHelper,edge,context);AdoptCrossingCost(targetHelper,edge,context);AdoptCriticalPriority(targetHelper,edge,context);AddReplacedEdge(targetHelper,edge);group.HelperEdges[edge]=targetHelper;if(hintMap!=null){hintMap[targetHelper]=hintMap[edge];}
// An edge with a target group stays pending until the target group pass links it by a connector.
if(otherLabels.Count>0){labelMap[targetHelper]=otherLabels.ToArray();}}else if(!group.PendingSet.JYr(edge)){group.PendingSet.hYP(edge);group.PendingEdges.Add(edge);}
if(useGrid){var targetContext=context.GetNodeContext(edge.Target);if(targetContext!=null){var column=targetContext.Column;if(column!=null){int columnIndex=column.Index;if(minTargetColumn==null||minTargetColumn.Index>columnIndex){minTargetColumn=column;}
if(maxTargetColumn==null||maxTargetColumn.Index<columnIndex){maxTargetColumn=column;}}}}
// Every grouped edge is queued once for removal at the end of p7yp.
if(!removedSet.JYr(edge)){removedSet.hYP(edge);removedEdges.Add(edge);}}
if(sourceSideLabels.Count>0&&helperEdge!=null){labelMap[helperEdge]=sourceSideLabels.ToArray();sourceSideLabels.Clear();}
// A group stays open under its id only while it still has pending edges, so a later source or
// target group can reach it.
if(!CollectionUtil.IsNullOrEmpty<Edge>(group.PendingEdges)){openSourceGroups[group.GroupId]=group;}
// The group node gets the middle target column, clamped into the source column range. For example,
// target columns 2 and 8 give 5, and a source range of 6 to 7 clamps that to 6. With no target
// columns the smallest source column is used, and with neither no column is set.
if(useGrid){int columnIndex;if(minTargetColumn!=null){columnIndex=(minTargetColumn.Index+maxTargetColumn.Index)/2;if(minSourceColumn!=null){if(columnIndex<minSourceColumn.Index){columnIndex=minSourceColumn.Index;}else if(columnIndex>maxSourceColumn.Index){columnIndex=maxSourceColumn.Index;}}}
else if(minSourceColumn!=null){columnIndex=minSourceColumn.Index;}
else{columnIndex=-1;}
if(columnIndex>-1){var column=grid.GetColumn(columnIndex);if(column!=null){context.GetNodeContext(groupNode).Column=column;}}}}}
// Mirrors the source pass for in-edges of the next layer that come from an earlier layer, grouped
// by target group id.
layerGroups.Clear();layerGroupList.Clear();for(var nodeCell=nextLayer.Nodes.FirstCell;nodeCell!=null;nodeCell=nodeCell.Next){for(var edge=nodeCell.Info.FirstInEdge;edge!=null;edge=edge.NextLinked){if(context.GetNodeContext(edge.Source).Layer<nextLayer.Index){if(!filterActive||!filter.E7Ht(edge)){object groupId=context.GetEdgeContext(edge).TargetGroup;if(groupId!=null){EdgeGroup group=layerGroups[groupId];if(group==null){group=new EdgeGroup(groupId);layerGroups[groupId]=group;layerGroupList.Add(group);}
group.Edges.Add(edge);}}}}}
// The target group layer is inserted after any source group layer and takes the next layer's row.
// A target group of the same id from an earlier layer only becomes its predecessor here;
// connectors between them are made lazily below.
if(layerGroups.Count>0){layerIndex++;var groupLayer=context.InsertLayer(HierarchicalLayoutLayerType.TargetGroupNodes,layerIndex);groupLayer.Row=nextLayer.Row;for(int gi=layerGroupList.Count-1;gi>=0;gi--){EdgeGroup group=layerGroupList[gi];bool sequenced=AllSequencedIncrementally(group,hintMap);targetGroups.Add(group);Node groupNode=factory.CreateEdgeGroupNode(groupLayer,group.GroupId);group.GroupNode=groupNode;targetGroupByNode[groupNode]=group;var previous=openTargetGroups[group.GroupId];LayoutGrid.Column minSourceColumn=null,maxSourceColumn=null,minTargetColumn=null,maxTargetColumn=null;Edge helperEdge=null;if(previous!=null){previous.Successor=group;group.Predecessor=previous;}
// Consecutive edges that share a target share one helper from the group node to that target.
openTargetGroups[group.GroupId]=group;targetSideLabels.Clear();for(var edgeCell=group.Edges.FirstCell;edgeCell!=null;edgeCell=edgeCell.Next){otherLabels.Clear();sourceSideLabels.Clear();Edge edge=edgeCell.Info;Node target=edge.Target;object sourceGroupId;EdgeGroup sourceGroup;Node sourceNode;EdgeGroup current;if(helperEdge==null||target!=helperEdge.Target){if(targetSideLabels.Count>0&&helperEdge!=null){labelMap[helperEdge]=targetSideLabels.ToArray();targetSideLabels.Clear();}
helperEdge=factory.CreateHelperEdge(groupNode,target,edge,false,true,false,false);AdoptThickness(helperEdge,edge,context);AdoptCrossingCost(helperEdge,edge,context);AdoptCriticalPriority(helperEdge,edge,context);AddReplacedEdge(helperEdge,edge);if(sequenced){hintMap[helperEdge]=IncrementalEdgeHint.SequenceIncrementally;}
if(useGrid){var targetContext=context.GetNodeContext(target);if(targetContext!=null){var column=targetContext.Column;if(column!=null){int columnIndex=column.Index;if(minTargetColumn==null||minTargetColumn.Index>columnIndex){minTargetColumn=column;}
if(maxTargetColumn==null||maxTargetColumn.Index<columnIndex){maxTargetColumn=column;}}}}}else{AdoptThickness(helperEdge,edge,context);AdoptCrossingCost(helperEdge,edge,context);AdoptCriticalPriority(helperEdge,edge,context);AddReplacedEdge(helperEdge,edge);}
// Labels are split three ways: target side, source side (both after the reversal check), and the
// rest.
if(labelMap!=null){EQJ[] labels=labelMap[edge];if(labels!=null&&labels.Length!=0){for(int li=labels.Length-1;li>=0;li--){bool flipped=BusBundleHandler.isReversed(context,labelHelper,edge,labels[li]);var placement=labels[li].pQF;if((!flipped&&(placement.AllowsTargetPort()||placement.AllowsTarget()))||(flipped&&(placement.AllowsSourcePort()||placement.AllowsSource()))){targetSideLabels.Add(labels[li]);}else if((!flipped&&(placement.AllowsSourcePort()||placement.AllowsSource()))||(flipped&&(placement.AllowsTargetPort()||placement.AllowsTarget()))){sourceSideLabels.Add(labels[li]);}else{otherLabels.Add(labels[li]);}}}}
// An edge without a source group gets a helper from its source into this group node, with
// source-side labels first and the rest appended.
sourceGroupId=context.GetEdgeContext(edge).SourceGroup;sourceGroup=null;current=group;if(sourceGroupId==null){sourceNode=edge.Source;Edge sourceHelper=factory.CreateHelperEdge(sourceNode,current.GroupNode,edge,true,false,false,false);AdoptThickness(sourceHelper,edge,context);AdoptCrossingCost(sourceHelper,edge,context);AdoptCriticalPriority(sourceHelper,edge,context);AddReplacedEdge(sourceHelper,edge);if(hintMap!=null){hintMap[sourceHelper]=hintMap[edge];}
// With a source group, the chain of target groups is walked back while the predecessor lies in a
// layer below the source group node. Missing connectors between consecutive target group nodes are
// created on the way, and existing ones adopt this edge's values.
current.HelperEdges[edge]=sourceHelper;if(otherLabels.Count>0){if(sourceSideLabels.Count>0){CollectionUtil.AddAll<EQJ>(sourceSideLabels,otherLabels);labelMap[sourceHelper]=sourceSideLabels.ToArray();}else{labelMap[sourceHelper]=otherLabels.ToArray();}}else if(sourceSideLabels.Count>0){labelMap[sourceHelper]=sourceSideLabels.ToArray();}}else{sourceGroup=openSourceGroups[sourceGroupId];sourceNode=sourceGroup.GroupNode;int sourceLayer=context.GetNodeContext(sourceNode).Layer;for(;current.Predecessor!=null&&context.GetNodeContext(current.Predecessor.GroupNode).Layer>sourceLayer;current=current.Predecessor){if(current.InConnector==null){current.InConnector=current.Predecessor.OutConnector=factory.CreateEdgeGroupingConnectorEdge(current.Predecessor.GroupNode,current.GroupNode,edge);AdoptThickness(current.InConnector,edge,context);AdoptCrossingCost(current.InConnector,edge,context);AdoptCriticalPriority(current.InConnector,edge,context);AddReplacedEdge(current.InConnector,edge);if(sequenced){hintMap[current.InConnector]=IncrementalEdgeHint.SequenceIncrementally;}}else{AdoptThickness(current.InConnector,edge,context);AdoptCrossingCost(current.InConnector,edge,context);AdoptCriticalPriority(current.InConnector,edge,context);AddReplacedEdge(current.InConnector,edge);}}
// The source group node is then joined to the earliest reached target group; an existing connector
// is reused and its labels are kept after the new ones.
Edge connector=sourceGroup.GroupNode.GetEdgeTo(current.GroupNode);if(connector==null){connector=factory.CreateEdgeGroupingConnectorEdge(sourceGroup.GroupNode,current.GroupNode,edge);AdoptThickness(connector,edge,context);AdoptCrossingCost(connector,edge,context);AdoptCriticalPriority(connector,edge,context);AddReplacedEdge(connector,edge);if(sequenced){hintMap[connector]=IncrementalEdgeHint.SequenceIncrementally;}
if(otherLabels.Count>0){labelMap[connector]=otherLabels.ToArray();}}else{AdoptThickness(connector,edge,context);AdoptCrossingCost(connector,edge,context);AdoptCriticalPriority(connector,edge,context);AddReplacedEdge(connector,edge);if(otherLabels.Count>0){EQJ[] existing=labelMap[connector];if(existing!=null){for(int ei=existing.Length-1;ei>=0;ei--){otherLabels.Add(existing[ei]);}}
labelMap[connector]=otherLabels.ToArray();}}
// Both groups map the edge to that connector so v7yZ can leave one and enter the other; once the
// source group has no pending edges its id is no longer open.
sourceGroup.HelperEdges[edge]=connector;current.HelperEdges[edge]=connector;sourceGroup.PendingEdges.Remove(edge);sourceGroup.PendingSet.sYx(edge);if(CollectionUtil.IsNullOrEmpty<Edge>(sourceGroup.PendingEdges)){openSourceGroups.Remove(sourceGroupId);}}
// Source columns drive the middle column here, clamped into the target column range, the reverse
// of the source pass.
if(useGrid){var sourceContext=context.GetNodeContext(edge.Source);if(sourceContext!=null){var column=sourceContext.Column;if(column!=null){int columnIndex=column.Index;if(minSourceColumn==null||minSourceColumn.Index>columnIndex){minSourceColumn=column;}
if(maxSourceColumn==null||maxSourceColumn.Index<columnIndex){maxSourceColumn=column;}}}}
if(!removedSet.JYr(edge)){removedSet.hYP(edge);removedEdges.Add(edge);}}
// Flushes target-side labels onto the last helper of the group.
if(targetSideLabels.Count>0&&helperEdge!=null){labelMap[helperEdge]=targetSideLabels.ToArray();targetSideLabels.Clear();}
if(useGrid){int columnIndex;if(minSourceColumn!=null){columnIndex=(minSourceColumn.Index+maxSourceColumn.Index)/2;if(minTargetColumn!=null){if(columnIndex<minTargetColumn.Index){columnIndex=minTargetColumn.Index;}else if(columnIndex>maxTargetColumn.Index){columnIndex=maxTargetColumn.Index;}}}
else if(minTargetColumn!=null){columnIndex=minTargetColumn.Index;}
else{columnIndex=-1;}
if(columnIndex>-1){var column=grid.GetColumn(columnIndex);if(column!=null){context.GetNodeContext(groupNode).Column=column;}}}}}}
// Originals are removed only after all helpers exist, so group building could still read their
// endpoints and contexts.
for(int ri=removedEdges.Count-1;ri>=0;ri--){graph.Remove(removedEdges[ri]);}}
/// <summary>
/// Thickness only grows: the helper ends with the maximum over every edge adopted into it.
/// </summary>
static void AdoptThickness(Edge helperEdge,Edge original,HierarchicalLayoutContext context){var thickness=context.GetEdgeContext(original).Thickness;if(thickness>context.GetEdgeContext(helperEdge).Thickness){context.GetEdgeContext(helperEdge).Thickness=thickness;}}
static void AdoptCrossingCost(Edge helperEdge,Edge original,HierarchicalLayoutContext context){var cost=context.GetEdgeContext(original).CrossingCost;if(cost>context.GetEdgeContext(helperEdge).CrossingCost){context.GetEdgeContext(helperEdge).CrossingCost=cost;}}
/// <summary>
/// Priority is raised through the item factory instead of a direct assignment.
/// </summary>
static void AdoptCriticalPriority(Edge helperEdge,Edge original,HierarchicalLayoutContext context){var priority=context.GetEdgeContext(original).CriticalEdgePriority;if(priority>context.GetEdgeContext(helperEdge).CriticalEdgePriority){context.ItemFactory.SetCriticalEdgePriority(helperEdge,priority);}}
/// <summary>
/// True only for octilinear or polyline grouped routing; a missing context, edge context or
/// descriptor gives false.
/// </summary>
static bool UsesSlantedGroupRouting(HierarchicalLayoutContext context,Edge edge){if(context==null||context.GetEdgeContext(edge)==null||context.GetEdgeContext(edge).EdgeDescriptor==null)return false;var style=context.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.GroupedEdgeRoutingStyle;return style==RoutingStyle.Octilinear||style==RoutingStyle.Polyline;}
/// <summary>
/// Each original is reinserted with no bends if needed, then rebuilt from its source-group chain,
/// starting at the helper from its source into the first group node.
/// </summary>
internal void v7yZ(LayoutGraph graph){var points=new List<PointD>(50);for(var groupCell=sourceGroups.FirstCell;groupCell!=null;groupCell=groupCell.Next){var group=groupCell.Info;for(var edgeCell=group.Edges.FirstCell;edgeCell!=null;edgeCell=edgeCell.Next){var edge=edgeCell.Info;if(!graph.Contains(edge)){graph.Reinsert(edge);edge.ClearBends();}
// Interior endpoints of each segment become bends; only the segments touching the original's own
// source and target pass on their port offsets.
var segment=edge.Source.GetEdgeTo(group.GroupNode);points.Clear();while(segment!=null){var current=segment;if(segment.Source==edge.Source){edge.SourcePortOffset=current.SourcePortOffset;}else{var sourcePort=segment.SourcePortLocation;points.Add(sourcePort);}
foreach(var bend in current.Bends){points.Add(bend.Location);}if(segment.Target==edge.Target){edge.TargetPortOffset=current.TargetPortOffset;}else{var targetPort=segment.TargetPortLocation;points.Add(targetPort);}
// NextSourceGroupSegment stops at the original's target or at a node that is not a source group
// node.
segment=NextSourceGroupSegment(segment.Target,edge);}
// Bends are added in path order from the source port, and a point equal to the previous one is
// skipped.
var last=edge.SourcePortLocation;for(int pi=0;pi<points.Count;pi++){var point=points[pi];if(!last.Equals(point)){edge.AddBend(point.X,point.Y,null,RelativePosition.After);}
last=point;}}}
// Target groups are walked backward from the target, so points are gathered in reverse: target
// port, bends back to front, source port.
for(var groupCell=targetGroups.FirstCell;groupCell!=null;groupCell=groupCell.Next){var group=groupCell.Info;for(var edgeCell=group.Edges.FirstCell;edgeCell!=null;edgeCell=edgeCell.Next){var edge=edgeCell.Info;if(!graph.Contains(edge)){graph.Reinsert(edge);edge.ClearBends();}
var segment=group.GroupNode.GetEdgeTo(edge.Target);points.Clear();while(segment!=null){var current=segment;if(segment.Target==edge.Target){edge.TargetPortOffset=current.TargetPortOffset;}else{var targetPort=segment.TargetPortLocation;points.Add(targetPort);}
Bend[]bends=LinkedItemEnumerableExtensions.ToArray(current.Bends);for(int bi=bends.Length-1;bi>=0;bi--){points.Add(bends[bi].Location);}if(segment.Source==edge.Source){edge.SourcePortOffset=current.SourcePortOffset;}else{var sourcePort=segment.SourcePortLocation;points.Add(sourcePort);}
segment=NextTargetGroupSegment(segment.Source,edge);}
// Appending in reverse restores forward order after any bends the source-group pass already added.
var last=edge.Bends.Count>0?edge.Bends.Last.Location:edge.SourcePortLocation;for(int pi=points.Count-1;pi>=0;pi--){var point=points[pi];if(!last.Equals(point)){edge.AddBend(point.X,point.Y,null,RelativePosition.After);}
last=point;}}}
// Group nodes are removed only after every original has copied its path out of them.
for(var groupCell=sourceGroups.FirstCell;groupCell!=null;groupCell=groupCell.Next){Node groupNode=groupCell.Info.GroupNode;if(graph.Contains(groupNode)){graph.Remove(groupNode);}}
for(var groupCell=targetGroups.FirstCell;groupCell!=null;groupCell=groupCell.Next){Node groupNode=groupCell.Info.GroupNode;if(graph.Contains(groupNode)){graph.Remove(groupNode);}}}
static bool IsVerticalUp(PointD from,PointD to){return IsVertical(from,to)&&from.Y>to.Y;}
static bool IsVerticalDown(PointD from,PointD to){return IsVertical(from,to)&&from.Y<to.Y;}
/// <summary>
/// A piece counts as vertical when its X change is below 0.51 and smaller than its Y change. For
/// example, (0,0) to (0.3,10) is vertical.
/// </summary>
static bool IsVertical(PointD from,PointD to){double dx=Math.Abs(from.X-to.X),dy=Math.Abs(from.Y-to.Y);return(dx<dy&&dx<0.51);}
static bool IsHorizontal(PointD from,PointD to){double dx=Math.Abs(from.X-to.X),dy=Math.Abs(from.Y-to.Y);return(dx>dy&&dy<0.51);}
/// <summary>
/// Self-loops and same-layer edges are skipped; only grouped edges with slanted routing are
/// smoothed.
/// </summary>
internal void q7y4(LayoutGraph graph,HierarchicalLayoutContext context,GridPortSupport snapper){foreach(var edge in graph.Edges){var edgeContext=context.GetEdgeContext(edge);if(!edge.SelfLoop&&!IsSameLayerEdge(edge,context)){if(edgeContext.SourceGroup!=null||edgeContext.TargetGroup!=null){if(UsesSlantedGroupRouting(context,edge)){SmoothBends(edge,context,snapper);}}}}}
static bool IsSameLayerEdge(Edge edge,HierarchicalLayoutContext context){return context.GetNodeContext(edge.Source).Layer==context.GetNodeContext(edge.Target).Layer;}
/// <summary>
/// Appends unless the point repeats the last one.
/// </summary>
static void AddPoint(YList<PointD>points,PointD point){if(points.tRP==0||!points.Last.Equals(point)){points.Add(point);}}
/// <summary>
/// Reads the last point, so it must only be called once the list holds a point.
/// </summary>
static void AddPointAt(YList<PointD>points,double x,double y){var last=points.Last;if(last.X!=x||last.Y!=y){points.Add(new PointD(x,y));}}
/// <summary>
/// Needs at least two bends. The offset is the slope length divided by √2, rounded up by the
/// snapper, so a 45° step with that leg has about the slope length. The loop slides a window
/// current, corner, next, afterNext over the path, and current is the point still to be emitted.
/// </summary>
static void SmoothBends(Edge edge,HierarchicalLayoutContext context,GridPortSupport snapper){if(edge.Bends.Count<2)return;var path=GraphPathHelpers.GetPathPoints(edge);double slopeLength=HierarchicalLayoutCore.GetEdgeConnectionOffset(context.GetEdgeContext(edge));double offset=snapper.GetSmallestMultipleGreaterOrEqual(slopeLength/Sqrt2);var result=new YList<PointD>();var current=path[0];PointD pendingPoint;pendingPoint=default(PointD);bool hasPending=false;for(int index=1;index+2<path.Length;index++){PointD corner=hasPending?pendingPoint:path[index];PointD next=path[index+1];PointD afterNext=path[index+2];hasPending=false;bool handled=false;if(IsVertical(current,corner)&&IsVertical(corner,next)){if(IsVerticalDown(current,corner)&&IsVerticalDown(corner,next)){AddPoint(result,current);current=corner;}else if(IsVerticalDown(current,corner)&&IsVerticalUp(corner,next)){AddPoint(result,current);}
// Collinear downward verticals advance current; a down-then-up pair keeps current and drops the
// corner. For a run of horizontals the corner is held as pending and reused as the next corner,
// which drops the middle point.
handled=true;}else if(IsHorizontal(corner,next)&&IsHorizontal(next,afterNext)){pendingPoint=corner;hasPending=true;handled=true;}else if(IsVertical(current,corner)&&IsHorizontal(corner,next)){if(IsVerticalDown(current,corner)){PointD?fourth=index+3<path.Length?path[index+3]:(PointD?)null;if(IsVerticalUp(next,afterNext)&&fourth.HasValue&&IsVerticalDown(afterNext,fourth.Value)){afterNext=fourth.Value;index++;}
// A downward step across then down again becomes a diagonal. With offset 10, corner (0,100) and
// next (30,100), the points are (0,90), (10,100), (20,100), and current becomes (30,110). With too
// little room the code tries a pure 45° step of half the width, then a smaller inset; index++
// consumes next.
double verticalSpace=Math.Min(Math.Abs(current.Y-corner.Y),Math.Abs(next.Y-afterNext.Y));double horizontalSpace=Math.Abs(corner.X-next.X);if(IsVerticalDown(next,afterNext)){if(horizontalSpace>=2*offset+1&&verticalSpace>=offset+1){AddPoint(result,current);current=AddDiagonalStep(result,corner,next,offset);handled=true;index++;}else{double half=horizontalSpace/2;if(half<=verticalSpace){AddPoint(result,current);AddPointAt(result,corner.X,corner.Y-half);current=new PointD(next.X,next.Y+half);handled=true;index++;}else if(verticalSpace>2&&horizontalSpace>2){double inset=Math.Min(horizontalSpace/2-1,verticalSpace-1);AddPoint(result,current);current=AddDiagonalStep(result,corner,next,inset/2);handled=true;index++;}}}}
// Otherwise a long enough corner is cut by moving offset back along the vertical and offset
// forward along the horizontal.
if(!handled&&Math.Abs(current.Y-corner.Y)>=2*offset&&Math.Abs(corner.X-next.X)>=3*offset){AddPoint(result,current);if(current.Y<corner.Y){AddPointAt(result,corner.X,corner.Y-offset);}else{AddPointAt(result,corner.X,corner.Y+offset);}
if(corner.X<next.X){current=new PointD(corner.X+offset,corner.Y);}else{current=new PointD(corner.X-offset,corner.Y);}
// Horizontal then vertical is cut the same way, with strict length thresholds.
AddPoint(result,current);handled=true;}}else if(IsHorizontal(current,corner)&&IsVertical(corner,next)&&Math.Abs(current.X-corner.X)>2*offset&&Math.Abs(corner.Y-next.Y)>3*offset){AddPoint(result,current);if(current.X<corner.X){AddPointAt(result,corner.X-offset,corner.Y);}else{AddPointAt(result,corner.X+offset,corner.Y);}
if(corner.Y<next.Y){current=new PointD(corner.X,corner.Y+offset);}else{current=new PointD(corner.X,corner.Y-offset);}
AddPoint(result,current);handled=true;}
// An unhandled corner is emitted as it stands.
if(!handled){AddPoint(result,current);current=corner;}
// When the window reaches the end, current and the remaining path points are flushed so the target
// end is kept.
if(index+3>=path.Length){AddPoint(result,current);AddPoint(result,path[index+1]);if(index+2<path.Length){AddPoint(result,path[index+2]);}}}
GraphPathHelpers.SetPath(edge,result);}
/// <summary>
/// Rises offset above from, steps diagonally onto the horizontal, stops offset before to, and ends
/// offset below to; that end point is returned as the new current.
/// </summary>
static PointD AddDiagonalStep(YList<PointD>points,PointD from,PointD to,double offset){AddPointAt(points,from.X,from.Y-offset);if(from.X<to.X){AddPointAt(points,from.X+offset,from.Y);AddPointAt(points,to.X-offset,to.Y);}else{AddPointAt(points,from.X-offset,from.Y);AddPointAt(points,to.X+offset,to.Y);}
var end=new PointD(to.X,to.Y+offset);AddPoint(points,end);return end;}
/// <summary>
/// From a source group node, follow the original's own helper, or else the connector to the next
/// source group of the same id.
/// </summary>
Edge NextSourceGroupSegment(Node node,Edge original){if(node==original.Target)return null;EdgeGroup group=sourceGroupByNode[node];if(group==null)return null;var helperEdge=group.HelperEdges[original];return(helperEdge!=null)?helperEdge:group.OutConnector;}
/// <summary>
/// From a target group node, follow the original's helper or the incoming connector. The segment is
/// dropped when sourceGroupByNode.VY7 holds for its source, because the source-group pass has
/// already copied that part.
/// </summary>
Edge NextTargetGroupSegment(Node node,Edge original){if(node==original.Source)return null;EdgeGroup group=targetGroupByNode[node];if(group==null)return null;var helperEdge=group.HelperEdges[original];helperEdge=(helperEdge!=null)?helperEdge:group.InConnector;return(helperEdge!=null&&sourceGroupByNode.VY7(helperEdge.Source))?null:helperEdge;}
/// <summary>
/// Releases the group state; n7yV then returns null.
/// </summary>
public void E7N5(){sourceGroupByNode=null;targetGroupByNode=null;sourceGroups=null;targetGroups=null;replacedEdges=null;}
/// <summary>
/// PendingEdges and PendingSet are changed together and become null once a later group of the same
/// id takes them over. HelperEdges maps an original to the segment that leaves a source group node
/// or enters a target group node for it.
/// </summary>
internal sealed class EdgeGroup{public object GroupId;public YList<Edge>Edges;public IList<Edge>PendingEdges;public FYu<Edge>PendingSet;public Node GroupNode;public Edge OutConnector;public Edge InConnector;public EdgeGroup Predecessor;public EdgeGroup Successor;public DefaultingHashMap<Edge,Edge>HelperEdges;public EdgeGroup(object groupId){Edges=new YList<Edge>();PendingEdges=new List<Edge>();PendingSet=new FYu<Edge>();HelperEdges=new DefaultingHashMap<Edge,Edge>();GroupId=groupId;}}}}
