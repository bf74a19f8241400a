using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Analyzer that finds substructures of 3 or more nodes.
    /// </summary>
    internal static class SubstructureAnalyzer
    {

        /// <summary>
        /// Searches system substructures in the given <code>graph</code>.
        /// </summary>
        [NotNull]
        public static IList<Substructure> PXpn([NotNull] LayoutGraph graph, int minSubstructureSize, [CanBeNull] IMapper<Node, object> nodeType = null)
        {
            // The caller's node types are hidden and a fresh layer is pushed, so the analyzer
            // reads only the mapper passed in, or no types at all when it is null.
            RestoreToken nodeTypeRestore = graph.Context.HideItemData<object>(SubstructureAnalyzer.pXpt);
            graph.Context.PushLayer(null);
            if (nodeType != null)
            {
                graph.Context.AddItemData<object>(SubstructureAnalyzer.pXpt, nodeType);
            }
            CliqueDetector systemAnalyzer = new CliqueDetector();
            // The size is raised to at least 3 even if a smaller value is passed.
            systemAnalyzer.Cardinality = Math.Max(3, minSubstructureSize);
            var result = systemAnalyzer.iNJd(graph);
            // The layer is popped before the hidden data is restored, so the caller's data is back
            // as it was.
            graph.Context.PopLayer();
            if (nodeTypeRestore != null)
            {
                nodeTypeRestore.Restore();
            }
            return result;
        }


        /// <summary>
        /// Searches orientation-aware system substructures in the given <code>graph</code>.
        /// </summary>
        [NotNull]
        public static IList<Substructure> oXpH([NotNull] LayoutGraph graph, int minSubstructureSize, [CanBeNull] IMapper<Node, object> nodeType = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null)
        {
            RestoreToken nodeTypeRestore = graph.Context.HideItemData<object>(SubstructureAnalyzer.pXpt);
            // Edge directedness is hidden together with the node types, so the caller's data
            // cannot leak into this search.
            RestoreToken edgeDirectednessRestore = graph.Context.HideItemData<double?>(SubstructureAnalyzer.CXp9);

            graph.Context.PushLayer(null);
            // Setup node types
            if (nodeType != null)
            {
              graph.Context.AddItemData<object>(SubstructureAnalyzer.pXpt, nodeType);
            }

            // Setup edge directednesses
            if (edgeDirectedness != null)
            {
              graph.Context.AddItemData<double?>(SubstructureAnalyzer.CXp9, edgeDirectedness);
            }

            TypedTreeSubstructureFinder systemAnalyzer = new TypedTreeSubstructureFinder();
            // The size is raised to at least 3 even if a smaller value is passed.
            systemAnalyzer.gXFt(Math.Max(3, minSubstructureSize));
            var result = systemAnalyzer.iNJd(graph);
            graph.Context.PopLayer();
            if (nodeTypeRestore != null)
            {
              nodeTypeRestore.Restore();
            }
            if (edgeDirectednessRestore != null)
            {
              edgeDirectednessRestore.Restore();
            }
            return result;
        }


        /// <summary>
        /// Queries the orientation-aware straight-chain substructures from the graph.
        /// </summary>
        /// <param name="graph">the graph from which the substructures should be queried</param>
        /// <param name="minSubstructureSize">the minimum substructure size. Has to be <tt>>= 2</tt>.</param>
        /// <param name="nodeType">a mapping from node to node type. This defines a grouping of the nodes.</param>
        /// <param name="edgeDirectedness">a mapping from edge to edge directedness.</param>
        /// <returns> an enumeration of the straight-chain substructures contained in the graph.</returns>
        [NotNull]
        public static IList<Substructure> HXpK([NotNull] LayoutGraph graph, int minSubstructureSize, [CanBeNull] IMapper<Node, object> nodeType = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null)
        {
            RestoreToken nodeTypeRestore = graph.Context.HideItemData<object>(SubstructureAnalyzer.pXpt);
            RestoreToken edgeDirectednessRestore = graph.Context.HideItemData<double?>(SubstructureAnalyzer.CXp9);
            graph.Context.PushLayer(null);
            // Setup node types
            if (nodeType != null)
            {
              graph.Context.AddItemData<object>(SubstructureAnalyzer.pXpt, nodeType);
            }

            // Setup edge directednesses
            if (edgeDirectedness != null)
            {
              graph.Context.AddItemData<double?>(SubstructureAnalyzer.CXp9, edgeDirectedness);
            }

            LeafGroupAnalyzer chainAnalyzer = new LeafGroupAnalyzer();
            // Chains allow a size down to 2, unlike the other searches, which use at least 3.
            chainAnalyzer.SetMinimumSize(Math.Max(2, minSubstructureSize));
            chainAnalyzer.SetIncludeCenterNode(true);
            var result = chainAnalyzer.iNJd(graph);
            graph.Context.PopLayer();
            if (nodeTypeRestore != null)
            {
              nodeTypeRestore.Restore();
            }
            if (edgeDirectednessRestore != null)
            {
              edgeDirectednessRestore.Restore();
            }
            return result;
        }


        /// <summary>
        /// Queries the orientation-aware directed cycle substructures from the graph.
        /// </summary>
        /// <param name="graph">the graph from which the substructures should be queried</param>
        /// <param name="minSubstructureSize">the minimum substructure size. Has to be <tt>>= 3</tt>.</param>
        /// <param name="nodeType">a mapping from node to node type. This defines a grouping of the nodes.</param>
        /// <param name="edgeDirectedness">a mapping from edge to edge directedness.</param>
        /// <returns> an enumeration of the directed-cycle substructures contained in the graph.</returns>
        [NotNull]
        public static IList<Substructure> zXpb([NotNull] LayoutGraph graph, int minSubstructureSize, [CanBeNull] IMapper<Node, object> nodeType = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null)
        {
            RestoreToken nodeTypeRestore = graph.Context.HideItemData<object>(SubstructureAnalyzer.pXpt);
            RestoreToken edgeDirectednessRestore = graph.Context.HideItemData<double?>(SubstructureAnalyzer.CXp9);

            graph.Context.PushLayer(null);
            // Setup node types
            if (nodeType != null)
            {
              graph.Context.AddItemData<object>(SubstructureAnalyzer.pXpt, nodeType);
            }

            // Setup edge directednesses
            if (edgeDirectedness != null)
            {
              graph.Context.AddItemData<double?>(SubstructureAnalyzer.CXp9, edgeDirectedness);
            }

            CycleSubstructureFinder cycleAnalyzer = new CycleSubstructureFinder();
            // The size is raised to at least 3 even if a smaller value is passed.
            cycleAnalyzer.SetMinimumSize(Math.Max(3, minSubstructureSize));
            var result = cycleAnalyzer.iNJd(graph);
            // Pop and restore must stay in this order so the layer added here is removed before
            // the hidden entries come back.
            graph.Context.PopLayer();
            if (nodeTypeRestore != null)
            {
              nodeTypeRestore.Restore();
            }
            if (edgeDirectednessRestore != null)
            {
              edgeDirectednessRestore.Restore();
            }
            return result;
        }


        /// <summary>
        /// Queries the orientation-aware parallel substructures from the graph.
        /// </summary>
        /// <param name="graph">     the graph from which the substructures should be queried</param>
        /// <param name="minSubstructureSize">the minimum substructure size. Has to be <tt>>= 3</tt>.</param>
        /// <param name="nodeType">a mapping from node to node type. This defines a grouping of the nodes.</param>
        /// <param name="edgeDirectedness">a mapping from edge to edge directedness.</param>
        /// <returns> an enumeration of the parallel substructures contained in the graph.</returns>
        [NotNull]
        public static IList<Substructure> SXpa([NotNull] LayoutGraph graph, int minSubstructureSize, [CanBeNull] IMapper<Node, object> nodeType = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null)
        {
            RestoreToken nodeTypeRestore = graph.Context.HideItemData<object>(SubstructureAnalyzer.pXpt);
            RestoreToken edgeDirectednessRestore = graph.Context.HideItemData<double?>(SubstructureAnalyzer.CXp9);

            graph.Context.PushLayer(null);
            // Setup node types
            if (nodeType != null)
            {
              graph.Context.AddItemData<object>(SubstructureAnalyzer.pXpt, nodeType);
            }

            // Setup edge directednesses
            if (edgeDirectedness != null)
            {
              graph.Context.AddItemData<double?>(SubstructureAnalyzer.CXp9, edgeDirectedness);
            }

            ChainDetector parallelAnalyzer = new ChainDetector();
            // The size is raised to at least 3 even if a smaller value is passed.
            parallelAnalyzer.Length = Math.Max(3, minSubstructureSize);
            var result = parallelAnalyzer.iNJd(graph);
            graph.Context.PopLayer();
            if (nodeTypeRestore != null)
            {
              nodeTypeRestore.Restore();
            }
            if (edgeDirectednessRestore != null)
            {
              edgeDirectednessRestore.Restore();
            }
            return result;
        }


        /// <summary>
        /// The keys under which the analyzers look up node types, ignore flags and edge
        /// directedness.
        /// </summary>
        [NotNull]
        internal static readonly NodeDataKey<object> pXpt = bXdP.bXdH;
        [NotNull]
        internal static readonly NodeDataKey<bool> eXpc = bXdP.tXdn;
        [NotNull]
        internal static readonly EdgeDataKey<double?> CXp9 = bXdP.EXdU;
    }
}
