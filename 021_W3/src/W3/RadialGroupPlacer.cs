/*
 * Positions the children of group nodes radially around their parent, working bottom-up.
 * LayoutSubtree recurses to the deepest groups first. For each group, LayoutGroup orders the
 * children, then CreateChildAreas measures each child's angular area as BorderLine pairs built by
 * GetChildBorders and GetNodeBorders. The free angle left over is split into sector widths, and
 * PlaceChildren rotates each child subtree about the parent's center through RotateSubtree and
 * RotateNode. Those rotations move nodes in place, update the shared nodeAngles mapper and, for
 * ray-like label placement, turn labels too. Graph, grouping, label mode, angle and index mappers
 * all come from the RadialGroupLayout given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using IGraph = zaldaNia.Layout.Graph.LayoutGraph;
using INode = zaldaNia.Layout.Graph.Node;
using Pair = zaldaNia.Layout.Grouping.Pair;

namespace W3
{
	/// <summary>
	/// The radial layout strategy.
	/// </summary>
	internal sealed class RadialGroupPlacer
	{
		/// <summary>
		/// Every other instance field is read from this layout in the constructor.
		/// </summary>
		private readonly zaldaNia.Layout.Grouping.RadialGroupLayout radialLayout;
		private readonly LayoutGraphGrouping grouping;
		private readonly IGraph graph;
		/// <summary>
		/// GetNodeRadius uses margins only when this is non-null and the node's margins differ from
		/// InsetsD.Empty.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<INode,InsetsD?> nodeMargins;

		/// <summary>
		/// Holds the angle of each node. LayoutGroup and CreateChildAreas read the group's entry to
		/// centre its sector, and RotateNode writes each rotated node's entry.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<INode, double> nodeAngles;
		/// <summary>
		/// Holds each child's position among its siblings and is used directly as an array index.
		/// Siblings therefore need distinct indices from 0 to count-1, or a slot is overwritten or
		/// the index is out of range.
		/// </summary>
		private readonly zaldaNia.Utils.IMapper<INode, int> childIndices;
		private readonly RadialNodeLabelPlacement labelPlacement;

		internal RadialGroupPlacer(zaldaNia.Layout.Grouping.RadialGroupLayout layout)
		{
			radialLayout = layout;
			graph = radialLayout.U7Bn;
			grouping = radialLayout.T7BH;
			labelPlacement = radialLayout.NodeLabelPlacement;
			nodeAngles = radialLayout.d7Bc;
			childIndices = radialLayout.h7Bt;
			nodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
		}

		/// <summary>
		/// Determines the maximum distance between all labels of the given node and its center along the vertical dimension.
		/// </summary>
		/// <param name="node">The node whose labels to examine</param>
		/// <param name="labelSpacing">The minimum distance between two labels</param>
		/// <param name="considerBounds">Whether the bounds of the labels are considered for placement.</param>
		/// <returns>Maximum distance between the center of the node and the most outer label</returns>
		internal static double GetMaximumLabelDistance(INode node, double labelSpacing, bool considerBounds)
		{
			// The array gives the empty check and the label sequence for the bounds-based stacking
			// below.
			NodeLabel[] labels = node.Labels.ToArray();
			if (labels.Length==0)
			{
				return 0.0;
			}

			// Without bounds, the result is the distance from the node center to the farthest
			// label corner that GetMaximumCornerDistanceSquare checks.
			if (!considerBounds)
			{
				PointD center = node.Layout.Center;
				double maximumDistanceSquare = 0.0;
				foreach (NodeLabel item in node.Labels)
				{
					// Squared distances are compared, and only the final maximum has its square
					// root taken.
					double distanceSquare = GetMaximumCornerDistanceSquare(center,item.Layout);
					maximumDistanceSquare = System.Math.Max(maximumDistanceSquare,distanceSquare);
				}
				return System.Math.Sqrt(maximumDistanceSquare);
			}

			zaldaNia.Layout.Grouping.RadialGroupLayout.T7B2(labels.ToList(),(label1,label2) => IEnumerableExtensions.Compare(label1.Layout.Width,label2.Layout.Width));//sort w.r.t. width
			double maximumWidth = 0.0;
			// Starting at minus one spacing gives n labels n-1 gaps. Heights 10 and 20 with
			// spacing 5 give -5+10+5+20+5 = 35.
			double totalHeight = -labelSpacing;
			foreach (NodeLabel item in labels)
			{
				totalHeight += item.Layout.Height;
				totalHeight += labelSpacing;
			}
			// The stack is centred vertically on the node. With a total of 35 the first label
			// spans -17.5 to -7.5 and the second spans -2.5 to 17.5, so each has a vertical
			// distance of 17.5.
			double top = -0.5*totalHeight;
			foreach (NodeLabel item in labels)
			{
				double width = item.Layout.Width;
				double height = item.Layout.Height;
				double bottom = top + height;
				double verticalDistance = System.Math.Max(System.Math.Abs(top),System.Math.Abs(bottom));
				// The horizontal part is 0.55 times the width, a bit more than half. Width 40 with
				// vertical distance 17.5 gives sqrt(22²+17.5²) ≈ 28.1.
				double distance = System.Math.Sqrt(System.Math.Pow(0.55*width,2.0)+System.Math.Pow(verticalDistance,2.0));
				maximumWidth = System.Math.Max(maximumWidth,distance);
				top = bottom+labelSpacing;
			}
			// Despite the variable name, this is the largest corner-style distance over all
			// labels, not a width.
			return maximumWidth;
		}

		/// <summary>
		/// Returns the largest squared distance from center to the rectangle's anchor and to three
		/// points offset from the anchor by the rectangle's width and height through CXw3.
		/// </summary>
		private static double GetMaximumCornerDistanceSquare(PointD center,IOrientedRectangle rectangle)
		{
			PointD anchor = rectangle.GetAnchor();
			double dX0Y0 = (center.X-anchor.X)*(center.X-anchor.X)+(center.Y-anchor.Y)*(center.Y-anchor.Y);
			PointD rightBottom = anchor.CXw3(rectangle.Width,0);
			double dW0Y0 = System.Math.Max(dX0Y0,(center.X-rightBottom.X)*(center.X-rightBottom.X)+(center.Y-rightBottom.Y)*(center.Y-rightBottom.Y));
			PointD rightTop = anchor.CXw3(0,-rectangle.Height);
			double dW0H0 = System.Math.Max(dW0Y0,(center.X-rightTop.X)*(center.X-rightTop.X)+(center.Y-rightTop.Y)*(center.Y-rightTop.Y));
			PointD leftBottom = anchor.CXw3(-rectangle.Width,0);
			double dH0X0 = System.Math.Max(dW0H0,(center.X-leftBottom.X)*(center.X-leftBottom.X)+(center.Y-leftBottom.Y)*(center.Y-leftBottom.Y));
			return dH0X0;
		}

		/// <summary>
		/// Returns half the length of the minimum node size.
		/// This is needed for layout calculations to guarantee that nodes do not overlap.
		/// </summary>
		internal static double GetHalfMinimumNodeSize(LayoutGraph graph, Node node)
		{
			// The null-conditional gives null when no mapper is registered. A missing mapper or a
			// null entry both yield 0. A 30×50 minimum gives 25.
			SizeD? minimumNodeSize = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey)?[node];
			return minimumNodeSize != null ? System.Math.Max(minimumNodeSize.Value.Height,minimumNodeSize.Value.Width) / 2 : 0;
		}

		/// <summary>
		/// Executes the layout algorithm to the given subtree.
		/// </summary>
		/// <param name="root">The root of the subtree</param>
		internal void LayoutSubtree(zaldaNia.Layout.Graph.Node root)
		{
			// Only groups with children are laid out, and leaves end the recursion. Children are
			// handled before the group itself, so the group's child areas, which include all
			// descendants, see their final positions.
			if (grouping.IsGroupNode(root)&&grouping.HasChildren(root))
			{
				//First layout the children recursively
				foreach (zaldaNia.Layout.Graph.Node child in grouping.GetChildren(root))
				{
					LayoutSubtree(child);
				}
				//then layout the current node
				LayoutGroup(root,grouping.GetParent(root) != null);
			}
		}

		private void LayoutGroup(INode group, bool hasParent)
		{
			// Returns early for non-groups, empty groups, and groups where y7BT() holds and v7Bb
			// marks the group.
			if (!grouping.IsGroupNode(group) || !grouping.HasChildren(group) || (this.radialLayout.y7BT() && this.radialLayout.v7Bb[group]))
			{
				return;
			}

			// Sector i lies before child i, and one extra sector follows the last child. nodeArea
			// holds the start boundary, one entry per child and the end boundary.
			INode[] children = GetOrderedChildren(group);
			// Organize an array of extents to the root, adding one extent for the root itself
			double[] sectors = new double[children.Length + 1];
			// The appropriate area for each node/edge-sector eg nodeArea[0] ==> edge from parent to this node
			Pair[] nodeArea = new Pair[children.Length + 2];
			// Non-root groups get a half circle (π). The root gets A7C2.
			double sectorAngle = GetSectorAngle(group);

			// The sector is centred on the group's own angle. An angle of π/2 with sector π starts
			// at 0.
			double parentAngle = nodeAngles[group]-sectorAngle/2;
			// The return value is the summed free angle between consecutive areas, including both
			// ends. A negative value means the children need more than the sector offers.
			double angleNeeded = CreateChildAreas(group,children,nodeArea,sectorAngle,parentAngle);

			bool mustOverlap = angleNeeded<0.0;
			double sectorAngleToUse;
			if (angleNeeded<0.0)//we need more space than available
			{
				// With a single child, sectors has length 2, and no negative gap is spread.
				if (sectors.Length<=2)//at most one child: also use at most one free sector
				{
					sectorAngleToUse = 0.0;
				}
				else//place all nodes such that there is a minimum overlap (in particular, child sectors overlap, child nodes do not)
				{
					// The shortfall is spread only over the sectors between children. Three
					// children with angleNeeded -0.3 give -0.15 for each of the two inner sectors.
					sectorAngleToUse = angleNeeded/(sectors.Length -2);
				}
			}
			else
			{
				// Free space is split evenly over children+1 sectors. For example, 0.8 with three
				// children gives 0.2 each.
				sectorAngleToUse = angleNeeded/sectors.Length;
			}
			double[] sectorWidths = new double[sectors.Length];
			// equal sized sectors. Except for the 2 sectors adjacent to the parent edges. They get smaller if all sectors need more space than available and a bigger if more space than needed is avalilable
			// These adaptions ensure always that an edge to a child is not located between the edges of 2 other children
			double sectorWidthAdjacentToParent = mustOverlap?0.0:sectorAngleToUse;
			double sectorWidthAdjacentToParentInit = sectorWidthAdjacentToParent;
			// For non-root groups, inner sectors are capped at 5 degrees and the excess moves to
			// the first and last sectors. With three children and 0.2 each, the inner sectors
			// become about 0.0873 and the outer ones about 0.3127, still 0.8 in total.
			if (hasParent)
			{// Reduce size of first and last sector if they get to big if space is available
				double maxWidth = GeometryUtilities.ToRadians(5.0);
				if (sectorAngleToUse>maxWidth)
				{
					double spaceToReduce = ((sectors.Length-2)*(sectorAngleToUse-maxWidth));
					sectorWidthAdjacentToParent =sectorAngleToUse+spaceToReduce/2;
					sectorWidthAdjacentToParentInit = sectorWidthAdjacentToParent;
					sectorAngleToUse = maxWidth;
				}
			}
			// Index 0 and the last index are the sectors next to the parent edge, and everything
			// between gets the common width.
			sectorWidths[0]=sectorWidthAdjacentToParent;
			for(int i=1;i<sectorWidths.Length-1;i++)
			{
				sectorWidths[i]=sectorAngleToUse;
			}
			sectorWidths[sectorWidths.Length-1]=sectorWidthAdjacentToParentInit;

			// PlaceChildren reads sectorWidths[i] as the gap that should precede child i.
			PlaceChildren(children,nodeArea,sectorWidths);//place the children around the parent
		}

		//create the best node/edge areas for each sector
		private double CreateChildAreas(INode parent,INode[] children,Pair[] areas,double sectorAngle,double startAngle)
		{
			// currentBorder accumulates the highest border reached so far, starting at the sector
			// start over the full distance range.
			BorderLine currentBorder = new BorderLine(0.0,double.MaxValue,startAngle);
			BorderLine startBorder = currentBorder.CreateCopy(false,false);
			// The start and end boundaries are each stored as a pair of one border with itself, so
			// PlaceChildren can read .Second of areas[0] like any child area.
			areas[0]=new Pair(startBorder,startBorder);
			double totalSpace = 0.0;
			PointD parentCenter = parent.Layout.Center;
			//draw an imaginary ray, that guarantees to have all places nodes and their underlying areas (hull) on each of its sides
			PointD rayPoint = new PointD(parentCenter.X-50,parentCenter.Y);
			double previousAngle = (double.MinValue);
			for(int index=0;index<children.Length;index++)
			{
				INode child = children[index];
				//Calculate the angle to center of child node 
				double angle = GetAngle(parentCenter,rayPoint,child.Layout.Center)-System.Math.PI;
				// Keeps the angles non-decreasing in child order. A previous angle of 6.0 followed
				// by 0.2 becomes 0.2+2π ≈ 6.48.
				angle += angle<previousAngle?2*System.Math.PI:0;
				//From angle and child node, determine the outer edges of the cone made by parent node and its border to the node's center
				//if the node is a group node the borders are propagated towards the outer most children
				Pair borders = GetChildBorders(child,parent,angle);
				BorderLine lowerBorder = (BorderLine)borders.First;
				BorderLine higherBorder = (BorderLine)borders.Second;
				// GetNodeBorders measures relative to the child's direction, so adding the angle
				// moves both borders into the same frame as startAngle.
				lowerBorder.AddValueOffset(angle);
				higherBorder.AddValueOffset(angle);
				areas[index+1]=new Pair(lowerBorder,higherBorder);

				// The distance from the running border to this child's lower border is its free
				// gap, and it is negative when they overlap. Afterwards the running border
				// advances to this child's higher border.
				double distance = currentBorder.GetDistanceTo(lowerBorder);
				totalSpace += distance;
				currentBorder.MergeWithMax(higherBorder);
				previousAngle = angle;
			}
			// The end boundary is symmetric to the start, at the group angle plus half the sector.
			double endAngle = nodeAngles[parent]+sectorAngle/2;
			BorderLine endBorder = new BorderLine(0.0,double.MaxValue,endAngle);
			areas[areas.Length-1]=new Pair(endBorder,endBorder);
			double endDistance = currentBorder.GetDistanceTo(endBorder);
			totalSpace += endDistance;
			return totalSpace;
		}
		/// <summary>
		/// Method to calculate the border lines of a child node seen from its parent
		/// </summary>
		/// <param name="child">The child node</param>
		/// <param name="parent">The parent node</param>
		/// <param name="angle">The angle of the direction from the center of the parent to the center of the child</param>
		/// <returns>Tuple with lower and higher border line of the child area seen from the parent</returns>
		private Pair GetChildBorders(INode child, INode parent, double angle)
		{
			// Sentinel values make the first MergeWithMin or MergeWithMax take the merged border's
			// value.
			BorderLine bl1 = new BorderLine(0.0,double.MaxValue,double.MaxValue);
			BorderLine bl2 = new BorderLine(0.0,double.MaxValue,double.MinValue);
			// Without a parent, the area is the preferred root sector centred at 3π/2, relative to
			// angle. A preferred angle of 360 degrees gives ±π around it.
			if(parent==null)
			{
				double desiredStart = 3*System.Math.PI/2;
				double desiredAngle = GeometryUtilities.ToRadians(radialLayout.PreferredRootSectorAngle);
				bl1.SetValue(0,double.MaxValue,desiredStart-desiredAngle/2-angle);
				bl2.SetValue(0,double.MaxValue,desiredStart+desiredAngle/2-angle);
				return new Pair(bl1,bl2);
			}
			// The child and all its descendants are merged, so a group's area covers everything
			// nested in it.
			YList<INode> children = new YList<INode>(child);
			if(grouping.IsGroupNode(child)&&grouping.HasChildren(child))
			{
				children.AddAll(grouping.GetDescendants(child));
			}
			foreach(INode node in children)
			{
				Pair borders = GetNodeBorders(parent,node,angle,true);
				bl1.MergeWithMin((BorderLine)borders.First);
				bl2.MergeWithMax((BorderLine)borders.Second);
			}
			return new Pair(bl1,bl2);
		}

		/// <summary>
		/// Gives the same angular extent as GetNodeBorders in plain doubles, widened recursively
		/// over all nested children, with the same root fallback as GetChildBorders.
		/// </summary>
		internal Pair GetAngularBounds(INode node, INode root, double angle)
		{
			double lowerEnd, higherEnd;
			if (root == null)
			{
				double start = 3*System.Math.PI/2;
				double desiredAngle = GeometryUtilities.ToRadians(radialLayout.PreferredRootSectorAngle);
				double lower = start - desiredAngle/2-angle;
				double higher = start + desiredAngle/2-angle;
				return new Pair(lower,higher);
			}
			Pair bounds = GetNodeBorders(root, node, angle, false);
			lowerEnd = (double)bounds.First;
			higherEnd = (double)bounds.Second;
			if (grouping.IsGroupNode(node) && grouping.HasChildren(node))
			{
				foreach (INode child in grouping.GetChildren(node))
				{

					Pair childBounds = GetAngularBounds(child, root, angle);
					double outerLowerEnd = (double)childBounds.First;
					double outerHigherEnd = (double)childBounds.Second;
					lowerEnd = System.Math.Min(lowerEnd, outerLowerEnd);
					higherEnd = System.Math.Max(higherEnd, outerHigherEnd);
				}
			}
			return new Pair(lowerEnd, higherEnd);
		}

		//return border lines (off the type BorderLine) or bounds (off the type double) of a child node
		internal Pair GetNodeBorders(INode parent, INode node, double angle, bool asBorderLines)
		{
			// Sentinels are set so that the merges below take the computed values.
			BorderLine lowerBorder = new BorderLine(0.0,double.MaxValue,double.MaxValue);
			BorderLine higherBorder = new BorderLine(0.0,double.MaxValue,double.MinValue);
			bool isLeaf = !grouping.IsGroupNode(node)||!grouping.HasChildren(node);
			PointD nodeCenter = node.Layout.Center;
			PointD parentCenter = parent.Layout.Center;
			// The radius covers the whole node or its margin box, and tangent lines to this circle
			// give the angular extent.
			double nodeRadius = GetNodeRadius(node,nodeCenter);
			PointD[] tangentPoints = GetTangentPoints(parentCenter,nodeCenter,nodeRadius);
			// Tangent points are null when the parent center lies inside the circle, and the node
			// then spans the full 0 to 2π.
			bool insideNode = tangentPoints==null;
			double lowerAngle;
			double higherAngle;
			if(tangentPoints==null)
			{
				lowerAngle = 0.0;
				higherAngle = 2*System.Math.PI;
			}
			else
			{
				// The reference point is one unit from the parent center along the negated angle
				// direction, and tangent angles are measured against it through GetAngle.
				PointD referencePoint = new PointD(parentCenter.X-System.Math.Cos(angle),parentCenter.Y-System.Math.Sin(angle));
				lowerAngle = GetAngle(parentCenter,referencePoint,tangentPoints[0]);
				higherAngle = GetAngle(parentCenter,referencePoint,tangentPoints[1]);
			}
			if (asBorderLines)
			{
				// The radial extent uses half the smaller side, unlike nodeRadius, and the lower
				// end is clamped at 0. At distance 100, a 40×60 node spans 80 to 120.
				double radius = System.Math.Min(node.Layout.Width,node.Layout.Height)/2;
				double distance = PointD.Distance(parentCenter,nodeCenter);
				double distanceLowerEnd = System.Math.Max(0.0, distance-radius);
				double distanceHigherEnd = distance+radius;
				lowerBorder.MergeWithMin(new BorderLine(distanceLowerEnd,distanceHigherEnd,lowerAngle));
				higherBorder.MergeWithMax(new BorderLine(distanceLowerEnd,distanceHigherEnd,higherAngle));
			}
			// Labels widen the extent only for leaves with tangent points under Consider, RayLike
			// or RayLikeLeaves placement. tangentPoints is non-null inside this block.
			if(!insideNode&&isLeaf&&ConsidersLabels()&&labelPlacement!=RadialNodeLabelPlacement.Horizontal)
			{
				double lowerLabelAngle = lowerAngle;
				double higherLabelAngle = higherAngle;
				foreach(NodeLabel label in node.Labels)
				{
					IOrientedRectangle labelLayout = label.Layout;
					Pair labelBorders = GetLabelBorders(labelLayout,parentCenter,tangentPoints[0],tangentPoints[1],lowerAngle,higherAngle,asBorderLines);
					if(!asBorderLines)
					{
						lowerLabelAngle = System.Math.Min(lowerLabelAngle,(double)labelBorders.First);
						higherLabelAngle = System.Math.Max(higherLabelAngle,(double)labelBorders.Second);
					}
					else
					{
						lowerBorder.MergeWithMin((BorderLine)labelBorders.First);
						higherBorder.MergeWithMax((BorderLine)labelBorders.Second);
					}
				}
				// In border-line mode these label angles are unchanged, so the assignment affects
				// only the double result.
				lowerAngle = lowerLabelAngle;
				higherAngle = higherLabelAngle;
			}
			return asBorderLines?new Pair(lowerBorder,higherBorder):new Pair(lowerAngle,higherAngle);
		}

		/// <summary>
		/// Without margins, the radius is half the larger side, so a 40×60 node gives 30. With
		/// margins, it is the largest distance from center to a corner of the margin box.
		/// </summary>
		private double GetNodeRadius(INode node, PointD center)
		{
			double maxLength = System.Math.Max(node.Layout.Width,node.Layout.Height)/2;
			if (nodeMargins!=null && NodeMarginSupport.GetMargins(graph,node)!=InsetsD.Empty)
			{
				RectD bounds = NodeMarginSupport.GetBoundsWithMargins(graph,node);
				double width = bounds.Width;
				double height = bounds.Height;
				PointD topLeft = new PointD(bounds.X,bounds.Y);
				PointD topRight = new PointD(bounds.X+width,bounds.Y);
				PointD bottomRight = new PointD(bounds.X+width,bounds.Y+height);
				PointD bottomLeft = new PointD(bounds.X,bounds.Y+height);
				maxLength = System.Math.Max(
					System.Math.Max(PointD.Distance(center,topLeft),PointD.Distance(center,topRight)),
					System.Math.Max(PointD.Distance(center,bottomRight),PointD.Distance(center,bottomLeft)));
			}
			return maxLength;
		}

		/// <summary>
		/// Widens the node's tangent angles by label corners that lie outside them, and records the
		/// corners' distance range from the parent center.
		/// </summary>
		private Pair GetLabelBorders(IOrientedRectangle labelLayout, PointD center, PointD lowerTangent, PointD higherTangent, double lowerAngle, double higherAngle, bool asBorderLines)
		{
			PointD[] corners = RectangleOps.GetCorners(labelLayout);
			double minDistance = double.MaxValue;
			double maxDistance = (double.MinValue);
			double lower = lowerAngle;
			double higher = higherAngle;
			foreach(PointD corner in corners)
			{
				double distance = PointD.Distance(center,corner);
				minDistance = System.Math.Min(minDistance,distance);
				maxDistance = System.Math.Max(maxDistance,distance);
				// A positive a7Br value against the higher tangent pushes the higher angle out by
				// that amount. Other corners are measured against the lower tangent, and Math.Min
				// lets only values that lower it count.
				double cornerAngle = zaldaNia.Layout.Grouping.RadialGroupLayout.a7Br(center,higherTangent,corner);
				if(cornerAngle>0)
				{
					higher = System.Math.Max(higher,higherAngle+cornerAngle);
				}
				else
				{
					cornerAngle = zaldaNia.Layout.Grouping.RadialGroupLayout.a7Br(center,lowerTangent,corner);
					lower = System.Math.Min(lower,lowerAngle+cornerAngle);
				}
			}
			if(!asBorderLines)
			{
				return new Pair(lower,higher);
			}
			BorderLine lowerBorder = new BorderLine(0.0,double.MaxValue,double.MaxValue);
			BorderLine higherBorder = new BorderLine(0.0,double.MaxValue,double.MinValue);
			lowerBorder.SetValue(minDistance,maxDistance,lower);
			higherBorder.SetValue(minDistance,maxDistance,higher);
			return new Pair(lowerBorder,higherBorder);
		}

		/// <summary>
		/// Finds where lines from point touch the circle around center. delta =
		/// acos(radius/distance) is the half-angle between the two touch points as seen from the
		/// center.
		/// </summary>
		private static PointD[] GetTangentPoints(PointD point, PointD center, double radius)
		{
			double epsilon = 0.0001;
			double distance = PointD.Distance(point,center);
			// The point lies inside the circle, so no tangent exists.
			if(distance<radius)
			{
				return null;
			}
			// Within 0.0001 of the circle, the point itself serves as both touch points.
			if(distance-radius<epsilon)
			{
				return new PointD[]{point,point};
			}
			// For radius 5 with the point 10 units right of the center, delta is π/3, and the
			// points lie at offsets (2.5, ±4.33).
			double delta = System.Math.Acos(radius/distance);
			double alpha = System.Math.Atan2(point.Y-center.Y,point.X-center.X);
			double beta = alpha+delta;
			double gamma = alpha-delta;
			PointD first = new PointD(center.X+radius*System.Math.Cos(beta),center.Y+radius*System.Math.Sin(beta));
			PointD second = new PointD(center.X+radius*System.Math.Cos(gamma),center.Y+radius*System.Math.Sin(gamma));
			return new PointD[]{first,second};
		}

		/// <summary>
		/// Rotates the node and all its descendants about its parent's center. For a node without a
		/// parent, the node stays fixed and only its descendants turn about it.
		/// </summary>
		internal void RotateSubtree(INode node, double angle,bool adjustLabels)
		{
			INode parent = grouping.GetParent(node);
			YList<INode> nodes = new YList<INode>(node);
			if(parent==null)
			{
				parent=node;
				nodes.Remove(node);
			}
			if(grouping.IsGroupNode(node)&&grouping.HasChildren(node))
			{
				nodes.AddAll(grouping.GetDescendants(node));
			}
			foreach(INode current in nodes)
			{
				RotateNode(parent,current,angle,adjustLabels);
			}
		}

		internal void RotateNode(INode center,INode node,double angle, bool adjustLabels)
		{
			// Only angles beyond ±2π are normalised into [0, 2π). For example, 7 becomes about
			// 0.717 and -7 becomes about 5.566.
			if(angle>2*System.Math.PI||angle<-2*System.Math.PI)
			{
				angle = (angle%(2*System.Math.PI)+2*System.Math.PI) % (2*System.Math.PI);
			}
			nodeAngles[node]=MutableVector2D.PXJW(nodeAngles[node],angle);
			PointD centerPoint = center.Layout.Center;
			PointD nodeCenter = node.Layout.Center;
			nodeCenter = RotatePoint(centerPoint,nodeCenter,angle);

			// recalculate the angles of the labels with normal orientation
			bool rayLikeLabels = ((!grouping.IsGroupNode(node) || !grouping.HasChildren(node)) && this.labelPlacement == RadialNodeLabelPlacement.RayLikeLeaves || this.labelPlacement == RadialNodeLabelPlacement.RayLike);
			if(adjustLabels&&rayLikeLabels)
			{
				NodeLabel[] labels = node.Labels.ToArray();
				if(labels.Length!=0)
				{
					// Anchors are rotated from the current label layouts before the node center
					// changes, and each label is rebuilt at its rotated anchor with a turned up
					// vector.
					PointD[] anchors = new PointD[labels.Length];
					IOrientedRectangle[] layouts = new IOrientedRectangle[labels.Length];
					for(int index=0;index<labels.Length; index++)
					{
						layouts[index] = labels[index].Layout;
						anchors[index] = RotatePoint(centerPoint,layouts[index].GetAnchor(),angle);
					}
					// The node is moved in all three branches, and only this branch also rebuilds
					// the labels.
					node.Layout.SetCenter(nodeCenter.X,nodeCenter.Y);
					for(int index=0;index<labels.Length;index++)
					{
						IOrientedRectangle layout = layouts[index];
						PointD anchor = layout.GetAnchor();
						MutableVector2D up = new MutableVector2D(layout.UpX,layout.UpY);
						PointD reference = new PointD(anchor.X+50,anchor.Y);
						double upAngle = zaldaNia.Layout.Grouping.RadialGroupLayout.a7Br(anchor,reference,anchor.CXw3(up.GetX(),up.GetY()));
						upAngle = MutableVector2D.PXJW(upAngle,angle);
						up = new MutableVector2D(System.Math.Cos(upAngle),System.Math.Sin(upAngle));
						OrientedRectangle newLayout = RectangleOps.CreateAlongDirection(anchors[index],layout.GetSize(),up);
						labels[index].Layout = newLayout;
					}
				}
				else
				{
					node.Layout.SetCenter(nodeCenter.X,nodeCenter.Y);
				}
			}
			else
			{
				node.Layout.SetCenter(nodeCenter.X,nodeCenter.Y);
			}
		}

		/// <summary>
		/// Keeps the point's distance from center and turns its direction. The reference point lies
		/// left of the center, which is why the direction vector below is negated.
		/// </summary>
		private PointD RotatePoint(PointD center, PointD point, double angle)
		{
			PointD pt = new PointD(center.X-50,center.Y);
			double newAngle = MutableVector2D.PXJW(zaldaNia.Layout.Grouping.RadialGroupLayout.a7Br(center,pt,point),angle);
			MutableVector2D offset = new MutableVector2D(point,center);
			MutableVector2D direction = new MutableVector2D(-System.Math.Cos(newAngle),-System.Math.Sin(newAngle));
			direction.Scale(offset.Length());
			return center.CXw3(direction.GetX(),direction.GetY());
		}

		private INode[] GetOrderedChildren(INode group)
		{
			YList<INode> result = new YList<INode>();
			// When y7BT() holds and M7Ba marks the group, the group's leaves in nested index order
			// replace its direct children.
			if(radialLayout.y7BT() && radialLayout.M7Ba[group])
			{
				CollectLeaves(group,result);
				INode[] children = new INode[result.Count];
				int i = 0;
				foreach(INode child in result)
				{
					children[i] = child;
					i++;
				}
				return children;
			}
			else
			{
				// Direct children are stored at their childIndices slot, so the result follows
				// sibling order rather than enumeration order.
				result = LinkedItemEnumerableExtensions.ToYList(grouping.GetChildren(group));
				INode[] children = new INode[result.Count];
				foreach(	INode child in result)
				{
					children[this.childIndices[child]] = child;
				}
				return children;
			}
		}

		/// <summary>
		/// Depth-first in childIndices order, adding only leaves. Group G at index 0 with leaves X
		/// and Y, followed by leaf A at index 1, yields X, Y, A.
		/// </summary>
		internal void CollectLeaves(zaldaNia.Layout.Graph.Node node, YList<zaldaNia.Layout.Graph.Node> leaves)
		{
			if(!grouping.IsGroupNode(node)||!grouping.HasChildren(node))
			{
				leaves.Add(node);
				return;
			}

			ILinkedItemEnumerable<INode> children;
			children = grouping.GetChildren(node);
			INode[] ordered = new INode[children.Count];
			foreach(INode child in children)
			{
				ordered[childIndices[child]] = child;
			}

			foreach(INode child in ordered)
			{
				CollectLeaves(child,leaves);
			}
		}

		/// <summary>
		/// Nested groups get π, and the top-level group gets A7C2.
		/// </summary>
		private double GetSectorAngle(INode node)
		{
			if (grouping.GetParent(node) != null)
			{
				return System.Math.PI;
			}
			return radialLayout.A7C2;
		}

		/// <summary>
		/// Each child is rotated so that its smallest gap to the start boundary or to any earlier
		/// child equals sectorWidths[i]. Its stored borders then shift by the same amount, so later
		/// children measure against its new position.
		/// </summary>
		private void PlaceChildren(INode[] children, Pair[] areas,double[] sectorWidths)
		{
			for(int i=0; i<children.Length;i++)
			{
				INode child = children[i];
				zaldaNia.Layout.BorderLine lowerLineNode =(BorderLine)areas[i+1].First;
				double minimumOverlap = double.MaxValue;
				// With a target width of 0.2 and a smallest gap of 0.05, the child turns by 0.15.
				for(int k=0;k<i+1;k++)
				{
					zaldaNia.Layout.BorderLine higherEdge =(BorderLine)areas[k].Second;
					minimumOverlap = System.Math.Min(minimumOverlap,higherEdge.GetDistanceTo(lowerLineNode));
				}
				double offset = sectorWidths[i]-minimumOverlap;
				// i7BS() decides whether labels are reoriented during the rotation.
				RotateSubtree(child,offset,this.radialLayout.i7BS());
				((BorderLine)areas[i+1].First).AddValueOffset(offset);
				((BorderLine)areas[i+1].Second).AddValueOffset(offset);
			}
		}

		/// <summary>
		/// Translates the node and, recursively, every nested child by the same offset.
		/// </summary>
		internal void MoveSubtree(INode node, MutableVector2D offset)
		{
			PointD center = node.Layout.Center;
			double x = center.X+offset.GetX();
			double y = center.Y+offset.GetY();
			node.Layout.SetCenter(x,y);
			if(grouping.IsGroupNode(node)&&grouping.HasChildren(node))
			{
				foreach(INode child in grouping.GetChildren(node))
				{
					MoveSubtree(child,offset);
				}
			}
		}

		/// <summary>
		/// Adds π to the a7Br value. CreateChildAreas subtracts it again for child directions.
		/// </summary>
		private static double GetAngle(PointD center, PointD reference, PointD point)
		{
			return zaldaNia.Layout.Grouping.RadialGroupLayout.a7Br(center,reference,point)+System.Math.PI;
		}

		/// <summary>
		/// Label bounds count for Consider and for each oriented mode, including Horizontal,
		/// although GetNodeBorders excludes Horizontal.
		/// </summary>
		private bool ConsidersLabels()
		{
			return labelPlacement == RadialNodeLabelPlacement.Consider || IsOrientedLabelPlacement();
		}

		private bool IsOrientedLabelPlacement()
		{
			switch(labelPlacement)
			{
				case RadialNodeLabelPlacement.RayLike:
				case RadialNodeLabelPlacement.RayLikeLeaves:
				case RadialNodeLabelPlacement.Horizontal:
					return true;
			}
			return false;
		}
	}
}
