// Missing from the first commit; written from its caller, the symmetric circle layerer
// (GraphStructureLayout.SymcircoLayerer.cs), and the node repulsion RepulsionForce beside it.
using OBNOTO;
namespace W3
{
	using System;
	using zaldaNia.Layout.Graph;

	/// <summary>
	/// Nodes whose borders are closer than the set distance push each other apart; nodes farther
	/// apart feel nothing.
	/// </summary>
	/// <seealso cref="INodeForce"/>
	internal sealed class BorderRepulsionForce : INodeForce
	{
		private double distance;

		/// <summary>Sets the distance the node borders should keep.</summary>
		public void bgJ8(double distance)
		{
			this.distance = distance;
		}

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi force)
		{
			Node node = nodeData.GetNode();
			rgKi p = nodeData.qyA6();
			OrganicLayoutState layer = context.aNDC();
			double sourceNodeRadius = nodeData.lyEO();
			foreach (Node n in layer.GetLayoutGraph().Nodes)
			{
				if (n == node)
				{
					continue;
				}
				OrganicLayoutState.OrganicNodeInfo otherData = layer.Egvf(n);
				rgKi q = otherData.qyA6();
				double xDistance = p.OgKH() - q.OgKH();
				double yDistance = p.EgKa() - q.EgKa();
				double zDistance = p.BgKt() - q.BgKt();
				double centerDistance = Math.Sqrt(xDistance*xDistance + yDistance*yDistance + zDistance*zDistance);
				double gap = centerDistance - (sourceNodeRadius + otherData.lyEO());
				// Coincident nodes give no direction and are skipped.
				if (centerDistance != 0 && gap < distance)
				{
					// The push is the missing part of the distance, along the normalized offset.
					double factor = (distance - gap)/centerDistance;
					force.VgKJ(xDistance*factor, yDistance*factor, zDistance*factor);
				}
			}
			return force;
		}
	}
}
