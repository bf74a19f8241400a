/*
 * Pulls the layout toward an ellipse's center so that movable node rectangles fit inside the
 * ellipse. Apply hides nodes whose speed is 1.0, so they neither limit the scale nor move.
 * ScaleIntoEllipse takes the smallest factor that ComputeScaleFactor gives for the four corners of
 * each visible node. It then moves every visible center toward the ellipse center by that factor,
 * and the graph is unhidden afterwards.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using OBNOTO;

namespace W3;

internal sealed class EllipseConfinementStage : IOrganicStage
{
    private readonly double centerX;

    private readonly double centerY;

    private readonly double radiusX;

    private readonly double radiusY;

    public EllipseConfinementStage(double centerX, double centerY, double radiusX, double radiusY)
    {
        this.centerX = centerX;
        this.centerY = centerY;
        this.radiusX = radiusX;
        this.radiusY = radiusY;
    }

    public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
    {
        zaldaNia.Layout.Graph.LayoutGraph layoutGraph = state.GetLayoutGraph();
        LayoutGraphHider layoutGraphHider = new LayoutGraphHider(layoutGraph);
        YList<zaldaNia.Layout.Graph.Node> fixedNodes = new YList<zaldaNia.Layout.Graph.Node>();
        foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes)
        {
            if (state.Egvf(node).GetSpeed() == 1.0)
            {
                fixedNodes.Add(node);
            }
        }
        // Fixed nodes stay hidden only while ScaleIntoEllipse runs, which keeps them out of its
        // node loops.
        layoutGraphHider.HideNodes(fixedNodes);
        ScaleIntoEllipse(state);
        layoutGraphHider.UnhideAll();
    }

    private void ScaleIntoEllipse(OrganicLayoutState state)
    {
        double factor = 1.0;
        zaldaNia.Layout.Graph.LayoutGraph layoutGraph = state.GetLayoutGraph();
        foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes)
        {
            OrganicLayoutState.OrganicNodeInfo nodeState = state.Egvf(node);
            double halfWidth = nodeState.Width * 0.5;
            double x = nodeState.GetCenterX();
            double halfHeight = nodeState.Height * 0.5;
            double y = nodeState.GetCenterY();
            // The factor starts at 1 and only shrinks, so a layout that already fits is left
            // alone.
            factor = Math.Min(factor, ComputeScaleFactor(centerX, centerY, radiusX, radiusY, x, y, halfWidth, halfHeight));
            factor = Math.Min(factor, ComputeScaleFactor(centerX, centerY, radiusX, radiusY, x, y, 0.0 - halfWidth, halfHeight));
            factor = Math.Min(factor, ComputeScaleFactor(centerX, centerY, radiusX, radiusY, x, y, halfWidth, 0.0 - halfHeight));
            factor = Math.Min(factor, ComputeScaleFactor(centerX, centerY, radiusX, radiusY, x, y, 0.0 - halfWidth, 0.0 - halfHeight));
            // Factors are never negative, so 0 is final and the remaining nodes need not be
            // checked.
            if (factor == 0.0)
            {
                break;
            }
        }
        if (factor < 1.0)
        {
            foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes)
            {
                OrganicLayoutState.OrganicNodeInfo nodeState = state.Egvf(node);
                double x = nodeState.GetCenterX();
                double y = nodeState.GetCenterY();
                // Scales offsets from the center: center (0, 0), factor 0.5 and a node at (100,
                // 40) give (50, 20). A factor of 0 puts every visible node on the center.
                double newX = centerX + (x - centerX) * factor;
                double newY = centerY + (y - centerY) * factor;
                nodeState.SetCenterX(newX);
                nodeState.SetCenterY(newY);
            }
        }
    }

    /// <summary>
    /// Returns 1 when the corner lies inside the ellipse. Otherwise it returns a factor in [0, 1)
    /// from a line-circle test in coordinates where the ellipse becomes the unit circle.
    /// </summary>
    internal static double ComputeScaleFactor(double centerX, double centerY, double radiusX, double radiusY, double nodeX, double nodeY, double offsetX, double offsetY)
    {
        double cornerX = nodeX + offsetX;
        double cornerY = nodeY + offsetY;
        double normalizedX = (cornerX - centerX) / radiusX;
        double normalizedY = (cornerY - centerY) / radiusY;
        if (normalizedX * normalizedX + normalizedY * normalizedY <= 1.0)
        {
            return 1.0;
        }
        double nodeNormalizedX = (nodeX - centerX) / radiusX;
        double nodeNormalizedY = (nodeY - centerY) / radiusY;
        double nodeDistance = Math.Sqrt(nodeNormalizedX * nodeNormalizedX + nodeNormalizedY * nodeNormalizedY);
        double deltaX = normalizedX - nodeNormalizedX;
        double deltaY = normalizedY - nodeNormalizedY;
        // start works out to the node's normalized center, and end to the normalized corner.
        double startX = normalizedX - deltaX;
        double startY = normalizedY - deltaY;
        double endX = deltaX + startX;
        double endY = deltaY + startY;
        double unitRadius = 1.0;
        double squaredLength = startX * startX + startY * startY;
        double cross = deltaX * endY - endX * deltaY;
        // The discriminant uses the squared length of the normalized center and a cross product of
        // delta and the corner; a negative value returns 0.
        double discriminant = unitRadius * unitRadius * squaredLength - cross * cross;
        if (discriminant >= 0.0)
        {
            double hitX = (cross * startY + startX * Math.Sqrt(discriminant)) / squaredLength;
            double hitY = (-cross * startX + startY * Math.Sqrt(discriminant)) / squaredLength;
            double differenceX = hitX - normalizedX;
            double differenceY = -1.0 + unitRadius + hitY - normalizedY;
            double distance = Math.Sqrt(differenceX * differenceX + differenceY * differenceY);
            // Example: a nodeDistance of 2 and a hit distance of 0.5 give a factor of 0.75. A hit
            // no closer than the center gives 0.
            if (distance < nodeDistance)
            {
                return (nodeDistance - distance) / nodeDistance;
            }
            return 0.0;
        }
        return 0.0;
    }
}
