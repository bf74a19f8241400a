/*
 * Picks among candidate label rectangles and builds simple rectangles and labels. gQP wraps plain
 * rectangles as untagged TaggedRectangle entries and lets JQO choose. JQO prefers, among the
 * rectangles that contain the point, the one whose center is nearest to it, and only without any
 * containing rectangle falls back to the nearest center overall.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3 {
    internal sealed class LabelRectangleHelpers {
        internal static OrientedRectangle gQP(ArrayList<OrientedRectangle> rectangles, PointD point) {
            List<TaggedRectangle<object>> entries = new List<TaggedRectangle<object>>();
            for (int i = 0; i < rectangles.Size(); i++) {
                entries.Add(new TaggedRectangle<object>(rectangles.Get(i), null));
            }
            // If the chosen entry is not already an OrientedRectangle, a new one is built from it.
            var best = JQO(entries, point).vQj;
            return best as OrientedRectangle ?? new OrientedRectangle(best);
        }

        internal static TaggedRectangle<T> JQO<T>(List<TaggedRectangle<T>> rectangles, PointD point) {
            TaggedRectangle<T> nearest = new TaggedRectangle<T>(null, default(T));
            TaggedRectangle<T> nearestContaining = new TaggedRectangle<T>(null, default(T));
            var minDistance = double.MaxValue;
            var minContainingDistance = double.MaxValue;


            // Strict comparisons keep the first of equal distances. Example with point (0,0): A
            // has center (1,0) but does not contain the point, B has center (3,0) and contains it,
            // so B is returned.
            for (int i = 0; i < rectangles.Count; i++) {
                var rectangle = rectangles[i].vQj;
                var distance = PointD.Distance(point, rectangle.GetCenter());

                if (distance < minDistance) {
                    minDistance = distance;
                    nearest = rectangles[i];
                }
                if (distance < minContainingDistance && RectangleOps.ContainsGrown(rectangle, point, 0d)) {
                    minContainingDistance = distance;
                    nearestContaining = rectangles[i];
                }
            }

            // A null rectangle here means no entry contained the point.
            if (nearestContaining.vQj == null) {
                return nearest;
            }
            return nearestContaining;
        }

        /// <summary>
        /// Creates an axis-parallel rectangle with the size and center of the given rectangle.
        /// </summary>
        /// <param name="boundingBox">The OrientedRectangle to use.</param>
        public static OrientedRectangle WQo(OrientedRectangle boundingBox) {
            var c = boundingBox.Center;
            // Up vector (0,-1) gives an unrotated rectangle; setting the center afterwards moves
            // it onto the original center.
            var result = new OrientedRectangle(0, 0, boundingBox.Width, boundingBox.Height, 0, -1);
            result.SetCenter(c.X, c.Y);
            return result;
        }

        /// <summary>
        /// Adds a label with the given layout to the node.
        /// </summary>
        /// <param name="node">The node to use.</param>
        /// <param name="layout">The rectangle to use.</param>
        /// <param name="label">Not used.</param>
        /// <returns>The newly created label.</returns>
        public static NodeLabel rQG(Node node, IOrientedRectangle layout, NodeLabel label) {
            // Throws for a null node; the label parameter is ignored and the node gets a new label
            // with the given layout.
            if (node == null) {
                throw new System.Exception("Use of old construct -> add pattern found");
            }
            return node.AddLabel(layout);
        }
    }

    internal readonly struct TaggedRectangle<T> {
        internal readonly IOrientedRectangle vQj;
        internal readonly T oQw;

        public TaggedRectangle(IOrientedRectangle rectangle, T data) {
            this.vQj = rectangle;
            this.oQw = data;
        }
    }
}
