// Missing from the first commit; written from its caller in PortPlacementStage.
using System;
using System.Collections.Generic;

namespace zaldaNia.Utils
{
  /// <summary>Several disposables disposed together, the last added first.</summary>
  internal sealed class DisposableGroup : IDisposable
  {
    private readonly List<IDisposable> items = new List<IDisposable>();

    internal DisposableGroup(IDisposable first)
    {
      Add(first);
    }

    internal void Add(IDisposable item)
    {
      if (item != null)
      {
        items.Add(item);
      }
    }

    public void Dispose()
    {
      for (int i = items.Count - 1; i >= 0; i--)
      {
        items[i].Dispose();
      }
      items.Clear();
    }
  }
}
