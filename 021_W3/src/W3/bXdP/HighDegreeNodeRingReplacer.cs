// Data keys that W3/HighDegreeNodeRingReplacer.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind x2lA.</summary>
    internal static readonly NodeDataKey<SizeD?> cX7X = new NodeDataKey<SizeD?>("bXdP.cX7X");
    /// <summary>The key behind n2lE.</summary>
    internal static readonly ValueDataKey<IMapper<Face, int[]>> qX77 = new ValueDataKey<IMapper<Face, int[]>>("bXdP.qX77");
  }
}
