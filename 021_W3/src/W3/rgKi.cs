using System;

namespace W3
{
    /// <summary>
    /// A mutable three-dimensional vector that the force-directed layouts use for positions,
    /// forces and movements. The members change the vector in place.
    /// </summary>
    internal sealed class rgKi
    {
        private double x;
        private double y;
        private double z;

        public rgKi()
        {
        }

        public rgKi(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Zero
        {
            get { return x == 0 && y == 0 && z == 0; }
        }

        public double OgKH() { return x; }

        public double EgKa() { return y; }

        public double BgKt() { return z; }

        public void YgKK(double value) { x = value; }

        public void XgK9(double value) { y = value; }

        public void HgKq(double value) { z = value; }

        /// <summary>Sets all three coordinates.</summary>
        public void TgKU(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Adds the given offsets.</summary>
        public void VgKJ(double dx, double dy, double dz)
        {
            x += dx;
            y += dy;
            z += dz;
        }

        /// <summary>Adds another vector.</summary>
        public void ggKw(rgKi other)
        {
            VgKJ(other.x, other.y, other.z);
        }

        /// <summary>Writes this vector less <paramref name="other"/> into <paramref name="result"/>.</summary>
        public void GgKj(rgKi other, rgKi result)
        {
            result.TgKU(x - other.x, y - other.y, z - other.z);
        }

        /// <summary>Sets the vector to zero.</summary>
        public void NgKS()
        {
            x = y = z = 0;
        }

        /// <summary>The length of the vector.</summary>
        public double ogKD()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>Multiplies the vector by a factor.</summary>
        public void egKT(double factor)
        {
            x *= factor;
            y *= factor;
            z *= factor;
        }

        /// <summary>Scales the vector to length one; a zero vector stays zero.</summary>
        public void RgKv()
        {
            double length = ogKD();
            if (length > 0)
            {
                egKT(1.0 / length);
            }
        }
    }
}
