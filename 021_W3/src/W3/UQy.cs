/*
 * Republishes two graph edge data keys for RGF values, read once from bXdP.
 */
using HR6;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal static class UQy
    {
        [NotNull]
        public static readonly EdgeDataKey<RGF> zQN = bXdP.TX2K;

        [NotNull]
        public static readonly EdgeDataKey<RGF> HQL = bXdP.nX2b;
    }
}
