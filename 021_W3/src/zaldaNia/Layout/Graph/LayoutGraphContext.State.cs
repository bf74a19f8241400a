using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
  public sealed partial class LayoutGraphContext
  {
    private int contextStateSerialNumber;

    /// <summary>
    /// Counts the changes of the context's layers that make a grouping built on an earlier state
    /// outdated.
    /// </summary>
    internal int ContextStateSerialNumber => contextStateSerialNumber;

    internal void SetContextStateSerialNumber(int value)
    {
      contextStateSerialNumber = value;
    }

    /// <summary>Whether a layer is pushed on the context's root layer.</summary>
    internal bool IsInLayer => TopLayer.ParentLayer != null;

    /// <summary>A token for the context's current top layer, to tell later whether it is still on top.</summary>
    [NotNull]
    internal object GetMemento() => TopLayer;
  }
}
