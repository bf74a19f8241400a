// Missing from the first commit: the keys under which the octilinear post-processing stage keeps
// the costs and capacities of its minimum-cost-flow graph. Written from that caller.
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Router.Octilinear
{
  internal static class FlowDataKeys
  {
    internal static readonly EdgeDataKey<int> CostKey = new EdgeDataKey<int>("zaldaNia.Layout.Router.Octilinear.FlowDataKeys.CostKey");

    internal static readonly EdgeDataKey<int> CapacityKey = new EdgeDataKey<int>("zaldaNia.Layout.Router.Octilinear.FlowDataKeys.CapacityKey");
  }
}
