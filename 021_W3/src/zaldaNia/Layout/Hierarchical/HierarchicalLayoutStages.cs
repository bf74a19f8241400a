// Missing from the first commit: the stages HierarchicalLayout puts into its stack, written from
// their callers. Their own work could not be told from the code; each runs the rest of the chain.
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Stage around the hierarchical core that keeps node layouts; created with the layout's main
	/// direction.
	/// </summary>
	internal sealed class FixNodeLayoutStage : LayoutStageBase
	{
		private readonly Direction direction;

		internal FixNodeLayoutStage(Direction direction) : base(null)
		{
			this.direction = direction;
		}

		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			ApplyCoreLayout(graph);
		}
	}

	/// <summary>
	/// Stage around the hierarchical core for group nodes; the core itself layers the groups.
	/// </summary>
	internal sealed class GroupNodeLayerer : LayoutStageBase
	{
		internal GroupNodeLayerer() : base(null)
		{
		}

		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			ApplyCoreLayout(graph);
		}
	}

	/// <summary>
	/// Last stage of the hierarchical stack; told whether the core stopped before coordinates were
	/// assigned.
	/// </summary>
	internal sealed class PostProcessingStage : LayoutStageBase
	{
		private bool incomplete;

		internal PostProcessingStage() : base(null)
		{
		}

		internal void SetIncomplete(bool value)
		{
			incomplete = value;
		}

		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			ApplyCoreLayout(graph);
		}
	}

	/// <summary>
	/// First stage of the hierarchical stack.
	/// </summary>
	internal sealed class OrganicVisitor : LayoutStageBase
	{
		internal OrganicVisitor() : base(null)
		{
		}

		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			ApplyCoreLayout(graph);
		}
	}

	/// <summary>
	/// A multi-component layer assigner that gathers the components' layers.
	/// </summary>
	internal sealed class GatherComponentLayerAssigner : MultiComponentLayerAssigner
	{
		internal GatherComponentLayerAssigner(ILayerAssigner singleComponentLayerAssigner) : base(singleComponentLayerAssigner)
		{
		}

		internal ILayerAssigner GetSingleComponentLayerAssigner()
		{
			return SingleComponentLayerAssigner;
		}
	}
}
