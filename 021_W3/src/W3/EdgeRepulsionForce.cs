/*
 * Computes the repulsion on one node from edges it does not touch. For every other node with
 * outgoing edges, each out-edge that does not end at the given node is treated as a segment, and a
 * closed-form field from that segment is added to a running sum. The optional box filter drops
 * edges whose x-y projection misses a square around the node. The sum is handed to the vector the
 * caller passes in, and that same vector is returned.
 */
using System;
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using OBNOTO;

namespace W3;

internal sealed class EdgeRepulsionForce : INodeForce
{
    private bool boxFilterEnabled;

    /// <summary>
    /// Default edge distance; the filter box's half-width is five times this value, 250 by default.
    /// </summary>
    private double edgeDistance = 50.0;

    [SpecialName]
    public bool IsBoxFilterEnabled()
    {
        return boxFilterEnabled;
    }

    [SpecialName]
    public void SetBoxFilterEnabled(bool value)
    {
        boxFilterEnabled = value;
    }

    [SpecialName]
    public double GetEdgeDistance()
    {
        return edgeDistance;
    }

    [SpecialName]
    public void SetEdgeDistance(double value)
    {
        edgeDistance = value;
    }

    public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi force)
    {
        zaldaNia.Layout.Graph.Node current = node.GetNode();
        OrganicLayoutState state = context.aNDC();
        rgKi position = node.qyA6();
        double x = position.OgKH();
        double y = position.EgKa();
        double z = position.BgKt();
        double range = GetEdgeDistance() * 5.0;
        double boxX = x - range;
        double boxY = y - range;
        double boxSize = 2.0 * range;
        double forceX = 0.0;
        double forceY = 0.0;
        double forceZ = 0.0;
        foreach (zaldaNia.Layout.Graph.Node other in state.GetLayoutGraph().Nodes)
        {
            // Skips the node itself, so edges leaving it are ignored, and skips nodes without
            // outgoing edges. Each edge is therefore reached once, from its source.
            if (other == current || other.FirstOutEdge == null)
            {
                continue;
            }
            rgKi sourcePosition = state.Egvf(other).qyA6();
            double sourceX = sourcePosition.OgKH();
            double sourceY = sourcePosition.EgKa();
            double sourceZ = sourcePosition.BgKt();
            double dx = x - sourceX;
            double dy = y - sourceY;
            double dz = z - sourceZ;
            // The 0.001 floor keeps inverseSourceDistance finite when the node sits on the source.
            double sourceDistance = Math.Max(Math.Sqrt(dx * dx + dy * dy + dz * dz), 0.001);
            double inverseSourceDistance = 1.0 / sourceDistance;
            for (zaldaNia.Layout.Graph.Edge edge = other.FirstOutEdge; edge != null; edge = edge.Next)
            {
                if (current == edge.Target)
                {
                    continue;
                }
                double edgeLength = state.dgvZ(edge).vyAR();
                double reach = GetEdgeDistance() + node.lyEO();
                // Strength grows with both the gap and the edge length: a reach of 60 and a length
                // of 80 give 100.
                double strength = Math.Sqrt(reach * reach + edgeLength * edgeLength);
                rgKi targetPosition = state.Egvf(edge.Target).qyA6();
                // The box test uses only x and y, so z plays no part in filtering.
                if (IsBoxFilterEnabled() && !LineSegment.BoxIntersectsSegment(boxX, boxY, boxX + boxSize, boxY + boxSize, sourceX, sourceY, targetPosition.OgKH(), targetPosition.EgKa()))
                {
                    continue;
                }
                double edgeX = targetPosition.OgKH() - sourceX;
                double edgeY = targetPosition.EgKa() - sourceY;
                double edgeZ = targetPosition.BgKt() - sourceZ;
                double length = Math.Sqrt(edgeX * edgeX + edgeY * edgeY + edgeZ * edgeZ);
                // Edges shorter than 0.001 contribute nothing.
                if (!(length < 0.001))
                {
                    double inverseLength = 1.0 / length;
                    // projection is the signed distance of the node's foot point along the edge
                    // from the source. Removing that part along the edge leaves the perpendicular
                    // offset from the edge's line to the node.
                    double projection = (dx * edgeX + dy * edgeY + dz * edgeZ) * inverseLength;
                    double offset = (0.0 - projection) * inverseLength;
                    double perpendicularX = dx + offset * edgeX;
                    double perpendicularY = dy + offset * edgeY;
                    double perpendicularZ = dz + offset * edgeZ;
                    double perpendicularSquared = perpendicularX * perpendicularX + perpendicularY * perpendicularY + perpendicularZ * perpendicularZ;
                    // The floor keeps normalFactor finite when the node lies on the edge's line.
                    if (perpendicularSquared < 0.001)
                    {
                        perpendicularSquared = 0.001;
                    }
                    // Endpoint positions are measured along the edge from the foot point: the
                    // source sits at -projection and the target at -projection + length. The
                    // source's distance from the node matches inverseSourceDistance.
                    double startParameter = 0.0 - projection;
                    double endParameter = startParameter + length;
                    double inverseEndDistance = 1.0 / Math.Sqrt(endParameter * endParameter + perpendicularSquared);
                    // Closed-form integrals of an inverse-square field over the segment, split
                    // into an along-edge part and a perpendicular part, each scaled by strength.
                    double alongFactor = (inverseEndDistance - inverseSourceDistance) * inverseLength * strength;
                    double normalFactor = (endParameter * inverseEndDistance - startParameter * inverseSourceDistance) * strength / perpendicularSquared;
                    forceX += edgeX * alongFactor + perpendicularX * normalFactor;
                    forceY += edgeY * alongFactor + perpendicularY * normalFactor;
                    forceZ += edgeZ * alongFactor + perpendicularZ * normalFactor;
                }
            }
        }
        force.TgKU(forceX, forceY, forceZ);
        return force;
    }
}
