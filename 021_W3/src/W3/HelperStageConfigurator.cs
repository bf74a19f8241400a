/*
 * Adds group-node handling to the layout core. A GroupContentFitter stage goes before the existing
 * stages. A single GroupNodeForceHandler is registered as an initializer and, through
 * HelperInvoker, as a finish handler whose Apply calls Cleanup, so the same instance sets up and
 * cleans up.
 */
using zaldaNia.Layout;
using OBNOTO;

namespace W3;

internal sealed class HelperStageConfigurator : ForceCoreModuleBase
{
    public override void WNiG(ForceDirectedLayoutCore layout)
    {
        base.WNiG(layout);
        EgDW(layout, typeof(QgDL));
        layout.Stages.Prepend(new GroupContentFitter());
        GroupNodeForceHandler helper = new GroupNodeForceHandler(layout);
        layout.AddInitializer(helper);
        layout.AddFinishHandler(new HelperInvoker(helper));
    }

    private sealed class HelperInvoker : IOrganicStage
    {
        private readonly GroupNodeForceHandler helper;

        public HelperInvoker(GroupNodeForceHandler helper)
        {
            this.helper = helper;
        }

        public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
        {
            helper.Cleanup(state);
        }
    }
}
