/*
 * Wraps another aggregation algorithm and, after it succeeds, takes every aggregation info that is
 * an ancestor of some node's info away from its own node. Each such info is marked virtual and
 * stays in the hierarchy, while its node is mapped to a new info built from it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal class ReplaceInnerOrigNodes : IAggregationAlgorithm
	{
		// === members ===
		private readonly IAggregationAlgorithm core;
		
		// === constructors ===
		// constructor
		internal ReplaceInnerOrigNodes(IAggregationAlgorithm core)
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
			if (settings.WXVm())
			{
				return this.core.kNoy(graph, aggregations, settings);
			}
			int limit = settings.dXV1();
			// When dXV1 lies between LXV3 and the node count, the wrapped algorithm runs with it
			// one lower, and the old value is written back before success is checked. Example:
			// dXV1 10, LXV3 2, 50 nodes gives 9 for the call, then 10 again.
			if (limit < graph.Nodes.Count && limit > settings.LXV3())
			{
				settings.cXVl(limit - 1);
			}
			bool success = this.core.kNoy(graph, aggregations, settings);
			settings.cXVl(limit);
			if (!success)
			{
				return false;
			}
			HashSet<zaldaNia.Analysis.NodeAggregationInfo> innerInfos = new HashSet<NodeAggregationInfo>();
			IEnumerator<zaldaNia.Layout.Graph.Node> nodeEnumerator = graph.Nodes.GetEnumerator();
			while (nodeEnumerator.MoveNext())
			{
				NodeAggregationInfo parent;
				// Collects every ancestor of each node's info; Add returning false stops where a
				// chain was already collected.
				for (parent = aggregations[nodeEnumerator.Current].ParentNodeAggregation; parent != null && innerInfos.Add(parent); parent = parent.ParentNodeAggregation)
				{
				}
			}
			IEnumerator<zaldaNia.Layout.Graph.Node> replaceEnumerator = graph.Nodes.GetEnumerator();
			while (replaceEnumerator.MoveNext())
			{
				zaldaNia.Layout.Graph.Node node = replaceEnumerator.Current;
				NodeAggregationInfo info = aggregations[node];
				if (innerInfos.Contains(info))
				{
					info.isVirtual = true;
					zaldaNia.Analysis.NodeAggregationInfo replacement = new NodeAggregationInfo(info);
					aggregations[node] = replacement;
				}
			}
			return true;
		}
		
		// method
		public override string ToString()
		{
			return "ReplaceInnerOrigNodes{core=" + this.core + "}";
		}
	}
}
