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

  internal partial interface INodeIntPriorityQueue
  {
    void Clear();
    void Add(Node node, int priority);
    bool Empty { get; }
    Node yNre();
    void gNrR(Node node, int priority);
    int ANrM(Node node);
    bool Contains(Node node);
  }
}
