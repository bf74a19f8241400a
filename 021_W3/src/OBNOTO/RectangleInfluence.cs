/*
 * Keeps nodes inside a rectangle. NNDI returns a force that is zero in an inner rectangle shrunk
 * by the margin on every side and grows linearly through the margin band. Corners are rounded with
 * a radius of margin times cornerRatio. As a stage, Apply shifts all node states so that the
 * state's reference point lands on the rectangle center.
 */
using System;
using zaldaNia.Layout.Graph;
using W3;

namespace OBNOTO
{
	internal sealed class RectangleInfluence : INodeForce, IOrganicStage
	{
		private double width;

		private double height;

		private double x;

		private double y;

		/// <summary>
		/// centerX and centerY are cached, and every setter of x, y, width or height keeps them in
		/// step.
		/// </summary>
		private double centerX;

		private double centerY;

		private double margin = 50.0;

		private double cornerRatio = 0.5;

		public double AgjW()
		{
			return margin;
		}

		public void ogj2(double value)
		{
			margin = value;
		}

		public double sgj7()
		{
			return cornerRatio;
		}

		public void EgjX(double value)
		{
			cornerRatio = value;
		}

		public double Sgjy()
		{
			return height;
		}

		public void WgjN(double value)
		{
			height = value;
			centerY = y + value / 2.0;
		}

		public double Kgjm()
		{
			return width;
		}

		public void agjA(double value)
		{
			width = value;
			centerX = x + value / 2.0;
		}

		public double Bgj3()
		{
			return x;
		}

		public void bgjY(double value)
		{
			x = value;
			centerX = value + width / 2.0;
		}

		public double sgjl()
		{
			return y;
		}

		public void Jgju(double value)
		{
			y = value;
			centerY = value + height / 2.0;
		}

		public void AgDz(double left, double top, double newWidth, double newHeight)
		{
			x = left;
			y = top;
			width = newWidth;
			height = newHeight;
			centerX = x + width / 2.0;
			centerY = y + height / 2.0;
		}

		public RectangleInfluence()
		{
			centerX = x + width / 2.0;
			centerY = y + height / 2.0;
		}

		public RectangleInfluence(double left, double top, double newWidth, double newHeight, double newMargin)
		{
			centerX = x + width / 2.0;
			centerY = y + height / 2.0;
			AgDz(left, top, newWidth, newHeight);
			ogj2(newMargin);
		}

		public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context, rgKi result)
		{
			if (width <= 0.0 || height <= 0.0)
			{
				return result;
			}
			rgKi position = nodeState.qyA6();
			// These are the half sizes of the inner zone. For example, width 600 with margin 50
			// gives 250.
			double halfInnerWidth = (width - 2.0 * AgjW()) / 2.0;
			double halfInnerHeight = (height - 2.0 * AgjW()) / 2.0;
			double dx = centerX - position.OgKH();
			double dy = centerY - position.EgKa();
			// dx is positive when the node is left of center. Each corner case passes positive
			// offsets past the inner corner, then flips signs so the force points inward.
			if (-dx > halfInnerWidth && -dy > halfInnerHeight)
			{
				ComputeCornerForce(position.OgKH() - (centerX + halfInnerWidth), position.EgKa() - (centerY + halfInnerHeight), result);
				return result;
			}
			if (dx > halfInnerWidth && -dy > halfInnerHeight)
			{
				ComputeCornerForce(-position.OgKH() + (centerX - halfInnerWidth), position.EgKa() - (centerY + halfInnerHeight), result);
				result.YgKK(-result.OgKH());
				return result;
			}
			if (dx > halfInnerWidth && dy > halfInnerHeight)
			{
				ComputeCornerForce(-position.OgKH() + (centerX - halfInnerWidth), -position.EgKa() + (centerY - halfInnerHeight), result);
				result.YgKK(-result.OgKH());
				result.XgK9(-result.EgKa());
				return result;
			}
			if (-dx > halfInnerWidth && dy > halfInnerHeight)
			{
				ComputeCornerForce(position.OgKH() - (centerX + halfInnerWidth), -position.EgKa() + (centerY - halfInnerHeight), result);
				result.XgK9(-result.EgKa());
				return result;
			}
			// In the side bands the force is linear. For example, with halfInnerWidth 250 and
			// margin 50, a node 280 right of center gets x = (−280 + 250) / 50 = −0.6, which
			// reaches −1 at the outer edge.
			if (dx > 0.0)
			{
				if (dx > halfInnerWidth)
				{
					result.YgKK((dx - halfInnerWidth) / AgjW());
					return result;
				}
				result.YgKK(0.0);
			}
			else
			{
				if (-dx > halfInnerWidth)
				{
					result.YgKK((dx + halfInnerWidth) / AgjW());
					return result;
				}
				result.YgKK(0.0);
			}
			if (dy > 0.0)
			{
				if (dy > halfInnerHeight)
				{
					result.XgK9((dy - halfInnerHeight) / AgjW());
					return result;
				}
				result.XgK9(0.0);
			}
			else
			{
				if (-dy > halfInnerHeight)
				{
					result.XgK9((dy + halfInnerHeight) / AgjW());
					return result;
				}
				result.XgK9(0.0);
			}
			return result;
		}

		/// <summary>
		/// Offsets are non-negative, measured from the inner corner, and the result is negative,
		/// that is, inward. For example, with margin 50 and ratio 0.5 the corner radius is 25, and
		/// offset (60, 10) gives a pure x force of −1.2.
		/// </summary>
		private void ComputeCornerForce(double offsetX, double offsetY, rgKi result)
		{
			double forceX = 0.0;
			double forceY = 0.0;
			double cornerRadius = AgjW() * sgj7();
			if (offsetX - cornerRadius >= offsetY)
			{
				forceX = -offsetX / AgjW();
			}
			else if (offsetY - cornerRadius >= offsetX)
			{
				forceY = -offsetY / AgjW();
			}
			else if (offsetX < cornerRadius && offsetY < cornerRadius && Math.Sqrt(offsetX * offsetX + offsetY * offsetY) <= cornerRadius)
			{
				forceX = -offsetX / AgjW();
				forceY = -offsetY / AgjW();
			}
			else
			{
				// This branch is reached only when |offsetX − offsetY| < cornerRadius, so the
				// square root is real. For example, offset (30, 20) gives diagonal ≈ 8.04 and a
				// force of about (−0.58, −0.32).
				double root = Math.Sqrt(cornerRadius * cornerRadius - (offsetX - offsetY) * (offsetX - offsetY) / 2.0);
				double diagonal = (offsetX + offsetY) / 2.0 - root * 0.70710678118654757;
				double scale = (diagonal + cornerRadius) / (AgjW() * cornerRadius);
				forceX = (diagonal - offsetX) * scale;
				forceY = (diagonal - offsetY) * scale;
			}
			result.YgKK(forceX);
			result.XgK9(forceY);
		}

		public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
		{
			// The shift moves the point given by KgUN and agUm onto the rectangle center. Every
			// node moves by the same amount, so their relative positions are kept.
			double shiftX = centerX - state.KgUN();
			double shiftY = centerY - state.agUm();
			foreach (Node node in state.GetLayoutGraph().Nodes)
			{
				OrganicLayoutState.OrganicNodeInfo nodeState = state.Egvf(node);
				nodeState.SetCenterX(nodeState.GetCenterX() + shiftX);
				nodeState.SetCenterY(nodeState.GetCenterY() + shiftY);
			}
		}
	}
}
