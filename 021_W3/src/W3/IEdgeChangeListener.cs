/*
 * Declares callbacks that pair one edge with an edge array, in either order, or with arrays of
 * start-side and target-side Face candidates.
 */
namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal interface IEdgeChangeListener
    {
        void ANik(Edge edge, Edge[] edges);

        void nNih(Edge[] edges, Edge edge);

        void DNiV(Edge edge, Face[] newCandidateStartPorts, Face[] newCandidateTargetPorts);

        void TNip(Edge edge, Face[] newCandidateStartPorts, Face[] newCandidateTargetPorts);
    }
}
