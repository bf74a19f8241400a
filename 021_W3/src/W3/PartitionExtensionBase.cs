/*
 * A base class for partition extensions. It stores the configuration and the
 * ObstacleRouterPartition given to PreparePartition and sets both to null again in CleanUp, and
 * every cell callback does nothing, so subclasses override only the events they need. CWSD and
 * sWSJ return the stored values, which are null before PreparePartition and after CleanUp.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Router;

namespace W3
{
  internal abstract class PartitionExtensionBase : IPartitionExtension, IPartitionCellListener
  {
    private ObstacleRouterPartition decomposition;
    private PathSearchConfiguration configuration;

    [System.Runtime.CompilerServices.SpecialName]
    protected ObstacleRouterPartition CWSD()
    {
      return decomposition;
    }

    [System.Runtime.CompilerServices.SpecialName]
    private void SetDecomposition(ObstacleRouterPartition value)
    {
      decomposition = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    protected PathSearchConfiguration sWSJ()
    {
      return configuration;
    }

    [System.Runtime.CompilerServices.SpecialName]
    private void SetConfiguration(PathSearchConfiguration value)
    {
      configuration = value;
    }

    public virtual void OnCellCreated(PartitionCell cell)
    {
    }

    public virtual void OnCellSubdivided(PartitionCell source, IList<PartitionCell> parts)
    {
    }

    public virtual void OnCellFinalized(PartitionCell cell)
    {
    }

    public virtual void OnCellUnlocked(PartitionCell cell)
    {
    }

    /// <summary>
    /// Subclasses that override this must call the base method, or CWSD and sWSJ stay null.
    /// </summary>
    public virtual void PreparePartition(PathSearchConfiguration preparationContext, ObstacleRouterPartition decomposition)
    {
      SetConfiguration(preparationContext);
      SetDecomposition(decomposition);
    }

    /// <summary>
    /// Overrides should call the base method so that the stored references are released.
    /// </summary>
    public virtual void CleanUp()
    {
      SetConfiguration(null);
      SetDecomposition(null);
    }
  }
}
