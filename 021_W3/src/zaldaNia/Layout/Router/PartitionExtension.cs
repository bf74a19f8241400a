using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// Represents an extension of a router partition.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This class provides several callback methods that are invoked at important stages of the partition's lifecycle:
  /// <see cref="OnCellCreated"/>, <see cref="OnCellSubdivided"/>, <see cref="OnCellFinalized"/>, <see cref="OnCellUnlocked"/>,
  /// <see cref="PreparePartition"/> and <see cref="CleanUpPartition"/>.
  /// </para>
  /// <para>
  /// This class also provides internal hooks for registering the extension at, and removing it from its partition.
  /// </para>
  /// </remarks>
  public abstract class PartitionExtension
  {
    private ObstaclePartition partitionData;
    private ObstacleRouterPartition partition;
    
    /// <summary>
    /// Gets the partition this extension is registered at.
    /// </summary>
    [NotNull]
    protected IRouterPartition Partition
    {
      get
      {
        // Access is valid only between Activate and Deactivate, which the adapter calls in
        // PreparePartition and CleanUp.
        if (partition != null) return partition;
        throw new NotSupportedException("Extension is not active.");
      }
    }

    /// <summary>
    /// Creates a rectangular obstacle in the partition.
    /// </summary>
    /// <param name="bounds">The bounding box of the obstacle shape.</param>
    /// <param name="data">Some user data.</param>
    /// <param name="insert"><c>true</c> if the obstacle should already be inserted into the partition, <c>false</c> otherwise.</param>
    /// <param name="padding">The margin around the obstacle to be added to its shape.</param>
    /// <returns>The obstacle.</returns>
    [NotNull]
    public RoutingObstacle CreateObstacle(RectD bounds, [NotNull] object data, bool insert = false, double padding = 0d)
    {
      RoutingObstacle obstacle = ((ObstacleRouterPartition) Partition).kWSM(bounds, data);
      // Insertion is skipped when there is no partition data, so the obstacle is created but not
      // inserted.
      if (insert && partitionData != null)
      {
        partitionData.AddObstacle(obstacle, padding);
      }
      return obstacle;
    }

    /// <summary>
    /// Convenience method for finding an obstacle based on its associated user data.
    /// </summary>
    /// <param name="data">The user data to find an obstacle for.</param>
    /// <returns>The obstacle previously created by <see cref="CreateObstacle"/>.</returns>
    [NotNull]
    public RoutingObstacle GetObstacle([NotNull] object data)
    {
      return ((ObstacleRouterPartition) Partition).gWSx(data);
    }

    /// <summary>
    /// Called before the extension's own PreparePartition, so the Partition property is usable
    /// inside that hook.
    /// </summary>
    internal void Activate([NotNull] ObstacleRouterPartition partition)
    {
      this.partition = partition;
      partitionData = partition.WWSP;
    }

    internal void Deactivate()
    {
      // Calling this more than once has no further effect.
      if (partition != null)
      {
        partition = null;
        partitionData = null;
      }
    }

    /// <summary>
    /// Notifies this extension that a cell has been created.
    /// </summary>
    /// <param name="createdCell">The cell that has been created.</param>
    public virtual void OnCellCreated([NotNull] PartitionCell createdCell)
    {
    }

    /// <summary>
    /// Notifies this extension that a cell has been subdivided into sub cells.
    /// </summary>
    /// <param name="cell">The cell that has been subdivided.</param>
    /// <param name="subCells">The sub cells.</param>
    public virtual void OnCellSubdivided([NotNull] PartitionCell cell, [NotNull] IEnumerable<PartitionCell> subCells)
    {
    }

    /// <summary>
    /// Notifies this extension that a cell has been finalized.
    /// </summary>
    /// <param name="finalizedCell">The cell that has been finalized.</param>
    public virtual void OnCellFinalized([NotNull] PartitionCell finalizedCell)
    {
    }

    /// <summary>
    /// Notifies this extension that a cell has been unlocked.
    /// </summary>
    /// <param name="unlockedCell">The cell that has been unlocked.</param>
    public virtual void OnCellUnlocked([NotNull] PartitionCell unlockedCell)
    {
    }

    /// <summary>
    /// Notifies this object that a new partition is going to be computed.
    /// </summary>
    /// <param name="configuration">the configuration to be used for the partition</param>
    public virtual void PreparePartition([NotNull] PathSearchConfiguration configuration)
    {
    }

    /// <summary>
    /// Performs clean-up tasks after the partition has been completed.
    /// </summary>
    /// <param name="configuration">the configuration used for the partition</param>
    public virtual void CleanUpPartition([NotNull] PathSearchConfiguration configuration)
    {
    }

    internal IPartitionExtension CreateAdapter()
    {
      // The adapter bridges the internal partition callbacks to the public virtual hooks and
      // manages activation.
      return new ExtensionAdapter(this);
    }

    #region Inner classes

    /// <summary>
    /// Internal decorator class for partition extension functionality.
    /// </summary>
    private sealed class ExtensionAdapter : IPartitionExtension, IPartitionCellListener
    {
      private readonly PartitionExtension extension;
      private PathSearchConfiguration configuration;

      public ExtensionAdapter(PartitionExtension extension)
      {
        this.extension = extension;
      }

      public void OnCellCreated(PartitionCell cell)
      {
        extension.OnCellCreated(cell);
      }

      public void OnCellSubdivided(PartitionCell cell, IList<PartitionCell> subCells)
      {
        extension.OnCellSubdivided(cell, subCells);
      }

      public void OnCellFinalized(PartitionCell cell)
      {
        extension.OnCellFinalized(cell);
      }

      public void OnCellUnlocked(PartitionCell cell)
      {
        extension.OnCellUnlocked(cell);
      }

      public void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition partition)
      {
        // Activation has to come first because the extension's PreparePartition may read Partition
        // or create obstacles.
        extension.Activate(partition);
        this.configuration = configuration;

        extension.PreparePartition(configuration);
      }

      public void CleanUp()
      {
        // Cleanup runs only after PreparePartition; a second call does nothing because
        // configuration is set back to null.
        if (configuration != null)
        {
          extension.CleanUpPartition(configuration);
          // Deactivation comes after CleanUpPartition so the hook can still reach the partition.
          extension.Deactivate();
        }
        configuration = null;
      }
    }

    #endregion
  }
}
