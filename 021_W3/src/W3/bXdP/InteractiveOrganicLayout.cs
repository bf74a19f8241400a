// Data keys that zaldaNia/Layout/Organic/InteractiveOrganicLayout.cs takes from the library's key registry.
using System.Threading.Tasks;
using System.Threading;
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodeHandleDataKey.</summary>
    internal static readonly NodeDataKey<InteractiveOrganicNodeHandle> IXgl = new NodeDataKey<InteractiveOrganicNodeHandle>("bXdP.IXgl");
    /// <summary>The key behind EdgeHandleDataKey.</summary>
    internal static readonly EdgeDataKey<InteractiveOrganicEdgeHandle> OXg1 = new EdgeDataKey<InteractiveOrganicEdgeHandle>("bXdP.OXg1");
  }
}
