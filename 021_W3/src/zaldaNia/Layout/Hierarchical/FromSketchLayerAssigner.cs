using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;
using System;
using zaldaNia.Layout.Grid;
using zaldaNia.Geometry;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// An <see cref="T:zaldaNia.Layout.Hierarchical.ILayerAssigner" /> that places nodes on layers according to their initial positions.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This layer assignment implementation just takes the positions of the nodes into account.
	/// Nodes are assigned to the same layer if their vertical extents overlap at least partially.
	/// </para>
	/// <para>
	/// Nodes are sorted by the minimum of their vertical extent and considered in that order.
	/// A new layer is created whenever the current node's minimum is larger than the current layer's maximum.
	/// Edges that run from a higher layer to a lower layer are reversed.
	/// </para>
	/// </remarks>
	public class FromSketchLayerAssigner : IGraphLayerAssigner, ILayerAssigner
	{
		/// <summary>
		/// Gets or sets a scaling factor that scales the height of the nodes.
		/// </summary>
		/// <value>Defaults to <c>1.0</c></value>
		public double NodeScalingFactor {
			get { return nodeScalingFactor; }
			set {
				if (value < 0) {
					throw new ArgumentException("Scaling factor should be non-negative: " + value);
				}
				nodeScalingFactor = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum size to assume for nodes.
		/// </summary>
		/// <value>Defaults to <see cref="F:System.Double.MaxValue" /></value>
		public double MaximumNodeSize {
			get { return maximumNodeSize; }
			set {
				if (value < 0) {
					throw new ArgumentException("Maximum node size must be non-negative: " + value);
				}
				maximumNodeSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum size to assume for nodes. This ensures that multiple nodes with 
		/// 0 height do not overlap.
		/// </summary>
		/// <value>Defaults to <c>0.0</c>.</value>
		public double MinimumNodeSize {
			get { return minimumNodeSize; }
			set {
				if (value < 0) {
					throw new ArgumentException("Minimum node size must be non-negative: " + value);
				}
				minimumNodeSize = value;
			}
		}
		/// <summary>
		/// Gets or sets the margin that is added above and below each node when its extent is calculated.
		/// </summary>
		/// <value>Defaults to <c>0.0</c>.</value>
		public double NodeMargin {
			get { return nodeMargin; }
			set { nodeMargin = value; }
		}

		/// <summary>
		/// Sweeps nodes in order of their scaled top edge and opens a new layer only when a node
		/// starts strictly below the lowest bottom edge seen in the current layer. Returns the
		/// number of layers, or 0 for an empty graph, in which case nothing is written to the layer
		/// map.
		/// </summary>
		internal int AssignLayerIds([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges) {
			if (graph.IsEmpty) {
				return 0;
			}
			var nodes = graph.Collect_All_Nodes();
			// Sorting by minimum is what makes a single running maximum enough. An overlap chain
			// such as A [0,10], B [5,20], C [15,30] puts all three on one layer, even though A and
			// C do not overlap.
			ArrayOps.StableSort(nodes, (a, b) => W3.IEnumerableExtensions.Compare(GetMinimum(graph, a), GetMinimum(graph, b)));

			var currentID = 0;
			var currentMax = GetMaximum(graph, nodes[0]);
			layerID[nodes[0]] = currentID;
			for (var i = 1; i < nodes.Length; i++) {
				var node = nodes[i];
				var min = GetMinimum(graph, node);
				var max = GetMaximum(graph, node);
				// The comparison is strict, so a node whose minimum equals the current maximum
				// joins the current layer. Two touching extents, such as [0,10] and [10,20], share
				// one layer.
				if (min > currentMax) {
					// we need a new layer
					currentID++;
					currentMax = max;
				} else {
					// The layer's maximum only grows, so a short node inside a tall one cannot
					// shrink it and split the layer early.
					if (max > currentMax) {
						currentMax = max;
					}
				}

				layerID[node] = currentID;
			}

			// change the orientation of all edges that go "wrong" direction
			reversedEdges.Splice(LayerEdgeReverser.ReverseBackwardEdges(graph, layerID));
			return currentID + 1;
		}

		double nodeScalingFactor = 1.0d;
		double maximumNodeSize = Double.MaxValue;

		int IGraphLayerAssigner.AssignLayers(LayoutGraph graph, IMapper<Node, int> layerID, YList<Edge> reversedEdges) {
			return AssignLayerIds(graph, layerID, reversedEdges);
		}

		/// <summary>
		/// Gets the minimum of the given node.
		/// </summary>
		/// <note type="override">
		/// This method should be overridden if the extent of a node should not be derived from its layout.
		/// </note>
		protected virtual double GetMinimum([NotNull] LayoutGraph graph, [NotNull] Node node) {
			RectD bounds = node.Layout.Bounds;
			// The extent is the scaled height plus a margin on each side, clamped to
			// [MinimumNodeSize, MaximumNodeSize] and kept centred on the node. Example: Y=100,
			// height 20, factor 0.5, margin 5 gives size 20, so the extent is [100,120]. With the
			// default margin 0 and factor 0.5 it is [105,115].
			double size = Math.Max(minimumNodeSize, Math.Min(maximumNodeSize, this.nodeMargin*2 + bounds.Height*this.nodeScalingFactor));
			return bounds.Y + 0.5*(bounds.Height - size);
		}

		double minimumNodeSize;
		double nodeMargin;

		/// <summary>
		/// Gets the maximum of the given node.
		/// </summary>
		/// <note type="override">
		/// This method should be overridden if the extent of a node should not be derived from its layout.
		/// </note>
		protected virtual double GetMaximum([NotNull] LayoutGraph graph, [NotNull] Node node) {
			RectD bounds = node.Layout.Bounds;
			// This must use the same size formula as GetMinimum, or the extent is no longer
			// centred and the layer sweep becomes inconsistent.
			double size = Math.Max(minimumNodeSize, Math.Min(maximumNodeSize, this.nodeMargin*2 + bounds.Height*this.nodeScalingFactor));
			return bounds.Y + 0.5*(bounds.Height + size);
		}

		/// <summary>
		/// Assigns layers according to the original positions of the nodes.
		/// </summary>
		public void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext) {
			new LayerAssignerWrapper(this).AssignLayers(graph, layoutContext);
		}
	}
}
