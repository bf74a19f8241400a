using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout
{
    /// <summary>
    /// This interface describes a generic graph layout algorithm.
    /// </summary>
    public interface ILayoutAlgorithm
    {
        /// <summary>
        /// Performs the graph layout algorithm. It takes a <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> which supports
        /// all of the necessary operations for the algorithm to function.
        /// <para>
        /// Algorithms may provide additional data structures via the context in case of
        /// <see cref="T:zaldaNia.Layout.Graph.CopiedLayoutGraph" />, or a user data provider otherwise.
        /// </para>
        /// </summary>
        /// <param name="graph">A layout graph.</param>
        void ApplyLayout([NotNull] LayoutGraph graph);
    }
}
