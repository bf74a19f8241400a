// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public abstract partial class AbstractPlacer
  {
    protected abstract ParentConnectorDirection GetParentConnectorForPrimary( Node n );
    protected abstract StackingHalf CreateRectangleHalf( Node node, ParentConnectorDirection nodeLocation );
    public abstract Comparison<Edge> CreateFromSketchComparison();
    public abstract ISubtreePlacerProcessor CreateProcessor( [NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot );
    public abstract void DetermineChildConnectors( [NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap );
    public abstract TreeLayout.SubtreeShape PlaceSubtree( [NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection dc );

    internal AbstractPlacer( [CanBeNull] MatrixMath.Matrix transformation )
    {
      Transformation = transformation;
    }

    /// <summary>The placer's transformation as a matrix (null: none).</summary>
    internal MatrixMath.Matrix Transformation { get; set; }

    // The providers and graph of the current PlaceSubtree call.
    protected IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider;
    protected IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider;
    protected LayoutGraph graph;
    protected List<StackingHalf> rsList;

    /// <summary>
    /// The shape of the node's whole stack: its subtree shape once placed, else its own node shape.
    /// </summary>
    [NotNull]
    protected RectangleHalf CalculateFullStacking( [NotNull] Node node )
    {
      return new RectangleHalf( subtreeShapeProvider[node] ?? nodeShapeProvider[node] );
    }

    /// <summary>The movable shape of the node's subtree.</summary>
    [NotNull]
    protected RectangleHalf CreateRectangleHalf( [NotNull] Node node )
    {
      return CalculateFullStacking( node );
    }

    /// <summary>A subtree shape that is moved by offsets and takes further shapes pushed onto it.</summary>
    protected internal sealed class RectangleHalf
    {
      private readonly TreeLayout.SubtreeShape shape;

      internal RectangleHalf( [NotNull] TreeLayout.SubtreeShape shape )
      {
        this.shape = shape;
      }

      /// <summary>The current extent of the shape.</summary>
      public Extent Rectangle => new Extent( shape.MinX, shape.MaxX, shape.MaxY );

      public double X => shape.MinX;

      public double MaxX => shape.MaxX;

      public double MaxY => shape.MaxY;

      public void SetOffsetX( double dx ) => shape.Move( dx, 0 );

      public void SetOffsetY( double dy ) => shape.Move( 0, dy );

      /// <summary>Merges the (already moved) shape of another half into this one.</summary>
      public void Push( [NotNull] RectangleHalf other ) => shape.MergeWith( other.shape );

      /// <summary>Adds the connector's target points to the merged shape.</summary>
      public void FinalizeHalf() => shape.UpdateConnectorShape();

      [NotNull]
      public TreeLayout.SubtreeShape GetShape() => shape;
    }

    protected internal readonly struct Extent
    {
      internal Extent( double x, double maxX, double maxY )
      {
        X = x;
        MaxX = maxX;
        MaxY = maxY;
      }

      public double X { get; }

      public double MaxX { get; }

      public double MaxY { get; }
    }

    /// <summary>Turns a placer's transform setting into the matrix the placer works with.</summary>
    internal static class TransformationHelper
    {
      internal static MatrixMath.Matrix ToAbsolute( SubtreeTransform transform ) => MatrixMath.Matrix.FromTransform( transform );
    }
  }
}
