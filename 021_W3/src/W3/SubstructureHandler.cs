/*
 * Coordinates the substructure managers of an organic layout around the main run. The constructor
 * adds one manager per substructure option that is not at its default, and all of them share one
 * node-to-substructure mapper. Prepare pushes a context layer, resets edge paths, and copies the
 * grouping when the graph has a layout grid. It also reverses edges with negative directedness and
 * remaps directedness and group-id data before initialising the managers. The later phases run the
 * managers in reverse order. Restore lays the substructures out in forward order, restores them in
 * reverse, pops the layer and turns the reversed edges back.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class SubstructureHandler
    {
        /// <summary>
        /// The order of addition (group, cycle, tree, star, chain, parallel) matters, because the
        /// later phases walk this list forwards or backwards.
        /// </summary>
        private readonly List<SubstructureManager> handlers;
        /// <summary>
        /// Filled in Prepare and emptied in Restore after each edge has been reversed back.
        /// </summary>
        private readonly YList<Edge> reversedEdges;
        /// <summary>
        /// The same instance is given to every manager; Restore sets it to null, after which
        /// IsInSubstructure always returns false.
        /// </summary>
        private IMapper<Node, SubstructureBase> nodeToSubstructure;
        /// <summary>
        /// Non-null only between a Prepare on a graph with a layout grid and the next Restore.
        /// </summary>
        private LayoutGraphGrouping grouping;

        public SubstructureHandler(OrganicLayout layout)
        {
            this.handlers = this.CreateHandlers(layout);
            this.reversedEdges = new YList<Edge>();
        }

        private List<SubstructureManager> CreateHandlers(OrganicLayout layout)
        {
            List<SubstructureManager> result = new List<SubstructureManager>();
            // Created before any manager, so each manager receives the same mapper.
            this.nodeToSubstructure = zaldaNia.Utils.Mappers.CreateMapper<Node, SubstructureBase>();
            if (layout.GroupSubstructureScope != default)
            {
                result.Add(new GroupManager(layout, this.nodeToSubstructure));
            }
            if (layout.CycleSubstructureStyle != default)
            {
                result.Add(new CycleManager(layout, this.nodeToSubstructure));
            }
            if (layout.TreeSubstructureStyle != default)
            {
                result.Add(new TreeSubstructureHandler(layout, this.nodeToSubstructure));
            }
            if (layout.StarSubstructureStyle != default)
            {
                result.Add(new StarManager(layout, this.nodeToSubstructure));
            }
            if (layout.ChainSubstructureStyle != default)
            {
                result.Add(new ChainManager(layout, this.nodeToSubstructure));
            }
            if (layout.ParallelSubstructureStyle != default)
            {
                result.Add(new ParallelSubstructureFinder(layout, this.nodeToSubstructure));
            }
            return result;
        }

        internal List<SubstructureManager> GetHandlers()
        {
            return this.handlers;
        }

        public bool HasHandlers()
        {
            return !CollectionOps.IsNullOrEmpty<SubstructureManager>(this.handlers);
        }

        public void Prepare(LayoutGraph graph)
        {
            if (!HasHandlers())
            {
                return;
            }
            // Paired with PopLayer in Restore; every context data change below is made after this
            // push.
            graph.Context.PushLayer(null);
            graph.Context.bXmP<object>(LayoutKeys.NodeTypeDataKey, false);
            OrganicScopeData data = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);
            // A full layout resets every edge path; otherwise only edges with at least one end
            // that is both laid out and core are reset.
            if (data.IsFullLayout)
            {
                foreach (Edge edge in graph.Edges)
                {
                    edge.ResetPath(true);
                }
            }
            else
            {
                foreach (Edge edge in graph.Edges)
                {
                    if (IsAffected(data, edge.Source) || IsAffected(data, edge.Target))
                    {
                        edge.ResetPath(true);
                    }
                }
            }
            if (GraphPathHelpers.HasLayoutGrid(graph))
            {
                // Kept so that Restore can call Restore on the copied grouping.
                grouping = LayoutGraphGrouping.CopyGrouping(graph);
            }
            IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            if (directedness != null)
            {
                IMapper<Edge, bool> reversed = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
                foreach (Edge edge in graph.Edges)
                {
                    // With a null value the comparison is false, so edges without a directedness
                    // value are never reversed.
                    if (directedness[edge] < 0)
                    {
                        graph.ReverseEdge(edge);
                        reversedEdges.Add(edge);
                        reversed[edge] = true;
                    }
                }
                // After reversal, directedness is reported as 0 for 0 or null and as 1 otherwise.
                // Example: -1 becomes a reversed edge reported as 1, 0.5 becomes 1, and null
                // becomes 0.
                graph.Context.MapItemData<double?>(LayoutKeys.EdgeDirectednessDataKey, new DataGetter<Edge, double?>(edge => directedness[edge].GetValueOrDefault() == 0 ? 0 : 1));
                if (reversedEdges.Count != 0)
                {
                    // For reversed edges the source and target group ids are swapped, so each id
                    // stays with the same node after the ends trade places.
                    IMapper<Edge, object> sourceGroupIds = graph.Context.GetItemData<object>(OrganicLayout.SubstructureSourceGroupIdDataKey);
                    IMapper<Edge, object> targetGroupIds = graph.Context.GetItemData<object>(OrganicLayout.SubstructureTargetGroupIdDataKey);
                    if (sourceGroupIds != null || targetGroupIds != null)
                    {
                        graph.Context.MapItemData<object>(OrganicLayout.SubstructureSourceGroupIdDataKey, new DataGetter<Edge, object>(edge =>
                        {
                            if (!reversed[edge])
                            {
                                // The null-conditional yields null when only one of the two id
                                // mappers exists.
                                return sourceGroupIds?[edge];
                            }
                            return targetGroupIds?[edge];
                        }));
                        graph.Context.MapItemData<object>(OrganicLayout.SubstructureTargetGroupIdDataKey, new DataGetter<Edge, object>(edge =>
                        {
                            if (!reversed[edge])
                            {
                                return targetGroupIds?[edge];
                            }
                            return sourceGroupIds?[edge];
                        }));
                    }
                }
            }
            foreach (SubstructureManager handler in this.handlers)
            {
                // Managers are initialised only after all data has been remapped, so they see the
                // reversed edges and the new values.
                handler.Init(graph);
            }
        }

        private static bool IsAffected(OrganicScopeData data, Node node)
        {
            return data.IsLaidOut(node) && data.IsCore(node);
        }

        /// <summary>
        /// True as soon as any manager holds a StraightPathSubstructure; false when there are no
        /// managers.
        /// </summary>
        public bool ContainsIginSubstructure()
        {
            for (int i = 0; i < this.handlers.Count; i++)
            {
                IList<SubstructureBase> substructures = this.handlers[i].substructures;
                for (int j = 0; j < substructures.Count; j++)
                {
                    if (substructures[j] is StraightPathSubstructure)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void ProcessSubstructures()
        {
            if (!HasHandlers())
            {
                return;
            }
            // Runs from the last added manager to the first, so the parallel manager runs before
            // the group manager.
            for (int i = this.handlers.Count - 1; i >= 0; i--)
            {
                this.handlers[i].PrepareSubstructures();
            }
        }

        public void ProcessMarkedNodes(IMapper<Node, bool> marks)
        {
            if (!HasHandlers())
            {
                return;
            }
            for (int i = this.handlers.Count - 1; i >= 0; i--)
            {
                this.handlers[i].UpdateSubstructureNodes(marks);
            }
        }

        public void FinishSubstructures()
        {
            if (!HasHandlers())
            {
                return;
            }
            for (int i = this.handlers.Count - 1; i >= 0; i--)
            {
                this.handlers[i].MergeSubstructures();
            }
        }

        public bool IsInSubstructure(Node node)
        {
            return nodeToSubstructure != null && nodeToSubstructure[node] != null;
        }

        public void Restore(LayoutGraph graph)
        {
            if (!HasHandlers())
            {
                return;
            }
            // Every manager lays out its substructures before any of them is restored.
            for (int i = 0; i < handlers.Count; i++)
            {
                handlers[i].LayoutSubstructures();
            }
            for (int i = this.handlers.Count - 1; i >= 0; i--)
            {
                this.handlers[i].Restore();
            }
            if (grouping != null)
            {
                grouping.Restore();
                grouping = null;
            }
            graph.Context.PopLayer();
            // Edges are reversed back after the layer is popped, returning each reversed edge to
            // its original direction.
            foreach (Edge edge in reversedEdges)
            {
                graph.ReverseEdge(edge);
            }
            reversedEdges.Clear();
            nodeToSubstructure = null;
        }
    }
}
