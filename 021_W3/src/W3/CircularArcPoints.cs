using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Algorithms;

namespace W3
{
	/// <summary>
	/// defines an arc as a set of discrete points that are computed in the <see cref="VNiP"/> method.
	/// </summary>
	internal sealed class CircularArcPoints : tWZc
	{
		/// <summary>
		/// Builds the arc points around a subtree. Element 0 of descs is the parent, element 1 is
		/// the first child and the last element is the last child, so descs needs at least two
		/// entries. When the first and last angles coincide, the result is an empty list.
		/// </summary>
		public IList<PointD> VNiP(IList<RadialItem> descs, RadialCircle[] nodePlacements)
		{
			YList<PointD> points = new YList<PointD>();
			// build points 
			RadialItem child = descs[0];
			RadialItem first = descs[1];
			RadialItem last = descs[descs.Count - 1];

			double firstXRadius = nodePlacements[child.layerIndex].GetRadius();
			double lastXRadius = nodePlacements[last.layerIndex].GetRadius();

			// revert arc sense if it goes backwards
			bool reversed = false;
			// If the arc would run toward a smaller x radius, the list is reversed and the parent,
			// first and last entries are read again. The reversed flag makes the points come out
			// in the original angular order.
			if (lastXRadius < firstXRadius)
			{
				RevertDescs(descs);
				child = descs[0];
				first = descs[1];
				last = descs[descs.Count - 1];
				firstXRadius = nodePlacements[child.layerIndex].GetRadius();
				reversed = true;
			}

			double firstAngle = child.placementAngle;
			double lastAngle = last.placementAngle;

			// special case: if last and first angle are the same, we do not need to generate a circle
			if (Math.Abs(firstAngle - lastAngle) > 0.000001)
			{
				double mantleXRadius;
				int parIndex = nodePlacements[child.layerIndex].GetIndex();
				int firstChildIndex = nodePlacements[first.layerIndex].GetIndex();
				// There are three cases for the mantle radius. A gap in ring indices uses the next
				// placement's radius. An adjacent ring uses the first child's radius. Otherwise
				// the mantle lies half a ring beyond the parent.
				if (firstChildIndex > parIndex + 1)
				{
					mantleXRadius = nodePlacements[child.layerIndex + 1].GetRadius();
				}
				else if (firstChildIndex == parIndex + 1)
				{
					mantleXRadius = nodePlacements[first.layerIndex].GetRadius();
				}
				else
				{
					double arcXRadius;
					// On the outermost ring there is no next ring to halve toward. The code takes
					// half the widest subcircle extent, or half the distance to the inner ring,
					// whichever is larger. For example, subcircle extents of 40 and 60 against an
					// inner gap of 50 give max(30, 25) = 30.
					if (nodePlacements[child.layerIndex].GetIndex() == nodePlacements.Length - 1)
					{ // maximum xradius, no next node
						// determine maximum outer radius in the subtree
						double maxXRad = 0.0;
						for (zaldaNia.Utils.ListCell<RadialItem> descCell = nodePlacements[child.layerIndex].GetFirstCell();
								descCell != null;
								descCell = descCell.Next)
						{
							RadialItem childDesc = descCell.Info;
							if (childDesc is SubCircleDescriptor)
							{
								SubCircleDescriptor subPlacement = (SubCircleDescriptor)childDesc;
								maxXRad = Math.Max(maxXRad, subPlacement.itemWidth * 0.5);
							}
						}
						arcXRadius = Math.Max(maxXRad, (firstXRadius - nodePlacements[parIndex - 1].GetRadius()) * 0.5);
					}
					else
					{
						// [ next x radius - first x radius ] / 2
						arcXRadius = (nodePlacements[parIndex + 1].GetRadius() - firstXRadius) * 0.5;
					}
					mantleXRadius = firstXRadius + arcXRadius;
				}
				// halfway between first x radius and mantle x radius
				double arcRadius = firstXRadius + (mantleXRadius - firstXRadius) * 0.5;
				// The arc sits halfway between the parent radius and the mantle. For example, 100
				// and 140 give an arc radius of 120.
				points.Add(RadialLayout.PolarPoint.J5cx( arcRadius, reversed ? lastAngle : firstAngle));

				// define the angles for the points on the arc.
				// we have to look at a potential change of direction for the arc points
				double angle;

				if (reversed)
				{
					angle = lastAngle;
				}
				else
				{
					angle = firstAngle;
				}

				// generate points that are equally spaced around the circle: one point every 10 units of arc length,
				// or every 30 units for large radii

				var angleDelta = Math.Abs(firstAngle - lastAngle);
				// There is one step per 10 units of arc length, or per 30 units above radius 200.
				// For example, an angle span of 0.5 at radius 120 gives ceil(60 / 10) = 6 steps,
				// which makes 5 inner points plus the two ends.
				int count = (int)Math.Ceiling(angleDelta*arcRadius / (arcRadius > 200 ? 30 : 10));

				// The loop starts at 1 because both end points are added outside it. The
				// intermediate points sweep from the start end toward the other end.
				for (int i = 1; i < count; i++)
				{
					if (firstAngle < lastAngle)
					{
						if (reversed)
						{
							angle -= angleDelta / count;
						}
						else
						{
							angle += angleDelta / count;
						}
					}
					else
					{
						if (reversed)
						{
							angle += angleDelta / count;
						}
						else
						{
							angle -= angleDelta / count;
						}
					}

					points.Add(RadialLayout.PolarPoint.J5cx( arcRadius, angle));
				}

				// The closing point is set from the exact angle rather than the accumulated one,
				// so rounding drift never shifts the end.
				points.Add(RadialLayout.PolarPoint.J5cx(arcRadius, reversed ? firstAngle : lastAngle));
			}
			return points;
		}

		/// <summary>
		/// Reverses descs in place. A null list, or one with fewer than two entries, is left
		/// unchanged. A YList uses its own Reverse, and any other list is rebuilt by repeated
		/// inserts.
		/// </summary>
		internal static void RevertDescs(IList<RadialItem> descs)
		{
			if (descs == null || descs.Count < 2) return;
			YList<RadialItem> yls = descs as YList<RadialItem>;
			if (yls != null)
			{
				yls.Reverse();
				return;
			}
			for (int i = 0, cnt = descs.Count - 1; i < cnt; i++)
				descs.Insert(i, CollectionUtil.TakeAt<RadialItem>(descs, cnt));
		}
	}
}
