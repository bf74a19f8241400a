// Data keys that zaldaNia/Layout/LayoutKeys.cs takes from the library's key registry.
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodeTypeDataKey.</summary>
    internal static readonly NodeDataKey<object> yX2Z = new NodeDataKey<object>("bXdP.yX2Z");
    /// <summary>The key behind RouteEdgesDataKey.</summary>
    internal static readonly EdgeDataKey<bool> zX2B = new EdgeDataKey<bool>("bXdP.zX2B");
    /// <summary>The key behind EdgeDirectednessDataKey.</summary>
    internal static readonly EdgeDataKey<double?> YX2I = new EdgeDataKey<double?>("bXdP.YX2I");
    /// <summary>The key behind PlaceEdgeLabelsDataKey.</summary>
    internal static readonly EdgeLabelDataKey<bool> bX2s = new EdgeLabelDataKey<bool>("bXdP.bX2s");
    /// <summary>The key behind PlaceNodeLabelsDataKey.</summary>
    internal static readonly NodeLabelDataKey<bool> JX26 = new NodeLabelDataKey<bool>("bXdP.JX26");
    /// <summary>The key behind SourceEdgeGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> BX2C = new EdgeDataKey<object>("bXdP.BX2C");
    /// <summary>The key behind TargetEdgeGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> iXgd = new EdgeDataKey<object>("bXdP.iXgd");
    /// <summary>The key behind SourcePortAlignmentIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> UX24 = new EdgeDataKey<object>("bXdP.UX24");
    /// <summary>The key behind TargetPortAlignmentIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> aXgW = new EdgeDataKey<object>("bXdP.aXgW");
    /// <summary>The key behind SourcePortGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> bX2z = new EdgeDataKey<object>("bXdP.bX2z");
    /// <summary>The key behind TargetPortGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> lXg2 = new EdgeDataKey<object>("bXdP.lXg2");
    /// <summary>The key behind GroupNodePaddingDataKey.</summary>
    internal static readonly NodeDataKey<InsetsD?> cXdG = new NodeDataKey<InsetsD?>("bXdP.cXdG");
    /// <summary>The key behind MinimumGroupNodeSizeDataKey.</summary>
    internal static readonly NodeDataKey<SizeD?> LXdQ = new NodeDataKey<SizeD?>("bXdP.LXdQ");
  }
}
