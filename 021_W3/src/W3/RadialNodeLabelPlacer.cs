/*
 * Computes label boxes for one node so that its labels run along the line between an origin point
 * and the node. The labels are stacked side by side across that line and are either centered on
 * the node or pushed outward past it. GetLabelLayouts does all the work, using the node sizes and
 * the outside flag given at construction.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
    // Places node labels along the radial direction from an origin point
    class RadialNodeLabelPlacer : NodeLabelPlacer {
        // The origin of the radial directions
        private PointD origin;
        public PointD Origin {
            set {
                origin = value;
            }
        }

        // Maps nodes to the size used to offset their labels
        private readonly IMapper<Node, Double> nodeSizes;

        private Boolean placeOutside;
        internal Boolean IsPlacedOutside() {
            return placeOutside;
        }
        internal void SetPlacedOutside(Boolean outside) {
            placeOutside = outside;
        }
        internal RadialNodeLabelPlacer(LayoutGraph graph, double spacing, PointD center, IMapper<Node, Double> sizes, Boolean outside) : base(graph, spacing) {
            origin = center;
            nodeSizes = sizes;
            placeOutside = outside;
        }

        internal override OrientedRectangle[] GetLabelLayouts(Node a) {
            PointD center = a.Layout.Center;
            double nodeSize = nodeSizes[a];
            MutableVector2D labelDirection = new MutableVector2D(0, 1);
            MutableVector2D radialDirection;
            if (!center.Equals(origin))
            {
                radialDirection = new MutableVector2D(center, origin);
            }
            else
            {
                radialDirection = new MutableVector2D(origin);
            }
            if (radialDirection.GetX() != 0)
            {
                // The up vector is set perpendicular to the radial direction, so each label's text
                // runs along the radial line.
                labelDirection = MutableVector2D.UnitNormal(radialDirection);
            }
            else
            {
                labelDirection = radialDirection.Rotated(Math.PI / -2);
            }
            // A node lying exactly on the origin has no radial line, so its labels get the fixed
            // (0, -1) up vector.
            if (origin.Equals(center))
            {
                labelDirection = new MutableVector2D(0, -1);
            }
            // With auto flip, an up vector pointing toward positive y is turned by 180 degrees.
            if (IsAutoFlipEnabled() && labelDirection.GetY() > 0)
            {
                labelDirection = labelDirection.Rotated(Math.PI);
            }
            double stackHeight = GetTotalLabelHeight(a);
            double labelWidth = GetMaxLabelWidth(a);
            NodeLabel[] labels = a.Labels.ToArray<NodeLabel>();
            double remaining = stackHeight / 2;
            OrientedRectangle[] result = new OrientedRectangle[labels.Length];
            for (int index = 0; index < labels.Length; index++)
            {
                OrientedRectangle rectangle = new OrientedRectangle(labels[index].Layout);
                RectangleOps.SetUpVector(rectangle, labelDirection.GetX(), labelDirection.GetY());
                // Scale below changes the vector in place, so it is normalized again for each
                // label before that label's offset is applied.
                radialDirection.Normalize();
                double halfSize = nodeSize / 2;
                double offset;
                if (!placeOutside)
                {
                    offset = 0;
                }
                else
                {
                    // After the correction on the next line, the offset equals halfSize + spacing
                    // + width / 2, so each label's near end lies one spacing beyond half the node
                    // size. Example: size 30, spacing 5 and label width 40 give offset 40, so the
                    // label spans 20 to 60 from the node center. Inside placement leaves a
                    // non-positive offset when labelWidth is at least the label's width, so the
                    // label stays centered on the node.
                    offset = halfSize + GetSpacing() + labelWidth / 2;
                }
                offset -= (labelWidth - rectangle.Width) / 2;
                if (offset > 0)
                {
                    radialDirection.Scale(offset);
                    center = MutableVector2D.MovePoint(a.Layout.Center, radialDirection);
                }
                MutableVector2D stackDirection = new MutableVector2D(labelDirection);
                // remaining starts at half the stack height and drops by each label's height plus
                // spacing, so the labels are laid from one side of the center to the other along
                // the up vector. Example: stack height 22 and two labels 10 high with spacing 2
                // give shifts 6 and -6.
                double shift = remaining - rectangle.Height / 2;
                if (shift == 0)
                {
                    rectangle.Center = center;
                }
                else
                {
                    stackDirection.Scale(shift);
                    rectangle.Center = MutableVector2D.MovePoint(center, stackDirection);
                }
                remaining -= rectangle.Height;
                remaining -= GetSpacing();
                result[index] = rectangle;
            }
            return result;
        }
    }
}
