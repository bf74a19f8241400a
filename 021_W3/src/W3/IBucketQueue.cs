// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using System.Collections;

  internal partial interface IBucketQueue
  {
    Node INrO( );
    void dNrV( Node node , int priority );
    void Insert( Node node , int priority );
    void Clear( );
    bool IsEmpty( );
  }
}
