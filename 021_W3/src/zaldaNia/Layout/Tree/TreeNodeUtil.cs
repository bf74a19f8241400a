/*
 * Static tree helpers: collecting the nodes reachable from a root via out-edges, finding the first
 * flagged node, and ordering edges by target center x.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree {
internal sealed class TreeNodeUtil {
private TreeNodeUtil() {
}

internal static Comparison<Edge> TargetCenterXComparison {
get { return targetCenterXComparison; }
}


internal static YList<Node> CollectSubtree ( Node root ){
YList<Node> stack = new YList<Node> ( root );

YList<Node> result = new YList<Node>(  );
while ( stack . Count != 0 ) {
Node node = stack . Pop (  );
result . Push ( node );
foreach (Edge edge in node . OutEdges) {
stack . Push ( edge . Target );
}
}


return result;
}


internal static Node FindMarkedNode ( LayoutGraph graph, NodeDataKey<bool> key )
{
IMapper<Node, bool> marks = graph . Context . GetItemData < bool > ( key );
if ( marks != null ){
foreach (Node node in graph . Nodes) {
if ( marks [ node ]) {
return node;
}
}
}


return null;
}

/// <summary>
/// Scales the center-x difference by 100 and truncates, so gaps under 0.01 compare equal: 10.004
/// versus 10.0 gives 0.4, cast to 0.
/// </summary>
private static readonly Comparison<Edge> targetCenterXComparison = (edge1, edge2) =>
{
Node node0 = edge1.Target;
Node node1 = edge2.Target;
return (int) ( 100.0 * ( node0 . Layout.CenterX - node1 . Layout.CenterX ) );
};
}
}
