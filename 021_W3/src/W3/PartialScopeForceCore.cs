// Missing from the first commit; written from its caller in OrganicLayout and the handler it wires.
using OBNOTO;

namespace W3
{
	/// <summary>
	/// The force core module for a partial scope: before the simulation runs, the nodes outside the
	/// scope are pinned and the inertia and stress of the others are set (NodeMobilityHandler).
	/// </summary>
	internal sealed class PartialScopeForceCore : ForceCoreModuleBase
	{
		private readonly OrganicScopeData scope;

		internal PartialScopeForceCore(OrganicScopeData scope)
		{
			this.scope = scope;
		}

		public override void WNiG(ForceDirectedLayoutCore layouter)
		{
			base.WNiG(layouter);
			layouter.AddStartHandler(new NodeMobilityHandler(scope));
		}
	}
}
