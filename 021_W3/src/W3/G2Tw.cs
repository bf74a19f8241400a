/*
 * Returns nodes in reverse depth-first finishing order. It follows only the edges the filter
 * accepts, or all edges when the filter is null. Searches start only at nodes with no accepted
 * in-edges, so nodes reachable from no such start are left out. A node is re-pushed on its first
 * pop and prepended to the result on its second, so on an acyclic graph each node comes before its
 * successors.
 */
using zaldaNia.Utils;using zaldaNia.Layout.Graph;namespace W3{internal sealed
 class G2Tw{
static readonly object Unvisited=null;static readonly object InProgress=new object();static readonly object Finished=new object();
public static YList<Node>b2TJ(LayoutGraph graph,IMapper<Edge,bool>edgeFilter){YList<Node>stack=new YList<Node>();YList<Node>result=new YList<Node>();IMapper<Node,object>state
=graph.CreateNodeDataMap<object>();foreach(Node node in graph.Nodes){int inDegree=0;if(edgeFilter!=null){foreach(
Edge edge in node.InEdges){if(edgeFilter[edge]){++inDegree;}}}else{inDegree=node.InDegree;}if(inDegree==0){stack.Push(node);while(stack.Count!=0){Node current=stack.Pop();if(state[current]==InProgress){state[current]=Finished;result.AddFirst(current);}else if(state[current]==
Unvisited){state[current]=InProgress;stack.Push(current);foreach(Edge edge in current.OutEdges){if(edgeFilter==null||edgeFilter[edge]){Node
 target=edge.Target;if(state[target]==Unvisited){stack.Push(target);}}}}}}}graph.DisposeDataMap<object>(state);return result;}
}
}
