// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class AllocationIndex
  {
    /// <summary>A new index; the value it starts from is not kept.</summary>
    internal static AllocationIndex Create(object value)
    {
      return new AllocationIndex();
    }
  }
}
