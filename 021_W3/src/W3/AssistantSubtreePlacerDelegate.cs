using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
namespace W3 {
	
	/// <summary>
	/// Implementation of the <see cref="AssistantSubtreePlacer" /> using the delegate approach.
	/// </summary>
	internal sealed class AssistantSubtreePlacerDelegate : FramedSubtreePlacerBase {
		/// <summary>
		/// The spacing between adjacent nodes.
		/// </summary>
		/// <seealso cref="AssistantSubtreePlacer.Spacing" />
		internal double spacing = 20;

		/// <summary>
		/// No modification matrix is passed here; the transformation takes effect only through
		/// SetModificationMatrix on the inner left/right placer.
		/// </summary>
		public AssistantSubtreePlacerDelegate() : base(null) {
		}

		/// <summary>
		/// Only the inner left/right placer gets the transformation; the child placer for
		/// non-assistant children keeps its own.
		/// </summary>
		internal void SetModificationMatrix(SubtreeTransform transformation) {
			leftRightPlacer.corePlacer.V03 = FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transformation);
		}

		/// <summary>
		/// Implements <c>DetermineChildConnectors</c> by delegating to the inner
		/// <see cref="LeftRightSubtreePlacer" />.
		/// </summary>
		/// <param name="localRoot">The local root.</param>
		/// <param name="connectorMap">The connector map.</param>
		public override void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap) {
			var graph = localRoot.Graph;
			// This must run in the same way as in PlaceSubtree, because both steps must see the
			// same first edge moved to the end.
			Edge outEdge = FindFirstNonAssistantEdge(graph, localRoot);
			if (outEdge != null) {
				// mark the outgoing one as special
				graph.ChangeEdge(outEdge, outEdge.Source, outEdge.Target, outEdge.Source.LastOutEdge, RelativePosition.After, null, RelativePosition.Before);
				leftRightPlacer.PlaceLastOnBottom = true;
			} else {
				// With only assistants as children there is no stem, so all children go to the
				// left and right sides.
				leftRightPlacer.PlaceLastOnBottom = false;
			}
			// now apply the LeftRightLayouterDelegate to the children and the sublayouter to the assistant nodes
			(leftRightPlacer as ISubtreePlacer).DetermineChildConnectors(localRoot, connectorMap);
		}

		/// <summary>
		/// Creates the processor that temporarily moves the non-assistant children below a dummy node.
		/// </summary>
		/// <param name="treeLayout">The layouter.</param>
		/// <param name="graph">The graph.</param>
		/// <param name="currentRoot">The current root.</param>
		/// <returns>
		/// A processor that will unassign and re-assign the non-assistant children.
		/// </returns>
		[CanBeNull]
		public override ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot) {
			// A leaf has nothing to move under a dummy, so the tree layout's default handling is
			// used and no processor exists.
			if (currentRoot.OutDegree == 0) {
				// do not change anything, we can rely on the default behavior!
				return null;
			} else {
				return new AssistantProcessor(this, graph, currentRoot);
			}
		}

		/// <summary>
		/// Gets or sets the spacing used by the inner <see cref="LeftRightSubtreePlacer" />.
		/// </summary>
		public double Spacing {
			get {
				return spacing;
			}
			set {
				spacing = value;
				// The value is stored here and also passed to the left/right placer, which does
				// the real placement.
				leftRightPlacer.Spacing = value;
			}
		}

		/// <summary>
		/// Is not supposed to be called.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns>An exception of type <see cref="InvalidOperationException" />.
		///</returns>
		protected override ParentConnectorDirection GetChildConnectorDirection([NotNull] Node node) {
			// Placement goes through the inner left/right placer, so this base hook must never be
			// reached; the throw shows when it is.
			throw new InvalidOperationException("Should not be called!");
		}

		/// <summary>
		/// Places the subtree rooted at the given <paramref name="localRoot" />.
		/// </summary>
		/// <param name="nodeShapeProvider">The node shape provider.</param>
		/// <param name="subtreeShapeProvider">The subtree shape provider.</param>
		/// <param name="graph">The graph.</param>
		/// <param name="localRoot">The local root.</param>
		/// <param name="localRootParentConnectorDirection">The local root parent connector direction.</param>
		/// <returns>The combined shape of the subtree</returns>
		[NotNull]
		public override TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection localRootParentConnectorDirection) {
			// A leaf returns its own node shape right away, without touching the shared state
			// below.
			if (localRoot.OutDegree == 0) {
				return nodeShapeProvider[localRoot];
			}
			this.nodeShapeProvider = nodeShapeProvider;
			this.subtreeShapeProvider = subtreeShapeProvider;
			S0Y = graph;
			M0R = new List<D0e>();
			// Only the first non-assistant edge is moved; in pre-processing all non-assistant
			// children already went under one dummy, so that edge is the dummy edge.
			Edge place = FindFirstNonAssistantEdge(graph, localRoot);
			if (place != null) {
				// mark the outgoing one as special
				graph.ChangeEdge(place, place.Source, place.Target, place.Source.LastOutEdge, RelativePosition.After, null, RelativePosition.Before);
				leftRightPlacer.PlaceLastOnBottom = true;
			} else {
				leftRightPlacer.PlaceLastOnBottom = false;
			}
			// now place the subtree with the left right sub layouter
			return (leftRightPlacer as ISubtreePlacer).PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, localRootParentConnectorDirection);
		}

		/// <summary>
		/// Helper method to find the first out edge of root that is not targeting an assistant.
		/// </summary>
		/// <param name="graph">The graph.</param>
		/// <param name="root">The root.</param>
		/// <returns>The first such edge or <see langword="null" />.</returns>
		private static Edge FindFirstNonAssistantEdge(LayoutGraph graph, Node root) {
			// If no assistant data is registered, `assistants` is null and the loop does not run,
			// so the first out edge is returned.
			IMapper<Node, bool> assistants = graph.Context.GetItemData(AssistantSubtreePlacer.AssistantNodeDataKey);
			var outEdge = root.FirstOutEdge;
			while (outEdge != null && assistants != null && assistants[outEdge.Target]) {
				{
					// go to next out edge if the current target is an assistant
					outEdge = outEdge.Next;
				}
				// This check repeats the loop condition after stepping to the next edge; the loop
				// stops either way when the target is not an assistant.
				if (outEdge != null && (assistants == null || !assistants[outEdge.Target])) {
					// found any child
					break;
				}
			}
			return outEdge;
		}

		/// <summary>
		/// Is not supposed to be called.
		/// </summary>
		/// <param name="localRoot">The node.</param>
		/// <param name="relativeDirection">The direction.</param>
		/// <returns>An exception of type <see cref="InvalidOperationException" />.
		///</returns>
		protected override D0e PlaceSubtreeCore([NotNull] Node localRoot, ParentConnectorDirection relativeDirection) {
			throw new InvalidOperationException("Should not be called");
		}

		public override Comparison<Edge> CreateFromSketchComparison() {
			// The argument order here is (left/right, child placer), while CombineComparisons
			// names its parameters (assistant, child), so assistant ties use the left/right
			// comparison.
			Comparison<Edge> thisComparison = leftRightPlacer.CreateFromSketchComparison();
			Comparison<Edge> asstComparison;
			var fromSketchSubtreePlacer = childPlacer as IFromSketchSubtreePlacer;
			if (fromSketchSubtreePlacer != null) {
				asstComparison = fromSketchSubtreePlacer.CreateFromSketchComparison();
			} else {
				asstComparison = null;
			}
			return CombineComparisons(thisComparison, asstComparison);
		}

		/// <summary>
		/// Creates a Comparison that combines two given comparisons: If the target of an edge is an assistant node the
		/// "assistantComparison" is used. Otherwise "childComparison" is used.
		/// In addition, if one of the edges has an assistant as target while the other does not the assistant is placed at the 
		/// beginning of the comparison.
		/// </summary>
		/// <param name="assistantComparison">The comparison for edges to assistants.</param>
		/// <param name="childComparison">The comparison for edges to other children.</param>
		/// <returns>The combined comparison.</returns>
		[NotNull]
		public static Comparison<Edge> CombineComparisons([CanBeNull] Comparison<Edge> assistantComparison,
		[CanBeNull] Comparison<Edge> childComparison) {
			return (e1, e2) => {
				// The assistant map is looked up on every comparison, so it reflects the graph's
				// current context data.
				var assistants = e1.Graph.Context.GetItemData(AssistantSubtreePlacer.AssistantNodeDataKey);
				bool e1IsAssistant = assistants != null && assistants[e1.Target];
				bool e2IsAssistant = assistants != null && assistants[e2.Target];
				if (e1IsAssistant != e2IsAssistant) {
					// Edges to assistants always come before edges to other children, whatever the
					// inner comparisons say.
					return e1IsAssistant ? -1 : 1;
				} else if (e1IsAssistant) {
					// A missing comparison gives 0, which keeps the two edges equal.
					return assistantComparison?.Invoke(e1, e2) ?? 0;
				} else {
					return childComparison?.Invoke(e1, e2) ?? 0;
				}
			};
		}

		/// <summary>
		/// Configurable sub placer to use below an assistant node.
		/// </summary>
		internal ISubtreePlacer childPlacer = new SingleLayerSubtreePlacer(SubtreeTransform.None, SingleLayerSubtreePlacerRootAlignment.Center,
				SingleLayerSubtreePlacerRoutingStyle.Orthogonal, 20, 20, 20, 20, .1, 0) { EdgeRoutingStyle = SingleLayerSubtreePlacerRoutingStyle.Orthogonal, RootAlignment = SingleLayerSubtreePlacerRootAlignment.Median };

		/// <summary>
		/// The inner <see cref="LeftRightSubtreePlacer" />.
		/// </summary>
		private readonly LeftRightSubtreePlacer leftRightPlacer = new LeftRightSubtreePlacer();

		/// <summary>
		/// Implementation of the <see cref="ISubtreePlacerProcessor" /> that manages the assistant nodes.
		/// </summary>
		private sealed class AssistantProcessor : ISubtreePlacerProcessor {
			private readonly TreeLayoutPortAssigner centerPortAssigner;

			private readonly LayoutGraph graph;

			/// <summary>
			/// Root of this placer.
			/// </summary>
			private readonly Node root;

			[CanBeNull] private Edge dummyEdge;

			private readonly AssistantSubtreePlacerDelegate owner;

			/// <summary>
			/// Creates a new processor instance.
			/// </summary>
			/// <param name="assistantSubtreePlacerDelegate">The delegate.</param>
			/// <param name="graph">The graph.</param>
			/// <param name="currentRoot">The current root.</param>
			internal AssistantProcessor(AssistantSubtreePlacerDelegate assistantSubtreePlacerDelegate, LayoutGraph graph, Node currentRoot) {
				owner = assistantSubtreePlacerDelegate;
				// The dummy's out edges leave from the centre of its one-by-one box, so after the
				// edges are moved back the ports sit at the dummy's centre.
				centerPortAssigner = new TreeLayoutPortAssigner(PortAssignmentMode.Center, 0.5);
				this.graph = graph;
				root = currentRoot;
			}

			/// <summary>
			/// Method before the layout is actually applied.
			/// We need to unassign the non-assistant children and re-assign them to a new temporary node
			/// which is placed by the child placer, while the assistants stay at the root.
			/// </summary>
			/// <param name="subtreePlacer">An instance of the appropriate sub placer for each node of the tree.</param>
			/// <param name="portAssigner">The port assigner of each node of the tree.</param>
			/// <param name="incidenceComparer">The incidence comparer of each node of the tree.</param>
			public void PreProcess(IMapper<Node, ISubtreePlacer> subtreePlacer, IMapper<Node, ITreeLayoutPortAssigner> portAssigner, IMapper<Node, Comparison<Edge>> incidenceComparer) {
				var dummy = graph.CreateNode();
				var dnl = dummy.Layout;
				// The dummy is made 1 by 1, so it takes almost no room and gives the point where
				// the comb branches.
				dnl.SetSize(1, 1);
				dnl.SetLocation(0, 0);
				portAssigner[dummy] = centerPortAssigner;
				// pretend the dummy exists and move all non-assistant children to this dummy node
				IMapper<Node, bool> assistants = graph.Context.GetItemData(AssistantSubtreePlacer.AssistantNodeDataKey);
				Comparison<Edge> cmp = incidenceComparer[root];
				// NB: This is the incidence comparer that decides the order in which sub-graphs are placed - not the edges
				if (root.OutDegree > 0) {
					// Once the non-assistants are moved, the root's remaining order is left to the
					// placer, and the dummy gets the original comparer to order the moved
					// children.
					incidenceComparer[root] = (x, y) => 0;
					incidenceComparer[dummy] = cmp;
					// reroute all non-assistant children
					if (cmp != null) {
						// It's a little more involved if a comparer is set - since the graph will change after we've moved the first item out edge to the dummy
						// we need to pre-sort the edges...
						// Sorting has to be done manually since we are not using a classic subtree-placer
						var edges = new YList<Edge>();
						var outEdge = root.FirstOutEdge;
						while (outEdge != null) {
							{
								// don't touch assistant edges
								if (assistants == null || !assistants[outEdge.Target]) {
									edges.Add(outEdge);
								}
							}
							{
								outEdge = outEdge.Next;
							}
						}
						// The edges are sorted before moving because each ChangeEdge changes the
						// root's edge list; appending them in sorted order makes the dummy's out
						// edges follow cmp.
						edges.Sort(cmp);
						foreach (var edge in edges) {
							graph.ChangeEdge(edge, dummy, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
						}
						// The root's out edges are sorted again with cmp after the non-assistants
						// are moved out.
						root.SortOutEdges(cmp);
					} else {
						{
							var outEdge = root.FirstOutEdge;
							while (outEdge != null) {
								{
									// write to nextEdge because move outEdge towards the dummy "repairs" most of the outEdges list
									var nextEdge = outEdge.Next;
									// don't touch assistant edges
									if (assistants == null || !assistants[outEdge.Target]) {
										graph.ChangeEdge(outEdge, dummy, outEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
									}
									outEdge = nextEdge;
								}
							}
						}
					}
				}
				// we need to add an edge to this dummy node - otherwise the DummyLayouter
				// refuses to layout the subtree
				if (dummy.OutDegree > 0) {
					// The root-to-dummy edge is added last, after the assistants, so it is the
					// first non-assistant edge that PlaceSubtree moves to be the stem.
					dummyEdge = graph.CreateEdge(root, dummy, null, RelativePosition.After, null, RelativePosition.After);
				} else {
					// With only assistant children the dummy would be a childless leaf, so it is
					// removed and dummyEdge stays null, which makes PostProcess do nothing.
					graph.Remove(dummy);
				}
				// This is assigned even when the dummy was just removed, which leaves a mapping
				// for a removed node.
				subtreePlacer[dummy] = owner.childPlacer;
			}

			/// <summary>
			/// Undoes the temporary pretense. Each child of the dummy is reassigned to the given local root.
			/// </summary>
			public void PostProcess() {
				// A null dummyEdge means no dummy was kept during pre-processing, so there is
				// nothing to restore.
				if (dummyEdge == null) {
					return;
				}
				var dummy = dummyEdge.Target;
				// we will put all the child trees of the dummy node at the same basey!
				PointD sourcePortOffset = dummyEdge.SourcePortOffset;
				PointD location = dummy.Layout.Center;
				var outEdge = dummy.FirstOutEdge;
				while (outEdge != null) {
					{
						var nextEdge = outEdge.Next;
						graph.ChangeEdge(outEdge, root, outEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
						// The dummy's centre is added as a bend, then the dummy edge's bends in
						// reverse, so each restored edge follows root, dummy edge path, dummy
						// centre, then its own bends.
						GraphPathHelpers.AddFirstBend(outEdge, location.X, location.Y);
						foreach (var bend in Enumerable.Reverse<Bend>(dummyEdge.Bends)) {
							GraphPathHelpers.AddFirstBend(outEdge, bend.X, bend.Y);
						}
						// Every restored child takes the dummy edge's source port offset, so all
						// comb children leave the root from one point.
						outEdge.SourcePortOffset = sourcePortOffset;
						outEdge = nextEdge;
					}
				}
				// The dummy is removed only after all its edges are moved back, otherwise the
				// child edges would be deleted with it.
				graph.Remove(dummy);
			}
		}
	}
}
