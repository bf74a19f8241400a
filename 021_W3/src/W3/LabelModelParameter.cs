/*
 * Describes where a label sits relative to a rectangular area, usually a node's bounds. It stores
 * a node ratio point inside the area, a label ratio point inside the label, an offset vector
 * between the two, and an up vector that gives the label's rotation. The FromLayout and
 * FindSimpleParameter factories derive these values from an existing oriented label rectangle.
 * GetAnchor, GetLayout and GetLabelCenter turn them back into absolute geometry for a given area
 * and label size. Overloads that pass an all-zero area treat the offset as an absolute position,
 * and WithCenter returns a new instance instead of changing this one.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal sealed class LabelModelParameter
  {
    /// <summary>
    /// Ratios are fractions of width and height: a node ratio of (0, 0) is the area's top-left
    /// corner, and a label ratio of (0.5, 0.5) is the label's center.
    /// </summary>
    internal static readonly PointD DefaultNodeRatio = new PointD(0, 0); internal static readonly PointD DefaultLabelRatio = new PointD(.5, .5);
    /// <summary>
    /// ZeroOffset is shared by every parameter built without an offset. The offset leads from the
    /// area's node-ratio point to the label's label-ratio point, and GetAnchor adds it back to the
    /// area point.
    /// </summary>
    internal static readonly MutableVector2D ZeroOffset = new MutableVector2D(0, 0); readonly PointD nodeRatio; readonly PointD labelRatio; readonly MutableVector2D offset;
    /// <summary>
    /// The default up vector (0, -1) means an unrotated label whose up direction points toward
    /// smaller y.
    /// </summary>
    readonly double upX; readonly double upY; internal LabelModelParameter(MutableVector2D offset = null, PointD? nodeRatio = null, PointD? labelRatio = null, double upX = 0d, double upY = -1d) { this.offset = offset ?? ZeroOffset; this.nodeRatio = nodeRatio ?? DefaultNodeRatio; this.labelRatio = labelRatio ?? DefaultLabelRatio; this.upX = upX; this.upY = upY; }
    internal PointD GetNodeRatio() { return nodeRatio; } internal PointD GetLabelRatio() { return labelRatio; } internal MutableVector2D GetOffset() { return offset; } internal double GetUpX() { return upX; } internal double GetUpY() { return upY; }
    /// <summary>
    /// Takes the label-ratio point on the rotated label and the node-ratio point on the area, and
    /// stores the vector between them with the label's up vector, so GetAnchor on the same area and
    /// size yields the layout's anchor again.
    /// </summary>
    public static LabelModelParameter FromLayout(double areaX, double areaY, double areaWidth, double areaHeight, IOrientedRectangle layout, PointD? nodeRatio = null, PointD? labelRatio = null) { var areaPoint = GetRatioPoint(areaX, areaY, areaWidth, areaHeight, nodeRatio ?? DefaultNodeRatio); var labelOffset = new MutableVector2D(GetRatioPoint(layout, labelRatio ?? DefaultLabelRatio), areaPoint); return new LabelModelParameter(labelOffset, nodeRatio ?? DefaultNodeRatio, labelRatio ?? DefaultLabelRatio, layout.UpX, layout.UpY); }
    /// <summary>
    /// With an all-zero area the area point is the origin, so the stored offset is the label's
    /// absolute ratio point; NodeLabel uses this form for absolute placement.
    /// </summary>
    public static LabelModelParameter FindSimpleParameter(IOrientedRectangle layout, PointD? nodeRatio = null, PointD? labelRatio = null) { return FromLayout(0, 0, 0, 0, layout, nodeRatio, labelRatio); } public static LabelModelParameter Create(MutableVector2D offset = null, PointD? nodeRatio = null, PointD? labelRatio = null, double upX = 0d, double upY = -1d) { return new LabelModelParameter(offset, nodeRatio, labelRatio, upX, upY); }
    /// <summary>
    /// If the label touches the node bounds within 0.001, the first crossing found while testing
    /// the top, right, bottom and left sides becomes the node ratio, and the offset leads from that
    /// crossing to the label center. If no side is crossed, as for a label wholly inside, the node
    /// center is used instead.
    /// </summary>
    internal static LabelModelParameter FindSimpleParameter(NodeLayout nodeLayout, IOrientedRectangle layout) { var areaLayout = nodeLayout.Bounds; { const double threshold = 0.001; if (areaLayout.Intersects(layout, threshold)) { var intersectionPoint = layout.IntersectionPoint(areaLayout.GetTopLeft(), areaLayout.GetTopRight(), threshold) ?? layout.IntersectionPoint(areaLayout.GetTopRight(), areaLayout.GetBottomRight(), threshold) ?? layout.IntersectionPoint(areaLayout.GetBottomRight(), areaLayout.GetBottomLeft(), threshold) ?? layout.IntersectionPoint(areaLayout.GetBottomLeft(), areaLayout.GetTopLeft(), threshold); if (intersectionPoint != null) { return new LabelModelParameter(new MutableVector2D(layout.GetCenter(), intersectionPoint.Value), GetNormalizedPointWithinLayout(nodeLayout.Bounds, intersectionPoint.Value), new PointD(0.5, 0.5), layout.UpX, layout.UpY); } return new LabelModelParameter(new MutableVector2D(layout.GetCenter(), areaLayout.GetCenter()), new PointD(0.5, 0.5), new PointD(0.5, 0.5), layout.UpX, layout.UpY); } }
      // For a label apart from the node, each axis of the label's bounding-box center is
      // classified on its own. Left of the node gives node ratio x 0 and label ratio x 1, so the
      // label's right side faces the node's left side; right is the mirror case. In between, the
      // relative position is used with label ratio 0.5. Example: a node at x 0 with width 100 and
      // a label center at x 40 give px 0.4 and cx 0.5.
      var boundsOfB = layout.GetBounds(); bool bIsLeftOfArea = boundsOfB.GetCenterX() < areaLayout.X + 0.001, bIsRightOfArea = boundsOfB.GetCenterX() > areaLayout.X + areaLayout.Width - 0.001, bIsTopOfArea = boundsOfB.GetCenterY() < areaLayout.Y + 0.001, bIsBottomOfArea = boundsOfB.GetCenterY() > areaLayout.Y + areaLayout.Height - 0.001; double px, cx, py, cy; if (bIsLeftOfArea) { px = 0; cx = 1; } else if (bIsRightOfArea) { px = 1; cx = 0; } else { px = (boundsOfB.GetCenterX() - areaLayout.X) / areaLayout.Width; cx = .5; } if (bIsTopOfArea) { py = 0; cy = 1; } else if (bIsBottomOfArea) { py = 1; cy = 0; } else { py = (boundsOfB.GetCenterY() - areaLayout.Y) / areaLayout.Height; cy = .5; } var px1 = new PointD(px, py); var cxx = new PointD(cx, cy); return FromLayout(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height, layout, px1, cxx); }
    /// <summary>
    /// Example: the point (25, 10) in a rectangle at (0, 0) sized 100 by 40 gives (0.25, 0.25).
    /// </summary>
    static PointD GetNormalizedPointWithinLayout(RectD layoutA, PointD absolutePoint) { double cx = (absolutePoint.X - layoutA.X) / layoutA.Width; double cy = (absolutePoint.Y - layoutA.Y) / layoutA.Height; return new PointD(cx, cy); }
    /// <summary>
    /// The first overload passes a zero area for absolute placement; the second uses the owner
    /// node's layout.
    /// </summary>
    internal LabelModelParameter WithCenter(NodeLabel label, double centerX, double centerY, double newUpX, double newUpY) { return WithCenterCore(0, 0, 0, 0, label.Width, label.Height, centerX, centerY, newUpX, newUpY); } internal LabelModelParameter WithCenter(NodeLayout nodeLayout, NodeLabel label, double centerX, double centerY, double newUpX, double newUpY) { return WithCenterCore(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height, label.Width, label.Height, centerX, centerY, newUpX, newUpY); }
    /// <summary>
    /// GetAnchor starts at the area's node-ratio point, adds the offset to reach the label-ratio
    /// point, then subtracts the rotated vector from the anchor to that ratio point. GetLabelCenter
    /// hands the anchor and the rotated anchor-to-center offset to CXw3.
    /// </summary>
    internal PointD GetLabelCenter(SizeD size) { var ox = GetRatioOffset(size.Width, size.Height, new PointD(.5, .5)); var ot = GetRatioOffset(size.Width, size.Height, new PointD(.5, .5), false); return GetAnchor(0, 0, 0, 0, size.Width, size.Height).CXw3(ox, ot); } internal PointD GetLabelCenter(NodeLayout nodeLayout, SizeD size) { var ox = GetRatioOffset(size.Width, size.Height, new PointD(.5, .5)); var ot = GetRatioOffset(size.Width, size.Height, new PointD(.5, .5), false); return GetAnchor(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height, size.Width, size.Height).CXw3(ox, ot); } internal PointD GetAnchor(double areaX, double areaY, double areaWidth, double areaHeight, double labelWidth, double labelHeight) { var x = areaX + areaWidth * GetNodeRatio().X + GetOffset().GetX() - GetLabelRatioOffset(labelWidth, labelHeight); var y = areaY + areaHeight * GetNodeRatio().Y + GetOffset().GetY() - GetLabelRatioOffset(labelWidth, labelHeight, false); return new PointD(x, y); }
    internal OrientedRectangle GetLayout(ISize size) { return GetLayout(0, 0, 0, 0, size.Width, size.Height); } internal OrientedRectangle GetLayout(NodeLayout nodeLayout, ISize size) { return GetLayout(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height, size.Width, size.Height); } internal OrientedRectangle GetLayout(double areaX, double areaY, double areaWidth, double areaHeight, double labelWidth, double labelHeight) {
      // GetRatioOffset rotates (width*rx, -height*(1-ry)) by the up vector. Example: with up (0,
      // -1), a 20 by 10 label and ratio (0.5, 0.5) give (10, -5), so the anchor is the lower-left
      // corner.
      var lv = GetAnchor(areaX, areaY, areaWidth, areaHeight, labelWidth, labelHeight);
      return RectangleOps.Create(lv.X, lv.Y, labelWidth, labelHeight, GetUpX(), GetUpY());
    } double GetLabelRatioOffset(double width, double height, bool xComponent = true) { return GetRatioOffset(width, height, GetLabelRatio(), xComponent); } double GetRatioOffset(double width, double height, PointD ratio, bool xComponent = true) { var bx = width * ratio.X; var by = height * (1d - ratio.Y); if (xComponent) return GetUpX() * by - GetUpY() * bx; return GetUpY() * by + GetUpX() * bx; } static PointD GetRatioPoint(double x, double y, double width, double height, PointD ratio) { return new PointD(x + width * ratio.X, y + height * ratio.Y); } static PointD GetRatioPoint(IOrientedRectangle layout, PointD ratio) { return GetRotatedRatioPoint(layout.AnchorX, layout.AnchorY, layout.Width, layout.Height, ratio, layout.UpX, layout.UpY); } static PointD GetRotatedRatioPoint(double anchorX, double anchorY, double width, double height, PointD ratio, double rectUpX = 0d, double rectUpY = -1d) { double bx = width * ratio.X, by = height * (1d - ratio.Y); return new PointD(anchorX + (rectUpX * by - rectUpY * bx), anchorY + (rectUpY * by + rectUpX * bx)); }
    /// <summary>
    /// Builds a copy with the new up vector first, so that the ratio offsets reflect the new
    /// rotation. The label-ratio point is the target center shifted by the anchor-to-ratio offset
    /// minus the anchor-to-center offset. The new offset is that point minus the area's unchanged
    /// node-ratio point; with label ratio (0.5, 0.5) the two offsets cancel.
    /// </summary>
    LabelModelParameter WithCenterCore(double areaX, double areaY, double areaWidth, double areaHeight, double labelWidth, double labelHeight, double centerX, double centerY, double newUpX, double newUpY) { var vk = new PointD(.5, .5); var rotated = new LabelModelParameter(GetOffset(), GetNodeRatio(), GetLabelRatio(), newUpX, newUpY); double o = rotated.GetLabelRatioOffset(labelWidth, labelHeight), ng = rotated.GetLabelRatioOffset(labelWidth, labelHeight, false), ln = rotated.GetRatioOffset(labelWidth, labelHeight, vk), m = rotated.GetRatioOffset(labelWidth, labelHeight, vk, false); var ratioPoint = new PointD(centerX + o - ln, centerY + ng - m); var labelOffset = new MutableVector2D(ratioPoint.X - (areaX + areaWidth * GetNodeRatio().X), ratioPoint.Y - (areaY + areaHeight * GetNodeRatio().Y)); return new LabelModelParameter(labelOffset, GetNodeRatio(), GetLabelRatio(), newUpX, newUpY); }
  }
}
