/*
 * Chains a list of layout stages and starts the chain at the first stage. The constructor seeds
 * the list with one stage, and callers can then grow it at either end or edit Stages directly.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Runs a sequence of layout stages, each wrapping the next, around a core algorithm.
  /// </summary>
  internal sealed class LayoutStageChain : ILayoutAlgorithm
  {
    private readonly ILayoutAlgorithm coreLayout;
    private readonly IList<ILayoutStage> stages;

    public LayoutStageChain(ILayoutStage stage, ILayoutAlgorithm coreLayout)
    {
      stages = new List<ILayoutStage>();
      PrependStage(stage);
      this.coreLayout = coreLayout;
    }

    public void PrependStage(ILayoutStage stage)
    {
      Stages.Insert(0, stage);
    }

    public IList<ILayoutStage> Stages
    {
      get { return stages; }
    }

    public void AppendStage(ILayoutStage stage)
    {
      Stages.Add(stage);
    }

    public void ApplyLayout([NotNull] LayoutGraph graph)
    {
      // The CoreLayout links are set again on every call, so stages added since the last run are
      // included. For example, with stages A, B and C, A wraps B, B wraps C, and C wraps
      // coreLayout.
      for (int i = 0; i < Stages.Count - 1; i++)
      {
        GetStage(i).CoreLayout = GetStage(i + 1);
      }
      GetStage(Stages.Count - 1).CoreLayout = coreLayout;
      GetStage(0).ApplyLayout(graph);
    }

    private ILayoutStage GetStage(int index)
    {
      return Stages[index];
    }
  }
}
