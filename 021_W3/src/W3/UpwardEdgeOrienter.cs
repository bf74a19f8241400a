/*
 * Orients a planarized graph upward. Nodes are ranked with HeaviestPathFinder, undirected edges
 * point from the lower rank to the higher one, and consecutive nodes may be joined so that extra
 * sources and sinks vanish. Each node's edges are then sorted into an embedding before faces are
 * computed. cNit drives every step, and the direction store from vNSK must be set first. Direction
 * 1 means source to target, 2 means the reverse, and 0 means undirected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace W3{
class UpwardEdgeOrienter:TwoPageBookPlanarizer,O2ww,IEdgeRemovalPlanarizer{
F2Tn edgeDirections;
readonly YList<Edge>addedEdges;
YList<Edge>orientedEdges;
IMapper<Edge,int>directionMap;
/// <summary>
/// Marks constrained edges and defaults to none. cNit hands it to the node order and to GetWeight.
/// </summary>
protected IMapper<Edge,bool>a2TW;
bool singleSourceAndSink;
bool orientUndirected;
readonly bool checkTerminals=true;
/// <summary>
/// Both options start enabled, and the constrained order shares the default mapper; cNit rewires it
/// in case JNS9 replaced it.
/// </summary>
public UpwardEdgeOrienter(){
edgeDirections=null;a2TW=null;addedEdges=new YList<Edge>();i2JF(true);d2Js(true);a2TW=Mappers.FromConstant<Edge,
bool>(false);g2MM=new UpwardConstrainedNodeOrder();((UpwardConstrainedNodeOrder)g2MM).e2T8(a2TW);
}
[SpecialName]public bool j2Jp(){
return singleSourceAndSink;
}
[SpecialName]public void i2JF(bool value){
singleSourceAndSink=value;
}
[SpecialName]public bool L2JZ(){
return orientUndirected;
}
[SpecialName]public void d2Js(bool value){
orientUndirected=value;
}
[SpecialName]public YList<Edge>vNSb(){
if(S2MR){
return addedEdges;
}
throw new Exception("Invalid Execution Order: call '"+"assignUpward"+"' first!");
}
[SpecialName]public override Node rNiz(){
if(S2MR){
return M2MO;
}
throw new Exception("Invalid Execution Order: call '"+"assignUpward"+"' first!");
}
[SpecialName]public override Node TNSd(){
if(S2MR){
return L2Mr;
}
throw new Exception("Invalid Execution Order: call '"+"assignUpward"+"' first!");
}
/// <summary>
/// Stays null unless OrientUndirectedEdges ran, so it is null after d2Js(false) or when the graph
/// is empty.
/// </summary>
[SpecialName]public ILinkedItemEnumerable<Edge>nNSa(){
return orientedEdges;
}
[SpecialName]public void vNSK(F2Tn value){
edgeDirections=value;
}
[SpecialName]public void JNS9(IMapper<Edge,bool>value){
a2TW=value;
}
public override void cNit(PlanarizationInfo layoutData){
I2Ml=layoutData;C2Mu=layoutData.GetGraph();
// An empty graph only gets an empty q2MP and is marked done; no ranks, embedding or faces are
// produced.
if(C2Mu.Nodes.Count==0||C2Mu.Edges.Count==0){q2MP=new YList<Edge>();S2MR=true;return;}
directionMap=Mappers.FromDelegate<Edge,int>(GetDirection,null);g2MM.DNSe(C2Mu);((UpwardConstrainedNodeOrder)g2MM).p2vz(directionMap);g2MM.E2rX(E2Mm());((UpwardConstrainedNodeOrder)g2MM).e2T8(a2TW);
int[]ranks=new int[C2Mu.Nodes.Count];
IMapper<Edge,int>weights=Mappers.FromDelegate<Edge,int>(GetWeight,null);HeaviestPathFinder ranking=new HeaviestPathFinder(C2Mu,weights);YList<Node>order=E2M7(ranks,ranking);
ranking.I287(order,ranks);q2MP=ranking.j283();
IMapper<Node,Edge>predecessorEdges=C2Mu.CreateNodeDataMap<Edge>();IMapper<Node,Edge>successorEdges=C2Mu.CreateNodeDataMap<Edge>();
// Undirected edges must be oriented before tNSW, which takes the first incoming and outgoing edges
// only from directions 1 and 2. Added connections enter predecessorEdges and successorEdges, so
// tNSW places them.
R2MX(predecessorEdges,successorEdges,order);if(L2JZ()){OrientUndirectedEdges(ranks);}if(j2Jp()){ConnectConsecutiveNodes(predecessorEdges,successorEdges,order,ranks);}
YList<Edge>leadingEdges=new YList<Edge>((IEnumerable<Edge>)ranking.z28y());
YList<Edge>trailingEdges=new YList<Edge>((IEnumerable<Edge>)ranking.P28m());
tNSW(leadingEdges,trailingEdges,predecessorEdges,successorEdges,ranks);
C2Mu.DisposeDataMap<Edge>(predecessorEdges);C2Mu.DisposeDataMap<Edge>(successorEdges);
layoutData.CalculateFaces();layoutData.SetOuterFace(layoutData.GetFace(Y2Mx));if(j2Jp()){z2Jt(ranks);}S2MR=true;}
protected override void lNS2(){
// Iterates over a snapshot list, so only edges present before the loop get a copy; each copy takes
// the mirrored direction, with 1 and 2 swapped and 0 kept.
foreach(Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(C2Mu.Edges)){Edge copy=I2Ml.CreateReverseEdge(edge);switch(edgeDirections.GetDirection(edge)){
case 1:edgeDirections.SetDirection(copy,2);break;case 2:edgeDirections.SetDirection(copy,1);break;case 0:edgeDirections.SetDirection(copy,0);break;}}}
/// <summary>
/// Orders each node's edges as predecessor edge, then the sorted leading edges, then the successor
/// edge, then the sorted trailing edges. It sorts the node's out-edges to match, and lNS2 runs
/// first so every edge has a copy leaving each end.
/// </summary>
protected override void tNSW(YList<Edge>leadingEdges,YList<Edge>trailingEdges,IMapper<Node,Edge>predecessorEdges,IMapper<Node,Edge>successorEdges,int[]ranks){
YList<Edge>leading;YList<Edge>trailing;Edge edge;
IMapper<Node,YList<Edge>>leadingByNode=C2Mu.CreateNodeDataMap<YList<Edge>>();IMapper<Node,YList<Edge>>trailingByNode=C2Mu.CreateNodeDataMap<YList<Edge>>();
I2M5(leadingEdges,leadingByNode);I2M5(trailingEdges,trailingByNode);lNS2();
foreach(Node node in C2Mu.Nodes){
YList<Edge>order=new YList<Edge>();Edge inEdge=null;Edge outEdge=null;bool inEdgeFixed=false;
leading=leadingByNode[node];if(leading!=null){H2MN(ranks,leading,node);}
trailing=trailingByNode[node];if(trailing!=null){n2My(ranks,trailing,node);}
edge=predecessorEdges[node];
if(edge!=null){
// Edges the node does not own as source are added as their counterpart from GetReverse, so the order
// only holds the node's outgoing side.
if(edge.Source==node){order.Add(edge);}else{order.Add(I2Ml.GetReverse(edge));}
if(directionMap[edge]==1){inEdge=edge;}else if(directionMap[edge]==2){inEdge=I2Ml.GetReverse(edge);}
}
if(leading!=null){
foreach(Edge current in leading){
edge=current;
if(edge.Source==node){order.Add(edge);}else{order.Add(I2Ml.GetReverse(edge));}
// Y2Mx becomes the first edge added at node B2M8 after its predecessor edge; cNit later takes the
// outer face from it.
if(node==B2M8&&Y2Mx==null){Y2Mx=order.Last;}
if(directionMap[edge]==1){
if(node==edge.Target&&inEdge==null){inEdge=edge;}
if(node==edge.Source&&outEdge==null){outEdge=edge;}
}else if(directionMap[edge]==2){
if(node==edge.Source&&inEdge==null){inEdge=I2Ml.GetReverse(edge);}
if(node==edge.Target&&outEdge==null){outEdge=I2Ml.GetReverse(edge);}
}
}
}
edge=successorEdges[node];
if(edge!=null){
if(edge.Source==node){order.Add(edge);if(directionMap[edge]==1&&outEdge==null){outEdge=edge;}}
else{order.Add(I2Ml.GetReverse(edge));if(directionMap[edge]==2&&outEdge==null){outEdge=I2Ml.GetReverse(edge);}}
if(node==B2M8&&Y2Mx==null){Y2Mx=order.Last;}
}
if(trailing!=null){
foreach(Edge current in trailing){
edge=current;
if(edge.Source==node){order.Add(edge);}else{order.Add(I2Ml.GetReverse(edge));}
if(node==B2M8&&Y2Mx==null){Y2Mx=order.Last;}
if(directionMap[edge]==1){
if(outEdge==null&&node==edge.Source){outEdge=edge;}
// Unlike with leading edges, the first trailing edge into the node overrides an earlier inEdge,
// and inEdgeFixed allows this only once.
if(node==edge.Target&&!inEdgeFixed){inEdge=edge;inEdgeFixed=true;}
}else if(directionMap[edge]==2){
if(outEdge==null&&node==edge.Target){outEdge=I2Ml.GetReverse(edge);}
if(node==edge.Source&&!inEdgeFixed){inEdge=I2Ml.GetReverse(edge);inEdgeFixed=true;}
}
}
}
edgeDirections.SetFirstIncoming(node,inEdge==null?null:I2Ml.GetReverse(inEdge));edgeDirections.SetFirstOutgoing(node,outEdge);
node.SortOutEdges(delegate(Edge e1,Edge e2){return IEnumerableExtensions.Compare(order.IndexOf(e1),order.IndexOf(e2));});
}
C2Mu.DisposeDataMap<YList<Edge>>(leadingByNode);C2Mu.DisposeDataMap<YList<Edge>>(trailingByNode);}
/// <summary>
/// Walks the node order and joins consecutive nodes that have no predecessor edge with a new edge
/// previous→node of direction 1. It does so when the previous node has no higher-ranked neighbour
/// or the next node has no lower-ranked one.
/// </summary>
void ConnectConsecutiveNodes(IMapper<Node,Edge>predecessorEdges,IMapper<Node,Edge>successorEdges,YList<Node>order,int[]ranks){
bool[]noIncoming=new bool[C2Mu.Nodes.Count];bool[]noOutgoing=new bool[C2Mu.Nodes.Count];Node previous;
for(int i=0;i<C2Mu.Nodes.Count;i++){noIncoming[i]=noOutgoing[i]=true;}
if(checkTerminals){foreach(Edge edge in C2Mu.Edges){if(ranks[edge.Source.Index]<ranks[edge.Target.Index]){noIncoming[edge.Target.Index]=false;noOutgoing[edge.Source.Index]=false;}
else{noIncoming[edge.Source.Index]=false;noOutgoing[edge.Target.Index]=false;}}}
previous=order.First;
// For example, take order a, b, c with ranks 1, 2, 3, a single edge a–c and no predecessor edges.
// Node b lacks a lower-ranked neighbour, so a→b is added, and b lacks a higher-ranked one, so b→c
// is added.
foreach(Node node in order.Skip(1)){if(predecessorEdges[node]==null){if(noOutgoing[previous.Index]||noIncoming[node.Index]){
Edge connection=C2Mu.CreateEdge(previous,node,null,RelativePosition.After,null,RelativePosition.After);I2Ml.MarkOriginal(connection);predecessorEdges[node]=connection;successorEdges[previous]=connection;
edgeDirections.SetDirection(connection,1);addedEdges.Add(connection);}}previous=node;}}
/// <summary>
/// Throws unless every node without in-edges has rank 1 and every node without out-edges has the
/// node count as its rank; a single node passes.
/// </summary>
public void z2Jt(int[]ranks){int nodeCount=C2Mu.Nodes.Count;
ILinkedItemEnumerable<Node>nodes=C2Mu.Nodes;if(nodes.Count==1){return;}
foreach(Node node in nodes){
if(ranks[node.Index]!=1&&node.InDegree==0){throw new Exception("Node "+node+" is an invalid source!");}
if(ranks[node.Index]!=nodeCount&&node.OutDegree==0){throw new Exception("Node "+node+" is an invalid sink!");}}}
/// <summary>
/// Edges of direction 0 are recorded for nNSa and pointed toward the higher rank, with equal ranks
/// set to 2.
/// </summary>
void OrientUndirectedEdges(int[]ranks){orientedEdges=new YList<Edge>();foreach(Edge edge in C2Mu.Edges){if(edgeDirections.GetDirection(edge)==0){orientedEdges.Add(edge);
if(ranks[edge.Source.Index]<ranks[edge.Target.Index]){edgeDirections.SetDirection(edge,1);}else{edgeDirections.SetDirection(edge,2);}}}}
int GetDirection(Edge edge){return edgeDirections.GetDirection(edge);}
/// <summary>
/// Changes only the secondary weight 1: constrained edges get 1000 and the rest keep 1, while any
/// other weight passes through unchanged.
/// </summary>
int GetWeight(Edge edge){int weight=I2Ml.GetSecondaryWeight(edge);if(weight==1){
return a2TW[edge]?1000:1;}return weight;}
}
}
