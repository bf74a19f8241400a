// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial interface jgdO
  {
    System.Collections.Generic.IEnumerable<jgdO> MNDA();
    bool ONDL();
    jgdO JNDm();
    int aND3();
    bool nNDE();
  }
}
