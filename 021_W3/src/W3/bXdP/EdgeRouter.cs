// Data keys that zaldaNia/Layout/Router/EdgeRouter.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> cX7j = new EdgeDataKey<EdgeRouterEdgeDescriptor>("bXdP.cX7j");
    /// <summary>The key behind BusDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<BusDescriptor> CX7D = new EdgeDataKey<BusDescriptor>("bXdP.CX7D");
    /// <summary>The key behind NodeLabelCrossingCostFactorDataKey.</summary>
    internal static readonly NodeLabelDataKey<double> NX7T = new NodeLabelDataKey<double>("bXdP.NX7T");
    /// <summary>The key behind EdgeLabelCrossingCostFactorDataKey.</summary>
    internal static readonly EdgeLabelDataKey<double> MX7w = new EdgeLabelDataKey<double>("bXdP.MX7w");
    /// <summary>The key behind SelectionDataKey.</summary>
    internal static readonly ValueDataKey<IMapper<object, List<W3.CellOccupancy.Registration>>> WX7v = new ValueDataKey<IMapper<object, List<W3.CellOccupancy.Registration>>>("bXdP.WX7v");
    /// <summary>The key behind ScopeDataKey.</summary>
    internal static readonly EdgeDataKey<EdgeRouterScope> xX7U = new EdgeDataKey<EdgeRouterScope>("bXdP.xX7U");
    /// <summary>The key behind EdgeOrderDataKey.</summary>
    internal static readonly ValueDataKey<Comparison<Edge>> tX7J = new ValueDataKey<Comparison<Edge>>("bXdP.tX7J");
  }
}
