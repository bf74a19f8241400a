/*
 * Adds a push along a node's current force direction. Nothing happens for zero charge, speed 1.0
 * or a zero force. Otherwise the force is copied into the scratch vector, passed through RgKv,
 * scaled by (1 − speed) × √charge × factor, and handed to the node by QyAb. For example, charge
 * 0.25, speed 0.5 and factor 100 give 25.
 */
using System;
using System.Runtime.CompilerServices;
using OBNOTO;

namespace W3;

internal sealed class MomentumForce
{
    private double factor;

    internal MomentumForce()
        : this(100.0)
    {
    }

    internal MomentumForce(double factor)
    {
        SetFactor(factor);
    }

    [SpecialName]
    public double GetFactor()
    {
        return factor;
    }

    [SpecialName]
    public void SetFactor(double value)
    {
        factor = value;
    }

    public void Apply(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi force)
    {
        if (node.GetCharge() == 0.0)
        {
            return;
        }
        if (node.GetSpeed() == 1.0)
        {
            return;
        }
        double magnitude = Math.Sqrt(node.GetCharge());
        if (magnitude == 0.0)
        {
            return;
        }
        rgKi movement = node.GetForce();
        if (movement.Zero)
        {
            return;
        }
        force.TgKU(movement.OgKH(), movement.EgKa(), movement.BgKt());
        force.RgKv();
        force.egKT((1.0 - node.GetSpeed()) * magnitude * GetFactor());
        node.QyAb(force);
    }
}
