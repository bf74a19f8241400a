using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical;
#pragma warning disable
/// <summary>
/// Provider for ordered layer constraints a hierarchical layout algorithm uses to compute layers.
/// <para />
/// <para>
/// <em><strong>Piggy-bank scenario per graph element:</strong></em><br />
/// An instance of <see langword="this" /> can hold a number of constraints that separate
/// nodes of the source graph in sets that are sorted in strict order according to the values
/// defined per node in the <see cref="NodeComparables" /> mapping.<br />
/// To arrange nodes in this way create a number of sets of arbitrary size, define an order on the elements in every
/// set by
/// specifying a comparable object in the mapping for every node. Then for every source node choose (at least)
/// one destination node that is to appear higher in the final layout and call
/// <see cref="PlaceInOrder(TNode, TNode, int, int, int)" /> with both nodes. Do not specify a destination node
/// across  value differences.
/// <ul>
/// <li> All nodes in a set <em>must</em> be explicitly constrained by <see cref="PlaceInOrder(TNode, TNode, int, int, int)" />.
/// </li>
/// </ul>
/// <em>Example:</em><br />
/// Set A, B are sets with different comparable values.<br />
/// Nodes in set A have lower number in their comparable values.<br />
/// An example configuration of two node of different sets could be:<br />
/// <br />
/// <code>
/// A := A1, A2, A3
/// B := B1, B2, B3
/// A1  &lt; A2  &lt; A3
/// B1  &lt; B2  &lt; B3
/// (A1 &lt; B1) =&gt; (A&lt;B)
/// </code>
/// <br />
/// B1 cannot be explicitly constrained to A1 to maintain the transitive order of A1 &lt; B1 &lt; B2.<br />
/// Explicit constraints, which does not conform to the strict order defined by the mapping, may result in
/// an exception.
/// </para>
/// </summary>
public sealed class LayerConstraintData<TNode>
where TNode : class
{
	/// <summary>
	/// Holds every constraint added through the public methods; ApplyTo derives a separate copy
	/// when node comparables are set, so group ordering never writes into this store.
	/// </summary>
	private readonly OrderingConstraintStore<TNode> constraints = new OrderingConstraintStore<TNode>();

	private sealed class ComparableComparer : IComparer<TNode>
	{
		private readonly IMapper<TNode, IComparable> comparableMapping;

		public ComparableComparer([NotNull] IMapper<TNode, IComparable> comparableMapping)
		{
			this.comparableMapping = comparableMapping;
		}

		/// <summary>
		/// Null comparables sort after every non-null one, so nodes without a value end up at the
		/// tail of the sorted array, where ApplyTo stops at the first of them.
		/// </summary>
		public int Compare(TNode x, TNode y)
		{
			IComparable a = comparableMapping[x];
			IComparable b = comparableMapping[y];
			// Two nodes without a value compare as equal, which keeps the comparer consistent when
			// both sides are null.
			if (a == null && b == null)
			{
				return 0;
			}
			if (a == null)
			{
				return 1;
			}
			if (b == null)
			{
				return -1;
			}
			return a.CompareTo(b);
		}
	}

	private ItemMapping<TNode, IComparable> nodeComparables;

	/// <summary>
	/// Defines a sequence between two nodes. The specified order does not imply any penalties on ordering.
	/// It only provides a sorting order for those nodes for which it is defined, no order implications on
	/// other nodes are to be derived from this declaration.
	/// <em>
	/// The nodes have to share a mapped comparable value (<see cref="P:zaldaNia.Layout.Hierarchical.LayerConstraintData`1.NodeComparables" />)
	/// otherwise this operation throws exceptions.
	/// </em>
	/// </summary>
	/// <remarks>
	/// <em>If you want to prohibit node crossings when assigning a node to an earlier or equal layer as another node, look
	/// at the parameterized version of this function.</em>
	/// </remarks>
	/// <param name="upperNode">The source of the to be specified arc</param>
	/// <param name="lowerNode">The destination of the arc</param>
	/// <param name="minimumDistance">The minimum layer separation the nodes are to keep.
	/// <p>For example:
	/// The additional constraint <code>upperNode.Layer &gt;= lowerNode.Layer + minimumDistance</code>
	/// will be applied to the layering.</p>
	/// The minimum distance value has to be a number greater or equal to 1.
	/// </param>
	/// <param name="weight">	How and if the crossing weight of the edge between <code>upperNode</code>
	/// and <code>lowerNode</code> is to be taken into account. A positive value will be added to
	/// the crossing weight, resulting in the edge being shorter with a high probability. Negative
	/// values will shorten the exiting edge by not taking its crossing weight into account.
	/// A value of 0 changes nothing.</param>
	/// <param name="priority">The priority of this constraint.</param>
	/// <exception cref="T:System.InvalidOperationException">the sorting is not strict, i.e., two nodes are associated with
	/// the same <see cref="T:System.IComparable" /> object</exception>
	public void PlaceInOrder([NotNull] TNode upperNode, [NotNull] TNode lowerNode, int minimumDistance = 1, int weight = 0, int priority = 1)
	{
		// Both nodes are checked before anything is stored, so a null argument never leaves a
		// half-added constraint behind.
		if ((object)upperNode == null)
		{
			throw new ArgumentNullException("upperNode");
		}
		if ((object)lowerNode == null)
		{
			throw new ArgumentNullException("lowerNode");
		}
		constraints.AddConstraint(upperNode, new OrderingConstraint(OrderingConstraintType.Before, minimumDistance, weight, priority), lowerNode, false);
	}

	/// <summary>
	/// Defines that <code>referenceNode</code> and <code>sameLayerNode</code> are to be assigned to the same
	/// layer by the layout algorithm.
	/// </summary>
	/// <param name="referenceNode"> the source node</param>
	/// <param name="sameLayerNode">the node to place in the layer of the reference node</param>
	/// <param name="priority">The priority of this constraint.</param>
	public void PlaceInSameLayer([NotNull] TNode referenceNode, [NotNull] TNode sameLayerNode, int priority = 1)
	{
		if ((object)referenceNode == null)
		{
			throw new ArgumentNullException("referenceNode");
		}
		if ((object)sameLayerNode == null)
		{
			throw new ArgumentNullException("sameLayerNode");
		}
		// With the default priority of 1 the shared instance is reused instead of allocating a new
		// constraint per call.
		constraints.AddConstraint(referenceNode, (priority == 1) ? OrderingConstraint.SameInstance : new OrderingConstraint(OrderingConstraintType.Same, 0, 0, priority), sameLayerNode, false);
	}

	/// <summary>
	/// Defines that the node is to be placed in the first (leftmost) layer.
	/// </summary>
	/// <remarks>
	/// <para>
	///  <em>If the associated node is a descendant of another node in the realizer hierarchy
	///  the result of this method is not as strict as described.</em> The same holds for the corresponding
	///  <see cref="M:zaldaNia.Layout.Hierarchical.LayerConstraintData`1.PlaceAtBottom(`0,System.Int32)" />
	///  method.
	/// </para>
	/// <para>
	/// In particular, it will be forced to be placed in a layer that is greater than or equal to the layer
	/// of the parent node, which must have a layer  constraint attached to it themselves. The parent
	/// node itself will only be placed in an earlier layer once all of its children have been placed and
	/// if it is constrained accordingly.
	/// </para>
	/// </remarks>
	/// <param name="node">The node to place at the head of the graph</param>
	/// <param name="priority">The priority of this constraint.</param>
	public void PlaceAtTop([NotNull] TNode node, int priority = 1)
	{
		if ((object)node == null)
		{
			throw new ArgumentNullException("node");
		}
		// Head and tail constraints have no second node, so the reference is passed as null.
		constraints.AddConstraint(node, (priority == 1) ? OrderingConstraint.AtHeadInstance : new OrderingConstraint(OrderingConstraintType.AtHead, 0, 0, priority), default(TNode), false);
	}

	/// <summary>
	/// Defines that this node is to be placed in the last (rightmost) layer.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <em>If the associated node is an ancestor of another node in the realizer hierarchy
	/// the result of this method is not as strict as described.</em>  The same holds for the corresponding
	/// <see cref="M:zaldaNia.Layout.Hierarchical.LayerConstraintData`1.PlaceAtTop(`0,System.Int32)" /> method.
	/// </para>
	/// <para>
	/// In particular, it will be forced to be placed in a layer that is smaller than or equal to the layer
	/// of its child nodes, which must have layer constraint attached to them themselves.
	/// Its children will only be placed in a later layer than it once the parent itself has been placed and
	/// if it is constrained accordingly.
	/// </para>
	/// </remarks>
	/// <param name="node">The node to place at the tail of the graph</param>
	/// <param name="priority">The priority of this constraint.</param>
	public void PlaceAtBottom([NotNull] TNode node, int priority = 1)
	{
		if ((object)node == null)
		{
			throw new ArgumentNullException("node");
		}
		constraints.AddConstraint(node, (priority == 1) ? OrderingConstraint.AtTailInstance : new OrderingConstraint(OrderingConstraintType.AtTail, 0, 0, priority), default(TNode), false);
	}

	/// <summary>
	/// Clears all constraints.
	/// </summary>
	public void ClearConstraints()
	{
		constraints.M7ES();
	}

	/// <summary>
	/// Exchanges the mapping defining the comparable per node used for identifying the order of node sets.
	/// This means that all arcs defined with this instance are reevaluated and have to be compatible 
	/// with the newly set mapping.
	/// </summary>
	/// <remarks>
	/// Do not change the mapping without actual reason. Recalculation of the whole structure
	/// defined by this type is computationally heavy.
	/// </remarks>
	/// <returns>Mapping defining comparables for nodes.</returns>
	[NotNull]
	public ItemMapping<TNode, IComparable> NodeComparables
	{
		get
		{
			// Created on first read, so reading the property alone makes ApplyTo treat the mapping
			// as present and take the grouping path.
			return nodeComparables ?? (nodeComparables = new ItemMapping<TNode, IComparable>(null));
		}
		set
		{
			nodeComparables = value;
		}
	}

	internal void ApplyTo<TEdge, TNodeLabel, TEdgeLabel>(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutData) where TEdge : class where TNodeLabel : class where TEdgeLabel : class
	{
		// Nothing is written to the layout data only when there are no stored constraints and no
		// comparable mapping was ever created.
		if (constraints.C7Eb() && nodeComparables == null)
		{
			return;
		}
		int nodeCount = layoutData.Nodes.Count;
		OrderingConstraintStore<TNode> effectiveConstraints = constraints;
		IMapper<TNode, OrderingConstraintElement> constraintMapping;
		// Grouping needs both a mapping and at least one node; otherwise the stored constraints
		// are written unchanged.
		if (nodeComparables != null && nodeCount > 0)
		{
			// Group edges go into a copy so repeated ApplyTo calls do not pile up generated
			// constraints in the user's store.
			effectiveConstraints = constraints.B7wH();
			IMapper<TNode, IComparable> comparables = nodeComparables.CreateMapping();
			TNode[] sortedNodes = layoutData.Nodes.ToArray();
			// Sorting by comparable puts equal values next to each other, so each run of equal
			// values forms one group in a single pass.
			ArrayOps.StableSort<TNode, TNode>(sortedNodes, new ComparableComparer(comparables));
			List<TNode> previousGroup = new List<TNode>();
			List<TNode> currentGroup = new List<TNode>();
			IComparable lastComparable = null;
			for (int index = 0; index < nodeCount; index++)
			{
				TNode node = sortedNodes[index];
				IComparable comparable = comparables[node];
				// Because nulls sort last, the first null means no node after it has a value, so
				// the loop can stop here.
				if (comparable == null)
				{
					break;
				}
				// A strictly greater value starts a new group; the current group becomes the
				// previous one and the old previous list is cleared and reused as the new current
				// list.
				if (lastComparable != null && comparable.CompareTo(lastComparable) > 0)
				{
					List<TNode> recycled = previousGroup;
					recycled.Clear();
					previousGroup = currentGroup;
					currentGroup = recycled;
				}
				lastComparable = comparable;
				currentGroup.Add(node);
				// Each node is ordered after every node of the group directly before it. Example:
				// groups {A1,A2} then {B1} add A1 before B1 and A2 before B1; nodes of the first
				// group get no such edge.
				if (previousGroup.Count > 0)
				{
					foreach (TNode previous in previousGroup)
					{
						// Only adjacent groups are linked; order across more than one group
						// follows transitively through the groups in between.
						effectiveConstraints.AddConstraint(previous, OrderingConstraint.BeforeInstance, node, false);
					}
				}
			}
		}
		// The mapping covers exactly the nodes the layout data provides, taken from the grouped
		// copy when grouping ran.
		constraintMapping = effectiveConstraints.G7wU(layoutData.Nodes);
		LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutData, W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey, constraintMapping);
	}
}
