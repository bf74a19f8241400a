/*
 * Collapses each bundle of parallel edges between two nodes into one surviving edge and removes
 * the others from the graph, listing them on the survivor. Call q2TX first, then read k2T5 and
 * j2TN, and call o2Ty last.
 */
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace W3{
internal sealed class ParallelEdgeMerger{
readonly IMapper<Edge,int>directions;readonly IMapper<Edge,bool>upwardFlags;readonly YList<Edge>removedEdges;readonly IMapper<Edge,YList<Edge>>mergedEdges;readonly
 LayoutGraph graph;
public ParallelEdgeMerger(LayoutGraph graph,IMapper<Edge,int>directions,IMapper<Edge,bool>upwardFlags){this.graph=graph;this.directions=directions;this.upwardFlags=upwardFlags;removedEdges=new YList<Edge>();mergedEdges=this.graph.CreateEdgeDataMap<YList<Edge>>();}
public void q2TX(){
IMapper<Node,Edge>edgeToNeighbor=graph.CreateNodeDataMap<Edge>();foreach(Node node in graph.Nodes){foreach(Edge edge in node.Edges){
Node neighbor=edge.Opposite(node);Edge kept=edgeToNeighbor[neighbor];if(kept!=edge){if(kept==null){edgeToNeighbor[neighbor]=edge;}else{if(mergedEdges[kept]==null){mergedEdges[kept]=new YList<Edge>();}
// The survivor is swapped when the newcomer is upward (direction 1) and the survivor is not, or
// when the newcomer is flagged and the survivor is not. The list then moves to the newcomer, and
// the old survivor is the one removed.
if((!IsUpward(kept))&&IsUpward(edge)||!upwardFlags[kept]&&upwardFlags[edge]){YList<Edge>merged=mergedEdges[kept];edgeToNeighbor[neighbor]=edge;mergedEdges[edge]=merged;mergedEdges[kept]=null;merged.Add(kept);removedEdges.Push(kept);graph.Remove(kept);}
else{mergedEdges[kept].Add(edge);removedEdges.Push(edge);graph.Remove(edge);}}}}foreach(Edge edge in node.Edges){Node neighbor=edge.Opposite(node);edgeToNeighbor[neighbor]=null;}}graph.DisposeDataMap<Edge>(edgeToNeighbor);}
/// <summary>
/// Counts the survivor plus the edges it absorbed: two removed parallels give 3, and none gives 1.
/// </summary>
public int k2T5(Edge edge){int count=1;if(mergedEdges[edge]!=null){count+=mergedEdges[edge].Count;}return count;}
public void o2Ty(){graph.DisposeDataMap<YList<Edge>>(mergedEdges);}
public void j2TN(PlanarizationInfo layoutData,YList<Edge>otherEdges,YList<Edge>upwardEdges){foreach(Edge edge in removedEdges){if(IsUpward(edge)){upwardEdges.Add(edge);}else{otherEdges.Add(edge);}}}
bool IsUpward(Edge edge){return directions[edge]==1;}
}
}
