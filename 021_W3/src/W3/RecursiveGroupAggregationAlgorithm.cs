/*
 * Wraps another aggregation algorithm so a grouped graph is aggregated one group level at a time,
 * then joins the per-level results into one hierarchy. For each group, AggregateLevels leaves only
 * that group's direct children in the graph. It moves edges that cross group borders onto visible
 * group nodes, narrows the grouping to that one group and runs the wrapped algorithm, then undoes
 * each step. kNoy then hangs each group's child aggregations beneath the group node's own info.
 * The hider, edge-end maps and grouping view are shared fields, so AggregateLevels sets them up
 * before its helpers run.
 */
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
	internal class RecursiveGroupAggregationAlgorithm : IAggregationAlgorithm
	{
		// === members ===
		private readonly IAggregationAlgorithm core;
		private zaldaNia.Layout.Graph.LayoutGraph graph;
		/// <summary>
		/// Removes and restores nodes so each pass of the wrapped algorithm sees only one level.
		/// </summary>
		private zaldaNia.Layout.Graph.LayoutGraphHider hider;
		/// <summary>
		/// Edges moved to start at a group node, mapped to their previous source; originalTargets
		/// does the same for targets, and RestoreEdges reads both.
		/// </summary>
		private Myk<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> originalSources;
		private Myk<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> originalTargets;
		private zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
		/// <summary>
		/// Supplies each group's incoming and outgoing edges for RedirectGroupEdges.
		/// </summary>
		private oXNU groupEdges;
		
		// === constructors ===
		// constructor
		public RecursiveGroupAggregationAlgorithm(IAggregationAlgorithm core)
		{
			this.core = core;
		}
		
		// === methods ===
		// method
		public bool bNJN(NodeAggregationSettings settings)
		{
			return this.core.bNJN(settings);
		}
		
		// method
		public bool kNoy(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Analysis.NodeAggregationInfo> aggregations, NodeAggregationSettings settings)
		{
			// Graphs for which HasLayoutGrid is false go straight to the wrapped algorithm, with
			// no per-level pass.
			if (!GraphPathHelpers.HasLayoutGrid(graph))
			{
				return this.core.kNoy(graph, aggregations, settings);
			}
			this.grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			this.groupEdges = new oXNU(this.grouping);
			if (!this.AggregateLevels(graph, aggregations, settings))
			{
				return false;
			}
			foreach (Node node in graph.Nodes)
			{
				// Only groups with at least one child are linked; plain nodes and empty groups
				// keep the parent their level gave them.
				ILinkedItemEnumerable<Node> children = (this.grouping.IsGroupNode(node) ? this.grouping.GetChildren(node) : null);
				if (children != null && children.Count > 0)
				{
					NodeAggregationInfo groupInfo = aggregations[node];
					Node firstChild = children.First;
					// The root above the first child decides the linking: a virtual root is
					// bypassed, and a real root is attached to the group as a whole.
					NodeAggregationInfo root = FindRoot(aggregations[firstChild]);
					if (root.isVirtual)
					{
						HashSet<zaldaNia.Analysis.NodeAggregationInfo> visited = new HashSet<zaldaNia.Analysis.NodeAggregationInfo>();
						IEnumerator<Node> childEnumerator = children.GetEnumerator();
						while (childEnumerator.MoveNext())
						{
							Node child = childEnumerator.Current;
							NodeAggregationInfo parent;
							NodeAggregationInfo info;
							// Climbs until the next parent is the root or null, so info ends as
							// the entry just below the root; visited stops at branches already
							// handled. Example: A→X→root and B→X→root: A's climb attaches X, and
							// B's climb finds X already visited and skips it.
							for (parent = (info = aggregations[child]).ParentNodeAggregation; parent != null && parent != root && visited.Add(info); parent = (info = parent).ParentNodeAggregation)
							{
							}
							if (visited.Add(info))
							{
								info.SetParentNodeAggregation(groupInfo);
							}
						}
					}
					else
					{
						root.SetParentNodeAggregation(groupInfo);
					}
				}
			}
			return true;
		}
		
		// method
		public override string ToString()
		{
			return "RecursiveGroupAggregationAlgorithm{core=" + this.core + "}";
		}
		
		// method
		private bool AggregateLevels(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Analysis.NodeAggregationInfo> aggregations, NodeAggregationSettings settings)
		{
			this.graph = graph;
			this.hider = new LayoutGraphHider(graph);
			this.originalSources = new Myk<Edge, Node>();
			this.originalTargets = new Myk<Edge, Node>();
			bool result = true;
			IMapper<zaldaNia.Layout.Graph.Node, object> parentMap = graph.CreateNodeDataMap<object>();
			object rootMarker = new object();
			this.MarkParents(null, rootMarker, parentMap);
			// Copied to a list so the loop can walk it backwards, visiting nodes in reverse of the
			// order GetDescendants yields them.
			YList<zaldaNia.Layout.Graph.Node> descendants = LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(this.grouping.GetDescendants(null));
			LayoutAbortController abortController = graph.Context.LayoutAbortController;
			for (ListCell<zaldaNia.Layout.Graph.Node> cell = descendants.LastCell; cell != null; cell = cell.Previous)
			{
				zaldaNia.Layout.Graph.Node node = cell.Info;
				if (this.IsNonEmptyGroup(node))
				{
					abortController.Check();
					IAggregationAlgorithm algorithm = this.GetCore();
					// Leaves only this group's direct children in the graph; deeper descendants
					// and everything else are hidden for this pass.
					this.ShowChildren(node);
					if (algorithm != null)
					{
						// Edges are redirected while only this level is visible, and the grouping
						// and edges are restored in reverse order afterwards.
						this.RedirectGroupEdges();
						LayoutGraphGrouping localGrouping = this.CreateLocalGrouping(node, this.grouping);
						// &= lets later levels still run and still undo their changes after a
						// failure, while any failure makes the result false.
						result &= algorithm.kNoy(graph, aggregations, settings);
						this.RestoreGrouping(localGrouping);
						this.RestoreEdges();
					}
				}
			}
			IAggregationAlgorithm rootAlgorithm = this.GetCore();
			// The last pass covers nodes with no parent group; CreateLocalGrouping returns null
			// here, so the wrapped algorithm sees the grouping unchanged.
			this.ShowChildren(null);
			if (rootAlgorithm != null)
			{
				abortController.Check();
				this.RedirectGroupEdges();
				LayoutGraphGrouping rootGrouping = this.CreateLocalGrouping(null, this.grouping);
				result &= rootAlgorithm.kNoy(graph, aggregations, settings);
				this.RestoreGrouping(rootGrouping);
				this.RestoreEdges();
			}
			this.hider.UnhideAll();
			graph.DisposeDataMap<object>(parentMap);
			return result;
		}
		
		// method
		private IAggregationAlgorithm GetCore()
		{
			return this.core;
		}
		
		// method
		private void ShowChildren(zaldaNia.Layout.Graph.Node group)
		{
			this.hider.ShowOnly(LinkedItemEnumerableExtensions.ToYList<Node>(this.grouping.GetChildren(group)), true);
		}
		
		// method
		private bool IsNonEmptyGroup(zaldaNia.Layout.Graph.Node node)
		{
			return this.grouping.HasChildren(node);
		}
		
		// method
		private void MarkParents(zaldaNia.Layout.Graph.Node localRoot, object parent, IMapper<zaldaNia.Layout.Graph.Node, object> parentMap)
		{
			IEnumerator<zaldaNia.Layout.Graph.Node> childEnumerator = this.grouping.GetChildren(localRoot).GetEnumerator();
			while (childEnumerator.MoveNext())
			{
				zaldaNia.Layout.Graph.Node child = childEnumerator.Current;
				parentMap[child] = parent;
				if (this.IsNonEmptyGroup(child))
				{
					this.MarkParents(child, child, parentMap);
				}
			}
		}
		
		// method
		private void RestoreGrouping(zaldaNia.Layout.Graph.LayoutGraphGrouping localGrouping)
		{
			if (localGrouping != null)
			{
				localGrouping.Restore();
			}
		}
		
		// method
		private zaldaNia.Layout.Graph.LayoutGraphGrouping CreateLocalGrouping(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraphGrouping sourceGrouping)
		{
			// For a non-empty group, substitutes a grouping whose only group is that node and
			// whose only parented nodes are its direct children, so nesting looks flat. A null or
			// empty group yields null, which RestoreGrouping ignores.
			return node != null && this.IsNonEmptyGroup(node) ? LayoutGraphGrouping.ReplaceGrouping(this.graph, (zaldaNia.Layout.Graph.Node n) => (object)n == node, (zaldaNia.Layout.Graph.Node n) => (sourceGrouping.GetParent(n) == node ? node : null)) : null;
		}
		
		// method
		private void RedirectGroupEdges()
		{
			IEnumerator<zaldaNia.Layout.Graph.Node> nodeEnumerator = this.graph.Nodes.GetEnumerator();
			while (nodeEnumerator.MoveNext())
			{
				zaldaNia.Layout.Graph.Node group = nodeEnumerator.Current;
				if (this.IsNonEmptyGroup(group))
				{
					foreach (Edge inEdge in this.groupEdges.GetIncomingEdges(group))
					{
						// Edges already ending at the group are left alone; the others are moved
						// to end at the group itself.
						if (inEdge.Target != group)
						{
							// With a visible source, the redirected edge is reinserted if it was
							// hidden, so the wrapped algorithm sees the connection.
							if (inEdge.Source.Graph != null)
							{
								this.originalTargets[inEdge] = inEdge.Target;
								this.ChangeEdgeEnds(inEdge, inEdge.Source, group);
								if (inEdge.Graph == null)
								{
									this.graph.Reinsert(inEdge);
								}
							}
							else
							{
								// A hidden source counts through its representative at the group's
								// parent level; the edge is redirected only if that representative
								// is visible, and the edge itself stays hidden.
								Node representative = this.grouping.GetRepresentative(inEdge.Source, this.grouping.GetParent(group));
								if (representative != null && representative.Graph != null)
								{
									this.originalTargets[inEdge] = inEdge.Target;
									this.ChangeEdgeEnds(inEdge, inEdge.Source, group);
								}
							}
						}
					}
					// Mirrors the incoming case with source and target swapped.
					foreach (Edge outEdge in this.groupEdges.GetOutgoingEdges(group))
					{
						if (outEdge.Source != group)
						{
							if (outEdge.Target.Graph != null)
							{
								this.originalSources[outEdge] = outEdge.Source;
								this.ChangeEdgeEnds(outEdge, group, outEdge.Target);
								if (outEdge.Graph == null)
								{
									this.graph.Reinsert(outEdge);
								}
							}
							else
							{
								Node representative = this.grouping.GetRepresentative(outEdge.Target, this.grouping.GetParent(group));
								if (representative != null && representative.Graph != null)
								{
									this.originalSources[outEdge] = outEdge.Source;
									this.ChangeEdgeEnds(outEdge, group, outEdge.Target);
								}
							}
						}
					}
				}
			}
		}
		
		// method
		private void RestoreEdges()
		{
			// Snapshot taken first because the loops remove edges; an edge changed at both ends
			// leaves the graph in the first loop yet stays in the snapshot, so its target is still
			// restored.
			YList<Edge> edges = LinkedItemEnumerableExtensions.ToYList<Edge>(this.graph.Edges);
			IEnumerator<Edge> sourceEnumerator = edges.GetEnumerator();
			while (sourceEnumerator.MoveNext())
			{
				Edge edge = sourceEnumerator.Current;
				Node originalSource = this.originalSources[edge];
				if (originalSource != null)
				{
					this.ChangeEdgeEnds(edge, originalSource, edge.Target);
					if (edge.Graph != null)
					{
						this.graph.Remove(edge);
					}
				}
			}
			IEnumerator<Edge> targetEnumerator = edges.GetEnumerator();
			while (targetEnumerator.MoveNext())
			{
				Edge edge = targetEnumerator.Current;
				Node originalTarget = this.originalTargets[edge];
				if (originalTarget != null)
				{
					this.ChangeEdgeEnds(edge, edge.Source, originalTarget);
					if (edge.Graph != null)
					{
						this.graph.Remove(edge);
					}
				}
			}
		}
		
		// method
		private void ChangeEdgeEnds(Edge edge, Node newSource, Node newTarget)
		{
			// Temporarily reinserts whichever of old source, old target and edge are hidden so
			// ChangeEdge works on items in the graph, then removes exactly those again.
			bool sourceReinserted = false;
			Node source = edge.Source;
			if (source.Graph == null)
			{
				this.graph.Reinsert(source);
				sourceReinserted = true;
			}
			bool targetReinserted = false;
			Node target = edge.Target;
			if (target.Graph == null)
			{
				this.graph.Reinsert(target);
				targetReinserted = true;
			}
			bool edgeReinserted = false;
			if (edge.Graph == null)
			{
				this.graph.Reinsert(edge);
				edgeReinserted = true;
			}
			this.graph.ChangeEdge(edge, newSource, newTarget, null, RelativePosition.After, null, RelativePosition.After);
			if (edgeReinserted)
			{
				this.graph.Remove(edge);
			}
			if (sourceReinserted)
			{
				this.graph.Remove(source);
			}
			if (targetReinserted)
			{
				this.graph.Remove(target);
			}
		}
		
		// method
		private static NodeAggregationInfo FindRoot(zaldaNia.Analysis.NodeAggregationInfo info)
		{
			// Follows ParentNodeAggregation up to the info that has no parent.
			zaldaNia.Analysis.NodeAggregationInfo root = info;
			for (; root.ParentNodeAggregation != null; root = root.ParentNodeAggregation)
			{
			}
			return root;
		}
	}
}
