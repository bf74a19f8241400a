/*
 * Holds an ordered pair of bundles with value-style equality, so a pair can serve as a key in
 * hashed collections. SegmentBundle overrides only GetHashCode, so the two bundles themselves
 * compare by reference.
 */
namespace W3
{
    using YWA8;
    using zaldaNia.Layout;

    /// <summary>A reference to a pair of <see cref="T:W3.SegmentBundle">bundles</see>.</summary>
    internal sealed class BundlePair
    {
        private readonly SegmentBundle first;
        private readonly SegmentBundle second;
        internal BundlePair(SegmentBundle first, SegmentBundle second)
        {
            this.first = first;
            this.second = second;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (!(obj is BundlePair))
            {
                return false;
            }
            BundlePair other = (BundlePair)obj;
            // Order matters: (a, b) does not equal (b, a), and a pair holding a null bundle equals
            // only itself.
            return this.first != null && this.second != null && other.first != null && other.second != null && this.first.Equals(other.first) && this.second.Equals(other.second);
        }

        public override int GetHashCode()
        {
            return global::System.HashCode.Combine<SegmentBundle, SegmentBundle>(this.first, this.second);
        }
    }
}
