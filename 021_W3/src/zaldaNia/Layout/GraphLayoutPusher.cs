// Missing from the first commit; written from its caller in LayoutExtensions.
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
  /// <summary>Remembers the layer that a layout run pushed onto a graph context, to pop it again.</summary>
  internal sealed class GraphLayoutPusher
  {
    private RestoreToken pushed;

    internal void SetPushed(RestoreToken token)
    {
      pushed = token;
    }

    /// <summary>Pops the pushed layer; does nothing when none was pushed.</summary>
    internal void Restore()
    {
      if (pushed != null)
      {
        pushed.Restore();
        pushed = null;
      }
    }
  }
}
