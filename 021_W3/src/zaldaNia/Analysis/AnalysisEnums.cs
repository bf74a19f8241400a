using System;
namespace zaldaNia.Analysis
{
    /// <summary>
    /// The linkage strategy used by the <see cref="T:zaldaNia.Analysis.HierarchicalClustering" /> algorithm.
    /// The linkage strategy is relevant for determining the distance of two clusters while
    /// clustering the nodes.
    /// </summary>
    /// <see cref="T:zaldaNia.Analysis.HierarchicalClustering" />
    /// <see cref="T:zaldaNia.Analysis.ClusterNode" />
    public enum HierarchicalClusteringLinkage : sbyte
    {
        /// <summary>
        /// The single-linkage strategy takes the minimum distance between
        /// two nodes each from a different cluster as linkage distance
        /// between the two clusters.
        /// </summary>
        Single,
        /// <summary>
        /// The complete-linkage strategy takes the maximum distance between
        /// two nodes each from a different cluster as linkage distance
        /// between the two clusters.
        /// </summary>
        Complete,
        /// <summary>
        /// The average linkage strategy takes the average distance of all pairs
        /// of nodes between the two clusters.
        /// </summary>
        Average,
    }
    /// <summary>
    /// Specifies which type of graph items should be considered by
    /// the <see cref="T:zaldaNia.Analysis.GraphIntersection" /> algorithm.
    /// </summary>
    [Flags]
    public enum IntersectionItemTypes
    {
        /// <summary>
        /// Consider nodes only.
        /// </summary>
        Node = 1,
        /// <summary>
        /// Consider edges only.
        /// </summary>
        Edge = 2,
        /// <summary>
        /// Consider only node labels.
        /// </summary>
        NodeLabel = 4,
        /// <summary>
        /// Consider only edge labels.
        /// </summary>
        EdgeLabel = 8,
        /// <summary>
        /// Consider node and edge labels.
        /// </summary>
        Label = NodeLabel | EdgeLabel,
        /// <summary>
        /// Considers all of the graph items.
        /// </summary>
        All = Label | Edge | Node,
    }
    /// <summary>
    /// The distance calculation mode used by the <see cref="T:zaldaNia.Analysis.KMeansClustering" /> algorithm.
    /// </summary>
    public enum KMeansDistanceMetric : sbyte
    {
        /// <summary>
        /// The distance is measured as direct distance (a.k.a. Euclidean distance).
        /// </summary>
        Euclidean,
        /// <summary>
        /// The distance is measured as the sum of the differences of the coordinates of two points (a.k.a. L<sub><b>1</b></sub>-norm or Manhattan-distance).
        /// </summary>
        Manhattan,
        /// <summary>
        /// The distance is measured as the maximum of the differences of the coordinates of two points (a.k.a. L<sub><b>∞</b></sub>-norm or Chebychev-distance).
        /// </summary>
        Chebychev,
    }
    /// <summary>
    /// This enumeration describes the scheme used to determine which nodes should be considered when aggregating
    /// a node's incoming edges.
    /// </summary>
    public enum NodeAggregationPolicy : sbyte
    {
        /// <summary>
        /// Indicates that the automatic node aggregation scheme is determined by the
        /// structure of the graph.
        /// </summary>
        /// <seealso cref="M:zaldaNia.Analysis.EdgePathAggregation.GetNodeAggregationInfo(zaldaNia.Layout.Graph.LayoutGraph)" />
        Structural,
        /// <summary>
        /// Indicates that the automatic node aggregation scheme is determined by the
        /// geometry of the graph.
        /// </summary>
        /// <seealso cref="M:zaldaNia.Analysis.EdgePathAggregation.GetNodeAggregationInfo(zaldaNia.Layout.Graph.LayoutGraph)" />
        Geometric,
    }
    /// <summary>
    /// A classification of node types which is meant to provide an alternative description of the node's position in the
    /// sub component tree it is part of.
    /// <para>
    /// The sub component tree of a node consists of the nodes that are <i>connected via directed paths from the node</i>
    /// and also the directed paths themselves. Thus, restricted to the sub tree it is exactly a tree with the root
    /// being the node being analyzed.
    /// </para>
    /// <para>
    /// This means, source nodes do not have predecessors in this sub tree and leaf nodes
    /// have no successors. In addition, root nodes do not have a predecessor in the entire component. Obviously, except
    /// for the node being analyzed itself, however.
    /// </para>
    /// <para>
    /// Furthermore, it is obvious that any node that is not in a general sense a <i>leaf</i> node necessarily belongs to at
    /// least one directed path from a leaf node.
    /// </para>
    /// <para>
    /// The below illustration shows the classification for an exemplary tree where node <i>N</i> is being analyzed. Leaf
    /// nodes have a dark color, root nodes a grey color and source nodes are marked with a diagonal stripe pattern.
    /// </para>
    /// <para>
    /// <img src="NodeTypePolicy.png" align="center" alt="Illustration of node type policy" />
    /// </para>
    /// </summary>
    /// <seealso cref="M:zaldaNia.Analysis.EdgePathAggregation.GetNodeAggregationInfo(zaldaNia.Layout.Graph.LayoutGraph)" />
    /// <seealso cref="P:zaldaNia.Analysis.NodeAggregationInfo.DominatingNodes" />
    public enum NodeTypePolicy : sbyte
    {
        /// <summary>
        /// Indicates that nodes should be considered without any respect to the node type discussed above.
        /// </summary>
        Ignore,
        /// <summary>
        /// Indicates that incoming edges should only be aggregated for root nodes in the node's component.
        /// For all other nodes, the bundle of incoming edges is empty.
        /// </summary>
        SeparateAtRoot,
        /// <summary>
        /// Indicates that incoming edges should only be aggregated for leaf nodes in the node's sub tree.
        /// For all other nodes, the bundle of incoming edges is empty.
        /// </summary>
        SeparateAtLeaves,
    }
    /// <summary>
    /// Specifies which type of edges are considered when examining adjacent paths.
    /// </summary>
    /// <seealso cref="M:zaldaNia.Analysis.NodeDiscovery.GetAdjacentPath" />
    /// <seealso cref="M:zaldaNia.Analysis.NodeDiscovery.GetAllAdjacentPaths" />
    public enum TraversalDirection
    {
        /// <summary>
        /// Restricts the traversal to the incoming edges of the nodes.
        /// </summary>
        Predecessor,
        /// <summary>
        /// Restricts the traversal to the outgoing edges of the nodes.
        /// </summary>
        Successor,
        /// <summary>
        /// Considers both outgoing and incoming edges.
        /// </summary>
        Both,
        /// <summary>
        /// Indicates that path computation ignores the orientation of the edges.
        /// </summary>
        Undirected,
    }
}
