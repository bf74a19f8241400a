// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial interface IVisitorNode
  {
    System.Collections.Generic.IEnumerable<IVisitorNode> GetChildren();
    bool ONDL();
    IVisitorNode JNDm();
    int aND3();
    bool nNDE();
  }
}
