/*
 * Orders plane objects by where their bounds begin when moving along one layout direction, with
 * the direction turned into a single numeric key per object.
 */
namespace W3
{
	internal sealed class PlaneObjectDirectionComparer : System.Collections.Generic.IComparer<zaldaNia.Geometry.IPlaneObject> {
		private readonly zaldaNia.Layout.Direction direction;
		internal PlaneObjectDirectionComparer(zaldaNia.Layout.Direction direction) {
			this.direction = direction;
		}
		public int Compare(zaldaNia.Geometry.IPlaneObject a, zaldaNia.Geometry.IPlaneObject b) {
			return IEnumerableExtensions.Compare(GetPosition(a), GetPosition(b));
		}
		private double GetPosition(zaldaNia.Geometry.IPlaneObject planeObject) {
			if (planeObject == null) {
				// A null object gets the lowest possible key, below any coordinate an object can
				// produce.
				return double.MinValue;
			}
			zaldaNia.Geometry.RectD bounds = planeObject.Bounds;
			if (direction == zaldaNia.Layout.Direction.Right) {
				return bounds.X;
			}
			if (direction == zaldaNia.Layout.Direction.Left) {
				// The right edge is negated so larger right edges give smaller keys: right edges
				// 30 and 10 give -30 and -10.
				return -(bounds.X + bounds.Width);
			}
			if (direction == zaldaNia.Layout.Direction.Down) {
				return bounds.Y;
			}
			if (direction == zaldaNia.Layout.Direction.Up) {
				return -(bounds.Y + bounds.Height);
			}
			// Any direction other than these four is rejected.
			throw new System.ArgumentException("Unknown direction: " + direction.ToString());
		}
	}
}
