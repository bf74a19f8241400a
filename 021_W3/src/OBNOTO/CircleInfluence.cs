/*
 * Pulls a node back toward a center point once it strays past an inner radius, with a strength
 * that grows linearly across a margin band. The radius field is the outer edge of that band, and
 * the margin is subtracted from it.
 */
using System;
using W3;

namespace OBNOTO
{
	internal class CircleInfluence : INodeForce
	{
		private double margin;

		private double radius;

		private rgKi center;

		public double UgjQ()
		{
			return margin;
		}

		public void Ygji(double value)
		{
			margin = value;
		}

		public double zgjD()
		{
			return radius;
		}

		public void egjj(double value)
		{
			radius = value;
		}

		public rgKi jgjJ()
		{
			return center;
		}

		public void kgjT(rgKi value)
		{
			center = value;
		}

		public CircleInfluence()
		{
			kgjT(new rgKi());
		}

		public CircleInfluence(rgKi center, double innerRadius, double outerRadius)
		{
			kgjT(new rgKi());
			Ygji(innerRadius);
			egjj(outerRadius);
			kgjT(center);
		}

		public virtual rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context, rgKi result)
		{
			rgKi position = nodeState.qyA6();
			double dx = jgjJ().OgKH() - position.OgKH();
			double dy = jgjJ().EgKa() - position.EgKa();
			double distance = Math.Sqrt(dx * dx + dy * dy);
			double innerRadius = zgjD() - UgjQ();
			// Inside the inner radius, or with a non-positive margin or inner radius, result comes
			// back as passed in. Past this check distance is at least innerRadius, which is above
			// 0, so the divisions below never divide by zero.
			if (UgjQ() <= 0.0 || innerRadius <= 0.0 || distance < innerRadius)
			{
				return result;
			}
			// For example, radius 110 and margin 10 give an inner radius of 100. At distance 105
			// the strength is 0.5, and it reaches 1 at the outer radius, along the unit vector
			// toward the center.
			double strength = (distance - innerRadius) / UgjQ();
			double forceX = dx / distance * strength;
			double forceY = dy / distance * strength;
			result.YgKK(forceX);
			result.XgK9(forceY);
			result.HgKq(0.0);
			return result;
		}
	}
}
