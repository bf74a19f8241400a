// Missing from the first commit; written from its caller in OrganicLayout (the force module of
// grouped graphs without a layout grid) and its sibling xgHH, whose group forces it registers.
using OBNOTO;
using zaldaNia.Layout.Grouping;

namespace W3
{
    internal sealed class sgUb : ForceCalculatorBase
    {
        private readonly xgHH.GroupSupport groupSupport = new xgHH.GroupSupport();

        public override void WNiG(ForceDirectedLayoutCore layout)
        {
            base.WNiG(layout);
            layout.Stages.Get<GroupHidingStage>().Enabled = false;
            layout.AddInitializer(groupSupport.GetGroupSetupStage());
            layout.AddStartHandler(groupSupport.GetGroupSizeStage());
            layout.AddFinishHandler(groupSupport.GetCleanupStage());
            layout.AddForce(new ggbl(groupSupport.GetParentAttractionForce(), ggbl.ggbJ, 0, 200));
            layout.AddForce(new ggbl(groupSupport.GetChildAttractionForce(), ggbl.ggbJ, 0, 200));
        }
    }
}
