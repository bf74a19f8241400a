using OBNOTO;
namespace W3
{
	using System;
	using zaldaNia.Layout.Graph;

	/// <summary>
	/// Adjacent nodes attract each other. Attraction depends on their distance.
	/// </summary>
	/// <seealso cref="INodeForce"/>
	internal sealed class AttractionForce : INodeForce
	{
		/// <summary>
		/// Sets/(gets) the type.
		/// </summary>
		/// <value>1: linear; 2: quadratic; default: ^Type.</value>
		public int Type
		{
			set => type = value;
			get => type;
		}

		private int type = 1;

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi force)
		{
			Node node = nodeData.GetNode();
			rgKi p = nodeData.qyA6();
			// The force is reset here, so any value passed in is discarded.
			force.NgKS();
			foreach (Edge e in node.Edges)
			{
				Node n = e.Opposite(node);
				if (n != node)
				{
					OrganicLayoutState layer = context.aNDC();
					OrganicLayoutState.OrganicNodeInfo otherData = layer.Egvf(n);
					double optimalDistance = layer.dgvZ(e).tyAx();
					rgKi q = otherData.qyA6();

					double xDistance = q.OgKH() - p.OgKH();
					double yDistance = q.EgKa() - p.EgKa();
					double zDistance = q.BgKt() - p.BgKt();

					double distance = Math.Sqrt(xDistance*xDistance + yDistance*yDistance + zDistance*zDistance);

					// Nodes closer than 0.001 are skipped, which also keeps the default case from
					// dividing by zero.
					if (distance < 0.001)
					{
						// nodes start at same location
						continue;
					}

					if (optimalDistance == 0)
					{
						// optimalDistance cannot be 0 if Type is not zero.
						optimalDistance = 0.001;
					}

					double f;
					switch (Type)
					{
						case 1:
							// The offset itself carries the distance, so the magnitude grows
							// linearly: distance/optimalDistance.
							f = 1/optimalDistance;
							break;
						case 2:
							// Magnitude is (distance/optimalDistance)^2.
							f = distance/(optimalDistance*optimalDistance);
							break;
						default:
							f = ForceMath.Power((distance/optimalDistance), Type)/distance;
							break;
					}

					force.VgKJ(xDistance*f, yDistance*f, zDistance*f);
				}
			}
			return force;
		}
	}
}
