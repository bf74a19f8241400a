/*
 * Pushes a node back toward a center once it nears the rim of an ellipse. The vertical offset is
 * divided by the radius ratio, so the ellipse becomes a circle of the horizontal radius. Inside
 * that radius minus the margin, the passed vector is returned untouched. Beyond it, x and y are
 * overwritten with a pull that grows linearly with the overshoot, and z is set to 0.
 */
using System;
using System.Runtime.CompilerServices;
using OBNOTO;

namespace W3;

internal sealed class EllipticBoundaryForce : INodeForce
{
    private double margin;

    private double horizontalRadius;

    private double verticalRadius;

    private rgKi center;

    public EllipticBoundaryForce()
    {
        SetCenter(new rgKi());
    }

    public EllipticBoundaryForce(rgKi center, double margin, double horizontalRadius, double verticalRadius)
    {
        // Placeholder center, replaced by the argument at the end of the constructor.
        SetCenter(new rgKi());
        SetMargin(margin);
        SetHorizontalRadius(horizontalRadius);
        SetVerticalRadius(verticalRadius);
        SetCenter(center);
    }

    [SpecialName]
    public double GetMargin()
    {
        return margin;
    }

    [SpecialName]
    public void SetMargin(double value)
    {
        margin = value;
    }

    [SpecialName]
    public double GetHorizontalRadius()
    {
        return horizontalRadius;
    }

    [SpecialName]
    public void SetHorizontalRadius(double value)
    {
        horizontalRadius = value;
    }

    [SpecialName]
    public double GetVerticalRadius()
    {
        return verticalRadius;
    }

    [SpecialName]
    public void SetVerticalRadius(double value)
    {
        verticalRadius = value;
    }

    [SpecialName]
    public rgKi GetCenter()
    {
        return center;
    }

    [SpecialName]
    public void SetCenter(rgKi value)
    {
        center = value;
    }

    public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi force)
    {
        rgKi position = node.qyA6();
        double aspect = GetVerticalRadius() / GetHorizontalRadius();
        double dx = GetCenter().OgKH() - position.OgKH();
        double dy = GetCenter().EgKa() - position.EgKa();
        dy /= aspect;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        double innerRadius = GetHorizontalRadius() - GetMargin();
        if (GetMargin() <= 0.0 || innerRadius <= 0.0 || distance < innerRadius)
        {
            return force;
        }
        // A horizontal radius of 100 and a margin of 10 give an inner radius of 90. A distance of
        // 95 then yields an excess of 0.5, a pull of length 0.5 toward the center before vertical
        // rescaling.
        double excess = (distance - innerRadius) / GetMargin();
        double forceX = dx / distance * excess;
        double forceY = dy / distance * excess;
        // Restores the vertical scale, undoing the earlier division.
        forceY *= aspect;
        force.YgKK(forceX);
        force.XgK9(forceY);
        force.HgKq(0.0);
        return force;
    }
}
