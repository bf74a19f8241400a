/*
 * Builds a per-node displacement that pushes the layout toward a target width-to-height ratio.
 * wgDg turns the current bounds from the context into a scale factor, and NNDI applies that factor
 * to a vector taken from the node position.
 */
using System;
using W3;

namespace OBNOTO
{
	internal sealed class AspectRatioInfluence : INodeForce
	{
		private double aspectRatio;

		internal AspectRatioInfluence(double ratio)
		{
			AgDX(ratio);
		}

		internal AspectRatioInfluence()
			: this(0.2)
		{
		}

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context, rgKi result)
		{
			rgKi position = nodeState.qyA6();
			double factor = wgDg(context);
			// A zero height makes the current ratio infinite and the factor 0, so it falls under
			// the 1E-07 cutoff, and result comes back as passed in.
			if (double.IsNaN(factor) || double.IsInfinity(factor) || factor < 1E-07)
			{
				return result;
			}
			position.GgKj(context.aNDC().BgU5(), result);
			// After GgKj fills result, x is stretched by the factor and y is divided by it. For
			// example, a target of 1 with bounds of 200 by 50 gives a factor of sqrt(1 / 4) = 0.5.
			result.TgKU(result.OgKH() * factor - result.OgKH(), result.EgKa() / factor - result.EgKa(), 0.0);
			return result;
		}

		public double IgD7()
		{
			return aspectRatio;
		}

		public void AgDX(double ratio)
		{
			aspectRatio = ratio;
		}

		internal double wgDg(OrganicLayoutContext context)
		{
			double width = context.aNDC().WgUd();
			double height = context.aNDC().fgU2();
			double currentRatio = width / height;
			return Math.Sqrt(IgD7() / currentRatio);
		}
	}
}
