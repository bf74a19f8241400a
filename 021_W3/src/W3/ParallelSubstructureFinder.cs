/*
 * Finds degree-two nodes whose two neighbors form the same pair of end nodes and collects them
 * under a shared PathKey. Every collection that reaches the minimum size becomes a
 * StraightPathSubstructure or a ugoa substructure. CreateSubstructureParameters replaces the
 * preferred edge length data with a getter that prefers the caller's lengths and otherwise reads a
 * mapper the substructures fill. Restore puts the caller's data back, so it relies on
 * CreateSubstructureParameters having stored the graph first. Collections with the same ends but
 * different type tags are flagged as grouped before the substructures are built.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    /// Finds paths of degree-two nodes that connect the same pair of nodes
    /// and creates parallel substructures from them.
    internal class ParallelSubstructureFinder : SubstructureManager
    {
        /// <summary>
        /// Set by CreateSubstructureParameters and used by Restore to put the edge length data
        /// back.
        /// </summary>
        private LayoutGraph graph;
        /// <summary>
        /// Null when the graph had no preferred edge lengths; Restore then removes the key instead
        /// of reinstalling data.
        /// </summary>
        private IMapper<Edge, double?> oldPreferredEdgeLengths;
        /// <summary>
        /// Null when the graph has no directedness data; every edge then counts as undirected.
        /// </summary>
        private IMapper<Edge, double?> edgeDirectedness;

        internal ParallelSubstructureFinder(OrganicLayout layout,
            IMapper<Node, SubstructureBase> map)
            : base(layout, map)
        {
            minimumSize = layout.ParallelSubstructureSize;
        }

        /// Restore the old preferred edge lengths.
        public override void Restore()
        {
            // Reinstalls the caller's mapper in place of the combined getter.
            if (oldPreferredEdgeLengths != null)
            {
                graph.Context.AddItemData(OrganicLayout.PreferredEdgeLengthDataKey, oldPreferredEdgeLengths);
            }
            else
            {
                graph.Context.Remove(OrganicLayout.PreferredEdgeLengthDataKey);
            }

            base.Restore();
        }

        protected internal override object getSubstructureType(Node node)
        {
            //without type separation, all nodes get the same tag
            if (!algorithm.ParallelSubstructureTypeSeparation)
            {
                // With separation off, node types no longer split keys, so all degree-two nodes
                // between the same ends fall into one path.
                return SubstructureManager.DefaultType;
            }
            else
            {
                return base.getSubstructureType(node);
            }
        }

        internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph)
        {
            this.graph = graph;

            // Read before any path is built, because CreatePath consults it.
            edgeDirectedness = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);

            //backup the old preferred edge lengths
            oldPreferredEdgeLengths = graph.Context.GetItemData(
                OrganicLayout.PreferredEdgeLengthDataKey);

            //edge lengths set by the substructures; where an old preferred
            //edge length exists, it takes precedence
            var edgeLengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<double?>();
            // Both mappers are read when a length is requested, so lengths the substructures write
            // into edgeLengths later are still visible. Example: an edge with an old length of 50
            // yields 50; an edge whose old value is null yields the edgeLengths value.
            graph.Context.AddItemData(
                OrganicLayout.PreferredEdgeLengthDataKey,
                new DataGetter<Edge, double?>(edge =>
                    oldPreferredEdgeLengths != null && oldPreferredEdgeLengths[edge].HasValue
                        ? oldPreferredEdgeLengths[edge]
                        : edgeLengths[edge]),
                (DataSetter<Edge, double?>)null);

            //find parallel paths and create substructures
            var list = new List<SubstructureBase>();
            // Filled by FindParallelPaths with each accepted node's key.
            var nodeToPath = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, PathKey>();
            var paths = FindParallelPaths(graph, nodeToPath);
            var substructureStyle = algorithm.ParallelSubstructureStyle;
            for (int i = 0; i < paths.Length; i++)
            {
                var pathNodes = paths[i];
                // All nodes of one path share a key, so the first node's key gives the path's end
                // nodes.
                var path = nodeToPath[pathNodes.First];
                SubstructureBase substructure;
                // Paths with fewer than four nodes always get the straight-line form, whatever
                // style is configured.
                if (substructureStyle == ParallelSubstructureStyle.StraightLine ||
                    pathNodes.Count < 4)
                {
                    substructure = new StraightPathSubstructure(path.Start,
                        path.End,
                        pathNodes,
                        graph,
                        algorithm,
                        edgeLengths);
                }
                else
                {
                    bool radial = substructureStyle ==
                        ParallelSubstructureStyle.Radial;
                    // The grouped flag set in FindParallelPaths is passed on so the substructure
                    // knows other paths share its ends.
                    substructure = new ugoa(path.Start,
                        path.End,
                        pathNodes,
                        graph,
                        algorithm,
                        edgeLengths,
                        radial,
                        path.IsGrouped());
                }
                list.Add(substructure);
            }
            return list;
        }

        /// <summary>
        /// Returns null when the neighbors coincide, when the small-size rule excludes a neighbor,
        /// when exactly one of the two edges is directed, or when both edges are directed but both
        /// point into or both point out of the node.
        /// </summary>
        private PathKey CreatePath(Node node,
            Node other,
            Node another,
            HashSet<Node> taken)
        {
            //both neighbors are the same node
            if (other == another)
            {
                // Two edges to the same neighbor leave no distinct pair of end nodes.
                return null;
            }

            //for small substructure sizes, a neighbor of degree two that
            //already belongs to a path cannot be an end of another path
            if (minimumSize < 3 && taken != null &&
                (other.Degree == 2 && taken.Contains(other) ||
                another.Degree == 2 && taken.Contains(another)))
            {
                return null;
            }

            Edge edge0 = node.GetConnectingEdge(other);
            // A missing directedness value counts as 0, which means undirected.
            bool isDirected0 = edgeDirectedness != null && edgeDirectedness[edge0].GetValueOrDefault() != 0.0;
            Edge edge1 = node.GetConnectingEdge(another);
            bool isDirected1 = edgeDirectedness != null && edgeDirectedness[edge1].GetValueOrDefault() != 0.0;

            // The tag takes part in key equality, so type separation puts different node types
            // into different paths.
            object tag = getSubstructureType(node);

            //no directed edges: the path is undirected
            if (!isDirected0 && !isDirected1)
            {
                // Swapped is false here, so PathKey orders the ends by index. Then A-x-B and B-y-A
                // get equal keys.
                return new PathKey(other, another, tag, false);
            }

            //both edges directed: the path has to run through the node
            if (isDirected0 && isDirected1)
            {
                // Edge0 enters the node and edge1 leaves it, so the path runs from edge0's source
                // to edge1's target. Swapped is true, which keeps that order in the key.
                if (edge0.Target == node && edge1.Source == node)
                {
                    return new PathKey(edge0.Source, edge1.Target, tag, true);
                }
                if (edge0.Source == node && edge1.Target == node)
                {
                    // The mirrored case: edge1 enters and edge0 leaves, so the path runs from
                    // edge1's source to edge0's target.
                    return new PathKey(edge1.Source, edge0.Target, tag, true);
                }
            }

            //nothing found
            return null;
        }

        private YList<Node>[] FindParallelPaths(LayoutGraph graph,
            IMapper<Node, PathKey> nodeToPath)
        {
            // Used to skip group nodes and to require the node and both ends to share one parent.
            var grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);

            var potentialPaths = new YList<PathKey>();
            // Maps each path key to its nodes in discovery order.
            var paths = new Myk<PathKey, YList<Node>>();

            //for small substructure sizes, we need to be able
            //to look up nodes that already belong to a path
            HashSet<Node> taken = minimumSize < 3 ? new HashSet<Node>() : null;

            //find parallel paths
            foreach (var node in graph.Nodes)
            {
                // Nodes that the base manager does not allow in substructures are skipped first.
                if (!IsAllowedInSubstructure(node))
                {
                    continue;
                }

                //group nodes are not part of paths
                if (grouping.IsGroupNode(node))
                {
                    continue;
                }

                //only nodes with exactly two edges
                if (node.Degree != 2)
                {
                    continue;
                }

                //no self-loops on nodes in substructures
                if (node.FirstEdge.SelfLoop)
                {
                    // A node whose first edge is a self-loop is skipped.
                    continue;
                }

                // Degree is two and there is no self-loop on the first edge, so First and Last are
                // the node's two neighbors.
                var neighbors = new YList<Node>(node.GetNeighborCursor());
                var first = neighbors.First;
                var last = neighbors.Last;
                var parent = grouping.GetParent(node);
                var path = CreatePath(node, first, last, taken);
                // A key alone is not enough: the node and both ends must have the same parent, and
                // the node must share a cell with each end.
                if (path != null &&
                    parent == grouping.GetParent(first) &&
                    parent == grouping.GetParent(last) &&
                    AreInSameCell(node, first) && AreInSameCell(node, last))
                {
                    if (paths.ContainsKey(path))
                    {
                        paths[path].Add(node);
                    }
                    else
                    {
                        paths[path] = new YList<Node>(node);
                        // Each key enters potentialPaths once, when first seen, so the result
                        // order follows first discovery.
                        potentialPaths.Add(path);
                    }
                    nodeToPath[node] = path;

                    if (taken != null)
                    {
                        // Only nodes accepted into a path are recorded, and CreatePath checks this
                        // set for degree-two neighbors of later nodes.
                        taken.Add(node);
                    }
                }
            }

            //apply minimum size
            for (var cell = potentialPaths.FirstCell; cell != null; cell = cell.Next)
            {
                // Example: with minimum size 3, a key that collected only two nodes is dropped
                // here.
                if (paths[cell.Info].Count < minimumSize)
                {
                    potentialPaths.RemoveCell(cell);
                }
            }

            //mark paths that connect the same end nodes but have different tags
            var result = new YList<Node>[potentialPaths.Count];
            var j = 0;
            var grouped = new Myk<PathKey, List<PathKey>>();
            bool hasGroupedEntries = false;
            foreach (var path in potentialPaths)
            {
                // Replacing the tag with DefaultType makes keys that differ only in tag land in
                // one bucket.
                var pathWithoutTag = new PathKey(path.Start, path.End, SubstructureManager.DefaultType, path.Swapped);
                if (grouped.ContainsKey(pathWithoutTag))
                {
                    grouped[pathWithoutTag].Add(path);
                    hasGroupedEntries = true;
                }
                else
                {
                    var pathList = new List<PathKey> { path };
                    grouped[pathWithoutTag] = pathList;
                }

                // Result entries correspond to potentialPaths entries in order.
                result[j++] = paths[path];
            }

            if (hasGroupedEntries)
            {
                foreach (var key in grouped.Keys)
                {
                    var keyList = grouped[key];
                    if (keyList.Count > 1)
                    {
                        foreach (var value in keyList)
                        {
                            // Every key in a bucket holding more than one key is flagged.
                            // CreateSubstructureParameters reads this through IsGrouped.
                            value.SetGrouped(true);
                        }
                    }
                }
            }
            return result;
        }

        //path between start and end node
        private sealed class PathKey
        {
            /// <summary>
            /// For undirected paths this is the end with the lower index. For directed paths it is
            /// where the path begins.
            /// </summary>
            internal readonly Node Start;
            internal readonly Node End;
            internal readonly bool Swapped;
            private readonly object tag;
            /// <summary>
            /// The grouped flag is left out of Equals and GetHashCode, so setting it does not
            /// change dictionary lookups.
            /// </summary>
            private bool grouped;

            internal PathKey(Node start, Node end, object tag, bool swapped)
            {
                // Undirected keys are put into index order so that either argument order gives the
                // same key. Example: start index 7 and end index 3, not swapped, give Start 3 and
                // End 7. Directed keys keep the given order.
                bool keepOrder = swapped || start.Index < end.Index;
                Start = keepOrder ? start : end;
                End = keepOrder ? end : start;
                this.tag = tag;
                Swapped = swapped;
            }

            internal bool IsGrouped()
            {
                return grouped;
            }

            internal void SetGrouped(bool value)
            {
                this.grouped = value;
            }

            public override bool Equals(object obj)
            {
                if (this == obj) return true;
                if (obj == null || GetType() != obj.GetType()) return false;
                PathKey path = (PathKey)obj;
                // Two keys are equal only with the same direction flag, the same ends in the same
                // order, and equal tags.
                if (Swapped != path.Swapped) return false;
                if (!Start.Equals(path.Start)) return false;
                if (!End.Equals(path.End)) return false;
                if (!tag.Equals(path.tag)) return false;
                return true;
            }

            public override int GetHashCode()
            {
                // Combines exactly the fields that Equals compares, keeping hash codes consistent
                // with equality.
                return System.HashCode.Combine(Start, End, tag, Swapped);
            }
        }
    }
}
