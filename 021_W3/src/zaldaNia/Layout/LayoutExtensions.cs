using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Multipage;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.Tabular;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
	/// <summary>
	/// This type provides extension methods for <see cref="T:zaldaNia.Layout.ILayoutAlgorithm" />s.
	/// </summary>
	public static class LayoutExtensions
	{
		/// <summary>
		/// Applies the given layout algorithm to the given graph.
		/// </summary>
		/// <param name="graph">The graph to be laid out.</param>
		/// <param name="layout">The layout algorithm to apply to the graph.</param>
		/// <param name="layoutData">Optional layout data that is active while the algorithm runs.</param>
		public static void ApplyLayout([NotNull] this LayoutGraph graph, [NotNull] ILayoutAlgorithm layout, LayoutData<Node, Edge, NodeLabel, EdgeLabel> layoutData = null)
		{
			// Both arguments are checked before anything is pushed, so a bad argument never leaves
			// a layer behind on the context.
			if (graph == null)
			{
				throw new ArgumentNullException(nameof(graph));
			}
			if (layout == null)
			{
				throw new ArgumentNullException(nameof(layout));
			}
			// The layout data is pushed as a layer on the graph context before the run, so the
			// algorithm sees these per-item settings only while it runs. The layer is pushed even
			// when layoutData is null, which keeps this push paired with the pop below.
			graph.Context.PushLayer(layoutData);
			try
			{
				// The algorithm works directly on the given graph. Its results land there, with no
				// copy and no separate write-back step.
				layout.ApplyLayout(graph);
			}
			finally
			{
				// The pop sits in the finally block so the layer is removed even when the
				// algorithm throws. Without it, the settings would stay on the context and affect
				// later runs on the same graph. Each push here must be matched by exactly one pop.
				graph.Context.PopLayer();
			}
		}

		/// <summary>
		/// Apply a layout algorithm to a graph without changing the original graph.
		/// </summary>
		/// <param name="graph">The graph to apply the algorithm to.</param>
		/// <param name="layout">The layout algorithm to apply to a copy of the original graph.</param>
		/// <param name="layoutData">The layout data for the layout algorithm used to layout a copy of the original graph.</param>
		internal static void DoLayoutOnCopy(this LayoutGraph graph, ILayoutAlgorithm layout, [CanBeNull] LayoutData<Node, Edge, NodeLabel, EdgeLabel> layoutData = null)
		{
			// The pusher records whether a layer was pushed, so that Restore at the end undoes
			// only what this method added.
			GraphLayoutPusher graphLayoutPusher = new GraphLayoutPusher();
			// Unlike ApplyLayout, no layer is pushed for null layout data. That leaves the context
			// untouched when there is nothing to add.
			if (layoutData != null)
			{
				graphLayoutPusher.SetPushed(graph.Context.PushLayer(layoutData));
			}
			// The copy is made after the push, so it is created while the pushed settings are
			// active on the original graph's context. The algorithm then runs on the copy, and the
			// original graph stays unchanged until the commit.
			LayoutGraph layoutGraph = LayoutGraph.CreateCopy(graph, null, null, false);
			layout.ApplyLayout(layoutGraph);
			// The commit writes the layout computed on the copy back to the original graph. It has
			// to run after the algorithm and before Restore, while the copy still reflects the
			// finished run.
			layoutGraph.Context.GraphCopyData.CommitLayoutToOriginalGraph();
			// Restore runs last and removes the layer pushed above, if there was one, from the
			// original graph's context.
			graphLayoutPusher.Restore();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.GenericLayoutData`4" />.
		/// </summary>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.GenericLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.GenericLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static GenericLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateGenericLayoutData([NotNull] this LayoutGraph graph)
		{
			return new GenericLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.CompositeLayoutData`4" />
		/// </summary>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.CompositeLayoutData`4" /> instance is created.</param>
		/// <param name="items">The layout data instances provided within this instance.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.CompositeLayoutData`4" /> containing the specified information.</returns>
		[NotNull]
		public static CompositeLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateCompositeLayoutData([NotNull] this LayoutGraph graph, params LayoutData<Node, Edge, NodeLabel, EdgeLabel>[] items)
		{
			// The items array is passed on exactly as given. Calling this with no items yields an
			// empty array here, not null.
			return new CompositeLayoutData<Node, Edge, NodeLabel, EdgeLabel>(items);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayoutData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayoutData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayoutData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static HierarchicalLayoutData<Node, Edge, LayoutGraphItem, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this HierarchicalLayout algorithm, [NotNull] LayoutGraph graph)
		{
			// The hierarchical data carries a fifth type argument, LayoutGraphItem, which the
			// other layout data types here do not have. A new instance is returned on every call,
			// and the graph argument is not read to build it.
			return new HierarchicalLayoutData<Node, Edge, LayoutGraphItem, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Multipage.MultiPageLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Multipage.MultiPageLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Multipage.MultiPageLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Multipage.MultiPageLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static MultiPageLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this MultiPageLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new MultiPageLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Organic.OrganicLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Organic.OrganicLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Organic.OrganicLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Organic.OrganicLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static OrganicLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this OrganicLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new OrganicLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.SelfLoopRouter" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool> CreateLayoutData([NotNull] this SelfLoopRouter algorithm, [NotNull] LayoutGraph graph)
		{
			// The scope data is bound to SelfLoopRouter.SelfLoopScopeDataKey, the key this router
			// is tied to here. Both delegates return a constant
			// for every edge, true from the first and false from the second.
			return new EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool>(SelfLoopRouter.SelfLoopScopeDataKey, () => true, () => false);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Orthogonal.OrthogonalLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Orthogonal.OrthogonalLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Orthogonal.OrthogonalLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Orthogonal.OrthogonalLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static OrthogonalLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this OrthogonalLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new OrthogonalLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Tree.RadialTreeLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Tree.RadialTreeLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Tree.RadialTreeLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Tree.RadialTreeLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static RadialTreeLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this RadialTreeLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new RadialTreeLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Tree.TreeMapLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Tree.TreeMapLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Tree.TreeMapLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Tree.TreeMapLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static TreeMapLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this TreeMapLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new TreeMapLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Tree.TreeLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Tree.TreeLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Tree.TreeLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Tree.TreeLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static TreeLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this TreeLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new TreeLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Radial.RadialLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Radial.RadialLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Radial.RadialLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Radial.RadialLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static RadialLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this RadialLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new RadialLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Circular.CircularLayoutData`4" />.
		/// </summary>
		/// <remarks>An instance of this class can be used to specify graph element specific information for the <see cref="T:zaldaNia.Layout.Circular.CircularLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.</remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Circular.CircularLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Circular.CircularLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static CircularLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this CircularLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new CircularLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.SubgraphLayoutStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.SubgraphLayoutStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.SubgraphLayoutStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.SubgraphLayoutStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static SubgraphLayoutStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this SubgraphLayoutStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new SubgraphLayoutStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.ComponentLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.ComponentLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.ComponentLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.ComponentLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static ComponentLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this ComponentLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new ComponentLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeRouterData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.EdgeRouter" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeRouterData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeRouterData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeRouterData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this EdgeRouter algorithm, [NotNull] LayoutGraph graph)
		{
			return new EdgeRouterData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.BendSubstitutionStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool> CreateLayoutData([NotNull] this BendSubstitutionStage algorithm, [NotNull] LayoutGraph graph)
		{
			// The scope data is bound to BendSubstitutionStage.AffectedEdgesDataKey. As with the
			// other edge scope factories, both delegates return a constant for every edge and
			// never look at the edge.
			return new EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool>(W3.LayoutDataKeys.BendSubstitutionAffectedEdgesDataKey, () => true, () => false);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.OctilinearRoutingStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool> CreateLayoutData([NotNull] this OctilinearRoutingStage algorithm, [NotNull] LayoutGraph graph)
		{
			// The scope data uses the shared LayoutKeys.RouteEdgesDataKey, the same key used by
			// the curve fitting and curve routing factories below. Data made by any of these three
			// factories is therefore stored under one key.
			return new EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.CurveFittingStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool> CreateLayoutData([NotNull] this CurveFittingStage algorithm, [NotNull] LayoutGraph graph)
		{
			// The scope data uses the same LayoutKeys.RouteEdgesDataKey as the octilinear and
			// curve routing factories, with the same constant true and false delegates.
			return new EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.CurveRoutingStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.EdgeScopeData`5" /> that describes the provided graph.</returns>
		[NotNull]
		public static EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool> CreateLayoutData([NotNull] this CurveRoutingStage algorithm, [NotNull] LayoutGraph graph)
		{
			// The scope data uses the shared LayoutKeys.RouteEdgesDataKey, the same key and the
			// same constant delegates as the two factories above.
			return new EdgeScopeData<Node, Edge, NodeLabel, EdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false);
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.OrganicEdgeRouterData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.OrganicEdgeRouter" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.OrganicEdgeRouterData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.OrganicEdgeRouterData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static OrganicEdgeRouterData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this OrganicEdgeRouter algorithm, [NotNull] LayoutGraph graph)
		{
			return new OrganicEdgeRouterData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.GivenCoordinatesLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.GivenCoordinatesLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.GivenCoordinatesLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.GivenCoordinatesLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static GivenCoordinatesLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this GivenCoordinatesLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new GivenCoordinatesLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.PlaceNodesAtBarycenterStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.PlaceNodesAtBarycenterStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.PlaceNodesAtBarycenterStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.PlaceNodesAtBarycenterStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static PlaceNodesAtBarycenterStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this PlaceNodesAtBarycenterStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new PlaceNodesAtBarycenterStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.RemoveOverlapsStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.RemoveOverlapsStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.RemoveOverlapsStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.RemoveOverlapsStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static RemoveOverlapsStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this RemoveOverlapsStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new RemoveOverlapsStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Grid.GenericLayoutGridStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Grid.GenericLayoutGridStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Grid.GenericLayoutGridStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Grid.GenericLayoutGridStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static GenericLayoutGridStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this GenericLayoutGridStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new GenericLayoutGridStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Circular.CompactDiskLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Circular.CompactDiskLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Circular.CompactDiskLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Circular.CompactDiskLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static CompactDiskLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this CompactDiskLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new CompactDiskLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Grouping.RadialGroupLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Grouping.RadialGroupLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Grouping.RadialGroupLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Grouping.RadialGroupLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static RadialGroupLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this RadialGroupLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new RadialGroupLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.AlignmentStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.AlignmentStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.AlignmentStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.AlignmentStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static AlignmentStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this AlignmentStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new AlignmentStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.LayoutAnchoringStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.LayoutAnchoringStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.LayoutAnchoringStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.LayoutAnchoringStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static LayoutAnchoringStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this LayoutAnchoringStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new LayoutAnchoringStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Grouping.RecursiveGroupLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Grouping.RecursiveGroupLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Grouping.RecursiveGroupLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Grouping.RecursiveGroupLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static RecursiveGroupLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this RecursiveGroupLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new RecursiveGroupLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Partial.PartialLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Partial.PartialLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Partial.PartialLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Partial.PartialLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static PartialLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this PartialLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new PartialLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Partial.ClearAreaLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Partial.ClearAreaLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Partial.ClearAreaLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Partial.ClearAreaLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static ClearAreaLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this ClearAreaLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new ClearAreaLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Partial.FillAreaLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Partial.FillAreaLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Partial.FillAreaLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Partial.FillAreaLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static FillAreaLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this FillAreaLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new FillAreaLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Tree.TreeReductionStageData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Tree.TreeReductionStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Tree.TreeReductionStageData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Tree.TreeReductionStageData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static TreeReductionStageData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this TreeReductionStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new TreeReductionStageData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.TemporaryGroupInsertionData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.TemporaryGroupInsertionStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.TemporaryGroupInsertionData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.TemporaryGroupInsertionData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static TemporaryGroupInsertionData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this TemporaryGroupInsertionStage algorithm, [NotNull] LayoutGraph graph)
		{
			return new TemporaryGroupInsertionData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Labeling.GenericLabelingData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Labeling.GenericLabeling" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Labeling.GenericLabelingData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Labeling.GenericLabelingData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static GenericLabelingData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this GenericLabeling algorithm, [NotNull] LayoutGraph graph)
		{
			return new GenericLabelingData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.SeriesParallel.SeriesParallelLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static SeriesParallelLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this SeriesParallelLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new SeriesParallelLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Router.StraightLineEdgeRouterData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Router.StraightLineEdgeRouter" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Router.StraightLineEdgeRouterData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Router.StraightLineEdgeRouterData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static StraightLineEdgeRouterData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this StraightLineEdgeRouter algorithm, [NotNull] LayoutGraph graph)
		{
			return new StraightLineEdgeRouterData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.Tabular.TabularLayoutData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.Tabular.TabularLayout" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.Tabular.TabularLayoutData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.Tabular.TabularLayoutData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static TabularLayoutData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this TabularLayout algorithm, [NotNull] LayoutGraph graph)
		{
			return new TabularLayoutData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Factory method that creates a new instance of <see cref="T:zaldaNia.Layout.BasicPortData`4" />.
		/// </summary>
		/// <remarks>
		/// An instance of this class can be used to specify graph element specific information for the
		/// <see cref="T:zaldaNia.Layout.PortPlacementStage" /> layout algorithm via <see cref="M:zaldaNia.Layout.LayoutExtensions.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Layout.ILayoutAlgorithm,zaldaNia.Layout.LayoutData{zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel})" />.
		/// </remarks>
		/// <param name="algorithm">The algorithm for which the layout data instance is created.</param>
		/// <param name="graph">The <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> for which the <see cref="T:zaldaNia.Layout.BasicPortData`4" /> instance is created.</param>
		/// <returns>A new instance of <see cref="T:zaldaNia.Layout.BasicPortData`4" /> that describes the provided graph.</returns>
		[NotNull]
		public static BasicPortData<Node, Edge, NodeLabel, EdgeLabel> CreateLayoutData([NotNull] this PortPlacementStage algorithm, [NotNull] LayoutGraph graph)
		{
			// Port placement gets a BasicPortData instance rather than a type named after the
			// stage. A new instance is returned on every call.
			return new BasicPortData<Node, Edge, NodeLabel, EdgeLabel>();
		}

		/// <summary>
		/// Sets the given value as the constant of the mapping and returns the mapping.
		/// </summary>
		/// <param name="mapping">The mapping to configure.</param>
		/// <param name="value">The value to set.</param>
		/// <returns>The given mapping.</returns>
		internal static ItemMapping<TItem, TValue> WithConstant<TItem, TValue>(this ItemMapping<TItem, TValue> mapping, TValue value)
		{
			// The given mapping is changed in place and the same instance is returned, not a copy,
			// so calls can be chained. The constant applies to every item of the mapping.
			mapping.Constant = value;
			return mapping;
		}

		/// <summary>
		/// Sets the value that items without a mapped value get and returns the mapping.
		/// </summary>
		/// <param name="mapping">The mapping to configure.</param>
		/// <param name="defaultValue">The value for items without a mapped value.</param>
		/// <returns>The given mapping.</returns>
		internal static ItemMapping<TItem, TValue> WithDefault<TItem, TValue>(ItemMapping<TItem, TValue> mapping, TValue defaultValue)
		{
			// Like WithConstant, the mapping is changed in place.
			if (mapping != null)
			{
				mapping.DefaultValue = defaultValue;
			}
			return mapping;
		}
	}
}
