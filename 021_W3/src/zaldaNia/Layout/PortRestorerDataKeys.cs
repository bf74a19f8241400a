// Missing from the first commit; written from its caller (FixPortsIfNodesHaveNotMovedMuchLayoutStage):
// the keys under which a layout registers, per edge, the finder that moves a source or target port
// back towards its old location.
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout {
  internal static class PortRestorerDataKeys {
    internal static readonly EdgeDataKey<W3.IPortLocationFinder> SourcePortRestorer = new EdgeDataKey<W3.IPortLocationFinder>("zaldaNia.Layout.PortRestorerDataKeys.SourcePortRestorer");
    internal static readonly EdgeDataKey<W3.IPortLocationFinder> TargetPortRestorer = new EdgeDataKey<W3.IPortLocationFinder>("zaldaNia.Layout.PortRestorerDataKeys.TargetPortRestorer");
  }
}
