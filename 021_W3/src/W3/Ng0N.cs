/*
 * Node collection: adds nodes singly or as YList chains, removes them, reports Empty, returns one
 * node, and takes a node with a cost.
 */
namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal interface Ng0N
    {
        void Add(YList<Node> subChain);
        void Add(Node node);
        void Remove(Node node);
        bool Empty { get; }
        Node tNjj();
        void iNjw(Node node, double cost);
    }
}
