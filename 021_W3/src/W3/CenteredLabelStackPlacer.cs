/*
 * Computes one rectangle per label of a node so the labels form a stack along a shared up vector,
 * centered on the node center and separated by the placer's spacing; the base class writes these
 * rectangles back onto the labels.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Stacks the labels of a node on top of each other, centered on the node.
	/// </summary>
	internal class CenteredLabelStackPlacer : NodeLabelPlacer
	{
		internal CenteredLabelStackPlacer(LayoutGraph graph, double labelSpacing)
			: base(graph, labelSpacing)
		{
		}


		internal override OrientedRectangle[] GetLabelLayouts(Node node)
		{
			PointD center = node.Layout.Center;
			MutableVector2D up = new MutableVector2D(0.0, -1.0);
			if (IsAutoFlipEnabled() && up.GetY() > 0.0)
			{
				up = up.Rotated(Math.PI);
			}
			NodeLabel[] labels = node.Labels.ToArray();
			double offset = GetTotalLabelHeight(node) / 2.0;
			OrientedRectangle[] layouts = new OrientedRectangle[labels.Length];
			for (int i = 0; i < labels.Length; i++)
			{
				OrientedRectangle layout = new OrientedRectangle(labels[i].Layout);
				RectangleOps.SetUpVector(layout, up.GetX(), up.GetY());
				MutableVector2D shift = new MutableVector2D(up);
				// Example: heights 20 and 10 with spacing 5 give a total of 35 and a starting
				// offset of 17.5; the first label's center moves 7.5 along up, offset drops to
				// -7.5, and the second moves -12.5, leaving exactly 5 between the two labels.
				double distance = offset - layout.Height / 2.0;
				if (distance == 0.0)
				{
					layout.Center = center;
				}
				else
				{
					shift.Scale(distance);
					layout.Center = MutableVector2D.MovePoint((IPoint)center, shift);
				}
				offset -= layout.Height;
				offset -= GetSpacing();
				layouts[i] = layout;
			}
			return layouts;
		}
	}
}
