using System;
using zaldaNia.Geometry;
using zaldaNia.Annotations;

namespace W3
{
    /// <summary>
    /// Class that describes a two-dimensional vector with x- and y-coordinates and provides geometric methods.
    /// </summary>
    internal class Vector2D
    {
        /// <summary>
        /// Constructs a vector with given x- and y-coordinates.
        /// </summary>
        public Vector2D(double x, double y)
        {
            this.SetX(x);
            this.SetY(y);
        }

        /// <summary>
        /// Constructs a vector with coordinates copied from an existing vector.
        /// </summary>
        public Vector2D([NotNull] Vector2D v)
        {
            this.SetX(v.GetX());
            this.SetY(v.GetY());
        }

        /// <summary>
        /// Constructs a vector that points from the origin (0,0) to the given point.
        /// </summary>
        public Vector2D([NotNull] PointD to)
        {
            this.SetX(to.X);
            this.SetY(to.Y);
        }

        /// <summary>
        /// Constructs a vector that points from the start point to the goal point.
        /// </summary>
        public Vector2D([NotNull] PointD to, PointD from)
        {
            this.SetX(to.X - from.X);
            this.SetY(to.Y - from.Y);
        }

        /// <summary>
        /// Constructs a vector that points from the start (startX, startY) to the goal (goalX, goalY).
        /// </summary>
        public Vector2D(double goalX, double goalY, double startX, double startY)
        {
            this.SetX(goalX - startX);
            this.SetY(goalY - startY);
        }

        /// <summary>
        /// Returns the first coordinate of this vector.
        /// </summary>
        public double GetX()
        {
            return this.x;
        }

        private void SetX(double value)
        {
            this.x = value;
        }

        /// <summary>
        /// Returns the second coordinate of this vector.
        /// </summary>
        public double GetY()
        {
            return this.y;
        }

        private void SetY(double value)
        {
            this.y = value;
        }

        private double x;
        private double y;

        /// <summary>
        /// Normalizes this vector.
        /// </summary>
        public void Normalize()
        {
            // A zero vector is left unchanged, which avoids dividing by a zero length.
            if (GetX() == 0 && GetY() == 0)
                return;
            // Length is read once before either coordinate changes, so both are divided by the
            // original length.
            var a = Length();
            this.SetX(GetX() / a);
            this.SetY(GetY() / a);
        }

        /// <summary>
        /// Returns a new vector which is this vector rotated by an angle with given radian.
        /// The rotation is counterclockwise.
        /// </summary>
        [NotNull]
        public Vector2D Rotate(double angle)
        {
            // Standard counterclockwise rotation matrix. Both results use the original
            // coordinates, which is why they go into a new vector instead of updating this one in
            // place.
            var xValue = Math.Cos(angle) * GetX() - Math.Sin(angle) * GetY();
            var yValue = Math.Sin(angle) * GetX() + Math.Cos(angle) * GetY();
            return new Vector2D(xValue, yValue);
        }

        /// <summary>
        /// Translates this vector by adding another vector.
        /// </summary>
        public void Add([NotNull] Vector2D v)
        {
            this.SetX(GetX() + v.GetX());
            this.SetY(GetY() + v.GetY());
        }

        /// <summary>
        /// Returns the sum vector of the given vectors.
        /// </summary>
        [NotNull]
        public static Vector2D Sum([NotNull] Vector2D v, [NotNull] Vector2D w)
        {
            // The copy keeps v unchanged. Only the new vector is modified by Add.
            var res = new Vector2D(v);
            res.Add(w);
            return res;
        }

        /// <summary>
        /// Translates point p by the vector v and returns the translated point.
        /// </summary>
        [NotNull]
        public static PointD Translate([NotNull] IPoint p, [NotNull] Vector2D v)
        {
            return new PointD(p.X + v.GetX(), p.Y + v.GetY());
        }

        /// <summary>
        /// Multiplies this vector with a scalar double value.
        /// </summary>
        public void Scale(double factor)
        {
            this.SetX(GetX() * factor);
            this.SetY(GetY() * factor);
        }

        /// <summary>
        /// Returns the length of this vector. 
        /// </summary>
        public double Length()
        {
            return Math.Sqrt(GetX() * GetX() + GetY() * GetY());
        }

        /// <summary>
        /// Returns true if vector v1 points clockwise to v2, false otherwise.
        /// </summary>
        public static bool IsClockwise([NotNull] Vector2D v1, [NotNull] Vector2D v2)
        {
            // This is the z component of the 2D cross product. It is positive when v2 lies
            // counterclockwise of v1, e.g. (1,0) and (0,1) give 1. Collinear vectors give 0, which
            // counts as false.
            return v1.GetX() * v2.GetY() - v1.GetY() * v2.GetX() > 0;
        }

        /// <summary>
        /// Returns the normalized vector of the given vector.
        /// </summary>
        [NotNull]
        public static Vector2D Normalized([NotNull] Vector2D v)
        {
            // The copy is normalized, so v keeps its length.
            var res = new Vector2D(v.GetX(), v.GetY());
            res.Normalize();
            return res;
        }

        /// <summary>
        /// Returns the vector that is perpendicular to the given one.
        /// </summary>
        [NotNull]
        public static Vector2D Perpendicular([NotNull] Vector2D v)
        {
            var len = v.Length();
            // Turns the vector 90 degrees counterclockwise and scales it to unit length. For
            // example, (3,4) gives (-0.8, 0.6).
            return new Vector2D(-v.GetY() / len, v.GetX() / len);
        }

        /// <summary>
        /// Returns the dot product of the given vectors.
        /// </summary>
        public static double DotProduct([NotNull] Vector2D v1, [NotNull] Vector2D v2)
        {
            return v1.GetX() * v2.GetX() + v1.GetY() * v2.GetY();
        }

        /// <summary>
        /// Returns the radian of the angle between the given vectors starting from vector v1 in a counterclockwise direction.
        /// </summary>
        public static double Angle([NotNull] Vector2D v1, [NotNull] Vector2D v2)
        {
            // Rounding can push the cosine slightly outside [-1, 1]. The branches below clamp it
            // so Acos does not return NaN.
            var arg = (DotProduct(v1, v2) / (v1.Length() * v2.Length()));
            double value;
            if (arg > 1)
            {
                value = Math.Acos(1);
            }
            else if (arg < -1)
            {
                value = Math.Acos(-1);
            }
            else
            {
                value = Math.Acos(Math.Min(1.0, arg));
            }
            // Acos only gives 0 to pi. When v2 is not on the positive cross-product side, the
            // angle is measured the other way round, giving 2*pi - value. For example, (1,0) to
            // (0,-1) gives 3*pi/2. Collinear vectors also take this branch, so an angle of 0
            // becomes 2*pi.
            if (!IsClockwise(v1, v2))
            {
                value = 2 * Math.PI - value;
            }
            return value;
        }

        /// <summary>
        /// Returns the sum angle of both radians mod 2*pi.
        /// </summary>
        public static double AddAngles(double a, double b)
        {
            // One correction step is enough only while a + b lies in [-2*pi, 4*pi). For example,
            // 3*pi/2 + pi gives pi/2.
            var mod = a + b;
            if (mod >= 2 * Math.PI)
            {
                mod -= 2 * Math.PI;
            }
            if (mod < 0)
            {
                mod += 2 * Math.PI;
            }
            return mod;
        }

        /// <summary>
        /// Converts to string.
        /// </summary>
        [NotNull]
        public override String ToString()
        {
            return "X: " + GetX() + " Y: " + GetY();
        }

        /// <summary>
        /// The remainder of value divided by divisor, taken in [0, divisor); for example -1 and 3
        /// give 2.
        /// </summary>
        public static double PositiveRemainder(double value, double divisor)
        {
            double remainder = value % divisor;
            return remainder < 0 ? remainder + divisor : remainder;
        }
    }
}
