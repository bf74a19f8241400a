/*
 * Lets layout data register its values directly on an existing LayoutGraph, where the caller's
 * items are the layout graph's own nodes, edges and labels. Value data and item mappers are handed
 * to the wrapped graph's Context. Item mappings are identity functions, and sources, targets and
 * labels are read straight from the graph items.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
    internal sealed class ILayoutGraphGenericAdapter : GraphAdapterImp246Generic<zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.NodeLabel,zaldaNia.Layout.Graph.EdgeLabel> 
    {
      private readonly LayoutGraph inner;
      /// <summary>
      /// Read from the graph once in the constructor; Nodes and Edges return these same references
      /// rather than querying the graph again.
      /// </summary>
      private readonly IReadOnlyList<zaldaNia.Layout.Graph.Node> innerNodes;
      private readonly IReadOnlyList<zaldaNia.Layout.Graph.Edge> innerEdges;
      

      public ILayoutGraphGenericAdapter(LayoutGraph inGraph)
      {
        inner = inGraph;
        innerNodes = inGraph.Nodes;
        innerEdges = inGraph.Edges;
      }


      public void AddData<TValue>(ValueDataKey<TValue> key, TValue value)
      {
        // Stored in the wrapped graph's Context, not in this adapter, so readers of that context
        // see the value.
        inner.Context.AddData(key,value);
      }


      public void AddItemData<TValueType>(NodeDataKey<TValueType> key, IMapper<zaldaNia.Layout.Graph.Node,TValueType> values)
      {
        // Each mapper is wrapped with Mappers.MakeWeak before registration; all four item-data
        // overloads do the same.
        inner.Context.AddItemData(key,Mappers.MakeWeak(values));
      }

      public void AddItemData<TValueType>(EdgeDataKey<TValueType> key, IMapper<zaldaNia.Layout.Graph.Edge,TValueType> values)
      {
        inner.Context.AddItemData(key,Mappers.MakeWeak(values));
      }

      public void AddItemData<TValueType>(NodeLabelDataKey<TValueType> key, IMapper<zaldaNia.Layout.Graph.NodeLabel,TValueType> values)
      {
        inner.Context.AddItemData(key,Mappers.MakeWeak(values));
      }

      public void AddItemData<TValueType>(EdgeLabelDataKey<TValueType> key, IMapper<zaldaNia.Layout.Graph.EdgeLabel,TValueType> values)
      {
        inner.Context.AddItemData(key,Mappers.MakeWeak(values));
      }
      
      
      public IReadOnlyList<zaldaNia.Layout.Graph.Node> Nodes => innerNodes;

      public IReadOnlyList<zaldaNia.Layout.Graph.Edge> Edges => innerEdges;

      /// <summary>
      /// Returns its argument unchanged because caller items and layout items are the same objects;
      /// Edge below does likewise.
      /// </summary>
      public zaldaNia.Layout.Graph.Node Node(zaldaNia.Layout.Graph.Node node) => node;

      public zaldaNia.Layout.Graph.Edge Edge(zaldaNia.Layout.Graph.Edge edge) => edge;

      public zaldaNia.Layout.Graph.Node Source(zaldaNia.Layout.Graph.Edge edge) => edge.Source;

      public zaldaNia.Layout.Graph.Node Target(zaldaNia.Layout.Graph.Edge edge) => edge.Target;

      public IEnumerable<zaldaNia.Layout.Graph.NodeLabel> Labels(zaldaNia.Layout.Graph.Node node) => node.Labels;

      public IEnumerable<zaldaNia.Layout.Graph.EdgeLabel> Labels(zaldaNia.Layout.Graph.Edge edge) => edge.Labels;

      /// <summary>
      /// Not part of the implemented interface; it and ChildrenOf delegate grouping queries to the
      /// wrapped graph.
      /// </summary>
      public bool IsGroupNode(zaldaNia.Layout.Graph.Node node) => inner.IsGroupNode(node);

      public IEnumerable<zaldaNia.Layout.Graph.Node> ChildrenOf(zaldaNia.Layout.Graph.Node node) => inner.GetChildren(node);
    }
}
