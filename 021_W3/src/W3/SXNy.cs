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
  using zaldaNia.Layout.Labeling;
  using zaldaNia.Layout.Partial;
  using zaldaNia.Layout.Router;
  using zaldaNia.Layout.Multipage;

  internal abstract partial class SXNy
  {
    public abstract void mNwy<TData>(ValueDataKey<TData> dataKey, TData data);
    public abstract void mNwy<TData>(NodeDataKey<TData> dataKey, IMapper<Node, TData> data, bool remapAccess);
    public abstract void mNwy<TData>(EdgeDataKey<TData> dataKey, IMapper<Edge, TData> data, bool remapAccess);
    public abstract void mNwy<TData>(NodeLabelDataKey<TData> dataKey, IMapper<NodeLabel, TData> data);
    public abstract void mNwy<TData>(EdgeLabelDataKey<TData> dataKey, IMapper<EdgeLabel, TData> data);
  }
}
