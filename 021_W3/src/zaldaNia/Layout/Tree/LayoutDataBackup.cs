// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Backs up the per-node layout data of a tree layout run (the compact placer's data, see
  /// <see cref="TreeLayout.GetLayoutData"/>) before the run resets it, and puts it back afterwards.
  /// </summary>
  internal sealed class LayoutDataBackup
  {
    private readonly TreeLayout treeLayout;

    internal LayoutDataBackup([NotNull] TreeLayout treeLayout)
    {
      this.treeLayout = treeLayout;
    }

    /// <summary>Records the layout data of every node and the placer it holds.</summary>
    [NotNull]
    internal LayoutDataBackupState Store([NotNull] LayoutGraph graph)
    {
      var state = new LayoutDataBackupState();
      foreach (Node node in graph.Nodes)
      {
        CompactSubtreePlacer.DelegatingPlacerProcessor data = treeLayout.GetLayoutData(node);
        if (data != null)
        {
          state.Placers[data] = data.n530();
        }
      }
      return state;
    }

    /// <summary>Gives the recorded layout data their placers back.</summary>
    internal void Restore([NotNull] LayoutDataBackupState state, [NotNull] LayoutGraph graph)
    {
      foreach (KeyValuePair<CompactSubtreePlacer.DelegatingPlacerProcessor, ISubtreePlacer> entry in state.Placers)
      {
        entry.Key.n53I(entry.Value);
      }
    }
  }

  /// <summary>What <see cref="LayoutDataBackup.Store"/> recorded: each layout data with its placer.</summary>
  internal sealed class LayoutDataBackupState
  {
    internal readonly Dictionary<CompactSubtreePlacer.DelegatingPlacerProcessor, ISubtreePlacer> Placers = new Dictionary<CompactSubtreePlacer.DelegatingPlacerProcessor, ISubtreePlacer>();
  }
}
