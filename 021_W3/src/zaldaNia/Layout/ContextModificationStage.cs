/*
 * Changes the layout graph context around the core algorithm. A change can hide item data for a
 * key, map a key to a replacement mapper, copy one key's data to another, or push a layout data
 * layer. Each Add method only queues a delegate. ApplyLayoutImpl later runs the delegates against
 * graph.Context in the order they were added, and each registers the result of its change with the
 * shared restorer. Restore is called once the core layout returns or throws.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  #region ContextModificationStage

  
  /// <summary>
  /// The <see cref="ContextModificationStage"/> class modifies the layout context
  /// before the core layouter is executed and restores it afterwards.
  /// </summary>
  /// <seealso cref="LayoutStageBase"/>
  public class ContextModificationStage : LayoutStageBase
  {
    /// <summary>
    /// Receives the context of the graph being laid out, so one configured stage can be applied to
    /// many graphs.
    /// </summary>
    private delegate void ContextModificationDelegate(LayoutGraphContext context);

    /// <summary>
    /// Filled by the Add methods and never cleared, so every queued change is replayed on each
    /// ApplyLayoutImpl call.
    /// </summary>
    private readonly List<ContextModificationDelegate> notificationList = new List<ContextModificationDelegate>();
    /// <summary>
    /// Shared across runs: each run makes one Register call per queued change and then one Restore
    /// call.
    /// </summary>
    private readonly DataRegistryRestorer restorer = new DataRegistryRestorer();

    /// <summary>
    /// Creates a context modification stage.
    /// </summary>
    /// <param name="coreLayout">The core algorithm to be executed</param>
    public ContextModificationStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) { }

    /// <summary>
    /// Every modification is recorded with the restorer before the core runs, and restore happens
    /// afterwards, also when the core layout throws.
    /// </summary>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // These run before the try block. If one of them throws, the core layout does not run,
      // Restore is not called, and the exception propagates.
      foreach (ContextModificationDelegate contextModification in this.notificationList)
      {
        contextModification(graph.Context);
      }
      try
      {
        ApplyCoreLayout(graph);
      }
      finally
      {
        restorer.Restore();
      }
    }

    public void AddHiddenKey<T>([NotNull] NodeDataKey<T> key)
    {
      RequireNonNull(key, "key");
      // The key is captured now, but HideItemData runs only when the stage is applied, once per
      // run.
      notificationList.Add(context => restorer.Register(context.HideItemData(key)));
    }

    public void AddHiddenKey<T>([NotNull] EdgeDataKey<T> key)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.HideItemData(key)));
    }

    public void AddHiddenKey<T>([NotNull] NodeLabelDataKey<T> key)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.HideItemData(key)));
    }

    public void AddHiddenKey<T>([NotNull] EdgeLabelDataKey<T> key)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.HideItemData(key)));
    }

    public void AddReplacementMap<T>([NotNull] NodeDataKey<T> key, [CanBeNull] IMapper<Node, T> mapper)
    {
      RequireNonNull(key, "key");
      // A null mapper is accepted and passed on to MapItemData unchanged. The four overloads
      // differ only in the kind of item that the key and mapper address.
      notificationList.Add(context => restorer.Register(context.MapItemData(key, mapper)));
    }

    public void AddReplacementMap<T>([NotNull] EdgeDataKey<T> key, [CanBeNull] IMapper<Edge, T> mapper)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.MapItemData(key, mapper)));
    }

    public void AddReplacementMap<T>([NotNull] NodeLabelDataKey<T> key, [CanBeNull] IMapper<NodeLabel, T> mapper)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.MapItemData(key, mapper)));
    }

    public void AddReplacementMap<T>([NotNull] EdgeLabelDataKey<T> key, [CanBeNull] IMapper<EdgeLabel, T> mapper)
    {
      RequireNonNull(key, "key");
      notificationList.Add(context => restorer.Register(context.MapItemData(key, mapper)));
    }

    public void AddDataKeyTransfer<T>([NotNull] NodeDataKey<T> sourceKey, [NotNull] NodeDataKey<T> targetKey)
    {
      RequireNonNull(sourceKey, "sourceKey");
      RequireNonNull(targetKey, "targetKey");
      // The source data is looked up at run time, after all earlier queued changes have been
      // applied to the same context, so the order in which changes are added can matter.
      notificationList.Add(context =>
        restorer.Register(context.MapItemData(targetKey, context.GetItemData(sourceKey))));
    }

    public void AddDataKeyTransfer<T>([NotNull] EdgeDataKey<T> sourceKey, [NotNull] EdgeDataKey<T> targetKey)
    {
      RequireNonNull(sourceKey, "sourceKey");
      RequireNonNull(targetKey, "targetKey");
      notificationList.Add(context =>
        restorer.Register(context.MapItemData(targetKey, context.GetItemData(sourceKey))));
    }

    public void AddDataKeyTransfer<T>([NotNull] NodeLabelDataKey<T> sourceKey, [NotNull] NodeLabelDataKey<T> targetKey)
    {
      RequireNonNull(sourceKey, "sourceKey");
      RequireNonNull(targetKey, "targetKey");
      notificationList.Add(context =>
        restorer.Register(context.MapItemData(targetKey, context.GetItemData(sourceKey))));
    }

    public void AddDataKeyTransfer<T>([NotNull] EdgeLabelDataKey<T> sourceKey, [NotNull] EdgeLabelDataKey<T> targetKey)
    {
      RequireNonNull(sourceKey, "sourceKey");
      RequireNonNull(targetKey, "targetKey");
      notificationList.Add(context =>
        restorer.Register(context.MapItemData(targetKey, context.GetItemData(sourceKey))));
    }

    public void AddLayoutData([NotNull] LayoutData<Node, Edge, NodeLabel, EdgeLabel> data)
    {
      // The layer is pushed onto the context at run time and registered with the restorer like the
      // other changes.
      notificationList.Add(context => restorer.Register(context.PushLayer(data)));
    }

    /// <summary>
    /// Runs when an Add method is called, so a null key fails at configuration time instead of
    /// during layout.
    /// </summary>
    private static void RequireNonNull(object argument, string name, string message = null)
    {
      if (argument == null)
      {
        throw new System.ArgumentNullException(name, message);
      }
    }
  }

  #endregion
}
