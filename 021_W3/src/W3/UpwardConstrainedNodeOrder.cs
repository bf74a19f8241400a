/*
 * Orders nodes so the source of each upward edge (direction 1) precedes its target, and treats the
 * edges O2Tj flags as constrained. Nodes are placed target-first and the list is reversed at the
 * end. Constrained nodes move through a stack and are placed once all their upward out-edges lead
 * to placed nodes. Unconstrained nodes are placed greedily, by smallest remaining degree, whenever
 * the stack runs dry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace W3{
class UpwardConstrainedNodeOrder:o2v4{
/// <summary>
/// Marks nodes that touch a constrained upward edge; only these go through the stack.
/// </summary>
internal bool[]r2TO;
internal int[]D2Tr;
/// <summary>
/// Counts each node's unconstrained upward out-edges whose targets are still unplaced; a popped
/// node is placed only when this reaches zero.
/// </summary>
internal int[]N2To;
/// <summary>
/// True at index i if the node with index i has already been placed
/// </summary>
internal bool[]d2TG;
/// <summary>
/// Set when a node is popped, and IsReady demands it. Neighbour updates can therefore re-push only
/// nodes that were already popped and then deferred.
/// </summary>
internal bool[]o2TQ;
internal List<Node>i2Ti;
/// <summary>
/// Set by FNSP when a greedy placement readies a stack node; it ends the greedy loop so the stack
/// is served first.
/// </summary>
internal bool W2TS;
/// <summary>
/// The stack of sources
/// </summary>
internal YList<Node>S2TD;
internal IMapper<Edge,bool>O2Tj;
[SpecialName]public void e2T8(IMapper<Edge,bool>value){
O2Tj=value;
}
void ComputeOrder(YList<Node>order){
TNSx();S2TD=new YList<Node>();i2Ti=new List<Node>();YList<Node>sources=new YList<Node>();YList<Node>start;foreach(Node node in v2ry.Nodes){if(r2TO[node.Index]&&D2Tr[node.Index]==0){sources.Add(node);}if(!r2TO[node.Index]){i2Ti.Add(node);}}
if(C2rN){start=ShuffleNodes(sources.GetCursor());}else{start=sources;}
foreach(Node node in start){S2TD.Push(node);}d2TG=new bool[v2ry.Nodes.Count];o2TQ=new bool[v2ry.Nodes.Count];
while(order.Count<v2ry.Nodes.Count){
// A popped node that still has open unconstrained out-edges is skipped here. IsReady brings it
// back once those targets are placed.
while(S2TD.Count!=0){Node current=S2TD.Pop();o2TQ[current.Index]=true;if(N2To[current.Index]==0){order.Add(current);if(d2TG[current.Index]){
throw new Exception("UpwardGT: already seen node "+current);}d2TG[current.Index]=true;ILinkedItemEnumerable<Edge>inEdges;
if(C2rN){inEdges=ShuffleEdges(current.GetInEdgeCursor(null));}else{inEdges=current.InEdges;}foreach(Edge edge in inEdges){if(O2Tj[edge]){Node source=edge.Source;if(--D2Tr[source.Index]==0){S2TD.Push(source);}}}
foreach(Edge edge in current.Edges){Node neighbor=edge.Opposite(current);int index=neighbor.Index;if(!d2TG[index]&&IsUnconstrainedUpwardOutEdge(neighbor,edge)){--N2To[index];if(IsReady(neighbor)){S2TD.Push(neighbor);}}--p2rL[index];}}}
W2TS=false;
// Candidates come first from the neighbours of the last greedily placed node, then from all
// remaining unconstrained nodes. It throws if none has every upward out-edge closed.
while(!CollectionOps.IsNullOrEmpty<Node>(i2Ti)&&!W2TS){dNS8(X2rE,K2r3);if(CollectionOps.IsNullOrEmpty<Node>(K2r3)){dNS8(i2Ti,K2r3);}if(CollectionOps.IsNullOrEmpty<Node>(K2r3)){throw new Exception(
"UpwardGT: Graph contains a directed circle");}FNSP(i2Ti,K2r3,X2rE,order);}
}
order.Reverse();}
protected override void TNSx(){r2TO=new bool[v2ry.Nodes.Count];p2rL=new int[v2ry.Nodes.Count];D2Tr=new int[v2ry.Nodes.Count];
N2To=new int[v2ry.Nodes.Count];foreach(Node node in v2ry.Nodes){int constrainedCount=0,otherCount=0;foreach(Edge edge in node.OutEdges){
if(IsUpward(edge)){if(O2Tj[edge]){++constrainedCount;r2TO[edge.Source.Index]=r2TO[edge.Target.Index]=true;}else{++otherCount;}}}p2rL[node.Index]=node.Degree;D2Tr[
node.Index]=constrainedCount;N2To[node.Index]=otherCount;}}
/// <summary>
/// Keeps nodes with no open unconstrained out-edge and the smallest p2rL; for example, remaining
/// degrees 3, 1 and 1 keep the two nodes with 1.
/// </summary>
protected override void dNS8(List<Node>candidates,List<Node>result){result.Clear();int minimum=int.MaxValue;for(int i=0;i<candidates.Count;i++){Node node=candidates[i];int degree=p2rL[node.Index];
if(N2To[node.Index]<=0){if(degree<minimum){minimum=degree;result.Clear();}if(degree==minimum){result.Add(node);}}}}
public override void FNSP(List<Node>remaining,List<Node>candidates,List<Node>neighbors,YList<Node>order){Node node=C2rN?K2r7(candidates):candidates[0];int position=remaining.IndexOf
(node);if(position>=0){remaining.RemoveAt(position);}order.Add(node);d2TG[node.Index]=true;neighbors.Clear();foreach(Edge edge in node.Edges){Node
 neighbor=edge.Opposite(node);int index=neighbor.Index;if(!d2TG[index]){if(IsUnconstrainedUpwardOutEdge(neighbor,edge)){--N2To[index];if(IsReady(neighbor)){S2TD.Push(neighbor);W2TS=true;}}if(!r2TO[index]){neighbors.Add(neighbor);}}--p2rL[index];}}
YList<Edge>ShuffleEdges(ICursor<Edge>cursor){Edge[]edges=new YList<Edge>(cursor).ToArray();e2rY.HRJ<Edge>(edges);
return new YList<Edge>(edges);}
YList<Node>ShuffleNodes(ICursor<Node>cursor){Node[]nodes=new YList<Node>(cursor).ToArray();e2rY.HRJ<Node>(nodes);return new YList<Node>(nodes);}
bool IsReady(Node node){return r2TO[node.Index]&&o2TQ[node.Index]&&N2To[node.Index]==0;}
bool IsUnconstrainedUpwardOutEdge(Node node,Edge edge){return!O2Tj[edge]&&IsUpward(edge)&&edge.Source==node;}
bool IsUpward(Edge edge){return K2U2[edge]==1;}
public override void VNSM(YList<Node>order){order.Clear();ComputeOrder(order);}
}
}
