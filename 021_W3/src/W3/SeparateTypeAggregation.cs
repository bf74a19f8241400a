/*
 * Wraps another aggregation algorithm so nodes of each type are aggregated separately and every
 * result is joined under one shared root. Types come from the layout context's node type data, and
 * untyped nodes form their own type. A partition hider limits the graph to one type for each run
 * of the wrapped algorithm. Flags choose whether any non-default policy triggers this or only
 * SeparateAtRoot, and whether all roots or just the first node's root get attached.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
	internal class SeparateTypeAggregation : IAggregationAlgorithm
	{
		// === static fields ===
		private static readonly object NoType = new object();
		
		// === members ===
		private readonly IAggregationAlgorithm core;
		private bool separateAnyPolicy;
		private bool perRootAggregation;
		
		// === constructors ===
		// constructor
		internal SeparateTypeAggregation(IAggregationAlgorithm core) : this(core, false)
		{
		}
		
		// constructor
		internal SeparateTypeAggregation(IAggregationAlgorithm core, bool separateAnyPolicy)
		{
			this.core = core;
			this.PXqH(separateAnyPolicy);
		}
		
		// === methods ===
		// method
		public bool SXqJ()
		{
			return this.perRootAggregation;
		}
		
		// method
		public void SXqv(bool value)
		{
			this.perRootAggregation = value;
		}
		
		// method
		public bool uXqn()
		{
			return this.separateAnyPolicy;
		}
		
		// method
		public void PXqH(bool value)
		{
			this.separateAnyPolicy = value;
		}
		
		// method
		public bool bNJN(NodeAggregationSettings settings)
		{
			return this.core.bNJN(settings);
		}
		
		// method
		public bool kNoy(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Analysis.NodeAggregationInfo> aggregations, NodeAggregationSettings settings)
		{
			IMapper<zaldaNia.Layout.Graph.Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
			NodeTypePolicy policy = settings.WXVu();
			// Delegates unchanged when there is no type data, the policy is the default value, or
			// the policy is not SeparateAtRoot while separateAnyPolicy is off.
			if (!(nodeTypes != null && policy != default(NodeTypePolicy) && (this.uXqn() || policy == NodeTypePolicy.SeparateAtRoot)))
			{
				return this.core.kNoy(graph, aggregations, settings);
			}
			IList<object> types = new List<object>();
			HashSet<object> seenTypes = new HashSet<object>();
			IEnumerator<zaldaNia.Layout.Graph.Node> nodeEnumerator = graph.Nodes.GetEnumerator();
			while (nodeEnumerator.MoveNext())
			{
				Object type = nodeTypes[nodeEnumerator.Current];
				if (type == null)
				{
					type = SeparateTypeAggregation.NoType;
				}
				if (seenTypes.Add(type))
				{
					types.Add(type);
				}
			}
			// Shared parent that each type's result is hung under.
			NodeAggregationInfo commonRoot = new NodeAggregationInfo((NodeAggregationInfo)null, true);
			PartitionNodeHider<object> typeFilter = new PartitionNodeHider<object>(graph, nodeTypes);
			IEnumerator<object> typeEnumerator = types.GetEnumerator();
			while (typeEnumerator.MoveNext())
			{
				Object type = typeEnumerator.Current;
				typeFilter.GXNM(SeparateTypeAggregation.NoType.Equals(type) ? null : type);
				// On failure YXNP is called before returning false, matching the call made after
				// the last type.
				if (!this.core.kNoy(graph, aggregations, settings))
				{
					typeFilter.YXNP();
					return false;
				}
				if (this.SXqJ())
				{
					AggregationTree hierarchy = new AggregationTree(graph, aggregations);
					zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> roots = hierarchy.nXUH();
					IEnumerator<zaldaNia.Layout.Graph.Node> rootEnumerator = hierarchy.aXUc(roots).GetEnumerator();
					while (rootEnumerator.MoveNext())
					{
						hierarchy.rXUn(rootEnumerator.Current).SetParentNodeAggregation(commonRoot);
					}
					hierarchy.cXUq();
				}
				else
				{
					// Without per-root mode only the topmost info above the first remaining node
					// is attached, so any other top-level tree from this run stays unlinked.
					SeparateTypeAggregation.FindRoot(aggregations[graph.Nodes.First]).SetParentNodeAggregation(commonRoot);
				}
			}
			typeFilter.YXNP();
			return true;
		}
		
		// method
		public override string ToString()
		{
			return "SeparateTypeAggregation{core=" + this.core + "}";
		}
		
		// method
		private static NodeAggregationInfo FindRoot(zaldaNia.Analysis.NodeAggregationInfo info)
		{
			zaldaNia.Analysis.NodeAggregationInfo root = info;
			for (; root.ParentNodeAggregation != null; root = root.ParentNodeAggregation)
			{
			}
			return root;
		}
	}
}
