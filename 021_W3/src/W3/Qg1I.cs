// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;

  internal abstract partial class Qg1I
  {
    public abstract Qg1I.FygC JNDo(int column, int row);
    public abstract Qg1I.lygZ mNDQ(int index);
    public abstract Qg1I.lygZ PNDi(int index);
    internal partial class FygC
    {
    }
    internal partial class lygZ
    {
    }
  }
}
