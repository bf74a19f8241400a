/*
 * Works on a transformed copy of a TreeLayout.SubtreeShape. The constructor builds the copy from
 * the original using the matrix's z5l6() result, and every query, move, push and border merge then
 * acts on that copy. Changes reach the original only when UpdateOriginalShape writes the copy back
 * through the matrix, which MergeWith does for both shapes it joins. Push methods measure the gap
 * between one of the copy's border lines and a given BorderLine and move the copy by that gap. A
 * caller can therefore place shapes against each other in the transformed frame and then commit
 * them.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Tree;
using SubtreeShape = zaldaNia.Layout.Tree.TreeLayout.SubtreeShape;

namespace W3 {
	internal sealed class TransformedSubtreeShape {
		private readonly SubtreeShape originalShape;

		private readonly FramedSubtreePlacerBase.PlacerMatrix modificationMatrix;

		private readonly SubtreeShape shape;

		internal TransformedSubtreeShape(FramedSubtreePlacerBase.PlacerMatrix modificationMatrix, SubtreeShape originalShape) {
			if (originalShape == null) {
				throw new ArgumentNullException("originalShape", "originalShape was null");
			}
			if (modificationMatrix == null) {
				throw new ArgumentNullException("modificationMatrix", "modificationMatrix was null");
			}
			this.originalShape = originalShape;
			this.modificationMatrix = modificationMatrix;
			shape = originalShape.CreateTransformedCopy(modificationMatrix.z5l6());
		}
		internal void AddTargetPoint(double x, double y) {
			shape.AddTargetPoint(x, y);
		}
		internal void AddLineSegment(double x1, double y1, double x2, double y2)
		{
			shape.AddLineSegment(x1, y1, x2, y2);
		}

		internal void AddBounds(double x, double y, double width, double height) {
			shape.AddBoundsToShape(new RectD(x, y, width, height));
		}

		internal BorderLine GetBorderLine(Side side) {
			return shape.GetBorderLine(side);
		}

		internal RectD GetBounds()
		{
			return shape.Bounds;
		}

		internal SubtreeShape.CoreBox GetTargetPoints() {
			return shape.GetCoreBox();
		}

		internal SubtreeShape.ExtendedBox GetLineSegments() {
			return shape.GetExtendedBox();
		}

		internal double GetConnectorX() {
			return shape.ConnectorX;
		}

		internal double GetConnectorY() {
			return shape.ConnectorY;
		}

		internal double GetMaxY() {
			return shape.MaxY;
		}

		/// <summary>
		/// Midpoint of the copy's extent; for example, MinX 10 and MaxX 50 give 30.
		/// </summary>
		internal double GetCenterX() {
			return (shape.MaxX + shape.MinX) * 0.5;
		}

		internal double GetCenterY() {
			return (shape.MaxY + shape.MinY) * 0.5;
		}

		internal double GetMaxX() {
			return shape.MaxX;
		}

		internal double GetMinX() {
			return shape.MinX;
		}

		internal double GetMinY() {
			return shape.MinY;
		}

		internal double GetOriginX() {
			return shape.OriginX;
		}

		internal double GetOriginY() {
			return shape.OriginY;
		}

		internal void UpdateConnectorShape() {
			shape.UpdateConnectorShape();
		}

		/// <summary>
		/// These four helpers add spacing outward on the named side; GetLeft and GetTop subtract it
		/// because smaller coordinates lie that way.
		/// </summary>
		internal double GetRight(double spacing) {
			return GetMaxX() + spacing;
		}

		internal double GetBottom(double spacing) {
			return GetMaxY() + spacing;
		}

		internal double GetLeft(double spacing) {
			return GetMinX() - spacing;
		}

		internal double GetTop(double spacing) {
			return GetMinY() - spacing;
		}

		/// <summary>
		/// Writes both shapes back after the merge, so each original receives its own copy's
		/// current state, including moves made before merging.
		/// </summary>
		internal void MergeWith(TransformedSubtreeShape other) {
			shape.MergeWith(other.shape);
			UpdateOriginalShape();
			other.UpdateOriginalShape();
		}

		internal void MoveRight(double distance) {
			MoveHorizontally(distance);
		}

		/// <summary>
		/// MoveUp and MoveLeft negate the distance, so positive arguments move toward smaller
		/// coordinates.
		/// </summary>
		internal void MoveUp(double distance) {
			MoveVertically(-distance);
		}

		internal void MoveVertically(double dy) {
			Move(0d, dy);
		}

		internal void MoveDown(double distance) {
			MoveVertically(distance);
		}

		internal void MoveLeft(double distance) {
			MoveHorizontally(-distance);
		}

		internal void MoveHorizontally(double dx)
		{
			Move(dx, 0d);
		}

		internal void Move(double dx, double dy) {
			shape.Move(dx, dy);
		}

		internal SubtreeShape GetOriginalShape()
		{
			return originalShape;
		}

		internal void UpdateOriginalShape() {
			shape.CopyTransformed(originalShape, modificationMatrix);
		}

		internal FramedSubtreePlacerBase.RowVector PushDown(BorderLine borderLine, double spacing) {
			return Push(FramedSubtreePlacerBase.RowVector.Down, borderLine, spacing, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushRight(BorderLine borderLine, double spacing) {
			return Push(FramedSubtreePlacerBase.RowVector.Right, borderLine, spacing, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushLeft(BorderLine borderLine, double spacing) {
			return Push(FramedSubtreePlacerBase.RowVector.Left, borderLine, spacing, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushDown(BorderLine borderLine) {
			return Push(FramedSubtreePlacerBase.RowVector.Down, borderLine, 0d, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushRight(BorderLine borderLine) {
			return Push(FramedSubtreePlacerBase.RowVector.Right, borderLine, 0d, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushLeft(BorderLine borderLine) {
			return Push(FramedSubtreePlacerBase.RowVector.Left, borderLine, 0d, false);
		}

		internal FramedSubtreePlacerBase.RowVector PushUp(BorderLine borderLine, double spacing = 0d, bool ignoreNegative = false) {
			return Push(FramedSubtreePlacerBase.RowVector.Up, borderLine, spacing, ignoreNegative);
		}

		/// <summary>
		/// Moves the copy by the computed offset and returns that offset, so the caller can see how
		/// far the shape went.
		/// </summary>
		private FramedSubtreePlacerBase.RowVector Push(FramedSubtreePlacerBase.RowVector direction, BorderLine borderLine, double spacing, bool ignoreNegative) {
			FramedSubtreePlacerBase.RowVector offset = GetPushOffset(direction, borderLine, spacing, ignoreNegative);
			Move(offset.I5uE(0), offset.I5uE(1));
			return offset;
		}

		private FramedSubtreePlacerBase.RowVector GetPushOffset(FramedSubtreePlacerBase.RowVector direction, BorderLine borderLine, double spacing, bool ignoreNegative) {
			// Example: a gap of 30 with spacing 10 gives 20, and the shape moves 20 along the
			// direction. With ignoreNegative, a negative result yields E5uo instead of the scaled
			// direction.
			double distance = GetDistance(direction, borderLine) - spacing;
			if (ignoreNegative && distance < 0.0) {
				return FramedSubtreePlacerBase.RowVector.E5uo;
			}
			return direction.Q5u1(distance);
		}

		internal double GetDistance(FramedSubtreePlacerBase.RowVector direction, BorderLine borderLine) {
			// When U5ul() is negative, the given border line measures to this shape's border;
			// otherwise this shape's border measures to the given line.
			double distance = ((!(direction.U5ul() < 0.0)) ? GetBorderLineInDirection(direction).GetDistanceTo(borderLine) : borderLine.GetDistanceTo(GetBorderLineInDirection(direction)));
			return distance;
		}

		internal double GetDistance(ParentConnectorDirection direction, BorderLine borderLine) {
			return GetDistance(FramedSubtreePlacerBase.RowVector.I5uR(direction), borderLine);
		}

		/// <summary>
		/// Any vector other than Up, Right and Down yields the left border.
		/// </summary>
		internal BorderLine GetBorderLineInDirection(FramedSubtreePlacerBase.RowVector direction) {
			if (direction.Equals(FramedSubtreePlacerBase.RowVector.Up)) {
				return GetBorderLine(Side.Top);
			}
			if (direction.Equals(FramedSubtreePlacerBase.RowVector.Right)) {
				return GetBorderLine(Side.Right);
			}
			if (direction.Equals(FramedSubtreePlacerBase.RowVector.Down)) {
				return GetBorderLine(Side.Bottom);
			}
			return GetBorderLine(Side.Left);
		}

		internal BorderLine MergeRightBorderInto(BorderLine target) {
			return MergeBorderInto(FramedSubtreePlacerBase.RowVector.Right, target);
		}

		internal BorderLine MergeBottomBorderInto(BorderLine target) {
			return MergeBorderInto(FramedSubtreePlacerBase.RowVector.Down, target);
		}

		internal BorderLine MergeLeftBorderInto(BorderLine target) {
			return MergeBorderInto(FramedSubtreePlacerBase.RowVector.Left, target);
		}

		internal BorderLine MergeTopBorderInto(BorderLine target) {
			return MergeBorderInto(FramedSubtreePlacerBase.RowVector.Up, target);
		}

		/// <summary>
		/// Folds this shape's border into target, using MergeWithMin when U5ul() is negative and
		/// MergeWithMax otherwise, and returns target so calls can be chained.
		/// </summary>
		private BorderLine MergeBorderInto(FramedSubtreePlacerBase.RowVector direction, BorderLine target) {
			BorderLine borderLine = GetBorderLineInDirection(direction);
			if (direction.U5ul() < 0.0) {
				target.MergeWithMin(borderLine);
			} else {
				target.MergeWithMax(borderLine);
			}
			return target;
		}

		internal void MergeIntoRightBorder(BorderLine source) {
			MergeIntoBorder(FramedSubtreePlacerBase.RowVector.Right, source);
		}

		internal void MergeIntoBottomBorder(BorderLine source) {
			MergeIntoBorder(FramedSubtreePlacerBase.RowVector.Down, source);
		}

		internal void MergeIntoLeftBorder(BorderLine source) {
			MergeIntoBorder(FramedSubtreePlacerBase.RowVector.Left, source);
		}

		internal void MergeIntoTopBorder(BorderLine source) {
			MergeIntoBorder(FramedSubtreePlacerBase.RowVector.Up, source);
		}

		/// <summary>
		/// Counterpart of MergeBorderInto: source is merged into the copy's own border line under
		/// the same min/max rule, and nothing is returned.
		/// </summary>
		private void MergeIntoBorder(FramedSubtreePlacerBase.RowVector direction, BorderLine source) {
			BorderLine borderLine = GetBorderLineInDirection(direction);
			if (direction.U5ul() < 0.0) {
				borderLine.MergeWithMin(source);
			} else {
				borderLine.MergeWithMax(source);
			}
		}

		/// <summary>
		/// Each merge writes this shape and the item back to their originals, so this original is
		/// rewritten once per item.
		/// </summary>
		internal void MergeWithAll(IList<TransformedSubtreeShape> shapes) {
			foreach (TransformedSubtreeShape item in shapes) {
				MergeWith(item);
			}
		}

		internal RectD GetCoreBounds()
		{
			return shape.CoreBounds;
		}

		/// <summary>
		/// Example: an origin at (10, 20) moved to (50, 20) shifts the whole copy by (40, 0).
		/// </summary>
		internal void MoveOriginTo(double x, double y) {
			Move(x - GetOriginX(), y - GetOriginY());
		}

		/// <summary>
		/// Horizontal here means the right and left borders, and vertical below means the bottom
		/// and top ones; the same source is merged into both.
		/// </summary>
		internal void MergeIntoHorizontalBorders(BorderLine source) {
			MergeIntoRightBorder(source);
			MergeIntoLeftBorder(source);
		}

		internal void MergeIntoVerticalBorders(BorderLine source) {
			MergeIntoBottomBorder(source);
			MergeIntoTopBorder(source);
		}

		/// <summary>
		/// Measured on the transformed copy, so height and width follow its frame, not the
		/// original's.
		/// </summary>
		internal double GetHeight() {
			return GetMaxY() - GetMinY();
		}

		internal FramedSubtreePlacerBase.PlacerMatrix GetModificationMatrix()
		{
			return modificationMatrix;
		}

		internal double GetWidth() {
			return GetMaxX() - GetMinX();
		}
	}
}
