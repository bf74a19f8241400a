/*
 * Arranges a group of layout nodes into a shape by asking a subclass for a list of points, then
 * constraining each remaining node's offset from one anchor node. Apply calls CreateShape and then
 * copies the node list in whatever order CreateShape left it. The node removed by Pop anchors the
 * constraint, and the other nodes get the offsets of points 1 onward. ProportionalShapeBuilder
 * reads node centers through INodeData to get the group center and extents. It picks a width-led
 * or height-led orientation, derives two radii from aspectRatio, sorts the nodes by angle around
 * the center and hands all of this to its abstract CreateShape overload.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal abstract class GroupShapeBuilder
	{
		/// <summary>
		/// Protected so that SortByAngle can replace it with a reordered list; Apply uses whatever
		/// order is current after CreateShape.
		/// </summary>
		protected YList<Node> nodes;
		private readonly INodeData nodeData;

		internal abstract ArrayList<PointD> CreateShape();

		internal GroupShapeBuilder(INodeData data)
		{
			nodes = new YList<Node>();
			nodeData = data;
		}

		internal void AddNode(Node node)
		{
			nodes.Add(node);
		}

		internal void Apply(ConstraintLayouter target)
		{
			// CreateShape must run before the copy below, because ProportionalShapeBuilder
			// reorders nodes inside it and that order decides which node gets which offset.
			ArrayList<PointD> shape = CreateShape();
			YList<Node> others = new YList<Node>((IEnumerable<Node>)nodes);
			Node first = others.Pop();
			PointD origin = shape.Get(0);
			// There is one offset per point after the first: points (0,0), (10,0) and (0,5) give
			// offsetsX {10, 0} and offsetsY {0, 5}.
			double[] offsetsX = new double[shape.Size() - 1];
			double[] offsetsY = new double[shape.Size() - 1];
			for (int i = 1; i < shape.Size(); i++)
			{
				PointD point = shape.Get(i);
				offsetsX[i - 1] = point.X - origin.X;
				offsetsY[i - 1] = point.Y - origin.Y;
			}
			target.AddRelativePositionConstraints<IConstraintLayoutNode>(GetItem(first), GetItems(others), offsetsX, offsetsY);
		}

		/// <summary>
		/// This is a plain average of node centers, with AydM as x and bydx as y; an empty list
		/// divides zero by zero and yields NaN.
		/// </summary>
		internal PointD GetCenter(YList<Node> list)
		{
			double sumX = 0.0;
			double sumY = 0.0;
			foreach (Node item in list)
			{
				OrganicLayoutCore.OrganicNodeInfo position = GetNodeCenter(item);
				sumX += position.AydM;
				sumY += position.bydx;
			}
			return new PointD(sumX / list.Count, sumY / list.Count);
		}

		internal OrganicLayoutCore.OrganicNodeInfo GetNodeCenter(Node node)
		{
			return nodeData.GetNodeCenter(node);
		}

		internal IConstraintLayoutNode GetItem(Node node)
		{
			return nodeData.GetItem(node);
		}

		internal ArrayList<IConstraintLayoutNode> GetItems(YList<Node> list)
		{
			ArrayList<IConstraintLayoutNode> result = new ArrayList<IConstraintLayoutNode>();
			foreach (Node item in list)
			{
				result.Append(nodeData.GetItem(item));
			}
			return result;
		}

		internal abstract class ProportionalShapeBuilder : GroupShapeBuilder
		{
			internal Tg80.ShapeSettings settings;

			internal double aspectRatio;

			protected abstract ArrayList<PointD> CreateShape(PointD center, double radiusX, double radiusY, sbyte orientation);

			internal ProportionalShapeBuilder(Tg80.ShapeSettings shapeSettings, INodeData data)
				: base(data)
			{
				settings = shapeSettings;
			}

			/// <summary>
			/// Measures the spread of center x values, not of node bounds: centers at 10, 30 and 50
			/// give 20, and a single node gives 0.
			/// </summary>
			protected double GetHalfWidth(YList<Node> list)
			{
				double max = double.MinValue;
				double min = double.MaxValue;
				foreach (Node item in list)
				{
					double x = GetNodeCenter(item).AydM;
					max = Math.Max(x, max);
					min = Math.Min(x, min);
				}
				return (max - min) / 2.0;
			}

			protected double GetHalfHeight(YList<Node> list)
			{
				double max = double.MinValue;
				double min = double.MaxValue;
				foreach (Node item in list)
				{
					double y = GetNodeCenter(item).bydx;
					max = Math.Max(y, max);
					min = Math.Min(y, min);
				}
				return (max - min) / 2.0;
			}

			/// <summary>
			/// Shifts every angle by the smallest angle plus 0.01, wrapping once at 2π, then
			/// stable-sorts. For angles 0.5, 3.0 and 6.0 the shift is 0.51, giving 1.01, 3.51 and
			/// about 0.227, so the order becomes the 6.0 node, then 0.5, then 3.0.
			/// </summary>
			protected virtual void SortByAngle(PointD center, double startAngle)
			{
				NodeAngle[] angles = GetAngles(center);
				double minAngle = double.MaxValue;
				for (int i = 0; i < angles.Length; i++)
				{
					NodeAngle entry = angles[i];
					minAngle = Math.Min(minAngle, entry.Angle);
				}
				double shift = minAngle + 0.01;
				for (int j = 0; j < angles.Length; j++)
				{
					NodeAngle entry2 = angles[j];
					double angle = entry2.Angle + shift;
					angle = ((!(angle >= 6.283185307179586)) ? angle : (angle - 6.283185307179586));
					entry2.Angle = angle;
				}
				ArrayOps.StableSort(angles, (o1, o2) => W3.IEnumerableExtensions.Compare(o1.Angle, o2.Angle));
				nodes = new YList<Node>();
				for (int k = 0; k < angles.Length; k++)
				{
					nodes.Add(angles[k].Node);
				}
			}

			protected NodeAngle[] GetAngles(PointD center)
			{
				NodeAngle[] result = new NodeAngle[nodes.Count];
				int count = 0;
				foreach (Node item in nodes)
				{
					OrganicLayoutCore.OrganicNodeInfo position = GetNodeCenter(item);
					MutableVector2D direction = new MutableVector2D(new PointD(position.AydM, position.bydx), center);
					double angle = Math.Atan2(direction.GetY(), direction.GetX());
					// Atan2 returns values in (-π, π]; adding 2π to the negative ones maps them
					// into [0, 2π), so -π/2 becomes 3π/2.
					angle = ((!(angle < 0.0)) ? angle : (6.283185307179586 + angle));
					result[count++] = new NodeAngle
					{
						Node = item,
						Angle = angle
					};
				}
				return result;
			}

			internal override ArrayList<PointD> CreateShape()
			{
				PointD center = GetCenter(nodes);
				double[] halfSizes = new double[2]
				{
					GetHalfWidth(nodes),
					GetHalfHeight(nodes)
				};
				// Orientation 0 leads with the half width and orientation 1 with the half height.
				// The other radius is the leading one divided by aspectRatio, so a half width of
				// 40 with ratio 2 gives radii 40 and 20. aspectRatio starts at 0, so it must be
				// set first, for example by UpdateAspectRatio.
				sbyte orientation = GetOrientation(halfSizes);
				double radiusX = 0.0;
				double radiusY = 0.0;
				double startAngle = 0.0;
				if (orientation == 0)
				{
					radiusX = halfSizes[0];
					radiusY = halfSizes[0] / aspectRatio;
					startAngle = Math.Atan2(1.0, aspectRatio);
				}
				else
				{
					radiusY = halfSizes[1];
					radiusX = halfSizes[1] / aspectRatio;
					startAngle = Math.Atan2(aspectRatio, 1.0);
				}
				SortByAngle(center, startAngle);
				return CreateShape(center, radiusX, radiusY, orientation);
			}

			/// <summary>
			/// A non-default orientation in settings supplies the ratio directly. Otherwise the
			/// ratio is the larger half size over the smaller, so 30 and 10 give 3. A zero half
			/// size makes it infinite or NaN.
			/// </summary>
			internal void UpdateAspectRatio()
			{
				if (settings.JyNy() != default(ShapeOrientation))
				{
					aspectRatio = settings.cyNN();
					return;
				}
				double[] halfSizes = new double[2]
				{
					GetHalfWidth(nodes),
					GetHalfHeight(nodes)
				};
				aspectRatio = Math.Max(halfSizes[0], halfSizes[1]) / Math.Min(halfSizes[0], halfSizes[1]);
			}

			/// <summary>
			/// With the default setting the group's own proportions decide, and ties go to 0; Tg5A
			/// forces 0 and any other value forces 1.
			/// </summary>
			private sbyte GetOrientation(double[] halfSizes)
			{
				sbyte result;
				if (settings.JyNy() == default(ShapeOrientation))
				{
					result = (sbyte)((!(halfSizes[0] >= halfSizes[1])) ? 1 : 0);
				}
				else if (settings.JyNy() == ShapeOrientation.Tg5A)
				{
					result = 0;
				}
				else
				{
					result = 1;
				}
				return result;
			}

			internal sealed class NodeAngle
			{
				internal double Angle;

				internal Node Node;
			}
		}

		internal interface INodeData
		{
			IConstraintLayoutNode GetItem(Node node);

			OrganicLayoutCore.OrganicNodeInfo GetNodeCenter(Node node);
		}
	}
}
