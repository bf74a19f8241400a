// Missing from the first commit; written from its callers (the constraint Solver).
namespace W3
{
  /// <summary>
  /// The blocks of the constraint solver: variables held together by active constraints. It
  /// starts with one block per variable, merges two blocks over a violated constraint, and splits
  /// a block over a constraint whose Lagrange multiplier has turned negative.
  /// </summary>
  internal partial class vXxn
  {
    private readonly W3e<Block> blocks = new W3e<Block>();
    private readonly BlockManager manager;

    public vXxn(Variable[] variables, BlockManager manager)
    {
      this.manager = manager;
      for (int i = 0; i < variables.Length; i++)
      {
        blocks.K3x(Block.Create(variables[i], i, manager));
      }
    }

    /// <summary>Adds the block.</summary>
    public void xXxa(Block block) => blocks.K3x(block);

    /// <summary>Removes the block.</summary>
    public void JXx9(Block block) => blocks.z3r(block);

    /// <summary>
    /// Merges the right block of the constraint into its left block, so the constraint becomes
    /// active and tight: the right variable ends the gap after the left variable.
    /// </summary>
    public void JXxb(Constraint constraint)
    {
      Block left = constraint.GetLeft().GetBlock();
      Block right = constraint.GetRight().GetBlock();
      double distance = constraint.GetLeft().GetOffset() + constraint.GetGap() - constraint.GetRight().GetOffset();
      left.Merge(right, constraint, distance);
      blocks.z3r(right);
    }

    /// <summary>
    /// Splits every block over its active constraint with the smallest Lagrange multiplier when
    /// that multiplier is below the tolerance, and puts that constraint back into the queue.
    /// </summary>
    public void QXxK(OXMW queue, double tolerance)
    {
      var split = new W3e<Block>(2);
      foreach (Block block in blocks.ToArray())
      {
        Constraint constraint = block.FindMinLagrangeMultiplier();
        if (constraint == null || constraint.GetLagrangeMultiplier() >= tolerance) continue;
        split.k3i();
        Block.Split(constraint, split, manager);
        blocks.z3r(block);
        blocks.K3x(split.G39(0));
        blocks.K3x(split.G39(1));
        queue.Add(constraint);
      }
    }

    /// <summary>The summed cost of all blocks.</summary>
    public double MXxt()
    {
      double cost = 0d;
      foreach (Block block in blocks)
      {
        cost += block.Cost();
      }
      return cost;
    }
  }
}
