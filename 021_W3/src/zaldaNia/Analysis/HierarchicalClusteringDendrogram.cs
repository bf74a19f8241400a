using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Analysis
{
  /// <summary>
  /// A dendrogram that contains the result of a hierarchical clustering.
  /// </summary>
  public sealed class HierarchicalClusteringDendrogram
  {
    private LayoutGraph myDendrogram;
    private IMapper<Node, int> myLevels;
    private Dictionary<int, Node> myLevelsInverse;
    private IMapper<Node, Node> myOriginalNodes;
    private IMapper<Node, double> myDissimilarityValues;
    private IMapper<Node, YList<Node>[]> myClusterNodes;

    /// <summary>
    /// Creates an empty clustering dendrogram.
    /// </summary>
    internal HierarchicalClusteringDendrogram()
    {
      myDendrogram = LayoutGraph.CreateStructureGraph();
      myLevels = new DictionaryMapper<Node, int>();
      myLevelsInverse = new Dictionary<int, Node>();
      myOriginalNodes = new DictionaryMapper<Node, Node>();
      myDissimilarityValues = new DictionaryMapper<Node, double>();
      myClusterNodes = new DictionaryMapper<Node, YList<Node>[]>();
    }

    private int myMaxLevel;
    private Node myRoot;
    
    /// <summary>
    /// The root node of this dendrogram.
    /// </summary>
    [NotNull]
    public Node Root
    {
      get { return myRoot; }
      private set { myRoot = value; }
    }

    /// <summary>
    /// Sets the root node of this dendrogram.
    /// </summary>
    internal void SetRoot(Node root)
    {
      Root = root;
    }

    [NotNull]
    public IEnumerable<Node> GetChildren([NotNull]Node parent)
    {
      // Children are the targets of outgoing edges, so edges must always point from a merge node
      // to the nodes it joins.
      return parent.OutEdges.Select(edge => edge.Target);      
    }

    /// <summary>
    /// Assigns the specified level to the node.
    /// </summary>
    internal void SetLevel(Node node, int level)
    {
      // The maximum only grows, so LevelCount stays at its highest value even if a node is later
      // removed or given a lower level.
      myMaxLevel = Math.Max(myMaxLevel, level);
      myLevels[node] = level;
      myLevelsInverse[level] = node;
    }

    /// <summary>
    /// Returns the node level of this node.
    /// </summary>
    public int GetLevel([NotNull] Node node)
    {
      return myLevels[node];
    }

    /// <summary>
    /// Returns the node that was last assigned to a specified level.
    /// </summary>
    [CanBeNull]
    public Node GetNodeAtLevel(int level)
    {
      // Valid levels run from zero to NodeCount minus one, so a dendrogram with n nodes accepts
      // levels 0 to n-1; anything outside that range throws before the dictionary lookup.
      if (level < 0 || level > NodeCount - 1)
      {
        throw new ArgumentException("Invalid level input");
      }
      // Each level keeps only the node most recently assigned to it by SetLevel, so reusing a
      // level replaces the earlier node here, while that node still reports the level through
      // GetLevel.
      return myLevelsInverse[level];
    }

    /// <summary>
    /// Assigns the original node to a node.
    /// </summary>
    internal void SetOriginalNode(Node node, Node original)
    {
      myOriginalNodes[node] = original;
    }

    /// <summary>
    /// Returns the original node of the specified node or null if it is a new node of the dendrogram.
    /// </summary>
    [CanBeNull]
    public Node GetOriginalNode([NotNull] Node node)
    {
      return myOriginalNodes[node];
    }

    /// <summary>
    /// Sets the dissimilarity value for a given node.
    /// </summary>
    internal void SetDissimilarityValue(Node node, double value)
    {
      myDissimilarityValues[node] = value;
    }

    /// <summary>
    /// Returns the dissimilarity value for a node.
    /// </summary>
    public double GetDissimilarityValue([NotNull] Node node)
    {
      return myDissimilarityValues[node];
    }

    /// <summary>
    /// Sets the two cluster nodes for a given node.
    /// </summary>
    internal void SetClusterNodes(Node node, YList<Node>[] clusterNodes)
    {
      myClusterNodes[node] = clusterNodes;
    }

    /// <summary>
    /// Returns the two cluster nodes for a node.
    /// </summary>
    [NotNull]
    public IEnumerable<Node>[] GetClusterNodes([NotNull] Node node)
    {
      // The stored array is handed out as is, so the caller sees the two groups recorded by
      // SetClusterNodes for this node.
      var result = myClusterNodes[node];
      return result;
    }

    /// <summary>
    /// A value indicating whether a node was part of the original input graph.
    /// <remarks>A call is equal <code>GetOriginalNode(node) != null;</code></remarks>
    /// </summary>
    public bool IsLeaf([NotNull] Node node)
    {
      // Leaves are exactly the nodes that were mapped to an input node, while merge nodes created
      // for the dendrogram have no original.
      return GetOriginalNode(node) != null;
    }

    /// <summary>
    /// The number of nodes in this dendrogram.
    /// </summary>
    public int NodeCount
    {
      get { return myDendrogram.Nodes.Count; }
    }

    /// <summary>
    /// The number of levels in this dendrogram.
    /// </summary>
    public int LevelCount
    {
      // Levels are counted from zero, so a highest level of 4 gives 5 levels; with no level set
      // this yields 1.
      get { return myMaxLevel + 1; }
    }
    
    internal Node GetLastNode()
    {
      // This depends on the graph keeping nodes in creation order, so it returns the node most
      // recently created that has not been removed.
      return myDendrogram.Nodes.Last;
    }

    internal void Remove(Node node)
    {
      myDendrogram.Remove(node);
    }

    /// <summary>
    /// Creates a new node.
    /// </summary>
    internal Node CreateNode()
    {
      return myDendrogram.CreateNode();
    }

    /// <summary>
    /// Creates a new edge.
    /// </summary>
    internal Edge CreateEdge(Node source, Node target)
    {
      // Both edge ends are appended after the existing edges, so children appear in GetChildren in
      // the order their edges were created.
      return myDendrogram.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
    }

    internal ILinkedItemEnumerable<Node> GetNodes()
    {
      return myDendrogram.Nodes;
    }

    internal Node[] GetRootNodes()
    {
      return myDendrogram.Nodes.Where(node => node.InDegree == 0).ToArray();
    }

    internal YList<Node>[] GetNodesPartition()
    {
      // Passing null applies no extra data to the partition, so it is computed from the graph
      // structure alone.
      return W3.GraphConnectivity.FindConnectedComponents(myDendrogram, null);
    }
  }

}
