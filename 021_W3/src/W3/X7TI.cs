// Missing from the first commit; written from its callers: a run of ports on one node side (the
// edges that take them, the number of ports and their total width without the gaps).
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  internal partial class X7TI
  {
    private readonly int portCount;
    private readonly double thickness;

    /// <summary>The edges that connect to the ports of this chunk.</summary>
    internal readonly List<Edge> W7vd;

    internal X7TI(List<Edge> edges, int portCount, double thickness)
    {
      W7vd = edges;
      this.portCount = portCount;
      this.thickness = thickness;
    }

    /// <summary>The number of ports in this chunk.</summary>
    internal int z7vW()
    {
      return portCount;
    }

    /// <summary>The number of gaps between the ports of this chunk.</summary>
    internal int O7vg()
    {
      return portCount - 1;
    }

    /// <summary>The total width of the ports, without the gaps.</summary>
    internal double X7vX()
    {
      return thickness;
    }
  }
}
