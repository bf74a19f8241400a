/*
 * Holds the shared lookup state for one layout graph: node-key tables, an index of edges by
 * endpoints, node and edge data mappers, the layout grid and elevation tables. The constructor
 * creates most of the maps empty and records the instance in Current, so other code can reach the
 * most recently built helper. The node-key table must be filled before BuildLookups runs, because
 * BuildLookups derives the pair, triple and reverse lookups from it. BuildLookups also creates a
 * fresh edge index, so edges should be registered with IndexEdge after it. Every getter returns
 * the live object, and every setter replaces the reference, so callers share and mutate one state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using QueryKey = (System.Guid oid, string name, System.Guid cross);

namespace CircuitTools.Graphing
{
    /// <summary>
    /// Several members start out null: the cell mapper, the grid, the guid set and the two list
    /// properties, which only a setter fills, and the lookups, which only BuildLookups fills.
    /// </summary>
    public class GraphDataProviderHelper
    {
        // Store the last created instance
        internal static GraphDataProviderHelper? Current;

        /// <summary>
        /// Dictionary of query results, keyed by cross_guid.
        /// </summary>
        private Dictionary<Guid, List<RoutingContext>> Query_Xref;

        /// <summary>
        /// Readonly and created at declaration, so the PairsByGuid2 property always exposes this
        /// same dictionary.
        /// </summary>
        private readonly Dictionary<Guid, (RoutingContext Item1, RoutingContext Item2)> QresultValues = new Dictionary<Guid, (RoutingContext Item1, RoutingContext Item2)>();

        /// <summary>
        /// List of abandoned values 
        /// </summary>
        private List<string> TotalAbandon;

        /// <summary>
        /// Mapper of identity from last Yfile Graph
        /// </summary>
        private IMapper<Node, object> NodeId;

        /// <summary>
        /// Graph Cell Grid Node Coordinate 
        /// </summary>
        private IMapper<Node, LayoutGrid.CellDescriptor> NodeDescriptor;

        /// <summary>
        /// Graphing layout of yfile
        /// </summary>
        private LayoutGrid grid;

        /// <summary>
        /// Dictionary of nodes keyed by up-cross and down-cross keys 
        /// </summary>
        private Dictionary<NodeKey, Node> NodeKeyValue;

        /// <summary>
        /// Dictionary of nodes keyed by Guid and connection name
        /// </summary>
        internal Dictionary<QueryKey, Node> NodesByTripleKey2 { get; private set; }

        /// <summary>
        /// Dictionary of nodes keyed by just name 
        /// </summary>
        internal Dictionary<(Guid, string), Node> NodesByPairKey2 { get; private set; }

        /// <summary>
        /// Dictionary of Node to possible multi-value pair of key (Up-stream and Down-stream key)
        /// </summary>
        private Dictionary<Node, List<NodeKey>> NodeKeyValueMap;

        /// <summary>
        /// Dictionary of Edge of two nodes, both assues for storing edges
        /// </summary>
        internal Dictionary<(Node, Node), List<Edge>> EdgesByEndpoints2 { get; private set; }

        /// <summary>
        /// used to find existing node based on name
        /// </summary>
        private Dictionary<string, int> NodePosition;

        /// <summary>
        /// Read and replaced through GetEdgeDataPrimary and SetEdgeDataPrimary, and it yields null
        /// for unmapped edges.
        /// </summary>
        private IMapper<Edge, object> EdgeToCrossMap;

        private IMapper<Edge, object> EdgeToSourceLabelMap;

        private IMapper<Edge, object> EdgeToTargetLabelMap;

        private IMapper<Edge, object> EdgeToCommentMap;

        /// <summary>
        /// Read and replaced through GetEdgeWeights and SetEdgeWeights, and unmapped edges read as
        /// 0.0.
        /// </summary>
        private DictionaryMapper<Edge, double> EdgeArrowHeadMap;

        /// <summary>
        /// Node Label to store label base on category
        /// </summary>
        private IMapper<Node, object> NodeLabelMap;
        /// <summary>
        /// Read and replaced through GetNodeDataSecondary and SetNodeDataSecondary, and it yields
        /// null for unmapped nodes.
        /// </summary>
        private IMapper<Node, object> NodeElevationMap;

        /// <summary>
        /// Keyed by decimal, so a lookup matches only an exactly equal elevation value.
        /// </summary>
        public Dictionary<decimal, bool> ShowElevationLine;
        public Dictionary<decimal, string> ElevationLabel;

        /// <summary>
        /// Graph node elevation recordsss
        /// </summary>
        internal List<(double elevation, string name, double sumCount)> MeasuredLabels { get; set; }

        /// <summary>
        /// External licensed equipments node placed above collection node
        /// </summary>
        internal List<(string name, string extern_name)> LabelPairs { get; set; }

        /// <summary>
        /// Not created by the constructor, so GetGuidSet returns null until SetGuidSet has been
        /// called.
        /// </summary>
        private HashSet<Guid> IgonoredGuid;

        internal Dictionary<Guid, (RoutingContext Item1, RoutingContext Item2)> PairsByGuid2
        {
            get
            {
                return QresultValues;
            }
        }

        /// <summary>
        /// The graph parameter is not read here. Creating a new helper makes Current point to it.
        /// </summary>
        public GraphDataProviderHelper(ref LayoutGraph graph)
        {
            // clear previews record of what left before rendering the graph
            TotalAbandon = new List<string>();
            NodeId = new DictionaryMapper<Node, object>(defaultValue: null);
            ShowElevationLine = new Dictionary<decimal, bool>();
            ElevationLabel = new Dictionary<decimal, string>();
            // Q Avaliable queries
            Query_Xref = new Dictionary<Guid, List<RoutingContext>>();
            // Graph Node Key Value
            NodeKeyValue = new Dictionary<NodeKey, Node>();

            // Edge To Cross ID
            EdgeToCrossMap = new DictionaryMapper<Edge, object>(defaultValue: null);
            NodePosition = new Dictionary<string, int>();
            EdgeToSourceLabelMap = new DictionaryMapper<Edge, object>(defaultValue: null);
            EdgeToTargetLabelMap = new DictionaryMapper<Edge, object>(defaultValue: null);
            NodeLabelMap = new DictionaryMapper<Node, object>(defaultValue: null);
            NodeElevationMap = new DictionaryMapper<Node, object>(defaultValue: null);
            EdgeToCommentMap = new DictionaryMapper<Edge, object>(defaultValue: null);
            EdgeArrowHeadMap = new DictionaryMapper<Edge, double>(0.0);

            // Each new instance replaces the previous one in Current.
            Current = this;
        }

        /// <summary>
        /// Each call rebuilds all four lookups from scratch from NodeKeyValue. Any edges indexed
        /// earlier are therefore dropped and must be indexed again.
        /// </summary>
        internal void BuildLookups()
        {
            NodesByPairKey2 = new Dictionary<(Guid, string), Node>();
            NodesByTripleKey2 = new Dictionary<QueryKey, Node>();
            NodeKeyValueMap = new Dictionary<Node, List<NodeKey>>();
            EdgesByEndpoints2 = new Dictionary<(Node, Node), List<Edge>>();
            foreach (var kv in NodeKeyValue)
            {
                var q = kv.Key.Key();
                // Entries whose key is null are skipped entirely, so they appear in none of the
                // lookups, including the reverse map.
                if (q.IsNull())
                {
                    continue;
                }

                // The triple key combines the connection guid, the connection name and the xref
                // guid. TryAdd keeps the first node for a key and silently ignores later
                // duplicates.
                var queryKey = (q.ConnForm_guid(), q.ConnForm_name(), q.xref_guid());
                // Still works over here as this key is according to the connection Form. 
                NodesByTripleKey2.TryAdd(queryKey, kv.Value);

                // The pair key drops the xref guid, so two entries that differ only in their xref
                // collapse to whichever node came first.
                var key = (q.ConnForm_guid(), q.ConnForm_name());
                NodesByPairKey2.TryAdd(key, kv.Value);

                // The reverse map keeps every key of a node, including keys whose TryAdd above
                // lost to an earlier node.
                if (!NodeKeyValueMap.TryGetValue(kv.Value, out var list))
                {
                    list = new List<NodeKey>();
                    NodeKeyValueMap[kv.Value] = list;
                }

                list.Add(kv.Key);
            }
        }


        /// <summary>
        /// Registers an edge in the internal Source-Target key valuepair dictionary.
        /// </summary>
        /// <param name="edge">The edge to register.</param>
        internal void IndexEdge(Edge edge)
        {
            // Before BuildLookups has run, edges are not recorded at all.
            if (EdgesByEndpoints2 == null)
            {
                return;
            }

            // The key is directional, so an edge A→B is stored under (A, B) only. Indexing the
            // same edge twice stores it twice.
            var valuepair = (edge.Source, edge.Target);
            if (!EdgesByEndpoints2.TryGetValue(valuepair, out var EdgeKeyValuePair))
            {
                EdgeKeyValuePair = new List<Edge>();
                EdgesByEndpoints2[valuepair] = EdgeKeyValuePair;
            }
            EdgeKeyValuePair.Add(edge);
        }

        /// <summary>
        /// Both orientations are searched, so an edge is still found after it has been reversed
        /// since indexing. Emptied lists stay in the dictionary.
        /// </summary>
        internal void UnindexEdge(Edge edge)
        {
            if (EdgesByEndpoints2 == null)
            {
                return;
            }

            var valuepair = (edge.Source, edge.Target);
            if (EdgesByEndpoints2.TryGetValue(valuepair, out var EdgeKeyValuePair))
            {
                EdgeKeyValuePair.Remove(edge);
            }
            var rvaluepair = (edge.Target, edge.Source);
            if (EdgesByEndpoints2.TryGetValue(rvaluepair, out var rEdgeKeyValuePair))
            {
                rEdgeKeyValuePair.Remove(edge);
            }
        }

        /// <summary>
        /// Returns a new list that the caller may change. It is empty when nothing matches or when
        /// BuildLookups has not run.
        /// </summary>
        internal List<Edge> FindEdgesBetween(Node source, Node target)
        {
            var result = new List<Edge>();
            if (EdgesByEndpoints2 == null)
            {
                return result;
            }

            // Example: with e1 from A to B and e2 from B to A, FindEdgesBetween(A, B) returns e1
            // followed by e2.
            if (EdgesByEndpoints2.TryGetValue((source, target), out var forwardEdges))
            {
                result.AddRange(forwardEdges);
            }
            if (EdgesByEndpoints2.TryGetValue((target, source), out var reversedEdges))
            {
                result.AddRange(reversedEdges);
            }
            return result;
        }

        /// <summary>
        /// Returns the live dictionary, so changes made by the caller affect this helper.
        /// </summary>
        internal Dictionary<Guid, List<RoutingContext>> GetRecordsByGuid()
        {
            return Query_Xref;
        }

        internal void SetRecordsByGuid(Dictionary<Guid, List<RoutingContext>> value)
        {
            Query_Xref = value;
        }

        internal List<string> GetNames()
        {
            return TotalAbandon;
        }

        internal void SetNames(List<string> value)
        {
            TotalAbandon = value;
        }

        internal IMapper<Node, object> GetNodeTags()
        {
            return NodeId;
        }

        internal void SetNodeTags(IMapper<Node, object> value)
        {
            NodeId = value;
        }

        internal IMapper<Node, LayoutGrid.CellDescriptor> GetNodeCells()
        {
            return NodeDescriptor;
        }

        internal void SetNodeCells(IMapper<Node, LayoutGrid.CellDescriptor> value)
        {
            NodeDescriptor = value;
        }

        internal LayoutGrid GetLayoutGrid()
        {
            return grid;
        }

        internal void SetLayoutGrid(LayoutGrid value)
        {
            grid = value;
        }

        /// <summary>
        /// This is the source table for BuildLookups, and changes to it are not seen by the lookups
        /// until BuildLookups runs again.
        /// </summary>
        internal Dictionary<NodeKey, Node> GetNodesByKey()
        {
            return NodeKeyValue;
        }

        /// <summary>
        /// Replacing the table leaves the existing lookups based on the old one until BuildLookups
        /// runs again.
        /// </summary>
        internal void SetNodesByKey(Dictionary<NodeKey, Node> value)
        {
            NodeKeyValue = value;
        }

        /// <summary>
        /// Holds null until BuildLookups has run.
        /// </summary>
        internal Dictionary<Node, List<NodeKey>> GetKeysByNode()
        {
            return NodeKeyValueMap;
        }

        /// <summary>
        /// Private, so outside code can replace this map only through BuildLookups.
        /// </summary>
        private void SetKeysByNode(Dictionary<Node, List<NodeKey>> value)
        {
            NodeKeyValueMap = value;
        }

        internal Dictionary<string, int> GetIndexByName()
        {
            return NodePosition;
        }

        /// <summary>
        /// Replaces the name-to-index map with the caller's object, which is then shared, not
        /// copied.
        /// </summary>
        internal void SetIndexByName(Dictionary<string, int> value)
        {
            NodePosition = value;
        }

        /// <summary>
        /// Returns the map held in EdgeToCrossMap.
        /// </summary>
        internal IMapper<Edge, object> GetEdgeDataPrimary()
        {
            return EdgeToCrossMap;
        }

        internal void SetEdgeDataPrimary(IMapper<Edge, object> value)
        {
            EdgeToCrossMap = value;
        }

        /// <summary>
        /// Returns the map held in EdgeToSourceLabelMap.
        /// </summary>
        internal IMapper<Edge, object> GetEdgeDataSecondary()
        {
            return EdgeToSourceLabelMap;
        }

        internal void SetEdgeDataSecondary(IMapper<Edge, object> value)
        {
            EdgeToSourceLabelMap = value;
        }

        /// <summary>
        /// Returns the map held in EdgeToTargetLabelMap.
        /// </summary>
        internal IMapper<Edge, object> GetEdgeDataTertiary()
        {
            return EdgeToTargetLabelMap;
        }

        internal void SetEdgeDataTertiary(IMapper<Edge, object> value)
        {
            EdgeToTargetLabelMap = value;
        }

        /// <summary>
        /// Returns the map held in EdgeToCommentMap.
        /// </summary>
        internal IMapper<Edge, object> GetEdgeDataQuaternary()
        {
            return EdgeToCommentMap;
        }

        internal void SetEdgeDataQuaternary(IMapper<Edge, object> value)
        {
            EdgeToCommentMap = value;
        }

        /// <summary>
        /// Returns EdgeArrowHeadMap, whose default value is 0.0.
        /// </summary>
        internal DictionaryMapper<Edge, double> GetEdgeWeights()
        {
            return EdgeArrowHeadMap;
        }

        internal void SetEdgeWeights(DictionaryMapper<Edge, double> value)
        {
            EdgeArrowHeadMap = value;
        }

        /// <summary>
        /// Returns the map held in NodeLabelMap, which yields null for unmapped nodes.
        /// </summary>
        internal IMapper<Node, object> GetNodeDataPrimary()
        {
            return NodeLabelMap;
        }

        internal void SetNodeDataPrimary(IMapper<Node, object> value)
        {
            NodeLabelMap = value;
        }

        internal IMapper<Node, object> GetNodeDataSecondary()
        {
            return NodeElevationMap;
        }

        internal void SetNodeDataSecondary(IMapper<Node, object> value)
        {
            NodeElevationMap = value;
        }

        /// <summary>
        /// Returns null until SetGuidSet has been called.
        /// </summary>
        internal HashSet<Guid> GetGuidSet()
        {
            return IgonoredGuid;
        }

        internal void SetGuidSet(HashSet<Guid> value)
        {
            IgonoredGuid = value;
        }
    }
}
