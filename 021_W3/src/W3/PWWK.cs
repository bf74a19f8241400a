// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.SeriesParallel;

  internal partial interface PWWK
  {
    /// <summary>
    /// Returns SeriesParallelShape.ShapeBorderCrossing values, the type that cNGm and uNGA take as
    /// port.
    /// </summary>
    IList<SeriesParallelShape.ShapeBorderCrossing> xNGN();
    PointD cNGm(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port);
    PointD uNGA(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port);
    double lNGy(PointD sourcePoint, PointD targetPoint, Edge edge);
    Node uNGL(Edge edge);
    bool VNG1(double sourceX, double targetX, SeriesParallelLayoutEdgeDescriptor descriptor);
    /// <summary>
    /// Takes the two x values and the descriptor of VNG1, plus a y value; iNGE takes the same
    /// values without the descriptor.
    /// </summary>
    IList<PointD> vNG3(double sourceX, double targetX, double y, SeriesParallelLayoutEdgeDescriptor descriptor);
    IList<PointD> iNGE(double sourceX, double targetX, double y);
    /// <summary>
    /// Unlike the others, takes the edge first and no y value.
    /// </summary>
    IList<PointD> tNGl(Edge edge, double sourceX, double targetX);
  }
}
