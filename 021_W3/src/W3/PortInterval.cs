// Missing from the first commit: the other version's name of the port interval S7tG (start, end
// and the two end flags that S7tG counts as bound ends), which its callers reach through this subclass.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class PortInterval : S7tG
  {
    internal PortInterval(double start, double end, bool excludesStart, bool excludesEnd)
      : base(start, end, excludesStart, excludesEnd)
    {
    }
  }
}
