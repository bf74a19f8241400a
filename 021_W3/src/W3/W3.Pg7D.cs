/*
 * Takes from the graph the edges that a SuperNodeEdgeSeparator reports from ag2t, keeps them in
 * the list nND1 returns, and adds a temporary reverse edge for each edge from cg2k.
 */
namespace W3
{
   sealed internal class Pg7D : ISubgraphLayouter
   {
      private zaldaNia.Layout.Graph.LayoutGraph graph;
      private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> removedEdges;
      public Pg7D()
      {
         removedEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      }

      [System.Runtime.CompilerServices.SpecialName]
      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> nND1()
      {
         return removedEdges;
      }

      public void iNDl(PlanarEmbeddingData data)
      {
         graph = data.GetGraph();
         nND1().Clear();
         SuperNodeEdgeSeparator finder = new SuperNodeEdgeSeparator(data.GetGraph(), data.GetHierarchy());
         finder.sg29();
         nND1().AddAll(finder.ag2t());
         // The removed edges stay in this list after leaving the graph, so nND1 still returns them
         // afterwards.
         foreach (zaldaNia.Layout.Graph.Edge removedEdge in nND1())
         {
            graph.Remove(removedEdge);
         }
         foreach (zaldaNia.Layout.Graph.Edge edge in finder.cg2k())
         {
            data.CreateReverseEdge(edge);
         }
         finder.Ng2b();
      }

   }
}
