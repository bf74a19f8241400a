using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Holds the state of one label-aware edge length pass: QgEN installs the length mappers, NgEA
    /// fills them, pgEe and AgEx place labels, and qgE8 restores the previous mappers.
    /// </summary>
    internal sealed class LabelAwareEdgeLengthPass
    {
        private IMapper<Edge, double> oldMinimumEdgeLengths;
        private IMapper<Edge, double?> oldPreferredEdgeLengths;
        private IMapper<Edge, double> labelEdgeLengths;
        private IMapper<EdgeLabel, LabelTransform> labelTransforms;
        private IMapper<Edge, bool> placedEdges;


        ///<summary>
        ///Changes the minimum/preferred edge length encodings to make sure we have 
        ///enough space for the edge labels.
        /// 
        ///To this end it registers Maps and a DataProvider that reports these Maps 
        ///at LG.Context.MinimumEdgeLengthDataKey, LG.Context.PreferredEdgeLengthDataKey
        ///-Keys.
        ///</summary>
        internal void QgEN(LayoutGraph a, double b)
        {
            // Filled by CalculateLabelEdgeLength; pgEe reads it for every label of an edge with a
            // nonzero label length, so both must cover the same edges.
            labelTransforms = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, LabelTransform>();

            // Backup old mappers
            oldPreferredEdgeLengths = a.Context.GetItemData<double?>(OrganicLayout.PreferredEdgeLengthDataKey);
            // Both backups are taken before new mappers are added under the same keys, otherwise
            // the delegates below would read their own values.
            oldMinimumEdgeLengths = a.Context.GetItemData<double>(OrganicLayout.MinimumEdgeLengthDataKey);

            // Placed edges are recorded so that AgEx skips them; disposed again in qgE8.
            placedEdges = a.CreateEdgeDataMap<bool>();

            // Entries stay zero until NgEA runs, so until then the minimum length falls back to
            // the old one.
            labelEdgeLengths = a.CreateEdgeDataMap<double>();

            IMapper<Edge, double> c = Mappers.FromDelegate<Edge, double>(new DataGetter<Edge, double>(GetMinimumEdgeLength), null);
            double GetMinimumEdgeLength(Edge edge)
            {
                // A negative label length, possible when the node excess exceeds the label
                // distance, never lowers the old minimum.
                return Math.Max(labelEdgeLengths[edge], GetOldMinimumEdgeLength(edge));
            }

            a.Context.AddItemData<double>(OrganicLayout.MinimumEdgeLengthDataKey, c);

            // Registered as a delegate rather than a map, so later changes to labelEdgeLengths are
            // seen without re-registering.
            a.Context.AddItemData<double?>(
                OrganicLayout.PreferredEdgeLengthDataKey,
                new DataGetter<Edge, double?>(GetPreferredEdgeLength),
                null);

            // adjust preferred edge length and minimum edge length to make room for the labels
            double? GetPreferredEdgeLength(Edge edge)
            {
                var old = GetOldPreferredEdgeLength(edge, b);
                // The preferred length is never below the new minimum; for example a label length
                // of 80 with an old preferred length of 50 gives 80.
                return Math.Max(c[edge], old);
            }
        }

        // calculates the minimal edge length for the given edge
        private double GetOldMinimumEdgeLength(Edge a)
        {
            // Without an earlier mapper the minimum contributes 0, so only the label length
            // counts.
            if (oldMinimumEdgeLengths != null)
            {
                return oldMinimumEdgeLengths[a];

            }

            return 0;
        }

        // calculates the preferred edge length for the given edge, assuming the initial
        // preferred length is init
        private double GetOldPreferredEdgeLength(Edge a, double b)
        {
            if (oldPreferredEdgeLengths != null)
            {
                // An edge with no value in the old mapper yields the default b.
                return oldPreferredEdgeLengths[a].GetValueOrDefault(b);
            }
            // Only when no preferred length mapper existed does the caller's default apply to
            // every edge.
            return b;
        }

        // Calculates the minimum distances between source and target of each
        // edge assuming both nodes have the maximum possible size of their given bounds.
        internal void NgEA(LayoutGraph a, OrganicScopeData subsetHelper, IMapper<Node, SizeD?> b)
        {
            // One label layout instance is reused for all edges.
            var c = CreateLabelLayout();

            // Indentify the maximal excess of the node against the node center	
            var d = W3.ArrayMappers.CreateNodeMapper<double>(new double[a.Nodes.Count]);
            // Each excess is taken once per node, not per edge, since many edges share an end
            // node.
            foreach (var node in a.Nodes)
            {
                SizeD originalNodeSize = GetNodeSize(node, b);
                d[node] = GetNodeExcess(node, a, originalNodeSize);
            }

            foreach (var edge in a.Edges)
            {
                var labels = edge.Labels.ToArray();
                if (labels.Length == 0)
                {
                    continue;
                }

                // A null subset helper means every labeled edge is measured.
                if (subsetHelper == null || subsetHelper.IsEdgeIncluded(edge))
                {
                    // The temporary end nodes are diagonal-sized squares, so the real node extent
                    // is subtracted again; e.g. distance 120 with excesses 30 and 25 gives 65.
                    double l = CalculateLabelEdgeLength(a, edge, c) - d[edge.Source] - d[edge.Target];
                    labelEdgeLengths[edge] = l;
                }
            }
        }

        // get the node size by checking the data provider, or return the default size
        // if there's nothing specified
        private static SizeD GetNodeSize(Node a, IMapper<Node, SizeD?> b)
        {
            // A missing mapper or a null entry both fall back to the node's current layout size.
            var c = b?[a];
            if (c == null)
            {
                return new SizeD(a.Layout.Width, a.Layout.Height);
            }
            return c.GetValueOrDefault();
        }

        // Calculates the minimum distances between the source and target node of the edge
        // such that the labels of that edge do neither overlap these nodes nor each other.
        // In other words, we calculate the minimum edge length needed to fit the labels
        // without overlap.
        // 
        // We implement this by creating a temporary graph with a single edge whose end nodes
        // are as large as the diagonals of the original end nodes, copying the labels to that
        // edge and applying a layout algorithm to the temporary graph. Assuming no overlaps,
        // we'll end up having sufficient space for the labels and the distance between the
        // temporary nodes is then sufficient to have the labels fit.
        private double CalculateLabelEdgeLength(LayoutGraph a, Edge b, ILayoutAlgorithm c)
        {
            var d = b.Labels.ToArray();
            if (d.Length == 0)
            {
                return 0;
            }

            var e = new LayoutGraph();
            var g = e.CreateNode();
            // The diagonal square covers the node in any rotation, so the measured distance holds
            // for any edge direction.
            var sourceDiagonal = GetDiagonal(b.Source.Layout.Bounds);
            var minSize = new SizeD(sourceDiagonal, sourceDiagonal);
            g.Layout.SetSize(minSize.Width, minSize.Height);

            var k = e.CreateNode();
            var targetDiagonal = GetDiagonal(b.Target.Layout.Bounds);
            var rTarget = new SizeD(targetDiagonal, targetDiagonal);
            k.Layout.SetSize(rTarget.Width, rTarget.Height);

            var n = e.CreateEdge(g, k);
            var o = new EdgeLabel[d.Length];
            if (d.Length != 0)
            {
                // An empty placement map must exist in the temporary graph before AddLabelCopy can
                // copy placements into it.
                e.Context.AddItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, EdgeLabelPreferredPlacement>());
            }

            IMapper<EdgeLabel, EdgeLabelPreferredPlacement> p = a.Context.GetItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
            for (int r = 0; r < d.Length; r++)
            {
                o[r] = AddLabelCopy(n, d[r], p);
            }
            // Sharing the abort controller lets a cancelled layout also stop this sub-layout.
            e.Context.LayoutAbortController = a.Context.LayoutAbortController;

            c.ApplyLayout(e);

            for (int s = 0; s < d.Length; s++)
            {
                // Copies the laid-out placement back onto the original label; its final position
                // comes from the recorded transform.
                d[s].CopyPositionFrom(o[s]);
                var t = new LabelTransform();
                t.Record(o[s], n);
                labelTransforms[d[s]] = t;
            }
            // Distance between the centers, which still includes the end node halves removed by
            // the caller.
            return PointD.Distance(g.Layout.Center, k.Layout.Center);
        }

        // create a layout algorithm that is suited to arrange the labels of an edge
        private static ILayoutAlgorithm CreateLabelLayout()
        {
            return new QgAH();
        }

        // adds a copy of the given label to the given edge, together with its preferred placement
        private static EdgeLabel AddLabelCopy(Edge a, EdgeLabel b, IMapper<EdgeLabel, EdgeLabelPreferredPlacement> c)
        {
            var edgeLabel = a.AddLabel(b.Layout);
            var preferredPlacement = c?[b];
            // Looked up on the copy's graph; if that graph has no placement map the placement is
            // silently dropped.
            IMapper<EdgeLabel, EdgeLabelPreferredPlacement> f = a.Graph.Context.GetItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
            if (preferredPlacement != null && f != null)
            {
                // Only non-null placements are copied, so labels without one keep the temporary
                // map's default.
                f[edgeLabel] = preferredPlacement;
            }
            return edgeLabel;
        }

        // Calculates the length of the diagonal of a rect.
        private static double GetDiagonal(RectD a)
        {
            return Math.Sqrt(a.Height * a.Height + a.Width * a.Width);
        }

        // Calculate the "excess" from the center position for the given node,
        // i.e., the minimum amount of space on this node that must be considered
        // when placing a label at that node.
        private static double GetNodeExcess(Node a, LayoutGraph b, SizeD c)
        {
            // calculate how close the nodes might be
            var d = NodeMarginSupport.GetMargins(b, a);

            // The worst case is when the edge is horizontal, where we must consider
            // the width of the node plus both insets
            double val1 = c.Width * 0.5 + Math.Min(d.Left, d.Right);

            // The worst case is when the edge is vertical, where we must consider
            // the height of the node plus both insets
            double val2 = c.Height * 0.5 + Math.Min(d.Top, d.Bottom);

            return Math.Min(val1, val2);
        }

        // Places the labels of the edges with a calculated label length by applying
        // the transformations recorded for these labels.
        internal void pgEe(LayoutGraph a, kgGu b)
        {
            foreach (var edge in a.Edges)
            {
                // Zero means no label length was computed, so there is no recorded transform to
                // apply.
                if (labelEdgeLengths[edge] == 0)
                {
                    continue;
                }

                // excludes problematic nodes
                if (b?.IsInSubstructure(edge.Source) != true && b?.IsInSubstructure(edge.Target) != true)
                {
                    foreach (var label in edge.Labels)
                    {
                        // Every label on an edge with nonzero length was recorded in
                        // CalculateLabelEdgeLength, so the lookup finds a transform.
                        labelTransforms[label].Apply(label, edge);
                    }
                    placedEdges[edge] = true;
                }
            }
        }
        
        // copies the edge with its labels into a temporary graph, applies a layout on it
        // and transfers the resulting label positions back to the edge
        private void PlaceEdgeLabels(Edge a, LayoutGraph b, ILayoutAlgorithm c)
        {
            var edge = a;
            var labels = edge.Labels.ToArray();
            if (labels.Length == 0)
            {
                return;
            }
            var tmpGraph = new LayoutGraph();
            var tmpN0 = tmpGraph.CreateNode();
            // Unlike the measuring pass, the real node sizes are used, since the edge length is
            // already fixed.
            var tmpN0Size = new SizeD(edge.Source.Layout.Width, edge.Source.Layout.Height);
            tmpN0.Layout.SetSize(tmpN0Size.Width, tmpN0Size.Height);

            var tmpN1 = tmpGraph.CreateNode();
            var tmpN1Size = new SizeD(edge.Target.Layout.Width, edge.Target.Layout.Height);
            tmpN1.Layout.SetSize(tmpN1Size.Width, tmpN1Size.Height);

            var tmpEdge = tmpGraph.CreateEdge(tmpN0, tmpN1);
            var tmpLabels = new EdgeLabel[labels.Length];
            if (labels.Length != 0)
            {
                tmpGraph.Context.AddItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, EdgeLabelPreferredPlacement>());
            }

            var preferredPlacements = b.Context.GetItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
            for (int i = 0; i < labels.Length; i++)
            {
                tmpLabels[i] = AddLabelCopy(tmpEdge, labels[i], preferredPlacements);
            }

            tmpGraph.Context.LayoutAbortController = b.Context.LayoutAbortController;

            var nodeMargins = b.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
            tmpGraph.Context.AddItemData(
                LayoutKeys.NodeMarginDataKey,
                new DataGetter<Node, InsetsD?>(GetTemporaryNodeMargin),
                null);
            InsetsD? GetTemporaryNodeMargin(Node node)
            {
                // Margins of the real end nodes are forwarded to their temporary copies; any other
                // node gets no margin.
                if (nodeMargins != null && (node == tmpN0 || node == tmpN1))
                {
                    var tmpNode = (node == tmpN0) ? edge.Source : edge.Target;
                    return nodeMargins[tmpNode];
                }
                else
                {
                    return default;
                }
            }

            c.ApplyLayout(tmpGraph);

            // Removes the delegate, which captures the real graph's margin mapper.
            tmpGraph.Context.Remove<InsetsD?>(LayoutKeys.NodeMarginDataKey);
            for (int i = 0; i < labels.Length; i++)
            {
                var j = new LabelTransform();
                j.Record(tmpLabels[i], tmpEdge);
                // Recorded and applied at once, mapping the temporary positions onto the real edge
                // with its actual length.
                j.Apply(labels[i], edge);
            }
        }

        // Places the labels of the edges in the subset whose labels have not been placed yet.
        // Labels are placed in a local coordinate system near the respective edges.
        internal void AgEx(LayoutGraph a, OrganicScopeData b)
        {
            var labelAlgo = CreateLabelLayout();
            foreach (var edge in a.Edges)
            {
                // find edges whose labels have not been placed yet
                if (!placedEdges[edge] && b.IsEdgeIncluded(edge))
                {
                    // fix labels of that edge
                    PlaceEdgeLabels(edge, a, labelAlgo);
                }
            }
        }

        // restore the mappers from LG.Context.Min/PreferredEdgeLengthData-Keys
        internal void qgE8(LayoutGraph a)
        {
            if (oldMinimumEdgeLengths != null)
            {
                // The old mapper is put back under the key; if none existed the key added in QgEN
                // is removed instead.
                a.Context.AddItemData(OrganicLayout.MinimumEdgeLengthDataKey, oldMinimumEdgeLengths);
            } else if (a.Context.GetItemData<double>(OrganicLayout.MinimumEdgeLengthDataKey) != null)
            {
                a.Context.Remove<double>(OrganicLayout.MinimumEdgeLengthDataKey);
            }
            a.DisposeDataMap(labelEdgeLengths);
            a.DisposeDataMap(placedEdges);
            if (oldPreferredEdgeLengths != null)
            {
                a.Context.AddItemData(OrganicLayout.PreferredEdgeLengthDataKey, oldPreferredEdgeLengths);
            } else if (a.Context.GetItemData<double?>(OrganicLayout.PreferredEdgeLengthDataKey) != null)
            {
                a.Context.Remove<double?>(OrganicLayout.PreferredEdgeLengthDataKey);
            }
        }

        // Assigns the temporary position to an EdgeLabel.
        // 
        // This involves a transformation of a vector in a local coordinate system.
        // Let v = Source -> Target be the vector that describes the position and rotation
        // of the given edge. The desired label position is derived from the temporary
        // label position by the following transformations:
        // 
        // (1) the label is translated by the position of the source or the target of the edge,
        // (2) depending on the preferred placement of the given label, either a
        //     translation by the local y offset or by (edge length - local y offset) is
        //     applied along the direction of v, scaled with the ratio of length(v) to the
        //     length of the temporary edge,
        // (3) the label is rotated by the angle of v,
        // (4) finally a translation by the local x offset is applied along the second
        //     axis of the local coordinate system.
        private sealed class LabelTransform
        {
            //desired position in local coordinates
            private PointD localPosition;

            // desired rotation as vector
            private MutableVector2D upVector;

            // edge length
            private double edgeLength;

            // stores the transformation of the label relative to the given edge
            internal void Record(EdgeLabel a, Edge b)
            {
                var source = b.Source.Layout.Center;
                var target = b.Target.Layout.Center;

                var tmpLabel = a.Layout;

                var point = tmpLabel.GetCenter();
                // Y is stored as an absolute distance along the edge, so the side of the label
                // relative to the source is not kept.
                this.localPosition = new PointD(point.X - source.X, Math.Abs(tmpLabel.GetCenter().Y - source.Y));
                edgeLength = PointD.Distance(source, target);
                upVector = new MutableVector2D(tmpLabel.UpX, tmpLabel.UpY);
            }

            internal void Apply(EdgeLabel a, Edge b)
            {
                var source = b.Source.Layout.Center;
                var target = b.Target.Layout.Center;
                // rotation angle between the reference axis and the direction of v
                var v = new MutableVector2D(target, source);
                // Angle from the vertical reference axis to the edge direction, used to rotate the
                // recorded up vector.
                var stc_alpha = MutableVector2D.AngleBetween(ReferenceAxis, v);
                var stc_upTmp = upVector.Rotated(stc_alpha);
                // Ratio of the real edge length to the recorded one; e.g. 200 against 100 gives 2,
                // which the source and target cases cap at 1.
                var stc_labelLengthNormalized = v.Length() / edgeLength;
                // From here v and its perpendicular are unit vectors, so the later scalings give
                // lengths directly.
                v.Normalize();
                var stc_horizontalVectorOfLength1 = MutableVector2D.UnitNormal(v);
                stc_horizontalVectorOfLength1.Normalize();
                PointD stc_translatedPos;
                var placement = a.PreferredPlacement;
                // Placement near the source: the offset is capped so the label does not move
                // further out on longer edges.
                if (placement.AllowsSource() || placement.AllowsSourcePort())
                {
                    var translationAtEdge = localPosition.Y * Math.Min(1, stc_labelLengthNormalized);

                    //(2)
                    v.Scale(translationAtEdge);

                    //(1)
                    stc_translatedPos = MutableVector2D.MovePoint(source, v);
                }
                else if (placement.AllowsCenter())
                {
                    // Center placement scales uncapped, keeping the label at the same relative
                    // position along the edge.
                    v.Scale(localPosition.Y * stc_labelLengthNormalized);	// (2)
                    stc_translatedPos = MutableVector2D.MovePoint(source, v);	// (1)
                }
                else
                {
                    // Placement near the target is measured back from the target with the same
                    // cap.
                    var translationAtVertex = (edgeLength - localPosition.Y) * Math.Min(1, stc_labelLengthNormalized);

                    //(2)
                    v.Scale(-translationAtVertex);

                    //(1)
                    stc_translatedPos = MutableVector2D.MovePoint(target, v);
                }

                // (4) translate by the local x offset along the second axis of the local coordinate system
                stc_horizontalVectorOfLength1.Scale(-localPosition.X);
                var stc_translatedPos2 = MutableVector2D.MovePoint(stc_translatedPos, stc_horizontalVectorOfLength1);

                // (3) create the rotated label layout
                var stc_finalLabelDef = RectangleOps.Create(0, 0, a.Size.Width, a.Size.Height, stc_upTmp.GetX(), stc_upTmp.GetY());
                // The label is built at the origin with the rotated up vector, then moved so its
                // center is the computed point.
                stc_finalLabelDef.Center = stc_translatedPos2;
                a.Layout = stc_finalLabelDef;
            }
            /// <summary>
            /// Vertical axis that the angle of v is measured from.
            /// </summary>
            private static readonly MutableVector2D ReferenceAxis = new MutableVector2D(0, 1);
        }
    }
}
