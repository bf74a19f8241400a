using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Annotations;
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

namespace zaldaNia.Layout
{
	/// <summary>
	/// A layout that assigns the node locations, node sizes and edge paths as given by the values of three data keys.
	/// </summary>
	/// <remarks>
	/// This layout assigns the data registered for <see cref="NodeLocationDataKey"/>, <see cref="NodeSizeDataKey"/> and
	/// <see cref="EdgePathDataKey"/> respectively to the respective elements in the graph that is to be laid out.
	/// </remarks>
	public class GivenCoordinatesLayout : LayoutStageBase
	{
		/// <summary>
		/// Creates a new instance of this layout algorithm.
		/// </summary>
		public GivenCoordinatesLayout([CanBeNull] ILayoutAlgorithm coreLayout = null)
			: base(coreLayout)
		{
		}

		/// <summary>
		/// Implements template method <see cref="LayoutStageBase.ApplyLayoutImpl"/>.
		/// </summary>
		/// <remarks>See <see cref="LayoutStageBase.ApplyLayoutImpl"/> for a description of the behavior of this method.</remarks>
		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
		{
			var nodeLocations = graph.Context.GetItemData(NodeLocationDataKey);
			var nodeSizes = graph.Context.GetItemData(NodeSizeDataKey);
			// Sizes are applied before locations for each node, so a given location is the final
			// one and is not shifted by a later resize.
			if (nodeLocations != null || nodeSizes != null)
			{
				foreach (var node in graph.Nodes)
				{
					// Nodes without a mapped value keep their current size or location.
					var size = nodeSizes?[node];
					if (size != null)
					{
						var s = size.ToSizeD();
						node.Layout.SetSize(s.Width, s.Height);
					}
					var location = nodeLocations?[node];
					if (location != null)
					{
						node.Layout.SetLocation(location.X, location.Y);
					}
				}
			}
			var edgePaths = graph.Context.GetItemData(EdgePathDataKey);
			if (edgePaths != null)
			{
				foreach (var edge in graph.Edges)
				{
					// Null leaves the edge unchanged.
					var path = edgePaths[edge];
					if (path != null)
					{
						// An empty sequence is handled separately from a path with points; Any is
						// used so the sequence is only enumerated as far as needed.
						if (!path.Any())
						{
							edge.ClearBends();
						}
						else
						{
							GraphPathHelpers.SetPathPoints(edge, path.ToArray());
						}
					}
				}
			}
			// Runs after all coordinates are assigned.
			ApplyCoreLayout(graph);
		}
		/// <summary>
		/// Gets the data key providing the actual location of the nodes
		/// </summary>
		/// <remarks>The coordinates must be given for each node as <see cref="IPoint"/> implementations.
		/// </remarks>
		[NotNull]
		public static readonly NodeDataKey<IPoint> NodeLocationDataKey = bXdP.DXWe;

		/// <summary>
		/// Gets the data key providing the actual sizes of the nodes
		/// </summary>
		/// <remarks>The sizes must be given for each node as <see cref="ISize"/> implementations.
		/// </remarks>
		[NotNull]
		public static readonly NodeDataKey<ISize> NodeSizeDataKey = bXdP.bXWM;

		/// <summary>
		/// Gets the data key providing the actual paths of the edges
		/// </summary>
		/// <remarks>The coordinates must be given for each edge as <see cref="PointD"/> values.
		/// </remarks>
		[NotNull]
		public static readonly EdgeDataKey<IEnumerable<PointD>> EdgePathDataKey = bXdP.TXWR;
	}
}
