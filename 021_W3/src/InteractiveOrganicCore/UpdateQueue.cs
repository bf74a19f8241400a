// Missing from the first commit; written from its callers and subclasses.
namespace InteractiveOrganicCore
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Collects the changes that the interactive handles make while a layout runs; they are
  /// written into the live layout state when the layout applies the queue.
  /// </summary>
  public partial class UpdateQueue
  {
    private readonly List<Action<OrganicLayoutState>> pending = new List<Action<OrganicLayoutState>>();

    public bool HasPending() {
      lock (pending) return pending.Count > 0;
    }

    private void Enqueue(Action<OrganicLayoutState> update) {
      lock (pending) pending.Add(update);
    }

    /// <summary>Writes every queued change into the given state, in the order they were made.</summary>
    internal void Apply(OrganicLayoutState state) {
      Action<OrganicLayoutState>[] updates;
      lock (pending) {
        updates = pending.ToArray();
        pending.Clear();
      }
      foreach (var update in updates) update(state);
    }

    /// <summary>Queues a new center for the node, keeping its z-coordinate.</summary>
    public void xgHm(Node node, double x, double y) {
      Enqueue(s => { var info = s.Egvf(node); info.wyAU(x, y, info.GetCenterZ()); });
    }

    /// <summary>Queues a new 3D center for the node.</summary>
    public void ngHA(Node node, double x, double y, double z) {
      Enqueue(s => s.Egvf(node).wyAU(x, y, z));
    }

    /// <summary>Queues a new stress value for the node.</summary>
    public void jgHg(Node node, double stress) {
      Enqueue(s => s.Egvf(node).SetCharge(stress));
    }

    /// <summary>Queues a new inertia for the node.</summary>
    public void KgH7(Node node, double inertia) {
      Enqueue(s => s.Egvf(node).SetSpeed(inertia));
    }

    /// <summary>Queues a new radius for the node.</summary>
    public void xgHN(Node node, double radius) {
      Enqueue(s => s.Egvf(node).ryEr(radius));
    }

    /// <summary>Queues a new preferred length for the edge.</summary>
    public void YgH2(Edge edge, double length) {
      Enqueue(s => s.dgvZ(edge).JyAe(length));
    }
  }
}
