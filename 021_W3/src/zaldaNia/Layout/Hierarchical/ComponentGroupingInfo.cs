// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>
  /// Tells the aspect ratio layer assigner whether it keeps the layers of group components
  /// consistent (registered under LayoutDataKeys.ComponentGroupingInfoKey), and marks the time in
  /// which it does.
  /// </summary>
  public partial class ComponentGroupingInfo
  {
    private readonly bool enabled;
    private bool grouping;

    public ComponentGroupingInfo(bool enabled)
    {
      this.enabled = enabled;
    }

    internal bool IsEnabled() => enabled;

    internal void BeginGrouping() => grouping = true;

    internal void EndGrouping() => grouping = false;
  }
}
