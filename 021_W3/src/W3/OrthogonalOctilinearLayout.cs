/*
 * Runs GraphTransformLayout with the ORTHOGONAL or the OCTILINEAR operation, depending on the
 * orthogonal flag, which defaults to false. Afterwards it shifts all nodes so that the center of
 * their bounds returns to where it was before the transform. Example: a center of (100,50) before
 * and (120,40) after gives a move of (-20,+10).
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal class OrthogonalOctilinearLayout : SubstructureLayoutBase
    {
        private readonly GraphTransformLayout coreLayout;
        private bool orthogonal;

        internal OrthogonalOctilinearLayout()
        {
            this.coreLayout = new GraphTransformLayout();
        }

        public bool IsOrthogonal()
        {
            return this.orthogonal;
        }

        public void SetOrthogonal(bool orthogonal)
        {
            this.orthogonal = orthogonal;
        }

        protected internal override void jNDn(LayoutGraph graph)
        {
            PointD before = GetReferencePoint(graph);
            // The operation is set on every run, so changing the flag between runs takes effect.
            this.coreLayout.SetOperation(this.IsOrthogonal() ? GraphTransformOperation.ORTHOGONAL : GraphTransformOperation.OCTILINEAR);
            this.coreLayout.ApplyLayout(graph);
            PointD after = GetReferencePoint(graph);
            // Nodes are moved only when the center actually changed; exact floating-point
            // inequality decides this.
            if (before.X != after.X || before.Y != after.Y)
            {
                LayoutGeometry.MoveNodes(graph, graph.Nodes, before.X - after.X, before.Y - after.Y);
            }
        }

        private static PointD GetReferencePoint(LayoutGraph graph)
        {
            RectD bounds = LayoutGeometry.GetNodeBounds(graph.Nodes);
            return new PointD(RectangleOps.CenterX(bounds), RectangleOps.CenterY(bounds));
        }
    }
}
