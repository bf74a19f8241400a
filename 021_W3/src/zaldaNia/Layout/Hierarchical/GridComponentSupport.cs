// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Grid components of a run; the plain support inserts no component nodes.</summary>
  public partial class GridComponentSupport
  {
    /// <summary>
    /// Set once in the constructor and never replaced, whereas properties can be assigned at any
    /// later time.
    /// </summary>
    private readonly HierarchicalLayoutContext layoutContext;
    private readonly GridSpacingInfo gridSpacing;
    private readonly LabelLayoutSupport labelSupport;
    private readonly EdgeLabelSupport edgeLabelSupport;
    /// <summary>
    /// Not readonly: it stays null until SetProperties is called, and each later call replaces the
    /// map held.
    /// </summary>
    private HashMap<object, object> properties;

    /// <summary>
    /// Stores the four collaborators exactly as given; none is checked for null here.
    /// </summary>
    internal GridComponentSupport(HierarchicalLayoutContext layoutContext, GridSpacingInfo gridSpacing, LabelLayoutSupport labelSupport, EdgeLabelSupport edgeLabelSupport)
    {
      this.layoutContext = layoutContext;
      this.gridSpacing = gridSpacing;
      this.labelSupport = labelSupport;
      this.edgeLabelSupport = edgeLabelSupport;
    }

    /// <summary>
    /// Static, unlike the other steps, so it needs no instance and touches none of the stored
    /// fields; it does nothing.
    /// </summary>
    internal static void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void SetProperties(HashMap<object, object> properties) => this.properties = properties;

    internal void Initialize(LayoutGraph graph)
    {
    }

    /// <summary>Returns how many component nodes were inserted.</summary>
    internal int InsertComponentNodes(LayoutGraph graph, HierarchicalLayoutContext layoutContext) => 0;

    /// <summary>
    /// InsertComponentNodes inserts nothing and returns 0, so clearing and removing have nothing to
    /// undo; calling them in any order, or more than once, has no effect.
    /// </summary>
    internal void ClearComponentNodes(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void RemoveComponentNodes(LayoutGraph graph)
    {
    }
  }
}
