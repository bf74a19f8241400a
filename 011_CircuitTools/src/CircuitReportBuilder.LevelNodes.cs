using System;
using System.Collections.Generic;
using System.Linq;

// The level nodes' list setters and counts that ILevelNode declares (missing from the first commit):
// the weight of a level is each child list's count times that list's weight, its members the three
// lists together, and its depth the extent when set, else the longest list.
internal sealed partial class CircuitReportBuilder
{
  private static int Weight(int a, int b, int c, ICollection<CircuitRecord> x, ICollection<CircuitRecord> y, ICollection<CircuitRecord> z)
  {
    return a * x.Count + b * y.Count + c * z.Count;
  }

  private sealed partial class LevelNodeA
  {
    public void SetExtent(int? value) => this.extent = value;
    public void SetChildren(IList<CircuitRecord> value) => this.children = value;
    public void SetChildrenB(IList<CircuitRecord> value) => this.childrenB = value;
    public void SetChildrenC(IList<CircuitRecord> value) => this.childrenC = value;
    public int ComputeWeight() => Weight(this.weightA, this.weightB, this.weightC, this.children, this.childrenB, this.childrenC);
    public int CountMembers() => this.children.Count + this.childrenB.Count + this.childrenC.Count;
    public int ComputeDepth() => this.extent ?? Math.Max(this.children.Count, Math.Max(this.childrenB.Count, this.childrenC.Count));
  }

  private sealed partial class LevelNodeB
  {
    public void SetExtent(int? value) => this.extent = value;
    public void SetChildren(IList<CircuitRecord> value) => this.children = value;
    public void SetChildrenB(IList<CircuitRecord> value) => this.childrenB = value;
    public void SetChildrenC(IList<CircuitRecord> value) => this.childrenC = value;
    public int ComputeWeight() => Weight(this.weightA, this.weightB, this.weightC, this.children, this.childrenB, this.childrenC);
    public int CountMembers() => this.children.Count + this.childrenB.Count + this.childrenC.Count;
    public int ComputeDepth() => this.extent ?? Math.Max(this.children.Count, Math.Max(this.childrenB.Count, this.childrenC.Count));
  }

  private sealed partial class LevelNodeC
  {
    public void SetExtent(int? value) => this.extent = value;
    public void SetChildren(IList<CircuitRecord> value) => this.children = value;
    public void SetChildrenB(IList<CircuitRecord> value) => this.childrenB = value;
    public void SetChildrenC(IList<CircuitRecord> value) => this.childrenC = value;
    public int ComputeWeight() => Weight(this.weightA, this.weightB, this.weightC, this.children, this.childrenB, this.childrenC);
    public int CountMembers() => this.children.Count + this.childrenB.Count + this.childrenC.Count;
    public int ComputeDepth() => this.extent ?? Math.Max(this.children.Count, Math.Max(this.childrenB.Count, this.childrenC.Count));
  }

  private sealed partial class LevelNodeD
  {
    public void SetExtent(int? value) => this.extent = value;
    public void SetChildren(IList<CircuitRecord> value) => this.children = value;
    public void SetChildrenB(IList<CircuitRecord> value) => this.childrenB = value;
    public void SetChildrenC(IList<CircuitRecord> value) => this.childrenC = value;
    public int ComputeWeight() => Weight(this.weightA, this.weightB, this.weightC, this.children, this.childrenB, this.childrenC);
    public int CountMembers() => this.children.Count + this.childrenB.Count + this.childrenC.Count;
    public int ComputeDepth() => this.extent ?? Math.Max(this.children.Count, Math.Max(this.childrenB.Count, this.childrenC.Count));
  }

  private sealed partial class NamedGroupNode
  {
    public void SetNodes(IList<NodeWithChildren> value) => this.nodes = value;
  }

  private sealed partial class NodeWithChildren
  {
    public void SetLevels(IList<ILevelNode> value) => this.levels = value;
    public IList<ILevelNode> GetLevels() => this.levels;
  }
}
