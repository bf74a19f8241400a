/*
 * Moves whole connected components of a graph so that constraints spanning several components
 * hold. ApplyLayoutImpl numbers the components and wraps each as a ComponentItem whose bounding
 * box is a solver item. It feeds the context's constraints through ConstraintCollector, which
 * records area constraints and turns node-set separations into separations between component
 * items. divideComponents assigns each component to at most one area and adds those constraints,
 * the solver runs, and copyNodeLayouts shifts every node by its component's displacement. The
 * shared UnionFind records which components the constraints link; without area constraints those
 * groups drive a final plain ComponentLayout pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// A component layout that moves whole connected components so that constraints spanning several
	/// components are satisfied. If no area constraints are given, the components that are linked by
	/// constraints are arranged together by a plain <see cref="ComponentLayout"/> afterwards.
	/// </summary>
	internal class ConstrainedComponentLayout : ComponentLayout
	{
		/// <summary>
		/// Only keeps the context; its constraints are read when the layout runs.
		/// </summary>
		internal ConstrainedComponentLayout(LayoutConstraintTranslatorContext constraints) : base(null)
		{
			_constraintSource = constraints;
		}
		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			_constraints = new ArrayList<AreaConstraint>();
			// Reset on every run because divideComponents clears it whenever area constraints
			// exist.
			isSpreadComponents = true;
			_componentIndices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
			int componentCount = FindGraphComponents(graph, _componentIndices);
			// With zero or one component there is nothing to move relative to anything else, so
			// node positions stay untouched.
			if (componentCount <= 1) return;
			_components = new ComponentItem[componentCount];
			_unionFind = new UnionFind(this, componentCount);
			for (int i = 0; i < componentCount; i++) _components[i] = new ComponentItem(null);
			// Every node is added to the item of its component index. ComponentIndex is rewritten
			// with the same value for each node of that component.
			foreach (Node node in graph.Nodes)
			{
				var com = _componentIndices[node];
				ComponentItem component = _components[com];
				component.ComponentIndex = com;
				component.Nodes.Add(node);
			}
			// Bounds must be computed after all nodes are added. The first call also fixes
			// OriginalBounds, which copyNodeLayouts uses as the reference for the shift.
			for (int i = 0; i < componentCount; i++) _components[i].UpdateBounds();
			var comps = new ArrayList<IConstraintLayoutNode>(_components.Length);
			for (int i = 0; i < _components.Length; i++) comps.Append(_components[i]);
			_egsolver = new ConstraintLayouter().QXuP<IConstraintLayoutNode>(comps);
			// Translation runs only when the context recorded at least one constraint. The
			// collector appends area constraints and adds component-level separations directly to
			// the solver.
			var constraintData = _constraintSource.JgLE() ? null : _constraintSource.sgNB();
			if (constraintData != null)
			{
				constraintData.nX1H(graph, new ConstraintCollector(this));
			}
			_egsolver.CXRc(comps);
			// Must run after collection, because every area constraint's node counts are needed
			// before each component is assigned to a single area.
			divideComponents();
			_egsolver.Solve(null);
			// The solver only moved component rectangles, so node centers are updated afterwards
			// from each rectangle's displacement.
			copyNodeLayouts();
			if (isSpreadComponents)
			{
				// The union-find groups become temporary component IDs, so nodes of components
				// linked by a constraint share one ID during the plain ComponentLayout run. IDs
				// already registered under the key are restored afterwards.
				var nodesByComponent = getComponentIDs();
				var existingIDs = graph.Context.GetItemData<IComparable>(ComponentIdDataKey);
				graph.Context.AddItemData<IComparable>(ComponentIdDataKey, nodesByComponent);
				new ComponentLayout(null).ApplyLayout(graph);
				graph.Context.Remove<IComparable>(ComponentIdDataKey);
				if (existingIDs != null)
				{
					graph.Context.AddItemData<IComparable>(ComponentIdDataKey, existingIDs);
				}
			}
		}
		/// <summary>
		/// Each node gets the position of its set in GetDisjointSets' result. With components 0 and
		/// 2 united and 1 alone, the sets come out as [1] then [0,2], so the nodes of 1 get ID 0
		/// and the nodes of 0 and 2 get ID 1.
		/// </summary>
		private IMapper<Node, IComparable> getComponentIDs()
		{
			IMapper<Node, IComparable> nodesByComponent = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, IComparable>();
			var nodes = _unionFind.GetDisjointSets();
			for (var i = 0; i < nodes.Size(); i++)
			{
				var comp = nodes.Get(i);
				for (var j = 0; j < comp.Size(); j++)
					foreach (zaldaNia.Layout.Graph.Node node in comp.Get(j).Nodes)
						nodesByComponent[node] = i;
			}
			return nodesByComponent;
		}
		private void divideComponents()
		{
			// Without area constraints the method returns with isSpreadComponents still true, so
			// the spreading pass runs.
			if (_constraints.Size() <= 0) return;
			isSpreadComponents = false;
			int compCount = _components.Length;
			// The loop variable runs over component indices. For each component only the
			// constraint holding most of its nodes keeps a count, so afterwards each component has
			// a nonzero count in at most one area.
			for (int dim = 0; dim < compCount; ++dim)
			{
				int largestLayer = -1;
				int largestConstraint = -1;
				for (int cons = 0; cons < _constraints.Size(); cons++)
				{
					AreaConstraint constraint = _constraints.Get(cons);
					int support = constraint.GetNodeCount(dim);
					// Strict comparison means ties go to the earlier constraint. Counts 3, 5, 5 in
					// constraints A, B, C: A leads, B takes over and zeroes A, C ties and is
					// zeroed, so only B keeps 5.
					if (support > largestLayer)
					{
						if (largestConstraint >= 0)
							_constraints.Get(largestConstraint).SetNodeCount(dim, 0);
						largestLayer = support;
						largestConstraint = cons;
					}
					else
					{
						constraint.SetNodeCount(dim, 0);
					}
				}
			}
			// Applied only after all counts are reduced, so a component is constrained inside a
			// single area.
			for (int i = 0; i < _constraints.Size(); i++)
			{
				_constraints.Get(i).Apply();
			}
		}
		private void copyNodeLayouts()
		{
			for (int component = 0; component < _components.Length; component++)
			{
				ComponentItem comp = _components[component];
				// Original X 10 and solved X 40 give deltaX 30, and every node center of the
				// component moves right by 30.
				double deltaX = comp.Bounds.X - comp.OriginalBounds.Value.X;
				double deltaY = comp.Bounds.Y - comp.OriginalBounds.Value.Y;
				foreach (zaldaNia.Layout.Graph.Node node in comp.Nodes)
				{
					PointD position = node.Layout.Center;
					node.Layout.SetCenter(position.X + deltaX, position.Y + deltaY);
				}
			}
		}
		#region nested types
		/// <summary>
		/// Receives the translated constraints. Only the area call and the two-set separation call
		/// act; every other constraint kind is ignored at component level.
		/// </summary>
		private sealed class ConstraintCollector : IConstraintReceiver
		{
			/// <summary>
			/// Only recorded here; the solver receives it later in divideComponents.
			/// </summary>
			public void lNDP(YList<zaldaNia.Layout.Graph.Node> nodes, double x, double y, double width, double height)
			{
				_layout._constraints.Append(new AreaConstraint(_layout, nodes, x, y, width, height));
			}
			/// <summary>
			/// Each component gets a net count: minus one for every node in nodes1, plus one for
			/// every node in nodes2. Negative components go to the left set and positive ones to
			/// the right set. A component with two nodes in nodes1 and one in nodes2 nets -1 and
			/// goes left; balanced components are left out.
			/// </summary>
			public void TNwY(YList<zaldaNia.Layout.Graph.Node> nodes1, YList<zaldaNia.Layout.Graph.Node> nodes2, ConstraintOrientation orientation, double distance)
			{
				var sups = new int[_layout._components.Length];
				foreach (zaldaNia.Layout.Graph.Node node in nodes1)
				{
					sups[_layout._componentIndices[node]]--;
				}
				foreach (zaldaNia.Layout.Graph.Node node in nodes2)
				{
					sups[_layout._componentIndices[node]]++;
				}
				var left = new ArrayList<IConstraintLayoutNode>();
				var right = new ArrayList<IConstraintLayoutNode>();
				ComponentItem prevComp = null;
				for (int comp = 0; comp < sups.Length; comp++)
				{
					if (sups[comp] < 0) left.Append(_layout._components[comp]);
					else if (sups[comp] > 0) right.Append(_layout._components[comp]);
					// Consecutive involved components are united, so all components touched by
					// this constraint end up in one union-find set.
					if (sups[comp] != 0)
					{
						if (prevComp != null)
							_layout._unionFind.Union(prevComp.ComponentIndex, comp);
						prevComp = _layout._components[comp];
					}
				}
				// If every involved node lies in one component, or all components cancel out, no
				// solver constraint is added.
				if (left.Size() > 0 && right.Size() > 0) _layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(left, right, orientation, distance);
			}
			public void lNDP(YList<zaldaNia.Layout.Graph.Node> nodes, double min, double max)
			{
			}
			public void xNwE(zaldaNia.Layout.Graph.Node node1, zaldaNia.Layout.Graph.Node node2, double distance, ConstraintOrientation orientation)
			{
			}
			public void IND8(YList<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
			{
			}
			public void IND8(YList<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation, double distance)
			{
			}
			public void SNw1(YList<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
			{
			}
			public void LNwA(YList<zaldaNia.Layout.Graph.Node> nodes)
			{
			}
			public void jNwm(double first, double second)
			{
			}
			public void GNDO()
			{
			}
			public void MNw3(bool value)
			{
			}
			public void lNwu(YList<Edge> edges, IMapper<Edge, double?> values)
			{
			}
			public void GNwl(YList<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
			{
			}
			public void xNDx(YList<zaldaNia.Layout.Graph.Node> nodes, zaldaNia.Layout.ConstraintOrientation orientation, double distance)
			{
			}
			public void xNDx(YList<zaldaNia.Layout.Graph.Node> nodes, ConstraintOrientation orientation)
			{
			}
			#region private fields
			private readonly ConstrainedComponentLayout _layout;
			#endregion
			internal ConstraintCollector(ConstrainedComponentLayout layout)
			{
				_layout = layout;
			}
		}
		// A connected component as an item for the constraint solver.
		private class ComponentItem : ConstraintLayoutNodeBase
		{
			/// <summary>
			/// The solver reads the rectangle through CNwD and writes its result through CNwj, so
			/// Bounds holds the solved position.
			/// </summary>
			public override RectD CNwD()
			{
				return Bounds;
			}
			public override void CNwj(RectD bounds)
			{
				Bounds = bounds;
			}
			public override bool wNwP()
			{
				return true;
			}
			public override bool MNw8()
			{
				return false;
			}
			#region private fields
			internal readonly YList<zaldaNia.Layout.Graph.Node> Nodes;
			#endregion
			#region internal fields
			internal int ComponentIndex;
			/// <summary>
			/// Nullable so that only the first UpdateBounds call records it.
			/// </summary>
			internal RectD? OriginalBounds;
			internal RectD Bounds;
			#endregion
			internal ComponentItem(object tag) : base(tag)
			{

				Nodes = new YList<zaldaNia.Layout.Graph.Node>();
			}
			internal void UpdateBounds()
			{
				RectD boundingBox = LayoutGeometry.GetNodeBounds(Nodes.ToArray());
				Bounds = new RectD(boundingBox.X, boundingBox.Y, boundingBox.Width, boundingBox.Height);
				if (!OriginalBounds.HasValue) OriginalBounds = Bounds;
			}
		}
		/// <summary>
		/// A zero-sized solver item for one side of an area. AreaConstraint sets only X for the
		/// left and right sides and only Y for the top and bottom.
		/// </summary>
		private sealed class BorderItem : ConstraintLayoutNodeBase
		{
			internal BorderItem(object tag) : base(tag)
			{
			}
			public override RectD CNwD()
			{
				return new RectD(X, Y, 0, 0);
			}
			public override bool MNw8()
			{
				return true;
			}
			public override void CNwj(RectD bounds)
			{
				X = bounds.X;
				Y = bounds.Y;
			}
			public override double bNwT()
			{
				return 100000;
			}
			#region internal fields
			internal double X;
			internal double Y;
			#endregion
		}
		/// <summary>
		/// The constructor counts the constraint's nodes per component and registers four border
		/// items with the solver. Apply later ties the borders to the rectangle's size and keeps
		/// the chosen components between them.
		/// </summary>
		private sealed class AreaConstraint
		{
			internal AreaConstraint(ConstrainedComponentLayout layout, YList<zaldaNia.Layout.Graph.Node> nodes, double x, double y, double width, double height)
			{
				_layout = layout;
				_nodeCounts = new int[_layout._components.Length];
				_left = new BorderItem(null);
				_right = new BorderItem(null);
				_top = new BorderItem(null);
				_bottom = new BorderItem(null);
				foreach (zaldaNia.Layout.Graph.Node node in nodes)
				{
					// A node listed twice is counted twice.
					_nodeCounts[_layout._componentIndices[node]]++;
				}
				_left.X = x;
				_right.X = x + width;
				_top.Y = y;
				_bottom.Y = y + height;
				_layout._egsolver.YXur(_left);
				_layout._egsolver.YXur(_right);
				_layout._egsolver.YXur(_top);
				_layout._egsolver.YXur(_bottom);
			}
			public int GetNodeCount(int component)
			{
				return _nodeCounts[component];
			}
			public void Apply()
			{
				// Apply runs before Solve, so these distances are the constructor's width and
				// height. With x 0 and width 200, the left border is at 0 and the right at 200,
				// giving a horizontal separation of 200.
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(ToList(_left), ToList(_right), ConstraintOrientation.Horizontal, _right.X - _left.X);
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(ToList(_top), ToList(_bottom), ConstraintOrientation.Vertical, _bottom.Y - _top.Y);
				ComponentItem previousComponent = null;
				for (int i = 0; i < _nodeCounts.Length; i++)
				{
					// After divideComponents only components assigned to this area remain nonzero.
					// Each is constrained inside it, and all of them are united into one set.
					if (_nodeCounts[i] > 0)
					{
						ArrayList<IConstraintLayoutNode> items = new ArrayList<IConstraintLayoutNode>();
						items.Append(_layout._components[i]);
						ConstrainInside(items);
						if (previousComponent != null)
							_layout._unionFind.Union(previousComponent.ComponentIndex, i);
						previousComponent = _layout._components[i];
					}
				}
			}
			/// <summary>
			/// Four separations with distance 0 keep the items after the left and top borders and
			/// before the right and bottom borders.
			/// </summary>
			private void ConstrainInside(ArrayList<IConstraintLayoutNode> items)
			{
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(ToList(_left), items, ConstraintOrientation.Horizontal, 0);
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(items, ToList(_right), ConstraintOrientation.Horizontal, 0);
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(ToList(_top), items, ConstraintOrientation.Vertical, 0);
				_layout._egsolver.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(items, ToList(_bottom), ConstraintOrientation.Vertical, 0);
			}
			private ArrayList<IConstraintLayoutNode> ToList(IConstraintLayoutNode item)
			{
				ArrayList<IConstraintLayoutNode> items = new ArrayList<IConstraintLayoutNode>();
				items.Append(item);
				return items;
			}
			public void SetNodeCount(int component, int count)
			{
				_nodeCounts[component] = count;
			}
			#region private fields
			private readonly int[] _nodeCounts;
			private readonly ConstrainedComponentLayout _layout;
			private readonly BorderItem _left;
			private readonly BorderItem _right;
			private readonly BorderItem _top;
			private readonly BorderItem _bottom;
			#endregion
		}
		/// <summary>
		/// Parent entries of -1 mark roots. There is no path compression or ranking, so Find walks
		/// the full parent chain recursively.
		/// </summary>
		private sealed class UnionFind
		{
			internal UnionFind(ConstrainedComponentLayout layout, int size)
			{
				_layout = layout;
				Init(size);
			}
			public void Init(int size)
			{
				_size = size;
				_parents = new int[_size];
				for (int i = 0; i < size; i++)
				{
					_parents[i] = -1;
				}
			}
			public int Find(int element)
			{
				if (_parents[element] == -1)
				{
					return element;
				}
				return Find(_parents[element]);
			}
			public void Union(int a, int b)
			{
				int rootA = Find(a);
				int rootB = Find(b);
				// The root of a becomes a child of the root of b; uniting elements already in the
				// same set changes nothing.
				if (rootA != rootB)
					_parents[rootA] = rootB;
			}
			#region private fields
			internal int _size;
			#endregion
			internal int[] _parents;
			/// <summary>
			/// Sets are bucketed by root index and returned in ascending root order, so a set's
			/// position depends on which element is its root.
			/// </summary>
			public ArrayList<ArrayList<ComponentItem>> GetDisjointSets()
			{
				ArrayList<ComponentItem>[] set = new ArrayList<ComponentItem>[_size];
				for (int i = 0; i < _size; i++)
				{
					int si = Find(i);
					if (set[si] == null)
					{
						set[si] = new ArrayList<ComponentItem>();
					}
					set[si].Append(_layout._components[i]);
				}
				ArrayList<ArrayList<ComponentItem>> ret = new ArrayList<ArrayList<ComponentItem>>();
				for (int i = 0; i < _size; i++)
				{
					if (set[i] != null)
					{
						ret.Append(set[i]);
					}
				}
				return ret;
			}
			#region private fields
			private readonly ConstrainedComponentLayout _layout;
			#endregion
		}
		#endregion
		#region private fields
		private UnionFind _unionFind;

		private readonly LayoutConstraintTranslatorContext _constraintSource;

		private bool isSpreadComponents = true;

		/// <summary>
		/// Indexed by the component numbers stored in _componentIndices; the union-find and the
		/// node counts use the same indices.
		/// </summary>
		private ComponentItem[] _components;
		private ArrayList<AreaConstraint> _constraints;
		private IMapper<Node, int> _componentIndices;
		private ConstraintLayouter _egsolver;
		#endregion
	}
}
