// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class iWsU
  {
    /// <summary>The layer (ring) the item is placed on; 0 is the root.</summary>
    internal int iWsF;
    /// <summary>The child items in their order around the parent.</summary>
    internal YList<iWsU> xWss;
    /// <summary>The item this one hangs from.</summary>
    internal iWsU eWsZ;
    /// <summary>The item's position among the items of its layer.</summary>
    internal int nWs0;
    // Angles (radians) and widths of the item's sector: MWsq maximal and oWsV used sector angle,
    // uWst its start angle, hWsh the angle the item itself needs, FWsI the angle it is placed at;
    // fWsc the width of the item, aWsk the width of its subtree and DWsp the gap between sectors.
    internal double MWsq;
    internal double oWsV;
    internal double uWst;
    internal double hWsh;
    internal double FWsI;
    internal double fWsc;
    internal double aWsk;
    internal double DWsp;
  
    /// <summary>The number of items on the item's top ring and the number of its children.</summary>
    internal readonly int TopRingCount;
    internal readonly int ChildCount;

    internal iWsU(int topRingCount, int childCount)
    {
      TopRingCount = topRingCount;
      ChildCount = childCount;
    }
  }
}
