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

  /// <summary>
  /// Visits the data providers of a layout graph's context (see
  /// <see cref="LayoutGraphContext.ExecuteVisitor"/>): each provider is handed to the matching mNwy.
  /// </summary>
  internal abstract partial class ContextDataProviderVisitor : zaldaNia.Layout.Data.DataProviderVisitor
  {
    /// <summary>
    /// The abstract overloads below receive the providers forwarded by the SetDataProvider
    /// overrides. The compile-time key type (value, node, edge, node label, edge label) decides
    /// which overload a subclass handles.
    /// </summary>
    public abstract void mNwy<TData>(ValueDataKey<TData> dataKey, TData data);
    /// <summary>
    /// Node and edge providers carry an extra flag. The override passes its copyReference argument
    /// here unchanged as remapAccess, so subclasses see the caller's value as given.
    /// </summary>
    public abstract void mNwy<TData>(NodeDataKey<TData> dataKey, IMapper<Node, TData> data, bool remapAccess);
    public abstract void mNwy<TData>(EdgeDataKey<TData> dataKey, IMapper<Edge, TData> data, bool remapAccess);
    /// <summary>
    /// Label providers carry no flag, since the matching SetDataProvider overrides have none to
    /// pass on.
    /// </summary>
    public abstract void mNwy<TData>(NodeLabelDataKey<TData> dataKey, IMapper<NodeLabel, TData> data);
    public abstract void mNwy<TData>(EdgeLabelDataKey<TData> dataKey, IMapper<EdgeLabel, TData> data);

    /// <summary>
    /// Each override only forwards its arguments to the matching mNwy and does nothing else, so all
    /// handling lives in the subclasses.
    /// </summary>
    public override void SetDataProvider<T>(ValueDataKey<T> dataKey, T data) => mNwy(dataKey, data);

    public override void SetDataProvider<T>(NodeDataKey<T> dataKey, IMapper<Node, T> mapper, bool copyReference) => mNwy(dataKey, mapper, copyReference);

    public override void SetDataProvider<T>(EdgeDataKey<T> dataKey, IMapper<Edge, T> mapper, bool copyReference) => mNwy(dataKey, mapper, copyReference);

    public override void SetDataProvider<T>(NodeLabelDataKey<T> dataKey, IMapper<NodeLabel, T> mapper) => mNwy(dataKey, mapper);

    public override void SetDataProvider<T>(EdgeLabelDataKey<T> dataKey, IMapper<EdgeLabel, T> mapper) => mNwy(dataKey, mapper);
  }
}
