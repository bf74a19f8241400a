// Missing from the first commit; written from its caller ForceDirectedLayoutCore: the simulator
// that moves every node once per iteration along the sum of the registered forces.
namespace W3
{
  using System.Collections.Generic;
  using OBNOTO;
  using zaldaNia.Layout.Graph;

  internal partial class ForceSimulator
  {
    private readonly bool threeDimensional;
    private IList<INodeForce> forces = new List<INodeForce>();
    private AdaptiveHeatController heatController;
    private MomentumForce momentum;

    /// <summary>Without the third dimension, movements keep every node's z coordinate.</summary>
    internal ForceSimulator(bool threeDimensional)
    {
      this.threeDimensional = threeDimensional;
    }

    internal void EgK4(IList<INodeForce> forces)
    {
      this.forces = forces;
    }

    internal void Qgbd(AdaptiveHeatController heatController)
    {
      this.heatController = heatController;
    }

    internal void fgKz(MomentumForce momentum)
    {
      this.momentum = momentum;
    }

    /// <summary>Readies the simulator after the forces and strategies are set: the forces list is copied.</summary>
    internal void AgK0()
    {
      forces = new List<INodeForce>(forces);
    }

    /// <summary>
    /// One step: every node that is not fully fixed gets the sum of the forces and the momentum
    /// push, its heat is updated by the heat controller, and it moves by the force scaled by its
    /// heat and by how free it is.
    /// </summary>
    internal void EgKI(OrganicLayoutContext state)
    {
      OrganicLayoutState data = state.aNDC();
      foreach (Node node in data.GetLayoutGraph().Nodes)
      {
        OrganicLayoutState.OrganicNodeInfo info = data.Egvf(node);
        if (info.GetSpeed() >= 1.0)
        {
          continue;
        }
        info.gyAH();
        foreach (INodeForce force in forces)
        {
          info.JyAK(force.NNDI(info, state, new Point3D()));
        }
        if (momentum != null)
        {
          Point3D push = new Point3D();
          momentum.Apply(info, state, push);
          info.JyAK(push);
        }
      }
      foreach (Node node in data.GetLayoutGraph().Nodes)
      {
        OrganicLayoutState.OrganicNodeInfo info = data.Egvf(node);
        if (info.GetSpeed() >= 1.0)
        {
          continue;
        }
        if (heatController != null)
        {
          info.SetCharge(heatController.ComputeHeat(info, state));
        }
        Point3D movement = new Point3D(info.GetForce().GetX(), info.GetForce().GetY(), threeDimensional ? info.GetForce().GetZ() : 0.0);
        movement.Scale(info.GetCharge() * (1.0 - info.GetSpeed()));
        info.QyAb(movement);
      }
    }
  }
}
