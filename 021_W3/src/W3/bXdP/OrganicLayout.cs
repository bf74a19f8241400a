// Data keys that zaldaNia/Layout/Organic/OrganicLayout.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeOrientationDataKey.</summary>
    internal static readonly EdgeDataKey<double?> wXg8 = new EdgeDataKey<double?>("bXdP.wXg8");
    /// <summary>The key behind ZCoordinateResultDataKey.</summary>
    internal static readonly NodeDataKey<double> nXgT = new NodeDataKey<double>("bXdP.nXgT");
    /// <summary>The key behind NodeInertiaDataKey.</summary>
    internal static readonly NodeDataKey<double> sXgo = new NodeDataKey<double>("bXdP.sXgo");
    /// <summary>The key behind NodeStressDataKey.</summary>
    internal static readonly NodeDataKey<double> PXgG = new NodeDataKey<double>("bXdP.PXgG");
    /// <summary>The key behind MinimumEdgeLengthDataKey.</summary>
    internal static readonly EdgeDataKey<double> VXgr = new EdgeDataKey<double>("bXdP.VXgr");
    /// <summary>The key behind OverlappingNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> sXgi = new NodeDataKey<bool>("bXdP.sXgi");
    /// <summary>The key behind SubstructureSourceGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> fXgj = new EdgeDataKey<object>("bXdP.fXgj");
    /// <summary>The key behind SubstructureTargetGroupIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> eXgw = new EdgeDataKey<object>("bXdP.eXgw");
    /// <summary>The key behind ClusterIdDataKey.</summary>
    internal static readonly NodeDataKey<object> VXgM = new NodeDataKey<object>("bXdP.VXgM");
    /// <summary>The key behind GroupNodeHandlingPolicyDataKey.</summary>
    internal static readonly NodeDataKey<GroupNodeHandlingPolicy> CXgO = new NodeDataKey<GroupNodeHandlingPolicy>("bXdP.CXgO");
    /// <summary>The key behind PreferredEdgeLengthDataKey.</summary>
    internal static readonly EdgeDataKey<double?> vXgS = new EdgeDataKey<double?>("bXdP.vXgS");
    /// <summary>The key behind ScopeDataKey.</summary>
    internal static readonly NodeDataKey<OrganicScope> fXgD = new NodeDataKey<OrganicScope>("bXdP.fXgD");
    /// <summary>The key behind xgM7.</summary>
    internal static readonly ValueDataKey<bool> qXgx = new ValueDataKey<bool>("bXdP.qXgx");
    /// <summary>The key behind egMx.</summary>
    internal static readonly NodeDataKey<bool> iXge = new NodeDataKey<bool>("bXdP.iXge");
  }
}
