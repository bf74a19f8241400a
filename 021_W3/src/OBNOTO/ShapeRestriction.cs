/*
 * Holds one preconfigured instance of each of the four boundary forces, of which at most one is
 * active at a time. Each configure method resets its instance, wraps it in a new
 * WeightedCalculator and replaces the previous choice. CgDF clears the choice, and NNDI delegates
 * to the active one or returns result as passed in.
 */
using System;
using W3;

namespace OBNOTO
{
	internal sealed class ShapeRestriction : INodeForce
	{
		private INodeForce activeInfluence;

		private readonly AspectRatioInfluence aspectRatioInfluence;

		private readonly RectangleInfluence rectangleInfluence;

		private readonly EllipticBoundaryForce ovalInfluence;

		private readonly CircleInfluence circleInfluence;

		public ShapeRestriction()
		{
			aspectRatioInfluence = new AspectRatioInfluence(1.0);
			rectangleInfluence = new RectangleInfluence(0.0, 0.0, 500.0, 500.0, 50.0);
			ovalInfluence = new EllipticBoundaryForce();
			circleInfluence = new CircleInfluence();
		}

		public void HgD0(double ratio)
		{
			aspectRatioInfluence.AgDX(ratio);
			// The aspect-ratio force uses a Constant weighting with bounds 0 and 1000 and factor
			// 0.1, while the shape bounds below use Linear, 0 to 1, factor 1.
			WeightedCalculator influence = new WeightedCalculator(aspectRatioInfluence, WeightedCalculator.Constant, 0.0, 1000.0);
			influence.SetFactor(0.1);
			activeInfluence = influence;
		}

		public void YgDV(double x, double y, double width, double height)
		{
			// Invalid sizes throw before any state is changed, so the previous active influence
			// stays in place.
			if (width <= 0.0 || height <= 0.0)
			{
				throw new ArgumentException("Width and height must be > 0");
			}
			// The margin is one third of the smaller side, clamped to the range 10 to 50. For
			// example, 90 gives 30, 600 gives 50 and 12 gives 10.
			double margin = Math.Max(10.0, Math.Min(50.0, Math.Min(width, height) / 3.0));
			// The rectangle grows by the margin on each side, so its force-free inner zone is
			// exactly the requested rectangle.
			rectangleInfluence.AgDz(x - margin, y - margin, width + 2.0 * margin, height + 2.0 * margin);
			rectangleInfluence.ogj2(margin);
			WeightedCalculator influence = new WeightedCalculator(rectangleInfluence, WeightedCalculator.Linear, 0.0, 1.0);
			influence.SetFactor(1.0);
			activeInfluence = influence;
		}

		public void wgDp(double centerX, double centerY, double radius)
		{
			if (radius <= 0.0)
			{
				throw new ArgumentException("Radius must be > 0");
			}
			double margin = Math.Max(10.0, Math.Min(50.0, radius / 3.0));
			circleInfluence.kgjT(new rgKi(centerX, centerY, 0.0));
			// The outer radius is radius + margin, so the inner radius that CircleInfluence
			// derives equals the requested radius.
			circleInfluence.egjj(radius + margin);
			circleInfluence.Ygji(margin);
			WeightedCalculator influence = new WeightedCalculator(circleInfluence, WeightedCalculator.Linear, 0.0, 1.0);
			influence.SetFactor(1.0);
			activeInfluence = influence;
		}

		public void CgDF()
		{
			activeInfluence = null;
		}

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context, rgKi result)
		{
			if (activeInfluence != null)
			{
				return activeInfluence.NNDI(nodeState, context, result);
			}
			return result;
		}

		public void OgDf(double x, double y, double width, double height)
		{
			if (width <= 0.0 || height <= 0.0)
			{
				throw new ArgumentException("width and height must be > 0");
			}
			double margin = Math.Max(10.0, Math.Min(50.0, Math.Min(width / 3.0, height / 3.0)));
			ovalInfluence.SetMargin(margin);
			ovalInfluence.SetCenter(new rgKi(x + width * 0.5, y + height * 0.5, 0.0));
			// Unlike the rectangle, the oval's radii shrink by the margin inside the given bounds.
			ovalInfluence.SetHorizontalRadius(width * 0.5 - margin);
			ovalInfluence.SetVerticalRadius(height * 0.5 - margin);
			WeightedCalculator influence = new WeightedCalculator(ovalInfluence, WeightedCalculator.Linear, 0.0, 1.0);
			influence.SetFactor(1.0);
			activeInfluence = influence;
		}
	}
}
