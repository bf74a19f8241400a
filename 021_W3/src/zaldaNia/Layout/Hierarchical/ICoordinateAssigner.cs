using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Role interface for a component that computes the placement of layers and node sequences.
    /// With respect to <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayouter">hierarchical layout algorithms,</see> this component is
    /// responsible for arranging and sizing the drawing in conformance to the specified constraints, sorting criteria,
    /// or layout styles. Further, it must honor the fact that
    /// <see cref="M:zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext.GetNodeHalo(zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType)" />-handling might have to be applied independently
    /// with respect to the <see cref="P:zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext.ReservedSpaceCalculator" />.
    /// </summary>
    public interface ICoordinateAssigner
    {
        /// <summary>
        /// Computes the layer axis positions. It has no distance calculator parameter, unlike the
        /// sequence step below.
        /// </summary>
        void AssignLayerCoordinates([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext);
        /// <summary>
        /// Computes positions within each layer. The distance calculator may be null, so
        /// implementations must handle its absence.
        /// </summary>
        void AssignSequenceCoordinates([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext, [CanBeNull] IDrawingDistanceCalculator drawingDistanceCalculator);
    }
}
