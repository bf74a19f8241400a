using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Annotations;
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

namespace zaldaNia.Layout
{
	/// <summary>
	/// Represents coordinates for a <see cref="LayoutGraph"/>'s nodes and edges to be set for <see cref="GivenCoordinatesLayout"/>.
	/// </summary>
	public sealed class GivenCoordinatesLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
		where TNode : class
		where TEdge : class
		where TNodeLabel : class
		where TEdgeLabel : class
	{
		/// <summary>
		/// Fields stay null until a getter is first used; the data is applied with whatever the
		/// fields hold, including null.
		/// </summary>
		private ItemMapping<TNode, IPoint> nodeLocations;
		private ItemMapping<TNode, zaldaNia.Geometry.ISize> nodeSizes;
		private ItemMapping<TEdge, IEnumerable<IPoint>> edgePaths;
		/// <summary>
		/// Gets/sets the node locations applied to the <see cref="LayoutGraph"/> by <see cref="GivenCoordinatesLayout"/>.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, IPoint> NodeLocations
		{
			// Lazily creates a mapping with a null default, and a null value means the node keeps
			// its location.
			get { return nodeLocations ?? (nodeLocations = new ItemMapping<TNode, IPoint>(null)); }
			set { nodeLocations = value; }
		}

		/// <summary>
		/// Gets/sets the node sizes applied to the <see cref="LayoutGraph"/> by <see cref="GivenCoordinatesLayout"/>.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, zaldaNia.Geometry.ISize> NodeSizes
		{
			// A null value in this mapping means the node keeps its size.
			get { return nodeSizes ?? (nodeSizes = new ItemMapping<TNode, ISize>(null)); }
			set { nodeSizes = value; }
		}

		/// <summary>
		/// Gets/sets the edge path applied to the <see cref="LayoutGraph"/> by <see cref="GivenCoordinatesLayout"/>.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge, IEnumerable<IPoint>> EdgePaths
		{
			// A null path leaves the edge alone, while an empty sequence has its own meaning in
			// GivenCoordinatesLayout.
			get { return edgePaths ?? (edgePaths = new ItemMapping<TEdge, IEnumerable<IPoint>>(null)); }
			set { edgePaths = value; }
		}

		/// <summary>
		/// Applies this <see cref="GivenCoordinatesLayoutData{TNode, TEdge, TNodeLabel, TEdgeLabel}"/> to a
		/// given <see cref="xGf{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>.
		/// </summary>
		[SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			// Passes the fields, not the properties, so data that was never touched does not
			// register empty mappings.
			LoadData<IPoint, IPoint>(layoutDataGraph, GivenCoordinatesLayout.NodeLocationDataKey, nodeLocations, ImmutableLayoutValues.XXDJ);
			LoadData<ISize, ISize>(layoutDataGraph, GivenCoordinatesLayout.NodeSizeDataKey, nodeSizes, ImmutableLayoutValues.FXDT);
			LoadData<IEnumerable<IPoint>, IEnumerable<PointD>>(layoutDataGraph, GivenCoordinatesLayout.EdgePathDataKey, edgePaths, ImmutableLayoutValues.SXDv);
		}
	}
}
