// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  internal partial interface IConstraintLayoutNode
  {
    /// <summary>
    /// Children and parent link nodes into a tree that callers can walk in both directions.
    /// </summary>
    ArrayList<IConstraintLayoutNode> GetChildren();
    IConstraintLayoutNode GetParent();
    bool pNwK();
    RectD CNwD();
    bool DNw9();
    InsetsD GetInsets();
    SizeD GetMinimumSize();
    bool MNwa();
    bool MNw8();
    /// <summary>
    /// This is the only member that takes an argument; every other member only reports a value from
    /// the node.
    /// </summary>
    void CNwj(RectD bounds);
    object JNww();
    double bNwT();
    bool wNwP();
    double HNwo();
    double qNwG();
    double ENwQ();
    double FNwi();
  }
}
