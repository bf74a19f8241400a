/*
 * Applies a GraphTransformLayout with a stored angle about a center point. The nodes are first
 * moved so that the center lies at the origin, then transformed, then moved back by the same
 * amount. The center is either the point set through xgi3 or, when that is null, the center of the
 * current node bounds, which is computed anew on each call.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    //Lays out a substructure around a center point; if no center
    //is set, the center of the node bounds is used
    internal class CenteredSubstructureLayout : SubstructureLayoutBase
    {
        private readonly GraphTransformLayout layout;
        private PointD? center;
        private double angle;

        internal CenteredSubstructureLayout()
        {
            layout = new GraphTransformLayout();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double GgiL()
        {
            return angle;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void pgim(double value)
        {
            angle = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public PointD? WgiE()
        {
            return center;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void xgi3(PointD? value)
        {
            center = value;
        }

        protected internal override void jNDn(LayoutGraph graph)
        {
            // An explicitly set center takes precedence, and the bounds are only measured when no
            // center is set.
            var input = center ?? GetCenter(graph);
            // A center at the origin needs no translation, so both moves are skipped.
            if (input.X != 0.0 || input.Y != 0.0)
            {
                LayoutGeometry.MoveNodes(graph, graph.Nodes, -input.X, -input.Y);
            }

            layout.SetOperation(GraphTransformOperation.X9G);
            // The stored angle is passed through ToDegrees before it reaches the transform layout.
            layout.SetAngle(zaldaNia.Geometry.GeometryUtilities.ToDegrees(GgiL()));
            layout.ApplyLayout(graph);

            // This uses the same test and the negated offset of the first move, so the transform
            // happens about the center and the nodes end up back in that frame.
            if (input.X != 0.0 || input.Y != 0.0)
            {
                LayoutGeometry.MoveNodes(graph, graph.Nodes, input.X, input.Y);
            }
        }

        private static PointD GetCenter(LayoutGraph graph)
        {
            // For bounds spanning x 10 to 30 and y 0 to 40, the center is (20, 20).
            var rectD = LayoutGeometry.GetNodeBounds(graph.Nodes);
            return new PointD(RectangleOps.CenterX(rectD), RectangleOps.CenterY(rectD));
        }
    }
}
