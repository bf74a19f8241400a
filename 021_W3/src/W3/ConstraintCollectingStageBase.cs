namespace W3
{
	using System;
	using System.Collections.Generic;
	using Math = System.Math;
	using System.Runtime.CompilerServices;

	using zaldaNia.Layout;
	using zaldaNia.Layout.Grid;
	using zaldaNia.Geometry;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;


	/// <summary>
	/// Base class for layout stages that collect constraints for the nodes of a graph and arrange them accordingly.
	/// </summary>
	internal abstract class ConstraintCollectingStageBase : IConstraintReceiver
	{
		/// <summary>
		/// Constraints in the order they were registered; pXl3 hands them to the arrangement in
		/// this same order.
		/// </summary>
		protected ArrayList<IArrangementConstraint> registeredConstraints;
		/// <summary>
		/// Maps each graph node to its wrapper. It is filled by FXlA, so cXlM and eXle only work
		/// for nodes whose wrapper was added before.
		/// </summary>
		private readonly DefaultingHashMap<Node, ConstraintLayoutNodeBase> wrappers;
		private readonly IMapper<Node, bool> groupFlags;
		protected ArrayList<ConstraintLayoutNodeBase> addedWrappers;
		protected IMapper<Node, PointD> gXlU;
		protected LayoutGraph layoutGraph;
		private double inLayerDistance;
		private double betweenLayersDistance;
		private ConstraintLayouter.IGridCellFilter layoutOption;
		/// <summary>
		/// Defaults to true, so xXlE links child wrappers to their group wrappers unless
		/// MNw3(false) is called first.
		/// </summary>
		protected bool JXlv = true;

		/// <summary>
		/// Initializes the stage for the given graph.
		/// </summary>
		/// <param name="graph">the graph to arrange.</param>
		/// <param name="centers">the initial center of each node.</param>
		/// <param name="groupFlags">the flag that is passed on for each group node, may be <c>null</c>.</param>
		protected ConstraintCollectingStageBase(LayoutGraph graph, IMapper<Node, PointD> centers, IMapper<Node, bool> groupFlags)
		{
			registeredConstraints = new ArrayList<IArrangementConstraint>();
			wrappers = new DefaultingHashMap<Node, ConstraintLayoutNodeBase>();
			addedWrappers = new ArrayList<ConstraintLayoutNodeBase>();
			gXlU = centers;
			layoutGraph = graph;
			this.groupFlags = groupFlags;
		}

		/// <summary>
		/// Calls the <code>ApplyConstraints</code> method of all registered constraints.
		/// </summary>
		public void gXlm(hX1n graph)
		{
			// A null argument is ignored, so calling this without a constraint source adds
			// nothing.
			if (graph != null)
			{
				graph.nX1H(layoutGraph, this);
			}
		}

		/// <summary>
		/// This method has to be called after all constraints have been added.
		/// It computes the layout and applies it.
		/// </summary>
		public virtual void Run()
		{
			// pXl3 must run only after xXlE has registered the wrappers, because every constraint
			// looks up its nodes' wrappers.
			ConstraintLayouter layout = pXl3();
			layout.Solve(null);
		}

		/// <summary>
		/// Sets the minimum distance between two adjacent objects in a layer and the minimum distance between
		/// two adjacent objects on different layers.
		/// </summary>
		/// <seealso cref="PXl8" />
		/// <seealso cref="JXlr" />
		public void jNwm(double a, double b)
		{
			SetInLayerDistance(a);
			SetBetweenLayersDistance(b);
		}

		/// <summary>
		/// Returns the minimum distance between two adjacent objects in a layer (the x-optimization bound).
		/// </summary>
		/// <remarks>
		/// The minimum distance ensures that there will be gaps of at least the specified value between nodes in one
		/// layer.
		/// </remarks>
		/// <seealso cref="JXlr" />
		[SpecialName]
		public double PXl8()
		{
			return inLayerDistance;
		}

		/// <summary>
		/// Sets the minimum distance between two adjacent objects in a layer (the x-optimization bound) in this
		/// layout engine.
		/// </summary>
		/// <remarks>
		/// The minimum distance ensures that there will be gaps of at least the specified value between nodes in one
		/// layer.
		/// </remarks>
		/// <seealso cref="JXlr" />
		[SpecialName]
		private void SetInLayerDistance(double value)
		{
			inLayerDistance = value;
		}

		/// <summary>
		/// Returns the minimum distance between two adjacent objects on different layers (the y-optimization bound).
		/// </summary>
		/// <remarks>
		/// The minimum distance ensures that there will be gaps of at least the specified value between nodes on two
		/// adjacent layers.
		/// </remarks>
		/// <seealso cref="PXl8" />
		[SpecialName]
		public double JXlr()
		{
			return betweenLayersDistance;
		}

		/// <summary>
		/// Sets the minimum distance between two adjacent objects on different layers (the y-optimization bound) in this
		/// layout engine.
		/// </summary>
		/// <remarks>
		/// The minimum distance ensures that there will be gaps of at least the specified value between nodes on two
		/// adjacent layers.
		/// </remarks>
		/// <seealso cref="PXl8" />
		[SpecialName]
		private void SetBetweenLayersDistance(double value)
		{
			betweenLayersDistance = value;
		}

		/// <summary>
		/// Constrains the specified nodes to be contained in one layer.
		/// </summary>
		[SpecialName]
		public void LNwA(YList<Node> nodes)
		{
			registeredConstraints.Append(new SameLayerConstraint(this, nodes));
		}

		/// <summary>
		/// Enforces that the specified node <code>o1</code> is placed <em>after</em> the specified node <code>o2</code> in the
		/// given orientation with at least the specified distance.
		/// The y-orientation represents the layering direction and the x-orientation represents the direction within a layer. Thus,
		/// to enforce the arrangement of nodes in one layer, choose the x-orientation. Use the y-orientation to enforce the ordering
		/// of the nodes along the layering direction.
		/// </summary>
		public void xNwE(Node o1, Node o2, double minDistance, ConstraintOrientation orient)
		{
			registeredConstraints.Append(new SequenceConstraint(this, o1, o2, minDistance, orient));
		}

		/// <summary>
		/// Adds a constraint that places the nodes according to the cells of the layout grid of the graph, if there is one.
		/// </summary>
		public virtual void GNDO()
		{
			registeredConstraints.Append(new GridConstraint(layoutGraph));
		}

		/// <summary>
		/// Sets whether the wrappers of the children of group nodes are connected to the wrappers of their group nodes.
		/// </summary>
		public void MNw3(bool value)
		{
			JXlv = value;
		}

		/// <summary>
		/// Constrains the specified nodes to be positioned at the specified coordinates.
		/// </summary>
		public virtual void lNDP(YList<Node> nodes, double x, double y)
		{
			registeredConstraints.Append(new PositionConstraint(this, nodes, x, y));
		}

		/// <summary>
		/// Constrains the specified nodes to be positioned within the given rectangular area.
		/// </summary>
		public virtual void lNDP(YList<Node> nodes, double x, double y, double width, double height)
		{
			// The area arguments are passed y first, matching the parameter order of
			// AreaConstraint and of the call it makes.
			registeredConstraints.Append(new AreaConstraint(this, nodes, y, x, width, height));
		}

		/// <summary>
		/// Constrains the nodes of the second list to be placed after the nodes of the first list in the given orientation
		/// with at least the specified distance.
		/// </summary>
		public void TNwY(YList<Node> f, YList<Node> t, ConstraintOrientation o, double m)
		{
			registeredConstraints.Append(new SeparationConstraint(this, f, t, o, m));
		}

		/// <summary>
		/// Forces the given nodes to be placed in a strictly ascending order.
		/// </summary>
		public virtual void IND8(YList<Node> graphNodes, ConstraintOrientation o)
		{
			registeredConstraints.Append(new OrderConstraint(this, graphNodes, o));
		}

		/// <summary>
		/// Forces the given nodes to be placed in a strictly ascending order and the distance between two successive nodes to be
		/// at least the specified distance.
		/// </summary>
		public void IND8(YList<Node> graphNodes, ConstraintOrientation o, double minDist)
		{
			registeredConstraints.Append(new DistanceOrderConstraint(this, graphNodes, o, minDist));
		}

		/// <summary>
		/// Forces the given set of nodes to have equal distances in the given orientation.
		/// </summary>
		public void SNw1(YList<Node> nodes, ConstraintOrientation o)
		{
			registeredConstraints.Append(new EqualDistanceConstraint(this, nodes, o));
		}

		/// <summary>
		/// Constrains the specified nodes to keep their initial offsets to the last node of the list in the given orientation.
		/// </summary>
		public void GNwl(YList<Node> graphNodes, ConstraintOrientation o)
		{
			registeredConstraints.Append(new RelativePositionConstraint(this, graphNodes, o));
		}

		/// <summary>
		/// Constrains the edges to be either directed or non-directed.
		/// The preferredOrientations specifies an orientation for any edges specified in the edges list.
		/// A mapping value of <c>null</c> or <code>double.NaN</code> indicates, that an edge should be non-directed. So, a value
		/// greater than zero means the target node should be placed below the source node, thus,
		/// the edge is directed downwards. A value less than zero indicates that the edge is directed up.
		/// </summary>
		public void lNwu(YList<Edge> edges, IMapper<Edge, Nullable<double>> preferredOrientations)
		{
			registeredConstraints.Append(new EdgeDirectionConstraint(this, edges, preferredOrientations));
		}

		/// <summary>
		/// Constraints the specified nodes to have equal coordinates in the given orientation.
		/// </summary>
		public virtual void xNDx(YList<Node> graphNodes, ConstraintOrientation o)
		{
			registeredConstraints.Append(new AlignmentConstraint(this, graphNodes, o));
		}

		/// <summary>
		/// Constraints the specified nodes to be positioned at the same coordinates in the given orientation
		/// offset by the specified distance.
		/// </summary>
		public virtual void xNDx(YList<Node> graphNodes, ConstraintOrientation orient, double offset)
		{
			registeredConstraints.Append(new OffsetAlignmentConstraint(this, graphNodes, orient, offset));
		}

		/// <summary>
		/// Adds the given node layout to the set of all layouts that should be arranged by the algorithm.
		/// </summary>
		protected void FXlA(ConstraintLayoutNodeBase layout)
		{
			addedWrappers.Append(layout);
			// Only wrappers that report a node are added to the lookup; the others are still
			// arranged but cannot be reached through cXlM.
			if (layout.JNww() != null)
			{
				wrappers[(Node)layout.JNww()] = layout;
			}
		}

		/// <summary>
		/// Adds the given node layouts to the set of all layouts that should be arranged by the algorithm.
		/// </summary>
		protected void xXlE(ArrayList<IConstraintLayoutNode> nodeLayouts)
		{
			int i;
			// All wrappers must be registered before the grouping pass below, because WNDu and
			// ConfigureWrappers look them up by node.
			for (i = 0; i < nodeLayouts.Size(); i++)
			{
				ConstraintLayoutNodeBase layout = (ConstraintLayoutNodeBase)(object)nodeLayouts.Get(i);
				FXlA(layout);
			}

			LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
			if (JXlv)
			{
				// The nested wrapper structure is built before ConfigureWrappers, which reads it
				// through DNw9 and GetChildren.
				WNDu(grouping, layoutGraph);
			}

			ConfigureWrappers(grouping);
		}

		/// <summary>
		/// Calls the associated <code>AddConstraint</code> method of this <code>Layouter</code> with the specified
		/// <code>LayoutConstraint</code>.
		/// </summary>
		/// <param name="layout">The layout.</param>
		/// <param name="constraint">the constraint.</param>
		protected virtual void ENDR(ConstraintLayouter layout, IArrangementConstraint constraint)
		{
			constraint.ENDR(layout);
		}

		/// <summary>
		/// This template method is called after all constraints have been added to the MixedLayout instance.
		/// This can be used to modify the the layouter before the layout instance is finally computed.
		/// </summary>
		/// <param name="layout">the MixedLayout instance that has to be configured</param>
		protected virtual void CNDe(ConstraintLayouter layout)
		{
		}

		/// <summary>
		/// Add the constraint objects to the degree layouter instance and return it.
		/// </summary>
		/// <returns>the degree layouter.</returns>
		protected ConstraintLayouter pXl3()
		{
			// Every wrapper is prepared with rNwr before the arrangement instance is built from
			// the wrapper list.
			for (int i = 0; i < addedWrappers.Size(); i++)
			{
				addedWrappers.Get(i).rNwr();
			}

			ConstraintLayouter layout = new ConstraintLayouter(layoutGraph.Context.LayoutAbortController).QXuP(addedWrappers);

			layout.vXRT(AXlQ());

			// Constraints are handed over one by one through ENDR, so subclasses can intercept or
			// replace each one.
			for (int i = 0; i < registeredConstraints.Size(); i++)
			{
				IArrangementConstraint constraint = registeredConstraints.Get(i);
				ENDR(layout, constraint);
			}

			// Spacing is set after all constraints are added, and the template method CNDe runs
			// last, so it sees the fully configured instance.
			layout.xXu8(PXl8(), JXlr());

			// call the template method
			CNDe(layout);

			return layout;
		}

		/// <summary>
		/// Configures the <see cref="GraphNodeLayoutNodeBase"/> wrappers of all top-level nodes and, recursively, of their descendants.
		/// </summary>
		private void ConfigureWrappers(LayoutGraphGrouping grouping)
		{
			foreach (Node node in layoutGraph.Nodes)
			{
				// Only top-level nodes start a descent; ConfigureWrapper recurses into children,
				// so each node is configured exactly once.
				if (grouping.GetParent(node) == null)
				{
					ConfigureWrapper(grouping, node);
				}
			}
		}

		/// <summary>
		/// Configures the <code>GraphNodeLayoutNodeBase</code> wrapper of the given node after the wrappers of its children have been configured.
		/// </summary>
		private void ConfigureWrapper(LayoutGraphGrouping grouping, Node node)
		{
			ILinkedItemEnumerable<Node> children = grouping.GetChildren(node);

			// Children are configured first, so a group wrapper is set up only after all of its
			// nested wrappers.
			if (children != null)
			{
				foreach (Node child in children)
				{
					ConfigureWrapper(grouping, child);
				}
			}

			GraphNodeLayoutNodeBase wrapper = (GraphNodeLayoutNodeBase)(object)cXlM(node);
			// A group node without children is treated like an ordinary node.
			bool isGroup = grouping.IsGroupNode(node) && grouping.HasChildren(node);
			bool isNestedGroupDirection = wrapper.PNwR();
			// With the CXla wrappers PNwR is always true, so this first passes false and the xXuy
			// argument below is false; MNwa can still turn KNwb back on.
			wrapper.KNwb(!isNestedGroupDirection);
			wrapper.xXuy(wrapper.ONwe() || isGroup && !isNestedGroupDirection);

			if (wrapper.MNwa())
			{
				wrapper.KNwb(true);
			}

			if (isGroup)
			{
				// Without a group flag mapper, every group gets false.
				wrapper.eXuN(groupFlags != null && groupFlags[node]);
			}

			// create constraints based on the nested wrapper structure
			if (wrapper.DNw9())
			{
				ConstrainChildren(wrapper);
			}
		}

		/// <summary>
		/// Recursively constrains the nested wrappers among the children of a group to keep their relative positions
		/// in both directions.
		/// </summary>
		private void ConstrainChildren(GraphNodeLayoutNodeBase group)
		{
			ArrayList<IConstraintLayoutNode> children = group.GetChildren();
			YList<Node> alignMyNodes = new YList<Node>();

			int i;
			for (i = 0; i < children.Size(); i++)
			{
				IConstraintLayoutNode renderNode = children.Get(i);

				// Only children that are themselves GraphNodeLayoutNodeBase wrappers take part; their descendants are
				// constrained first, and each one contributes the node it wraps.
				if ((object)renderNode is GraphNodeLayoutNodeBase)
				{
					GraphNodeLayoutNodeBase nested = (GraphNodeLayoutNodeBase)(object)renderNode;
					ConstrainChildren(nested);
					alignMyNodes.Add(nested.gXuW);
				}
			}

			// keep the relative positions of all children
			GNwl(alignMyNodes, ConstraintOrientation.Horizontal);
			// Both directions use the same list, so the children keep their initial offsets to the
			// last child horizontally and vertically.
			GNwl(alignMyNodes, ConstraintOrientation.Vertical);
		}

		/// <summary>
		/// Builds <code>GraphNodeLayoutNodeBase</code> tree structure based on the group nodes in the graph.
		/// </summary>
		protected virtual void WNDu(LayoutGraphGrouping grouping, LayoutGraph graph)
		{
			// connect the wrappers of the children with the wrapper of their group node
			foreach (Node groupNode in graph.Nodes)
			{
				if (grouping.IsGroupNode(groupNode))
				{
					ILinkedItemEnumerable<Node> group = grouping.GetChildren(groupNode);
					GraphNodeLayoutNodeBase rende = (GraphNodeLayoutNodeBase)(object)cXlM(groupNode);
					foreach (Node child in group)
					{
						((GraphNodeLayoutNodeBase)(object)cXlM(child)).hXum(rende);
					}
				}
			}
		}

		/// <summary>
		/// Determines whether the wrappers of both nodes return the same <c>TXuL</c> instance.
		/// </summary>
		internal bool oXlu(Node node1, Node node2)
		{
			GraphNodeLayoutNodeBase layout1 = (GraphNodeLayoutNodeBase)(object)cXlM(node1);
			GraphNodeLayoutNodeBase layout2 = (GraphNodeLayoutNodeBase)(object)cXlM(node2);
			// Reference comparison: true only when both wrappers return the very same instance,
			// including when both return null.
			return (object)layout1.TXuL() == (object)layout2.TXuL();
		}

		/// <summary>
		/// Determines whether the specified nodes satisfy a partial order in the Grid structure given.
		/// This is checked if and only if both of these nodes are placed a non-dynamic cells within the Grid.
		/// </summary>
		/// <returns><c>true</c> if the Grid contains no information about the two nodes, or if their order in the Grid is
		/// compatible with the order in the drawing. <c>false</c> if the order of the two nodes in the drawing is the
		/// reverse of their order in the Grid.
		/// </returns>
		internal bool sXlR(Node n1, Node n2)
		{
			// Without cell descriptors in the context, every pair counts as compatible.
			IMapper<Node, LayoutGrid.CellDescriptor> descriptorMapper = n1.Graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
			if (descriptorMapper == null)
			{
				return true;
			}

			LayoutGrid.CellDescriptor cell1 = descriptorMapper[n1];
			LayoutGrid.CellDescriptor cell2 = descriptorMapper[n2];
			// A missing or dynamic cell on either node puts no restriction on the order.
			if (cell1 == null || cell1.IsDynamic || cell2 == null || cell2.IsDynamic)
			{
				return true;
			}

			// Only rows are compared, and equal rows count as compatible. Example: rows 2 and 2
			// give true, rows 3 and 1 give false.
			return cell1.Row.Index <= cell2.Row.Index;
		}

		/// <summary>
		/// Converts a list of nodes to an array of specialized node defs.
		/// </summary>
		/// <returns>The array of node defs.</returns>
		internal protected ArrayList<IConstraintLayoutNode> eXle(YList<Node> nodes)
		{
			ArrayList<IConstraintLayoutNode> result = new ArrayList<IConstraintLayoutNode>();
			// The result keeps the order of the input list, which order- and sequence-based
			// constraints depend on.
			foreach (Node node in nodes)
			{
				result.Append(wrappers[node]);
			}

			return result;
		}

		/// <summary>
		/// Retrieves the node's NodeWrapper instance.
		/// </summary>
		internal protected ConstraintLayoutNodeBase cXlM(Node node)
		{
			return wrappers[node];
		}

		/// <summary>
		/// Returns the minimal and maximal coordinates of all specified nodes.
		/// This method takes the border area of nested group nodes into account.
		/// </summary>
		/// <param name="nodes">the nodes to be considered.</param>
		/// <returns>the minimal and maximal coordinates of all specified nodes.</returns>
		protected virtual RectD SNDM(ArrayList<IConstraintLayoutNode> nodes)
		{
			// The extremes start at the opposite limits, so an empty list yields a rectangle at
			// MaxValue/MinValue with a negative width and height.
			double minx = double.MaxValue;
			double maxx = double.MinValue;
			double miny = double.MaxValue;
			double maxy = double.MinValue;

			for (int i = 0; i < nodes.Size(); i++)
			{
				ConstraintLayoutNodeBase n = (ConstraintLayoutNodeBase)(object)nodes.Get(i);

				RectD rec = n.CNwD();
				// Each side is pushed outwards by the wrapper's border value, so group borders
				// count toward the extent.
				minx = Math.Min(rec.X - n.qNwG(), minx);
				maxx = Math.Max(rec.X + rec.Width + n.HNwo(), maxx);
				miny = Math.Min(rec.Y - n.FNwi(), miny);
				maxy = Math.Max(rec.Y + rec.Height + n.ENwQ(), maxy);
			}

			double width = maxx - minx;
			double height = maxy - miny;
			return new RectD(minx, miny, width, height);
		}

		/// <summary>
		/// Converts the given double to their rounded fixpoint representations using the given factor.
		/// </summary>
		/// <remarks>
		/// Note that the overflow conditions are dependent on the factor given, i.e. with a factor of 1000, the result will
		/// always be less than <c>Int64.MaxValue/1000</c> and greater than <c>Int64.MinValue/1000</c>.
		/// </remarks>
		/// <param name="v">The value to convert.</param>
		/// <param name="factor">The factor to use.</param>
		/// <returns>The fixpoint representation of v.</returns>
		protected internal static double IXlx(double v, double factor)
		{
			// Rounds half up to the nearest step of 1/factor. Example: v = 1.23456 with factor
			// 10000 gives floor(12345.6 + 0.5) = 12346, and the result is 1.2346.
			double v2 = Math.Floor(((v * factor)) + 0.5);
			// NaN input, or NaN from an infinite value times zero, maps to 0 instead of
			// propagating.
			if (double.IsNaN(v2))
			{
				return 0;
			}
			// min and max values for int64 (long in c#)
			if ((v2 >= 9.223372036854776E+18))
			{
				return 9.223372036854776E+18;
			}
			if ((v2 <= -9.223372036854776E+18))
			{
				return -9.223372036854776E+18;
			}
			// Truncating through long drops any fraction left over by floating point error after
			// rounding.
			return ((long)v2) / factor;
		}

		[SpecialName]
		public ConstraintLayouter.IGridCellFilter AXlQ()
		{
			return layoutOption;
		}

		[SpecialName]
		public void nXli(ConstraintLayouter.IGridCellFilter value)
		{
			layoutOption = value;
		}

		private sealed class AlignmentConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly ConstraintCollectingStageBase owner;

			public AlignmentConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.sXR3(this.owner.eXle(this.nodes), this.orientation);
			}

			[SpecialName]
			public int eNwL()
			{
				return 11;
			}
		}

		private sealed class OffsetAlignmentConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly double offset;
			private readonly ConstraintCollectingStageBase owner;

			public OffsetAlignmentConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation, double offset)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
				this.offset = offset;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.yXRY(this.owner.eXle(this.nodes), this.orientation, this.offset);
			}

			[SpecialName]
			public int eNwL()
			{
				return 11;
			}
		}

		private sealed class OrderConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly ConstraintCollectingStageBase owner;

			internal OrderConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.jXRg(this.owner.eXle(this.nodes), this.orientation);
			}

			[SpecialName]
			public int eNwL()
			{
				return 3;
			}
		}

		private sealed class DistanceOrderConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly double minDistance;
			private readonly ConstraintCollectingStageBase owner;

			internal DistanceOrderConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation, double minDistance)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
				this.minDistance = minDistance;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.NXR7(this.owner.eXle(this.nodes), this.orientation, this.minDistance);
			}

			[SpecialName]
			public int eNwL()
			{
				return 3;
			}
		}

		private sealed class EqualDistanceConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly ConstraintCollectingStageBase owner;

			internal EqualDistanceConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.JXRX(this.owner.eXle(this.nodes), this.orientation);
			}

			[SpecialName]
			public int eNwL()
			{
				return 4;
			}
		}

		private sealed class RelativePositionConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintOrientation orientation;
			private readonly ConstraintCollectingStageBase owner;

			internal RelativePositionConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, ConstraintOrientation orientation)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.orientation = orientation;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				// Walks backwards from the end of the list to the last non-null entry; tail counts
				// the trailing entries up to and including that pivot.
				int tail = 0;
				Node pivot = null;

				// With fewer than two nodes the loop never runs, pivot stays null, and no
				// constraint is added.
				while (pivot == null && tail < this.nodes.Count - 1)
				{
					tail++;
					pivot = this.nodes[this.nodes.Count - tail];
				}

				if (pivot != null)
				{
					// Offsets are taken only for the entries before the pivot. Example: nodes a,
					// b, c give tail 1, pivot c, and offsets for a and b.
					double[] offsets = new double[this.nodes.Count - tail];

					ICursor<Node> cursor = this.nodes.GetCursor();
					for (int i = 0; i < offsets.Length; i++)
					{
						Node ncur = cursor.Current;
						// Null entries keep an offset of 0.
						if (ncur != null)
						{
							offsets[i] = this.GetOffset(pivot, ncur, this.orientation);
						}
						cursor.Next();
					}

					ArrayList<IConstraintLayoutNode> wrappedNodes = this.owner.eXle(this.nodes);
					// Called once for each trailing entry counted in tail, so that wrappedNodes
					// lines up with the offsets array.
					for (int i = 1; i <= tail; i++)
					{
						CollectionOps.RemoveLast(wrappedNodes);
					}

					layout.AddRelativePositionConstraint(this.owner.cXlM(pivot), wrappedNodes, offsets, this.orientation);
				}
			}

			[SpecialName]
			public int eNwL()
			{
				return 6;
			}

			private double GetOffset(Node reference, Node n, ConstraintOrientation o)
			{
				// Offsets come from the initial centers, so the nodes keep their starting
				// distances to the pivot.
				PointD center = this.owner.gXlU[n];
				PointD refPos = this.owner.gXlU[reference];
				if (o != ConstraintOrientation.Horizontal)
				{
					return center.Y - refPos.Y;
				}
				else
				{
					return center.X - refPos.X;
				}
			}
		}

		private sealed class EdgeDirectionConstraint : IArrangementConstraint
		{
			private readonly YList<Edge> edges;
			private readonly IMapper<Edge, double?> preferredOrientations;
			private readonly ConstraintCollectingStageBase owner;

			internal EdgeDirectionConstraint(ConstraintCollectingStageBase owner, YList<Edge> edges, IMapper<Edge, double?> preferredOrientations)
			{
				this.owner = owner;
				this.edges = edges;
				this.preferredOrientations = preferredOrientations;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				foreach (Edge edge in this.edges)
				{
					Node target = edge.Target;
					Node source = edge.Source;
					// Direction is enforced only when both end nodes' wrappers return the same
					// TXuL instance.
					if (this.owner.oXlu(source, target))
					{
						// A null mapping gives 0, and NaN fails both comparisons below, so in both
						// cases the edge stays non-directed.
						double val = preferredOrientations[edge].GetValueOrDefault();

						if (val > 0)
						{
							// The ordering is skipped when the grid rows of the two nodes say the
							// opposite, so grid cells win over edge direction.
							if (this.owner.sXlR(source, target))
							{
								// The 0.01 minimum distance asks for a strictly lower target
								// without adding visible spacing.
								layout.AddSeparationConstraint(this.owner.eXle(new YList<Node>(source)), this.owner.eXle(new YList<Node>(target)), ConstraintOrientation.Vertical, 0.01);
							}
						}
						else if (val < 0)
						{
							if (this.owner.sXlR(target, source))
							{
								layout.AddSeparationConstraint(this.owner.eXle(new YList<Node>(target)), this.owner.eXle(new YList<Node>(source)), ConstraintOrientation.Vertical, 0.01);
							}
						}
					}
				}
			}

			[SpecialName]
			public int eNwL()
			{
				return 7;
			}
		}

		private sealed class SeparationConstraint : IArrangementConstraint
		{
			private readonly YList<Node> firstNodes;
			private readonly YList<Node> secondNodes;
			private readonly ConstraintOrientation orientation;
			private readonly double minDistance;
			private readonly ConstraintCollectingStageBase owner;

			internal SeparationConstraint(ConstraintCollectingStageBase owner, YList<Node> firstNodes, YList<Node> secondNodes, ConstraintOrientation orientation, double minDistance)
			{
				this.owner = owner;
				this.firstNodes = firstNodes;
				this.secondNodes = secondNodes;
				this.orientation = orientation;
				this.minDistance = minDistance;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.AddSeparationConstraint(this.owner.eXle(this.firstNodes), this.owner.eXle(this.secondNodes), this.orientation, this.minDistance);
			}

			[SpecialName]
			public int eNwL()
			{
				return 2;
			}
		}

		private sealed class AreaConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly double y;
			private readonly double x;
			private readonly double width;
			private readonly double height;
			private readonly ConstraintCollectingStageBase owner;

			internal AreaConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, double y, double x, double width, double height)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.y = y;
				this.x = x;
				this.width = width;
				this.height = height;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.yXR5(this.owner.eXle(this.nodes), this.y, this.x, this.width, this.height);
			}

			[SpecialName]
			public int eNwL()
			{
				return 10;
			}
		}

		private sealed class PositionConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly double x;
			private readonly double y;
			private readonly ConstraintCollectingStageBase owner;

			internal PositionConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes, double x, double y)
			{
				this.owner = owner;
				this.nodes = nodes;
				this.x = x;
				this.y = y;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.EXRy(this.owner.eXle(this.nodes), this.x, this.y);
			}

			[SpecialName]
			public int eNwL()
			{
				return 1;
			}
		}

		private sealed class GridConstraint : IArrangementConstraint
		{
			internal readonly LayoutGraph graph;

			internal GridConstraint(LayoutGraph graph)
			{
				this.graph = graph;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				// The constraint adds nothing unless the graph has both a layout grid and cell
				// descriptors.
				LayoutGrid grid = GraphPathHelpers.GetLayoutGrid(graph);
				IMapper<Node, LayoutGrid.CellDescriptor> descriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
				if (grid != null && descriptors != null)
				{
					// The lookup casts each wrapper to GraphNodeLayoutNodeBase, so every wrapper passed to the
					// arrangement must be one.
					layout.gXRA(grid, Mappers.FromDelegate<IConstraintLayoutNode, LayoutGrid.CellDescriptor>(new DataGetter<IConstraintLayoutNode, LayoutGrid.CellDescriptor>(dataHolder => descriptors[((GraphNodeLayoutNodeBase)(object)dataHolder).lXlZ()]), null));
				}
			}

			[SpecialName]
			public int eNwL()
			{
				return 9;
			}
		}

		private sealed class SameLayerConstraint : IArrangementConstraint
		{
			private readonly YList<Node> nodes;
			private readonly ConstraintCollectingStageBase owner;

			internal SameLayerConstraint(ConstraintCollectingStageBase owner, YList<Node> nodes)
			{
				this.owner = owner;
				this.nodes = nodes;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.CXRc(this.owner.eXle(this.nodes));
			}

			[SpecialName]
			public int eNwL()
			{
				return 8;
			}
		}

		private sealed class SequenceConstraint : IArrangementConstraint
		{
			private readonly Node first;
			private readonly Node second;
			private readonly double minDistance;
			private readonly ConstraintOrientation orientation;
			private readonly ConstraintCollectingStageBase owner;

			public SequenceConstraint(ConstraintCollectingStageBase owner, Node first, Node second, double minDistance, ConstraintOrientation orientation)
			{
				this.owner = owner;
				this.first = first;
				this.second = second;
				this.minDistance = minDistance;
				this.orientation = orientation;
			}

			public void ENDR(ConstraintLayouter layout)
			{
				layout.pXup(this.owner.cXlM(this.first), this.owner.cXlM(this.second), this.minDistance, this.orientation);
			}

			[SpecialName]
			public int eNwL()
			{
				return 12;
			}
		}
	}
}
