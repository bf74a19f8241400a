/*
 * Routes back-loop edges, meaning edges whose layer order runs against their directedness, so that
 * their ends use the bottom or top side of their nodes. AssignBackLoopPorts checks each edge's
 * descriptor and layer indices. For every end that is not already constrained, it stores a
 * selected port candidate built by CreateBackLoopCandidate. GetDirectedness supplies the sign used
 * by both IsBackLoop and the side choice, and it flips that sign for reversed edges.
 */
namespace W3 {
    using System;
    using System.Collections.Generic;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Utils;

    internal sealed class BackLoopPortAssignment {
        
        internal static void AssignBackLoopPorts(LayoutGraph graph, HierarchicalLayoutContext layoutContext, HierarchicalLayoutEdgeDescriptor defaultDescriptor) {
            var layers = layoutContext.Layers;
            
            IMapper<Node, int> layerIds = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            for (int i = 0; i < layers.Count; i++) {
                foreach (Node node in layers[i].Nodes) {
                    layerIds[node] = i;
                }
            }
            // Both mappers are optional. Missing directedness defaults to 1, and a missing
            // descriptor falls back to defaultDescriptor.
            var edgeDirectedness = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);
            var edgeDescriptorData = graph.Context.GetItemData(HierarchicalLayout.EdgeDescriptorDataKey);

            var itemFactory = layoutContext.ItemFactory;
            
            foreach (Edge edge in graph.Edges) {
                var descriptor = edgeDescriptorData != null ? edgeDescriptorData[edge] : null;
                if (descriptor == null) {
                    descriptor = defaultDescriptor;
                }

                if (descriptor.BackLoopRouting && IsBackLoop(edge, layerIds, layoutContext, edgeDirectedness)) {
                    var edgeContext = layoutContext.GetEdgeContext(edge);
                    var directedness = GetDirectedness(edge, layoutContext, edgeDirectedness);
                    // An end keeps its own port when it has a selected candidate that is not on
                    // all sides, or candidates other than a single one on a DIR_DOWN side.
                    if (!IsPortConstrained(edgeContext, true)) {
                        itemFactory.SetSelectedPortCandidate(edge, true, CreateBackLoopCandidate(edgeContext, true, edge, directedness));
                    }
                    if (!IsPortConstrained(edgeContext, false)) {
                        itemFactory.SetSelectedPortCandidate(edge, false, CreateBackLoopCandidate(edgeContext, false, edge, directedness));
                    }                    
                }

            }
        }

        private static LayoutPortCandidate CreateBackLoopCandidate(HierarchicalLayoutEdgeContext edgeContext, bool source, Edge edge, double directedness) {
            // This parses as source == (directedness > 0). With directedness 1, the source end
            // goes to the bottom and the target end to the top; with -1 the sides swap.
            var portSides = source == directedness > 0 ? PortSides.Bottom : PortSides.Top;

            LayoutPortCandidate layoutPortCandidate = source ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
            // First choice: an existing selected candidate is moved to the new side. Next, a
            // static candidate on a DIR_DOWN side is reused, and its offset is copied onto the
            // edge when it is concrete. Otherwise a free candidate on the chosen side is created.
            if (layoutPortCandidate == null) {
                LayoutPortCandidate edgePortCandidate = GetStaticEdgePortCandidate(edgeContext, source);
                if (edgePortCandidate != null) {
                    if (edgePortCandidate.IsConcrete) {
                        var offset = edgePortCandidate.Offset;
                        if (source) {
                            edge.SourcePortOffset = offset;
                        }
                        else {
                            edge.TargetPortOffset = offset;
                        }
                    }
                    return edgePortCandidate.WithSide(portSides);
                }
                return LayoutPortCandidate.CreateFree(portSides, 0, 1, null);
            }
            return layoutPortCandidate.WithSide(portSides);
        }

        private static LayoutPortCandidate GetStaticEdgePortCandidate(HierarchicalLayoutEdgeContext edgeContext, bool source) {
            EdgePortCandidates edgePortCandidates = source ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;
            LayoutPortCandidate result = edgePortCandidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(edgePortCandidates.portCandidates) ? null : SequenceEnds.FirstOrDefault<LayoutPortCandidate>(edgePortCandidates.portCandidates);
            // Only the first listed candidate is looked at. If it has no DIR_DOWN side, no static
            // candidate is reused.
            if (result == null || !result.IsOnAnySide(HierarchicalLayout.DIR_DOWN)) {
                return null;
            }
            return result;
        }
        
        private static bool IsPortConstrained(HierarchicalLayoutEdgeContext edgeContext, bool source) {
            LayoutPortCandidate layoutPortCandidate = source ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
            if (layoutPortCandidate != null) {
                return !layoutPortCandidate.IsOnAllSides;
            }
            EdgePortCandidates edgePortCandidates = source ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;
            if (edgePortCandidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(edgePortCandidates.portCandidates)) {
                return false;
            }
            // When candidates exist, the end is free only if there is exactly one and it is on a
            // DIR_DOWN side. That is the same candidate GetStaticEdgePortCandidate returns.
            return edgePortCandidates.CandidateCount() != 1 || !SequenceEnds.FirstOrDefault<LayoutPortCandidate>(edgePortCandidates.portCandidates).IsOnAnySide(HierarchicalLayout.DIR_DOWN);
        }

        private static double GetDirectedness(Edge edge, HierarchicalLayoutContext layoutContext, IMapper<Edge, double?> edgeDirectedness) {
            var value = edgeDirectedness != null ? edgeDirectedness[edge] : (double?)null;
            var directedness = value.HasValue ? value.GetValueOrDefault() : 1;

            // in case of reversed edges, we have to use the inverse directedness
            return layoutContext.GetEdgeContext(edge).Reversed ? -directedness : directedness;
        }
        
        private static bool IsBackLoop(Edge edge, IMapper<Node, int> layerIds, HierarchicalLayoutContext layoutContext, IMapper<Edge, double?> edgeDirectedness) {
            // Edges touching a RecursiveEdgeBend node are never treated as back loops.
            if (layoutContext.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend || layoutContext.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend) {
                return false;
            }
            var directedness = GetDirectedness(edge, layoutContext, edgeDirectedness);
            // Undirected edges, with directedness 0, are never back loops.
            if (directedness == 0.0) {
                return false;
            }
            // Example: directedness 1 with source layer 4 and target layer 2 gives layerDelta -2,
            // which is a back loop. Equal layers give 0 and never count.
            var layerDelta = layerIds[edge.Target] - layerIds[edge.Source];
            return (directedness > 0.0 && layerDelta < 0) || (directedness < 0.0 && layerDelta > 0);
        }
    }
}
