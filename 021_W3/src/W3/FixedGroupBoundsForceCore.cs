// Missing from the first commit; written from its caller in OrganicLayout and the handler it wires.
using OBNOTO;

namespace W3
{
	/// <summary>
	/// The force core module for groups with fixed bounds: the group forces are built when the
	/// simulation starts (GroupNodeForceHandler) and removed again when it finishes.
	/// </summary>
	internal sealed class FixedGroupBoundsForceCore : ForceCoreModuleBase
	{
		public override void WNiG(ForceDirectedLayoutCore layouter)
		{
			base.WNiG(layouter);
			GroupNodeForceHandler handler = new GroupNodeForceHandler(layouter);
			layouter.AddStartHandler(handler);
			layouter.AddFinishHandler(new CleanupStep(handler));
		}

		private sealed class CleanupStep : IOrganicStage
		{
			private readonly GroupNodeForceHandler handler;

			internal CleanupStep(GroupNodeForceHandler handler)
			{
				this.handler = handler;
			}

			public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
			{
				handler.Cleanup(state);
			}
		}
	}
}
