using OBNOTO;
namespace W3
{
	using System;
	using zaldaNia.Layout.Graph;

	/// <summary>
	/// Nodes repulse each other. Repulsion depends on their distance.
	/// </summary>
	/// <seealso cref="INodeForce"/>
	internal sealed class RepulsionForce : INodeForce
	{
		/// <summary>
		/// Sets/(gets) the type.
		/// </summary>
		/// <value>1: inverse; 2: ^-2; default: ^-Type.</value>
		public int Type
		{
			set => type = value;
			get => type;
		}

		private int type = 2;

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi force)
		{
			Node node = nodeData.GetNode();
			rgKi p = nodeData.qyA6();
			OrganicLayoutState layer = context.aNDC();

			double sourceNodeRadius = nodeData.lyEO();

			foreach (Node n in layer.GetLayoutGraph().Nodes)
			{
				if (n != node)
				{
					OrganicLayoutState.OrganicNodeInfo otherData = layer.Egvf(n);
					// Repulsion only comes from nodes whose flag from IsGroupNode is false; flagged ones
					// are skipped.
					if (otherData.IsGroupNode())
					{
						continue;
					}

					rgKi q = otherData.qyA6();

					double xDistance = p.OgKH() - q.OgKH();
					double yDistance = p.EgKa() - q.EgKa();
					double zDistance = p.BgKt() - q.BgKt();

					// Coincident nodes give no direction, so a zero distance adds no repulsion.
					double distance = Math.Sqrt(xDistance*xDistance + yDistance*yDistance + zDistance*zDistance);
					if (distance != 0)
					{
						double targetNodeRadius = otherData.lyEO();
						// Distance between node borders, floored at 0.001 so overlapping nodes
						// still repel with a large but finite force.
						double realDistance = Math.Max(distance - (sourceNodeRadius + targetNodeRadius), 0.001);

						double cR = context.XNjg();
						double cr;
						switch (Type)
						{
							case 1:
								// Dividing by distance normalizes the offset vector, so the
								// magnitude is cR/realDistance; e.g. cR 10, border gap 5 gives 2.
								cr = cR/(realDistance*distance);
								break;
							case 2:
								// Magnitude is (cR/realDistance)^2; cR 10 and border gap 5 give 4.
								cr = (cR*cR)/(realDistance*realDistance*distance);
								break;
							default:
								cr = ForceMath.Power((cR/realDistance), Type)/distance;
								break;
						}

						force.VgKJ(xDistance*cr, yDistance*cr, zDistance*cr);
					}
				}
			}
			return force;
		}
	}
}
