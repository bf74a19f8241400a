namespace W3
{
	using System;
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;

	using System.Runtime.CompilerServices;

	/// <summary>
	/// Layout stage that wraps every node of the graph and arranges them according to the collected constraints.
	/// </summary>
	internal class CXla : ConstraintCollectingStageBase
	{
		/// <summary>
		/// Data key for the weights of the nodes of the <code>LayoutGraph</code>.
		/// </summary>
		public static readonly NodeDataKey<double> mXlq = bXdP.xXWg;

		/// <summary>
		/// Returns the flag that is passed on when the insets of the node wrappers are determined.
		/// </summary>
		[SpecialName]
		public bool XXl9()
		{
			return insetsFlag;
		}

		/// <summary>
		/// Sets the flag that is passed on when the insets of the node wrappers are determined.
		/// </summary>
		[SpecialName]
		public void GXlc(bool value)
		{
			insetsFlag = value;
		}

		private readonly IMapper<Node, double> nodeWeights;

		private bool insetsFlag;

		/// <summary>
		/// Initializes a CXla object for the given graph, using the current node centers as initial positions.
		/// </summary>
		/// <param name="graph">the graph to arrange</param>
		public CXla(LayoutGraph graph) : base(graph,
			Mappers.FromDelegate(new DataGetter<Node, PointD>(delegate(Node node)
			{
				// The centers are read when looked up, not copied here, so they reflect the node
				// layouts at the time a constraint queries them.
				return node.Layout.Center;
			}),
			null), null)
		{
			// May be null when the graph has no weights; bNwT then uses 1.
			nodeWeights = graph.Context.GetItemData<double>(mXlq);
		}

		/// <summary>
		/// This method has to be called after all constraint factories passed to this algorithm have modified their constraint.
		/// </summary>
		/// <seealso cref="ConstraintCollectingStageBase.Run()"/>
		public override void Run()
		{
			ArrayList<IConstraintLayoutNode> nodeLayouts = new ArrayList<IConstraintLayoutNode>();
			foreach (Node n in layoutGraph.Nodes)
			{
				// Every node is wrapped, group nodes included, before xXlE builds the group
				// structure.
				NodeWrapper nodeLayout = new NodeWrapper(this, layoutGraph, n);
				nodeLayouts.Append(nodeLayout);
			}

			xXlE(nodeLayouts);

			// The base call builds and runs the arrangement, so the wrappers have to be registered
			// before it.
			base.Run();
		}

		/// <summary>
		/// Specific node layout implementation for this stage.
		/// </summary>
		private class NodeWrapper : GraphNodeLayoutNodeBase
		{
			private readonly CXla owner;

			internal NodeWrapper(CXla owner, LayoutGraph graph, Node node) : base(graph, node, true)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Always returns <code>true</code>.
			/// </summary>
			[SpecialName]
			public override bool PNwR()
			{
				return true;
			}

			/// <summary>
			/// Always returns <code>false</code>.
			/// </summary>
			[SpecialName]
			public override bool ONwe()
			{
				return false;
			}

			/// <summary>
			/// Returns the bounding box of the underlying node.
			/// </summary>
			public override RectD CNwD()
			{
				// The box is computed once and cached, so later changes to the node's layout are
				// not seen by this wrapper.
				if (TXu2.HasValue)
				{
					return TXu2.Value;
				}

				double width = gXuW.Layout.Width;
				double height = gXuW.Layout.Height;

				double x = gXuW.Layout.CenterX;
				double y = gXuW.Layout.CenterY;

				TXu2 = new RectD(x - width / 2, y - height / 2, width, height);

				return TXu2.Value;
			}

			/// <summary>
			/// Returns the specified weight for the underlying node, or 1 if no weights are registered.
			/// </summary>
			public override double bNwT()
			{
				// A weight of 0 is accepted; only negative weights raise an error.
				double nodeWeight = owner.nodeWeights != null ? owner.nodeWeights[gXuW] : 1;
				if (nodeWeight < 0)
				{
					throw new System.InvalidOperationException("No node may have a negative weight");
				}

				return nodeWeight;
			}

			/// <summary>
			/// Returns the insets of the underlying node.
			/// </summary>
			public override InsetsD xNwS()
			{
				return tXlf(owner.XXl9());
			}

			/// <summary>
			/// Applies the given bounds to the underlying node.
			/// </summary>
			public override void CNwj(RectD rect)
			{
				// Adaptations to internal fixpoint representation
				double width = ConstraintCollectingStageBase.IXlx(rect.Width, 10000);
				// The width is rounded first because the horizontal center is computed from the
				// rounded width.
				double height = ConstraintCollectingStageBase.IXlx(rect.Height, 10000);
				double cx = ConstraintCollectingStageBase.IXlx(rect.X + width / 2, 10000);
				double cy = ConstraintCollectingStageBase.IXlx(rect.Y + rect.Height / 2, 10000);

				// The size is written only when xXlz holds and MNwa does not; otherwise the node
				// keeps its size.
				if (xXlz() && !MNwa())
				{
					gXuW.Layout.SetSize(width, height);
				}

				// The center is written only when pNwK is false, so such nodes keep their
				// position.
				if (!pNwK())
				{
					gXuW.Layout.SetCenter(cx, cy);
				}
			}
		}
	}
}
