using System;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
namespace W3 {
/// <summary>
/// Implements an affine transform, a geometric transform between two 2D vector spaces that preserves points, straight lines, and planes.
/// </summary>
/// <remarks>
/// Sets of parallel lines remain parallel after an affine transformation. An affine transformation may have different scaling factors and rotation angles along each of its axes.
/// </remarks>
class AffineTransform: ICloneable {
/// <summary>
/// The horizontal scaling factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "a" or "m00".
///	</remarks>
double m00;
/// <summary>
/// The vertical shear factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "b" or "m10".
///	</remarks>
double m10;
/// <summary>
/// The horizontal shear factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "c" or "m01".
///	</remarks>
double m01;
/// <summary>
/// The vertical scaling factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "d" or "m11".
///	</remarks>
double m11;
/// <summary>
/// The horizontal translation factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "e", "m02" or "dx".
///	</remarks>
double m02;
/// <summary>
/// The vertical translation factor.
/// </summary>
///	<remarks>
///	This field is also referred to as "f", "m12" or "dy".
///	</remarks>
double m12;
/// <summary>
/// Constructs a new identity Affine transform.
/// </summary>
///	<remarks>
///	The transform is initialized as an identity transform, which leaves coordinates unchanged.
///	</remarks>
public AffineTransform() {
// The matrix starts as the identity.
m00 = 1;m10 = 0;
m01 = 0;m11 = 1;
m02 = 0;m12 = 0;
}
/// <summary>
/// Constructs a new Affine transform initialised to the given floating point values.
/// </summary>
/// <param name="a">The <see cref="m00"/> field.</param>
/// <param name="b">The <see cref="m10"/> field.</param>
/// <param name="c">The <see cref="m01"/> field.</param>
/// <param name="d">The <see cref="m11"/> field.</param>
/// <param name="e">The <see cref="m02"/> field.</param>
/// <param name="g">The <see cref="m12"/> field.</param>
///	<remarks>
///	The transform is constructed so that its transformation matrix is:
///	<code>
///	[ a c e ]
///	[ b d g ]
///	[ 0 0 1 ]
///	</code>
///	</remarks>
public AffineTransform(double a, double b, double c, double d, double e, double g) {
m00 = a;
m10 = b;
m01 = c;
m11 = d;
m02 = e;
m12 = g;
}
/// <summary>
/// Constructs a new Affine transform initialised to the given array of values.
/// </summary>
/// <param name="ms">The array of double precision floating point values to initialize this transform with.</param>
///	<remarks>
///	The transform is constructed so that its transformation matrix is:
///	<code>
///	[ ms[0] ms[2] ms[4] ]
///	[ ms[1] ms[3] ms[5] ]
///	[ 0 0 1 ]
///	</code>
///	</remarks>
public AffineTransform([NotNull] double[] ms) {
m00 = ms[0];
m10 = ms[1];
m01 = ms[2];
m11 = ms[3];
m02 = ms[4];
m12 = ms[5];
}
/// <summary>
/// Constructs a new Affine transform initialised to the given Affine transform.
/// </summary>
/// <param name="t">The transform to copy the values from.</param>
///	<remarks>
///	The new transform will be set to the same values as the given t.
///	</remarks>
public AffineTransform([NotNull] AffineTransform t) {
// The copy reads the source through GetMatrix with a six-element array, so all six values,
// including translation, are taken.
double[] m = new double[6];
t.GetMatrix(m);
m00 = m[0];
m10 = m[1];
m01 = m[2];
m11 = m[3];
m02 = m[4];
m12 = m[5];
}
/// <summary>
/// Creates a new translating Affine transform instance.
/// </summary>
/// <param name="tx">The horizontal translation of the new transform.</param>
/// <param name="ty">The vertical translation of the new transform.</param>
/// <returns>A new instance of an Affine transform.</returns>
///	<remarks>
///	The transform will be initialized so that its transformation matrix is:
///	<code>
///	[ 1 0 tx ]
///	[ 0 1 ty ]
///	[ 0 0 1 ]
///	</code>
///	</remarks>
[NotNull]
public static AffineTransform GetTranslateInstance(double tx, double ty) {
// Only m02 and m12 are set, so points are moved without scaling.
return new AffineTransform(1, 0, 0, 1, tx , ty);
}
/// <summary>
/// Creates a new scaling Affine transform instance.
/// </summary>
/// <param name="sx">The horizontal scaling factor.</param>
/// <param name="sy">The vertical scaling factor.</param>
/// <returns>A new instance of an Affine transform.</returns>
///	<remarks>
///	The transform will be initialized so that its transformation matrix is:
///	<code>
///	[ sx 0 0 ]
///	[ 0 sy 0 ]
///	[ 0 0 1]
///	</code>
///	</remarks>
[NotNull]
public static AffineTransform GetScaleInstance(double sx, double sy) {
return new AffineTransform(sx, 0, 0, sy, 0, 0);
}
/// <summary>
/// Concatenates this Affine transform with the given transform.
/// </summary>
/// <param name="Tx">The transform to concatenate this transform with.</param>
/// <remarks>
/// After concatenation the transformation matrix of this instance is the product of
/// the previous matrix of this instance and the matrix of <paramref name="Tx"/>.
/// </remarks>
public void Concatenate([NotNull] AffineTransform Tx) {
// The result is this matrix times Tx, so Tx acts on points first and this transform acts
// afterwards. For example, Translate(10, 0) followed by Scale(2, 2) maps (1, 0) to (2, 0) and then
// to (12, 0).
double[] m = new double[6];
Tx.GetMatrix(m);
// The new values are all computed before any field is written, because each product reads the old
// m00, m01, m10 and m11.
double[] n = new double[] {
m00 * m[0] + m01 * m[1],		// m00
m10 * m[0] + m11 * m[1],		// m10
m00 * m[2] + m01 * m[3],		// m01
m10 * m[2] + m11 * m[3],		// m11
m00 * m[4] + m01 * m[5] + m02,	// m02
m10 * m[4] + m11 * m[5] + m12	// m12
};
m00 = n[0];
m10 = n[1];
m01 = n[2];
m11 = n[3];
m02 = n[4];
m12 = n[5];
}
/// <summary>
/// Concatenates the current Affine transform with a translation transform.
/// </summary>
/// <param name="tx">The horizontal translation.</param>
/// <param name="ty">The vertical translation.</param>
/// <remarks>
/// After concatenation the matrix of the current transform will be:
/// <code>
/// [ this.m00 this.m01 this.m02 + m00 * tx + m01 * ty ]
/// [ this.m10 this.m11 this.m12 + m10 * tx + m11 * ty ]
/// [ 0 0 1 ]
/// </code>
/// </remarks>
public void Translate(double tx, double ty) {
Concatenate(new AffineTransform(1, 0, 0, 1, tx, ty) );
}
/// <summary>
/// Concatenates the current Affine transform with a scaling transformation.
/// </summary>
/// <param name="sx">The horizontal scaling factor.</param>
/// <param name="sy">The vertical scaling factor.</param>
/// <remarks>
/// After concatenation the matrix of the current transform will be:
/// <code>
/// [ this.m00 * sx this.m01 * sy this.m02 ]
/// [ this.m10 * sx this.m11 * sy this.m12 ]
/// [ 0 0 1 ]
/// </code>
/// </remarks>
public void Scale(double sx, double sy) {
Concatenate(new AffineTransform(sx, 0, 0, sy, 0, 0));
}
/// <summary>
/// Transforms a specified Point using this Affine transform's matrix.
/// </summary>
/// <param name="ptSrc">The Point to transform.</param>
/// <param name="ptDst">The resulting transformed point.</param>
/// <returns>The resulting transformed point.</returns>
/// <remarks>
/// When the <em>ptDst</em> parameter is null, a new MutablePoint instance will be created and
/// initialized to the transformed coordinates. Otherwise, the coordinates of <em>ptDst</em> will
/// be set. The <em>ptDst</em> will be returned as the result.
/// <para>
/// Given the Point (x, y) the resulting point will be computed as (using a column vector notation):
///
/// <code>
///            [ x' ]     [ m00 m01 m02 ]     [ x ]
///            [ y' ]  =  [ m10 m11 m12 ]  *  [ y ]
///            [ 1 ]      [ 0 0 1 ]           [ 1 ]
/// </code>
/// </para>
/// The result is the MutablePoint (x', y').
/// </remarks>
public MutablePoint Transform([NotNull] MutablePoint ptSrc, [CanBeNull] MutablePoint ptDst) {
double x = ptSrc.X;
double y = ptSrc.Y;
MutablePoint transformed = new MutablePoint(
m00 * x + m01 * y + m02,
m10 * x + m11 * y + m12);
if (ptDst == null) {
return transformed;
}
// When ptDst is given, it receives the result and is returned, so callers may reuse one instance;
// ptSrc is read before ptDst is written, so both may be the same object.
ptDst.SetLocation( transformed.X , transformed.Y );
return ptDst;
}
/// <summary>
/// Transforms an array of coordinate values by using this Affine transform as transformation matrix.
/// </summary>
/// <param name="source">The array containing the source coordinate values</param>
/// <param name="srcOffset">The offset of the first coordinate that gets transformed in the source array.</param>
/// <param name="target">The array that will hold the transformed coordinates.</param>
/// <param name="destOffset">The offset of target coordinate index for the transformed result.</param>
/// <param name="numPoints">The number of points to be transformed.</param>
/// <remarks>
/// An array of coordinate values will be transformed and placed, starting at the specified
/// destination offset, into a target array.
/// <para>
/// Each point, defined by an x, y coordinate pair, is converted independently.
/// </para>
///	<para>
///	The two coordinate array sections can be exactly the same or can be overlapping
///	sections of the same array without affecting the validity of the results.
///	</para>
/// <para>
/// Each of the point pairs are considered to be in sequence within these arrays,
/// such that the x coordinate is at the given offset in the array, and the y coordinate
/// follows it at the next index in the array.
/// </para>
/// <para>
/// The point (x, y) represented by the source point array will be transformed as
/// by the following pseudocode (using a column vector notation):
/// <code>
///     [ x' ]     [ this.m00 this.m01 this.m02 ]     [ x ]
///     [ y' ]  =  [ this.m10 this.m11 this.m12 ]  *  [ y ]
///     [ 1 ]      [ 0 0 1 ]           [ 1 ]
/// </code>
/// </para>
/// </remarks>
public void Transform([NotNull] double[] source, int srcOffset, [NotNull] double[] target, int destOffset, int numPoints) {
int incr;
// When target lies after source in the same array and the ranges overlap, a forward walk would
// overwrite source points before reading them. For example, with srcOffset 0, destOffset 2 and 2
// points, writing point 0 to indices 2..3 would destroy source point 1. In that case both offsets
// start at the last pair and step by -2.
if (source == target && srcOffset < destOffset
&& destOffset < srcOffset + (numPoints * 2)) {
// If the arrays overlap partially, and specifically when writing
// back into the source array while copying, then we must walk the
// source points backwards to avoid overwriting those source values
// before they can be copied.
srcOffset = srcOffset + (numPoints * 2) - 2;
destOffset = destOffset + (numPoints * 2) - 2;
incr = -2;
} else {
incr = 2;
}
for (int i = 0; i < numPoints; i++) {
// x and y are read into locals before either target slot is written, so a pair transformed in
// place (srcOffset == destOffset) still uses its original values.
double x = source[srcOffset + 0];
double y = source[srcOffset + 1];
target[destOffset + 0] =  x * m00 + y * m01 + m02;
target[destOffset + 1] =  x * m10 + y * m11 + m12;
srcOffset += incr;
destOffset += incr;
}
}
/// <summary>
/// Concatenates this transform with a rotation transformation by a given angle.
/// </summary>
/// <param name="theta">The angle to rotate the transform by.</param>
/// <example>
/// <code>transform.Rotate(45 / 180 * Math.PI );</code>
/// <para>
/// Will rotate the transformation matrix of <code>transform</code>by
/// 45 degrees.
/// </para>
/// </example>
public void Rotate(double theta) {
double cos = Math.Cos(theta);
double vec  = Math.Sin(theta);
// Tiny sine and cosine values are snapped to 0 so that rotations by multiples of 90 degrees give
// exact matrices. Math.Cos(Math.PI / 2) is about 6e-17, not 0.
if (Math.Abs(vec) < 1e-15) {
vec = 0;
}
if (Math.Abs(cos) < 1e-15) {
cos = 0;
}
// The matrix [cos -sin; sin cos] rotates toward positive y for positive theta.
Concatenate(new AffineTransform(cos, vec, -vec, cos, 0, 0));
}
/// <summary>
/// Returns the six floating point values of the matrix as an array of double values.
/// </summary>
/// <param name="flatmatrix">The array of double values to hold the result.</param>
///	<remarks>
///	This method copies the transformation matrix into the provided array. The array must have a length of exactly 4 or 6, otherwise, its contents will not be changed.
///	</remarks>
public void GetMatrix([NotNull] double[] flatmatrix) {
// Only arrays of length 6 or 4 are filled. Length 4 receives the linear part without translation,
// and any other length is left untouched without an error.
if (flatmatrix.Length == 6) {
flatmatrix[0] = m00;
flatmatrix[1] = m10;
flatmatrix[2] = m01;
flatmatrix[3] = m11;
flatmatrix[4] = m02;
flatmatrix[5] = m12;
} else if (flatmatrix.Length == 4) {
flatmatrix[0] = m00;
flatmatrix[1] = m10;
flatmatrix[2] = m01;
flatmatrix[3] = m11;
}
}
/// <summary>
/// This copies the AffineTransform object.
/// </summary>
/// <returns>A duplicate copy of this instance.</returns>
/// <remarks>
/// <para>The copying is performed as if by the following code:</para>
/// <code>
/// AffineTransform clone = new AffineTransform(this);
/// </code>
/// </remarks>
[NotNull]
public object Clone() {
// Copies all six values, translation included.
return new AffineTransform(m00, m10, m01, m11, m02, m12);
}
/// <summary>
/// Returns the hashcode for this transformation.
/// </summary>
///	<returns>
/// a hash code for this transform.
///	</returns>
public override int GetHashCode() {
return HashCode.Combine( m00 , m10 , m01, m11, m02, m12 );
}
/// <summary>
/// Compares the given object to the transformation matrix of this transform.
/// </summary>
/// <param name="obj">The object to compare against.</param>
/// <returns><code>true</code>, if the given object has the same transformation matrix, <code>false</code> otherwise.</returns>
public override bool Equals([CanBeNull] object obj) {
if (ReferenceEquals(this, obj)) {
return true;
}
if (!(obj is AffineTransform)) {
return false;
}
double[] m = new double[6];
( (AffineTransform) obj).GetMatrix(m);
// Exact double comparison; a matrix holding NaN is never equal to another instance. It is still
// equal to itself through the ReferenceEquals check.
return ( m00 == m[0] &&  m10 == m[1]
&& m01 == m[2] &&  m11 == m[3]
&& m02 == m[4] &&  m12 == m[5]);
}
/// <summary>
/// Concatenates a shear to the current Affine transform.
/// </summary>
/// <param name="shx">The horizontal shear</param>
/// <param name="shy">The vertical shear</param>
/// <remarks>
/// <para>This is equivalent to concatenating the current transform with the following transform matrix:</para>
/// <code>
/// [ 1 shx 0 ]
/// [ shy 1 0 ]
/// [ 0 0 1 ]
/// </code>
/// </remarks>
public void Shear(double shx, double shy) {
// shx goes into m01 and shy into m10, so x' gains shx * y and y' gains shy * x.
Concatenate(new AffineTransform(1, shy, shx, 1, 0, 0));
}
/// <summary>
/// Returns a String that represents the value of this Object.
/// </summary>
/// <returns>
/// A String representing the transformation matrix.
/// </returns>
[NotNull]
public override string ToString() {
return GetType().FullName + "[["
+ m00 + "," + m01 + "," + m02 + "],["
+ m10 + "," + m11 + "," + m12 + "]]";
}
};
// class AffineTransform
}
// namespace W3 {
namespace W3 {
/// <summary>
/// Creates immutable copies of geometry instances.
/// </summary>
static class GeometryCopies {
[CanBeNull]
public static IRectangle CopyRectangle(
[CanBeNull] IRectangle bbox
) {
if (bbox == null) {
return null;
}
// The copy is a new RectD that takes the current values, so later changes to bbox do not affect
// it.
IRectangle bbox_ = new RectD( bbox.X , bbox.Y , bbox.Width , bbox.Height );
return bbox_;
}
[CanBeNull]
public static IPoint CopyPoint(
[CanBeNull] IPoint pt
) {
if (pt == null) {
return null;
}
IPoint pt_ = new PointD(pt.X, pt.Y);
return pt_;
}
[CanBeNull]
public static ISize CopySize(
[CanBeNull] ISize size
) {
if (size == null) {
return null;
}
ISize size_ = new SizeD(size.Width, size.Height);
return size_;
}
[CanBeNull, ItemNotNull]
public static System.Collections.Generic.IEnumerable<PointD> CopyPoints(
[CanBeNull, ItemNotNull] System.Collections.Generic.IEnumerable<IPoint> points
) {
if (points == null) {
return null;
}
// The points are copied at once into a list; later changes to the source sequence do not affect
// the result, and a null item would throw here.
var ret = new System.Collections.Generic.List<PointD>();
foreach (var pt in points) {
ret.Add(new PointD(pt.X, pt.Y));
}
return ret;
}
}
// class GeometryCopies
}
namespace zaldaNia.Geometry {
public static class GeometryUtilities {
public static double GetSegmentRayIntersection( PointD start, PointD end, PointD rayAnchor, PointD rayDirection ) {
return GetSegmentRayIntersection( start.X, start.Y, end.X, end.Y, rayAnchor.X, rayAnchor.Y, rayDirection.X, rayDirection.Y );
}
internal static double GetSegmentRayIntersection( double x1, double y1, double x2, double y2, double x3, double y3, double dx, double dy ) {
double m = x2 - x1;
double n = y2 - y1;
// det is zero when the segment and the ray direction are parallel; no intersection is reported
// then, even for overlapping collinear input.
double det = dy * m - dx * n;
if (det != 0) {
// t is the position along the segment (0 at start, 1 at end) and s the position along the ray in
// multiples of the direction vector. For example, segment (0,0)-(0,10) and a ray from (-5,5) along
// (1,0) give det = -10, t = 0.5 and s = 5, a hit at (0,5).
double t = ( dx * (y1 - y3) - dy * (x1 - x3) ) / det;
if( t >= 0 && t <= 1 ) {
double s = ( m * (y1 - y3) - n * (x1 - x3) ) / det;
if( s >= 0 ) return s;
}
}
// PositiveInfinity means no hit, so callers can take the minimum over several segments directly.
return double.PositiveInfinity;
}
[CanBeNull]
public static PointD? GetLineLineIntersection(PointD p1, PointD p2, PointD p3, PointD p4) {
double a1 = p2.Y - p1.Y;
double b1 = p1.X - p2.X;
double a2 = p4.Y - p3.Y;
double b2 = p3.X - p4.X;
// d is the cross product of both directions. It is zero for parallel or coincident lines, and also
// when either pair consists of two equal points.
double d = a1*b2 - a2*b1;
if (d == 0) {
// The lines are parallel.
return null;
}
double c1 = a1*p1.X + b1*p1.Y;
double c2 = a2*p3.X + b2*p3.Y;
double x = (b2*c1 - b1*c2)/d;
double y = (a1*c2 - a2*c1)/d;
return new PointD(x, y);
}
/// <summary>
/// Determines whether the segment (<paramref name="p1"/>, <paramref name="p2"/>)
/// does intersect the segment (<paramref name="p3"/>, <paramref name="p4"/>).
/// </summary>
/// <param name="p1">Start point of the first segment.</param>
/// <param name="p2">End point of the first segment.</param>
/// <param name="p3">Start point of the second segment.</param>
/// <param name="p4">End point of the second segment.</param>
/// <returns><code>true</code> iff the two segments intersect.</returns>
public static bool LinesIntersect(PointD p1, PointD p2, PointD p3, PointD p4) {
return LinesIntersect(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y, p4.X, p4.Y);
}
internal static bool LinesIntersect(double seg1a_x, double seg1a_y, double seg1b_x, double seg1b_y, double seg2a_x, double seg2a_y, double seg2b_x, double seg2b_y) {
// Each product is at most zero when the other segment's endpoints lie on opposite sides of the
// line, or one touches it. Both tests must hold. Touching endpoints and overlapping collinear
// segments count as intersecting.
return((Ccw(seg1a_x, seg1a_y, seg1b_x, seg1b_y, seg2a_x, seg2a_y)
* Ccw(seg1a_x, seg1a_y, seg1b_x, seg1b_y, seg2b_x, seg2b_y)) <= 0 &&
(Ccw(seg2a_x, seg2a_y, seg2b_x, seg2b_y, seg1a_x, seg1a_y)
* Ccw(seg2a_x, seg2a_y, seg2b_x, seg2b_y, seg1b_x, seg1b_y)) <= 0);
}
/// <summary>
/// Determines the orientation of the angle defined by the
/// three points (p1x, p1y), (p2x, p2y) and (p3x, p3y).
/// </summary>
/// <returns>-1, +1 or 0, depending on the side of the line through the first two points the third point lies on.</returns>
/// <remarks>
/// For collinear points the result is 0 if the third point lies between the first two points,
/// +1 if it lies beyond the second point and -1 if it lies before the first point.
/// </remarks>
private static int Ccw(double p1x, double p1y, double p2x, double p2y, double p3x, double p3y) {
p2x -= p1x;
p2y -= p1y;
p3x -= p1x;
p3y -= p1y;
// The cross product decides the side. A zero result means collinear, and the dot products below
// then place the third point before, between or beyond the first two.
double ret = p3x * p2y - p3y * p2x;
if (ret == 0.0) {
// A negative dot product means the third point lies before the first point, and the sign stays -1.
ret = p3x*p2x + p3y*p2y;
if( ret > 0.0 ) {
p3x -= p2x;
p3y -= p2y;
// This dot product is taken relative to the second point. A positive value means beyond the second
// point (+1); otherwise the point lies on the segment and the result becomes 0.
ret = p3x * p2x + p3y*p2y;
if( ret< 0.0 ) {
ret = 0.0;
}
}
}
return ret < 0 ? -1 : ret > 0 ? 1 : 0;
}
/// <summary>
/// Clips only the first endpoint toward the rectangle. Each step moves it onto one boundary line
/// along the segment until it is inside or both ends share an outside side. Points on the boundary
/// count as inside.
/// </summary>
internal static bool LineIntersectsRectangle(double minX, double minY, double maxX, double maxY, double ax, double ay, double bx, double by) {
// Outcode for first endpoint
int outcodea = GetOutcode(minX, minY, maxX, maxY, ax, ay);
if (outcodea == INSIDE) {
// First point inside -> does intersect
return true;
}
// Outcode for second endpoint
int outcodeb = GetOutcode(minX, minY, maxX, maxY, bx, by);
if (outcodeb == INSIDE) {
// Second point inside -> does intersect
return true;
}
while (outcodea != INSIDE) {
// A shared outcode bit means both points lie beyond the same edge, so the segment cannot reach the
// rectangle.
if ((outcodea & outcodeb) != 0) {
// Both points lie outside on the same side
return false;
} else if ((outcodea & (LEFT | RIGHT)) != 0) {
// First point is left or right of the rectangle
double nax = ( outcodea & RIGHT ) != 0 ? maxX : minX;
// The point slides along the segment to the vertical edge x = nax. Because b is not on the same
// side, bx differs from ax here.
ay += ( nax - ax ) * ( by - ay ) / ( bx - ax );
ax = nax;
} else {
// First point is above or below the rectangle
double nay = ( outcodea & BOTTOM ) != 0 ? maxY : minY;
ax += ( nay - ay ) * ( bx - ax ) / ( by - ay );
ay = nay;
}
outcodea = GetOutcode(minX, minY, maxX, maxY, ax, ay);
}
// The clipped first point lies in the rectangle
return true;
}
[CanBeNull]
internal static PointD? ClipLineToRectangle(RectD rect, double x1, double y1, double x2, double y2) {
double x = rect.X;
double y = rect.Y;
double max_x = x + rect.Width;
double max_y = y + rect.Height;
int outcode1 = GetOutcode(x, y, max_x, max_y, x1, y1);
int outcode2 = GetOutcode(x, y, max_x, max_y, x2, y2);
bool changed1 = false;
bool changed2 = false;
// At most 10 clipping steps run. Running out of steps returns null rather than a possibly
// unclipped point.
int max_cnt = 10;
while (!IsTrivial(outcode1, outcode2) && max_cnt > 0) {
max_cnt--;
if (outcode1 != 0) {
// First endpoint is on one of the outside -> move towards the rect
if ((outcode1 & (LEFT | RIGHT)) != 0) {
double nx1 = (outcode1 & RIGHT) != 0 ? max_x : x;
y1 += (nx1 - x1) * (y2 - y1) / (x2 - x1);
x1 = nx1;
} else {
double ny1 = (outcode1 & BOTTOM) != 0 ? max_y : y;
x1 += (ny1 - y1) * (x2 - x1) / (y2 - y1);
y1 = ny1;
}
changed1 = true;
outcode1 = GetOutcode(x, y, max_x, max_y, x1, y1);
} else {
if ((outcode2 & (LEFT | RIGHT)) != 0) {
double nx2 = (outcode2 & RIGHT) != 0 ? max_x : x;
y2 += (nx2 - x2) * (y2 - y1) / (x2 - x1);
x2 = nx2;
} else {
double ny2 = (outcode2 & BOTTOM) != 0 ? max_y : y;
x2 += (ny2 - y2) * (x2 - x1) / (y2 - y1);
y2 = ny2;
}
changed2 = true;
outcode2 = GetOutcode(x, y, max_x, max_y, x2, y2);
}
}
if( max_cnt == 0 ) {
return null;
}
if (AreOnSameOutside(outcode1, outcode2)) {
return null;
}
// null is also returned when both endpoints were inside from the start, since nothing was clipped.
if (!changed1 && !changed2) {
return null;
}
// If the first endpoint was moved, that clipped point is returned, even when the second was
// clipped as well.
return changed1 ? new PointD(x1, y1) : new PointD(x2, y2);
}
private const int INSIDE = 0;
private const int LEFT = 1;
private const int RIGHT = 2;
private const int TOP = 4;
private const int BOTTOM = 8;
/// <summary>
/// LEFT and RIGHT exclude each other, as do TOP and BOTTOM, so a code combines at most one of each
/// pair. TOP means py is below the minimum y, matching a y axis that grows downward.
/// </summary>
internal static sbyte GetOutcode(double x, double y, double max_x, double max_y, double px, double py ) {
sbyte code = INSIDE;
if (px < x) {
code = LEFT;
} else if (px > max_x) {
code = RIGHT;
}
if (py < y) {
code |= TOP;
} else if (py > max_y) {
code |= BOTTOM;
}
return code;
}
private static bool AreOnSameOutside(int outcodea, int outcodeb) {
// The mask keeps only the four side bits, so two codes overlap only on a real shared side.
return (( outcodea & outcodeb) & 0xF ) != 0;
}
private static bool AreBothInside(int outcodea, int outcodeb) {
return (outcodea | outcodeb ) == 0;
}
private static bool IsTrivial(int outcode1, int outcode2) {
return AreOnSameOutside(outcode1, outcode2) || AreBothInside(outcode1, outcode2);
}
/// <summary>
/// Determines if there is an intersection between a axis parallel ellipse defined by its bounds
/// and a given line segment.
/// </summary>
/// <param name="bounds">The bounds of the ellipse.</param>
/// <param name="inner">The point to start from. This point is assumed to lie inside the ellipse.</param>
/// <param name="outer">The point that lies outside the ellipse.</param>
/// <returns>The intersection point or null if such a point could not be found.</returns>
///
/// <remarks>
/// <para>
/// This method crosses the ellipse along the line defined by its points <c>inner</c> and <c>outer</c>.
/// </para>
/// <para>
///<paramref name="inner"/>
/// is usually the center of the ellipse. This method only handles intersection for axis parallel ellipses.
/// </para>
/// <para>
/// If the ellipse bounds are empty, or if there does not exist an intersection, this method returns null.
/// </para>
/// </remarks>
[CanBeNull]
public static PointD? GetEllipseLineIntersection(RectD bounds, PointD inner, PointD outer) {
if (bounds.IsEmpty()) {
return null;
}
double dx = outer.X - inner.X;
double dy = outer.Y - inner.Y;
double xo = inner.X - bounds.GetCenterX();
double yo = inner.Y - bounds.GetCenterY();
// Multiplying x by height/width turns the ellipse into a circle of radius height/2 around the
// center. For example, bounds 200 x 100 give ndy = 0.5 and a circle of radius 50.
double ndy = bounds.Height / bounds.Width;
double m = xo * ndy;
dx = dx * ndy;
double p = m + dx;
double q = yo + dy;
double ny = bounds.Height * 0.5;
double xx = dx * dx + dy * dy;
double det = m * q - p * yo;
// det2 is the discriminant of the line-circle intersection. Zero (a tangent) and negative (a miss)
// both return null.
double det2 = ny * ny * xx - det * det;
if (det2 > 0) {
double sq = Math.Sqrt(det2);
// Taking +sq picks the crossing that lies in the direction from inner toward outer.
double x = (det * dy + dx * sq) / xx;
double y = (-det * dx + dy * sq) / xx;
// Dividing by ndy undoes the horizontal scaling to return to ellipse coordinates.
x = x / ndy;
// bounds.Y + ny is the vertical center, so both coordinates are offsets from the center.
return new PointD(bounds.GetCenterX() + x, bounds.Y + ny + y);
}
return null;
}
/// <summary>
/// Determines whether the point <code>p</code> is inside the ellipse specified by the given bounds.
/// </summary>
/// <param name="bounds">The bounding rectangle of an axis parallel ellipse.</param>
/// <param name="point">A point.</param>
/// <param name="eps">Tolerance.</param>
/// <returns>
/// <code>true</code> iff the point <code>p</code> is inside the ellipse specified by the given bounds.
/// </returns>
/// <remarks>
/// If the ellipse bounds are empty, this methods returns <code>false</code>.
/// </remarks>
public static bool EllipseContains(RectD bounds, PointD point, double eps) {
if (bounds.IsEmpty()) {
return false;
}
// Equal width and height are tested as a circle, with eps added to the radius. Points exactly on
// the enlarged circle count as outside.
if (bounds.Width == bounds.Height) {
double r = bounds.Width / 2 + eps;
// Test whether the Point is in the circle.
PointD rel = point - bounds.GetCenter();
return rel.X * rel.X + rel.Y * rel.Y < r * r;
}
if (eps != 0) {
// Enlarge the bounds
bounds = bounds.GetEnlarged(eps);
}
// Ellipse not circle
double cx = bounds.GetCenterX();
double cy = bounds.GetCenterY();
// First handle easy cases outside the bounding rectangle
// Determine distance from center
double xoff = Math.Max(Math.Abs(point.X - cx), 0);
double yoff = Math.Max(Math.Abs(point.Y - cy), 0);
// Point is outside the box bounds
if (xoff > bounds.Width / 2) {
return false;
}
if (yoff > bounds.Height / 2) {
return false;
}
// Now, handle tricky cases inside the bounding rectangle
// Test if result is inside diamond
if (xoff + yoff < Math.Min(bounds.Width, bounds.Height) * 0.5) {
return true;
}
double ny = bounds.Width / bounds.Height; // ratio of width/height
// Scaling y by width/height maps the ellipse onto a circle of radius width/2. For example, bounds
// 200 x 100 double yoff.
yoff *= ny; // convert to a circle
double r2 = bounds.Width * 0.5; // Use width
// Perform normal circle test
return xoff * xoff + yoff * yoff < r2 * r2;
}
internal static int Orientation(PointD p1, PointD p2, PointD p3) {
// w is the cross product of (p3 - p1) and (p2 - p1). Its negative sign maps to +1, so callers must
// use this method's sign convention rather than that of Ccw.
double w = (p3.X - p1.X) * (p2.Y - p1.Y) - (p3.Y - p1.Y) * (p2.X - p1.X);
if (w < 0) {
return 1;
}
return w > 0 ? -1 : 0;
}
internal static bool HasPositiveOrientation(PointD p1, PointD p2, PointD p3) {
return Orientation(p1, p2, p3) > 0;
}
internal static bool HasNegativeOrientation(PointD p1, PointD p2, PointD p3) {
return Orientation(p1, p2, p3) < 0;
}
/// <summary>
/// Determines whether the three points <paramref name="p"/>, <paramref name="q"/> and <paramref name="r"/> are collinear.
/// </summary>
/// <param name="p">First point</param>
/// <param name="q">Second point</param>
/// <param name="r">Third point</param>
/// <returns>Wether the three points are collinear</returns>
public static bool AreCollinear(PointD p, PointD q, PointD r) {
return Orientation(p, q, r) == 0;
}
internal static bool AreCollinear(PointD p1, PointD p2, PointD p3, int nDigits) {
// round the points to the given number of digits
return Orientation(RoundTo(p1, nDigits), RoundTo(p2, nDigits), RoundTo(p3, nDigits)) == 0;
}
private static PointD RoundTo(PointD p, int nDigits) {
// nDigits sets the scale factor; for example, 2 gives a factor of 100 before KXwl is applied and
// the result is scaled back.
var factor = Math.Pow(10, nDigits);
return (factor * p).KXwl() / factor;
}
/// <summary>
/// Determines on which side of the circle passing
/// through <paramref name="p"/>, <paramref name="q"/> and <paramref name="r"/> the point
/// <paramref name="s"/> is.
/// </summary>
/// <param name="p">First point</param>
/// <param name="q">Second point</param>
/// <param name="r">Third point</param>
/// <param name="s">Fourth point</param>
/// <returns>-1 or +1 depending on the side of the circle <paramref name="s"/> lies on, and 0 if <paramref name="s"/> lies on the circle.</returns>
internal static int SideOfCircle(PointD p, PointD q, PointD r, PointD s) {
double x = p.X;
double y = p.Y;
double u = q.X - x;
double v = q.Y - y;
double w = u*u + v*v;
double p1 = r.X - x;
double q1 = r.Y - y;
double kkk = p1*p1 + q1*q1;
// These terms expand the in-circle determinant relative to p. Its sign also depends on the
// orientation of p, q and r, and it is zero when s lies on the circle or when p, q and r are
// collinear.
double p2 = q1*w - v*kkk;
double q2 = u*kkk - p1*w;
double r2 = v*p1 - u*q1;
double p1q1 = s.X - x;
double q1q1 = s.Y - y;
double p1p1q1q1 = p1q1*p1q1 + q1q1*q1q1; // distance squared
double det = p2*p1q1 + q2*q1q1 + r2*p1p1q1q1;
if (det == 0) {
return 0;
}
return det > 0 ? 1 : -1;
}
/// <summary>
/// Converts an angle in degree measure into an angle in radians.
/// </summary>
/// <param name="angle">The angle in degree measure to be converted.</param>
/// <returns>The angle in radians.</returns>
internal static double ToRadians(double angle) {
// Example: 90 degrees gives Math.PI / 2.
return (angle / 180) * Math.PI;
}
/// <summary>
/// Converts an angle measured in radians to an approximately equivalent angle
/// measured in degrees.
/// </summary>
/// <param name="angle">The angle in radians.</param>
/// <returns>The measurement of the angle in degrees.</returns>
internal static double ToDegrees(double angle) {
return (angle * 180) / Math.PI;
}
/// <summary>
/// Computes the convex hull of the given points.
/// </summary>
/// <param name="points">The points.</param>
/// <returns>The points of the convex hull of the given points.</returns>
[NotNull]
public static System.Collections.Generic.IEnumerable<PointD> GetConvexHull([NotNull] System.Collections.Generic.IEnumerable<PointD> points) {
// The hull is built incrementally over the points in sorted order. Each new point is joined to the
// hull where it is visible, and the points in between are dropped.
zaldaNia.Utils.YList<PointD> parray = new zaldaNia.Utils.YList<PointD>(points);
zaldaNia.Utils.YList<PointD> ch = new zaldaNia.Utils.YList<PointD>();
// An empty input yields an empty hull.
parray.Sort();
if (parray.tRP == 0) {
return ch;
}
// The lowest point is a point of the hull
PointD p = parray.Pop();
ch.AddLast(p);
// Copies of the first point are discarded, so duplicates of the first point never enter the hull.
while (parray.tRP != 0 && p.Equals(parray.First)) {
parray.Pop();
}
// If all points are equal, the hull is that single point.
if (parray.tRP == 0) {
return ch;
}
p = parray.Pop();
zaldaNia.Utils.ListCell<PointD> last = ch.AddLast(p);
foreach (var q in parray) {
// Avoid duplicates
if (q.Equals(p)) {
continue;
}
p = q;
// While the hull is still a segment, a collinear point replaces the last one instead of being
// added, so the hull never holds three collinear points at this stage.
if (ch.Count == 2 && AreCollinear(ch.First, ch.Last, q)) {
last.Info = q;
continue;
}
// Walk to the cells where q touches the hull
zaldaNia.Utils.ListCell<PointD> lower = last;
// lower walks in one direction around the hull until the edge into it turns away from q; upper
// does the same in the other direction.
while (!HasNegativeOrientation(ch.uRy(lower).Info, lower.Info, q)) {
lower = ch.uRy(lower);
}
zaldaNia.Utils.ListCell<PointD> upper = last;
while (!HasPositiveOrientation(ch.hR5(upper).Info, upper.Info, q)) {
upper = ch.hR5(upper);
}
// Remove the hull points between both cells
while (!ReferenceEquals(upper, ch.hR5(lower))) {
ch.RemoveCell(ch.hR5(lower));
}
// add q to the hull.
last = ch.InsertAfter(q, lower);
}
return ch;
}
/// <summary>
/// Computes the orientation - given by a point with values from the set {-1, 0, +1} - of a segment.
/// </summary>
/// <param name="segStart">Start point of the segment.</param>
/// <param name="segEnd">End point of the segment</param>
/// <returns>The orientation of the segment.</returns>
internal static PointD GetDirection(PointD segStart, PointD segEnd) {
double deltaX = segEnd.X - segStart.X;
double deltaY = segEnd.Y - segStart.Y;
// A vertical segment, including a zero-length one, gives (0,1) unless deltaY is negative.
if (deltaX == 0) {
return deltaY < 0 ? new PointD(0, -1) : new PointD(0, 1);
}
double slope = deltaY / deltaX;
// 2.41 and 0.41 are about tan(67.5°) and tan(22.5°), so the slope is sorted into eight 45-degree
// sectors. For example, (0,0) to (10,3) has slope 0.3 and gives (1,0).
if (slope > 2.41 || slope < -2.41) {
return deltaY < 0 ? new PointD(0, -1) : new PointD(0, 1);
}
if (slope > 0.41) {
return deltaX < 0 ? new PointD(-1, -1) : new PointD(1, 1);
}
if (slope > -0.41) {
return deltaX < 0 ? new PointD(-1, 0) : new PointD(1, 0);
}
// A slope below -0.41 with positive deltaX points to (1,-1); with negative deltaX it points to
// (-1,1).
return deltaX < 0 ? new PointD(-1, 1) : new PointD(1, -1);
}
/// <summary>
/// Whether <paramref name="b"/> lies on the line through <paramref name="a"/> and <paramref name="c"/>
/// within <paramref name="epsilon"/> (its distance to that line); with <paramref name="a"/> equal to
/// <paramref name="c"/> the distance to that point counts.
/// </summary>
internal static bool EqualsWithEpsilon(PointD a, PointD b, PointD c, double epsilon) {
double dx = c.X - a.X;
double dy = c.Y - a.Y;
double length = Math.Sqrt(dx * dx + dy * dy);
if (length == 0) {
return PointD.Distance(a, b) <= epsilon;
}
return Math.Abs(dx * (b.Y - a.Y) - dy * (b.X - a.X)) / length <= epsilon;
}
}
// class GeometryUtilities
}
namespace W3 {
/// <summary>
/// Base type converter for value types that are serialized as GraphML <c>markup extension</c>.
/// </summary>
abstract class DoubleValuesConverter<T>: System.ComponentModel.TypeConverter {
/// <summary>
/// Creates a value of <typeparamref name="T"/> from the given values.
/// </summary>
/// <param name="values">The array of values to convert from.</param>
///	<returns>
/// Value of type <typeparamref name="T"/>.
///	</returns>
/// <seealso cref="GetValues" />
[CanBeNull]
internal abstract T Create(
[NotNull] params double[] values
);
/// <summary>
/// Converts a value of <typeparamref name="T"/> into an array of double values.
/// </summary>
/// <param name="value">Value of type <typeparamref name="T"/>.</param>
/// <returns>The values array.</returns>
///	<remarks>
///	The array will be used to create a valid string representation
///	of the <paramref name="value"/>.
///	</remarks>
/// <seealso cref="Create" />
[NotNull]
internal abstract double[] GetValues(
[CanBeNull] T value
);
/// <summary>
/// Gets or sets the separator used between the values.
/// </summary>
/// <remarks>
/// If no separator is set, it is derived from the decimal separator of the culture.
/// </remarks>
[CanBeNull]
public char? Separator {
get {
return customSeparator;
}
set {
customSeparator = value;
}
}
private char? customSeparator;
private char GetSeparator(
[CanBeNull] System.IFormatProvider provider
) {
// An explicit Separator always wins over the culture-derived one. Reading and writing must use the
// same separator.
if (Separator != null) {
return Separator.Value;
}
string separator = System.Globalization.NumberFormatInfo.GetInstance(provider).NumberDecimalSeparator;
// If the culture's decimal separator is a comma, ';' separates values so the two cannot collide.
// For example, 1.5 and 2 under such a culture are written as "1,5;2".
return separator.Length > 0 && (',' == separator.First() ) ? ';' : ',';
}
/// <summary>
/// Test if source type is supported by this converter
/// </summary>
/// <param name="type">Specifies the type to convert from.</param>
/// <param name="context">Specifies the execution context to convert for.</param>
/// <returns>
/// <code>true</code> if conversion is supported
/// <code>false</code> if conversion is not supported
/// </returns>
public override bool CanConvertFrom(
[CanBeNull] System.ComponentModel.ITypeDescriptorContext context,
[CanBeNull] Type type
) {
return type == typeof(string);
}
/// <summary>
/// Converts from specified input type to object.
/// </summary>
/// <param name="value">Specifies the object to convert from.</param>
/// <param name="context">Specifies the execution context to convert for.</param>
/// <param name="culture">Specifies the culture to convert for.</param>
///	<returns>
/// The object converted from input type.
///	</returns>
/// <exception cref="NotSupportedException">If conversion is not possible</exception>
public override object ConvertFrom(
[CanBeNull] System.ComponentModel.ITypeDescriptorContext context,
[CanBeNull] System.Globalization.CultureInfo culture,
[CanBeNull] object value
) {
return ConvertFrom(culture, value);
}
/// <summary>
/// Convert from markup extension string representation to a value of <typeparamref name="T"/>.
/// </summary>
/// <param name="culture">Specifies the culture to convert for.</param>
/// <param name="value">Specifies the object to convert from.</param>
///	<returns>
/// The value converted from the markup extension string.
///	</returns>
/// <exception cref="NotSupportedException">If conversion is not possible</exception>
[CanBeNull]
internal T ConvertFrom(
[CanBeNull] System.Globalization.CultureInfo culture,
[CanBeNull] object value)
{
// Only strings are accepted; any other value, including null, goes to GetConvertFromException.
if (value is string strValue) {
return GetValueFromString( culture, strValue );
}
throw GetConvertFromException(value);
}
/// <summary>
/// Creates a value of <typeparamref name="T"/> from the given string
/// representation.
/// </summary>
/// <param name="culture">Culture specific information used for conversion.</param>
/// <param name="strValue">String representation to read the value from.</param>
/// <returns>The value.</returns>
/// <remarks>
/// By default the array of values is collected from the string and passed to <see cref="Create"/>.
/// </remarks>
[CanBeNull]
internal virtual T GetValueFromString(
[CanBeNull] System.Globalization.CultureInfo culture,
[NotNull] string strValue
) {
return Create(GetValuesFromString(culture, strValue));
}
[NotNull]
private double[] GetValuesFromString(
[CanBeNull] System.Globalization.CultureInfo culture,
[NotNull] string strValue
) {
// A null or empty string gives an empty array, which is passed to Create as is.
if( string.IsNullOrEmpty( strValue ) ) {
return new double[0];
}
int i = 0;
var pList = DoubleValuesConverter<T>.Split(strValue, GetSeparator(culture));
var values = new double[pList.Count()];
foreach (string s in pList) {
// Each part is parsed with the given culture, so the decimal separator must match the culture used
// to write the string.
values[i++] = Convert.ToDouble(s, culture);
}
return values;
}
[NotNull, ItemNotNull]
private static System.Collections.Generic.IEnumerable<string> Split([NotNull] string value, char separator) {
int l = value.Length;
int j = -1;
bool ls = false;
int sidx = 0;
System.Collections.Generic.List<string> plist = new System.Collections.Generic.List<string>();
for (int i = 0; i < l; i++) {
char c = value[i];
if (c == '\\') {
if (!ls) {
ls = true;
j = i;
}
} else {
if (c == separator) {
// A separator ends a value only when it is not escaped. When a backslash run precedes it, i - j is
// the run length: an even run is pairs of escaped backslashes, so the separator is real; an odd
// run means the last backslash escapes it. For example, with ',' the input "1\,5,2" has a run of 1
// before the first comma, so only the second comma splits.
if (!ls || ((i - j) % 2 == 0)) {
plist.Add(DoubleValuesConverter<T>.Unescape(value.Substring(sidx, i - sidx), separator));
sidx = i + 1;
}
}
// Any character other than a backslash ends the run, so only backslashes directly before a
// separator count toward its escaping.
ls = false;
}
}
// A trailing separator yields one more, empty, entry; "1,2," splits into "1", "2" and "".
if (sidx >= l) {
plist.Add(string.Empty);
} else {
plist.Add(DoubleValuesConverter<T>.Unescape(value.Substring(sidx, l - sidx), separator));
}
return plist;
}
[NotNull]
private static string Unescape([NotNull] string id, char separator) {
if (id.IndexOf('\\') >= 0) {
// Escaped separators are restored before doubled backslashes are collapsed. Escape applies these
// steps in the reverse order, and the two must mirror each other for a round trip.
id = id.Replace("\\" + separator, separator.ToString());
id = id.Replace("\\\\", "\\");
return id;
}
return id;
}
/// <summary>
/// Checks if conversion to type <paramref name="type"/> is possible.
/// </summary>
/// <param name="context">An <see cref="System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
/// <param name="type">The <see cref="Type"/> to convert the object to.</param>
/// <returns><code>true</code> if this converter can perform the conversion; otherwise, <code>false</code>.</returns>
public override bool CanConvertTo(
[CanBeNull] System.ComponentModel.ITypeDescriptorContext context,
[CanBeNull] Type type
) {
return type == typeof (string);
}
/// <summary>
/// Converts <paramref name="value"/> into an object of type <paramref name="type"/>.
/// </summary>
/// <param name="context">The format context.</param>
/// <param name="provider">The format provider which qualifies value and type.</param>
/// <param name="value">The value to convert.</param>
/// <param name="type">The requested type of the converted result.</param>
/// <returns>The converted value.</returns>
public override object ConvertTo(
[CanBeNull] System.ComponentModel.ITypeDescriptorContext context,
[CanBeNull] System.Globalization.CultureInfo provider,
[CanBeNull] object value,
[CanBeNull] Type type
) {
return ConvertTo(provider, value, type);
}
/// <summary>
/// Converts <paramref name="value"/> into an object of type <paramref name="type"/>.
/// </summary>
/// <param name="cultureInfo">The format provider which qualifies value and type.</param>
/// <param name="value">The value to convert.</param>
/// <param name="type">The requested type of the converted result.</param>
/// <returns>The converted value.</returns>
[NotNull]
internal string ConvertTo(
[CanBeNull] System.Globalization.CultureInfo cultureInfo,
[CanBeNull] object value,
[CanBeNull] Type type)
{
// Only values of type T converted to string are handled; everything else goes to
// GetConvertToException.
if( value is T && type == typeof( string ) ) {
return ConvertToString(cultureInfo, (T) value);
}
throw GetConvertToException(value, type);
}
[NotNull]
internal virtual string ConvertToString(
[CanBeNull] System.Globalization.CultureInfo provider,
[CanBeNull] T value
) {
return FormatValues(provider, GetValues(value));
}
/// <summary>
/// Converts values to a string.
/// </summary>
/// <param name="values">Specifies the values converted to string.</param>
/// <param name="provider">Specifies the culture to write the values for.</param>
///	<returns>
/// The string converted from the values.
///	</returns>
[NotNull]
private string FormatValues(
[CanBeNull] System.Globalization.CultureInfo provider,
[NotNull] params double[] values
) {
// An empty values array is written as an empty string. A non-empty array must give a non-empty
// result, otherwise an ArgumentException is thrown.
if( values.Length == 0 ) {
return string.Empty;
}
string stringValue = DoubleValuesConverter<T>.Join(provider, values, GetSeparator(provider));
if (stringValue.Length < 1) {
throw new System.ArgumentException("Empty string result when writing non-empty array ", nameof(values));
}
return stringValue;
}
private static string Join(
[CanBeNull] System.Globalization.CultureInfo culture,
[NotNull] double[] values,
char delimiter
) {
// Each number is escaped separately, so a culture-formatted number that contains the separator or
// a backslash still splits back correctly.
return string.Join(delimiter.ToString(), values.Select(v => DoubleValuesConverter<T>.Escape(Convert.ToString(v, culture), delimiter)));}
[NotNull]
private static string Escape([NotNull] string id, char separator) {
if ( ( id.IndexOf(separator) >= 0 ) || ( id.IndexOf('\\') >= 0 ) ) {
// Backslashes must be doubled before the separator is escaped. The other order would double the
// backslash just added in front of each separator.
id = id.Replace("\\", "\\\\");
id = id.Replace(separator.ToString(), "\\" + separator);
return id;
}
return id;
}
}
// class DoubleValuesConverter
}
// namespace W3 {
#nullable enable
namespace zaldaNia.Geometry {
/// <summary>
/// Describes two-dimensional insets with double precision GraphML and a readable string representation.
/// </summary>
/// <seealso cref="InsetsD.ToString"/>
[zaldaNia.GraphML.GraphML(Name = "InsetsD")]
[System.Reflection.Obfuscation(Exclude=true, StripAfterObfuscation = false, ApplyToMembers = false)]
[System.ComponentModel.TypeConverter(typeof(W3.InsetsTextConverter))]
public readonly struct InsetsD: IEquatable<InsetsD> {
[zaldaNia.GraphML.GraphML(Name = "Empty")]
public static readonly InsetsD Empty;
private readonly double topInset;
private readonly double leftInset;
private readonly double bottomInset;
private readonly double rightInset;
/// <summary>
/// Initializes a new instance of the <see cref="InsetsD"/> struct by using the same value for the left, right, top and bottom insets.
/// </summary>
public InsetsD(double inset) {
topInset = leftInset = bottomInset = rightInset = inset;
}
/// <summary>
/// Initializes a new instance of the <see cref="InsetsD"/> struct by using the specified parameters.
/// </summary>
/// <param name="left">Inset length of left side.</param>
/// <param name="top">Inset length of top side.</param>
/// <param name="right">Inset length of right side.</param>
/// <param name="bottom">Inset length of bottom side.</param>
public InsetsD(double left, double top, double right, double bottom) {
// The constructor's parameter order is left, top, right, bottom, which differs from the field
// order; callers must pass left first.
topInset = top;
leftInset = left;
bottomInset = bottom;
rightInset = right;
}
/// <summary>
/// Gets the top inset from the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double Top {
get {
return topInset;
}
}
/// <summary>
/// Gets the left inset from the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double Left {
get {
return leftInset;
}
}
/// <summary>
/// Gets the bottom inset from the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double Bottom {
get {
return bottomInset;
}
}
/// <summary>
/// Gets the right inset from the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double Right {
get {
return rightInset;
}
}
/// <summary>
/// Gets the total vertical inset of the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double VerticalInsets {
get {
return Top + Bottom;
}
}
/// <summary>
/// Gets the total horizontal inset of the specified <see cref="InsetsD"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public double HorizontalInsets {
get {
return Left + Right;
}
}
/// <summary>
/// Determines whether the specified <see cref="InsetsD"/> is empty.
/// </summary>
/// <remarks>
/// <see cref="InsetsD"/> is considered to be empty when all of it's numeric properties are 0.
/// </remarks>
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public bool IsEmpty {
get {
return Top == 0 && Left == 0 && Right == 0 && Bottom == 0;
}
}
/// <summary>
/// Returns a new <see cref="InsetsD"/> concatenating this instance and the provided <paramref name="insets"/>.
/// </summary>
/// <param name="insets">The <see cref="InsetsD"/> to extend this instance by.</param>
/// <returns>A copy of this instance extended by the provided <paramref name="insets"/>.</returns>
/// <remarks>
/// This method does not alter this instance.
/// </remarks>
public InsetsD GetEnlarged(InsetsD insets) {
return new InsetsD(Left + insets.Left, Top + insets.Top, Right + insets.Right, Bottom + insets.Bottom);
}
/// <summary>
/// Returns a new <see cref="InsetsD"/> removing the provided <paramref name="insets"/> from this instance.
/// </summary>
/// <param name="insets">The <see cref="InsetsD"/> to remove from this instance.</param>
/// <returns>A copy of this instance where <paramref name="insets"/> have been removed.</returns>
/// <remarks>
/// This method does not alter this instance.
/// </remarks>
public InsetsD GetReduced(InsetsD insets) {
// Subtraction is not clamped, so the result may have negative sides.
return new InsetsD(Left - insets.Left, Top - insets.Top, Right - insets.Right, Bottom - insets.Bottom);
}
/// <summary>
/// Computes the union of this instance with the given <see cref="InsetsD"/>.
/// </summary>
/// <param name="insets">The <see cref="InsetsD"/> to create the union with.</param>
/// <returns>The new <see cref="InsetsD"/>.</returns>
public InsetsD CreateUnion(InsetsD insets) {
// Each side takes the larger of the two values independently.
return new InsetsD(Math.Max(Left, insets.Left), Math.Max(Top, insets.Top), Math.Max(Right, insets.Right), Math.Max(Bottom, insets.Bottom));
}
/// <summary>
/// Determines if two <see cref="InsetsD"/> objects are exactly equal.
/// </summary>
/// <param name="one">The first <see cref="InsetsD"/>.</param>
/// <param name="two">The second <see cref="InsetsD"/>.</param>
/// <returns><see langword="true"/> if the values of <paramref name="one"/> and <paramref name="two"/> are exactly the same,<see langword="false"/> otherwise.</returns>
public static bool operator ==(InsetsD one, InsetsD two) {
// Exact double comparison; insets containing NaN are never equal, not even to themselves.
return one.Top == two.Top && one.Bottom == two.Bottom && one.Left == two.Left && one.Right == two.Right;
}
/// <summary>
/// Multiplies an <see cref="InsetsD"/> with a factor and returns the result.
/// </summary>
/// <param name="insets">The insets.</param>
/// <param name="factor">The factor.</param>
/// <returns>The result.</returns>
public static InsetsD operator *(InsetsD insets, double factor) {
return new InsetsD(insets.Left * factor, insets.Top * factor, insets.Right * factor, insets.Bottom * factor);
}
/// <summary>
/// Multiplies an <see cref="InsetsD"/> with a factor and returns the result.
/// </summary>
/// <param name="insets">The insets.</param>
/// <param name="factor">The factor.</param>
/// <returns>The result.</returns>
public static InsetsD operator *(double factor, InsetsD insets) {
return new InsetsD(insets.Left * factor, insets.Top * factor, insets.Right * factor, insets.Bottom * factor);
}
/// <summary>
/// Divides an <see cref="InsetsD"/> with a factor and returns the result.
/// </summary>
/// <param name="insets">The insets.</param>
/// <param name="factor">The factor.</param>
/// <returns>The result.</returns>
public static InsetsD operator /(InsetsD insets, double factor) {
// Division by 0 is not checked and follows double rules, giving infinities or NaN.
return new InsetsD(insets.Left / factor, insets.Top / factor, insets.Right / factor, insets.Bottom / factor);
}
/// <summary>
/// Determines if two <see cref="InsetsD"/> objects are not exactly equal.
/// </summary>
/// <param name="one">The first <see cref="InsetsD"/>.</param>
/// <param name="two">The second <see cref="InsetsD"/>.</param>
/// <returns><see langword="true"/> if the values of <paramref name="one"/> and <paramref name="two"/> are not exactly the same,<see langword="false"/> otherwise.</returns>
public static bool operator !=(InsetsD one, InsetsD two) {
return !(one == two);
}
/// <inheritdoc />
public override string ToString() {
return $"{nameof(InsetsD)} [Top: {Top}, Left: {Left}, Bottom: {Bottom}, Right: {Right}]";
}
/// <inheritdoc />
public bool Equals(InsetsD other) {
return other.Top == Top && other.Left == Left && other.Bottom == Bottom && other.Right == Right;
}
/// <inheritdoc />
public override bool Equals(object? other) {
if (other == null) {
return false;
}
// Only an exact InsetsD matches; a boxed value of another type never does.
if(other.GetType() != typeof(InsetsD)) {
return false;
}
return Equals((InsetsD)other);
}
/// <inheritdoc />
public override int GetHashCode() {
// The hash uses the same four values that Equals compares.
return HashCode.Combine(Top,Left,Bottom,Right);
}
/// <summary>
/// Multiplies an <see cref="InsetsD"/> with a given factor.
/// </summary>
/// <param name="insets">The insets.</param>
/// <param name="factor">The factor.</param>
/// <returns>The result.</returns>
public static InsetsD Multiply(InsetsD insets, double factor) {
return insets * factor;
}
/// <summary>
/// Divides an <see cref="InsetsD"/> by a factor and returns the result.
/// </summary>
/// <param name="insets">The insets.</param>
/// <param name="factor">The factor.</param>
/// <returns>The result.</returns>
public static InsetsD Divide(InsetsD insets, double factor) {
return insets / factor;
}
/// <summary>
/// Compares two double-precision floating point numbers.
/// </summary>
internal static int Compare(double a, double b) {
return a.CompareTo(b);
}
};
// class InsetsD
}
// namespace zaldaNia.Geometry {
