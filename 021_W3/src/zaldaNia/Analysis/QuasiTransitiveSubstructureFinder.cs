/*
 * Finds groups of nodes that hang together as paths of leaves ending at a shared node, for use as
 * layout substructures. FindSubstructures records every node's degree, hides self-loops and then
 * handles each component in turn. For each one it splits off zero-weight edges. If no degree
 * changed and HasTree holds, it reports the current graph whole. Otherwise it attaches every
 * changed-degree node to a temporary node pair and runs the weight-dependent search. Zero weights,
 * or neither kind of weight, lead to connected components; only nonzero weights lead to the two
 * leaf-peeling passes of FindGeneralQuasiTransitives. Temporary nodes, split edges, hidden edges
 * and data maps are undone before returning.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Algorithms;
namespace zaldaNia.Analysis
{
  
  internal class QuasiTransitiveSubstructureFinder : SubstructureFinder
  {
    /// <summary>
    /// Smallest reported group size, counting the node the paths end at; it also gates the early
    /// exit in FindSubstructures. Default 3.
    /// </summary>
    public int MinQuasiTransitiveSize
    {
      get;
      
      set;
      
    } = 3;
    
    internal override IList<Substructure> FindSubstructures( LayoutGraph graph )
    {
      List<Substructure> result = new List<Substructure>();
      
      // A connected group of n nodes needs at least n-1 edges, so with the default of 3 a graph
      // with fewer than 3 nodes or 2 edges returns an empty list.
      if ( graph.Nodes.Count < MinQuasiTransitiveSize || graph.Edges.Count < MinQuasiTransitiveSize - 1 )
      {
        return result;
      }

      // Degrees are recorded before self-loops are hidden or edges split, so a later mismatch
      // shows a node whose live degree has changed.
      IMapper<Node, int> degree = graph.CreateNodeDataMap<int>( );
      InitDegrees( graph, degree );
      
      LayoutGraphHider hider = new LayoutGraphHider( graph );
      // Self-loops stay hidden for every component and come back only through UnhideAll after the
      // loop.
      HideSelfLoops( graph, hider );
      
      IMapper<Edge, double?> weights = graph.Context.GetItemData<double?>( ItemDataMaps.WEIGHT_DATA );

      IList<object> components = FindComponents( graph );

      MultipleChangeSetHelper<object> changeSetHelper = null;
      // With a single component no helper is made, and the loop runs once on the whole graph.
      if ( components.Count > 1 )
      {
        IMapper<Node, object> componentDp = graph.Context.GetItemData<object>( ItemDataMaps.COMPONENT_ID );
        changeSetHelper = new MultipleChangeSetHelper<object>(graph, componentDp);
      }
      foreach ( object componentID in components )
      {
        if ( changeSetHelper != null )
        {
          changeSetHelper.CheckNextChangeSet(componentID);
        }
        YList<Edge> splitEdges = new YList<Edge>( );
        // Index 0 tells whether zero-weight edges exist and index 1 whether nonzero ones do; the
        // split edges are kept in splitEdges so this iteration can restore them.
        bool[] zeroWeightsResult = SplitZeroWeightEdges( graph, weights, splitEdges );
        bool hasZeroWeights = zeroWeightsResult[0];
        bool hasNonZeroWeights = zeroWeightsResult[1];
        // The graph is reported whole only if no degree changed and HasTree holds; HasTree is
        // false when only nonzero weights exist.
        if ( IsDegreeEqual( graph.Nodes, degree ) && HasTree( graph, zeroWeightsResult ) )
        {
          if ( graph.Nodes.Count >= MinQuasiTransitiveSize )
          {
            result.Add( new Substructure( graph.Nodes.ToYList( ) ) );
          }
        }
        else
        {
          YList<Node> newNodes = new YList<Node>( );
          Node a = null, b = null;
            
          foreach ( Node node in graph.Nodes.ToYList( ) )
          {
            // Example: a node recorded with degree 3 that now has degree 2 is joined to both a and
            // b, reaching degree 4 in a triangle with them, so no such node can start a path as a
            // degree-1 leaf; one a-b pair serves all of them in this component.
            if ( node.Degree != degree[node] )
            {
              if ( a == null )
              {
                a = graph.CreateNode( );
                newNodes.Add( a );
                b = graph.CreateNode( );
                newNodes.Add( b );
                graph.CreateEdge( a, b );
              }

              graph.CreateEdge( node, a );
              graph.CreateEdge( node, b );
            }
          }
          result.AddRange( FindQuasiTransitivesInternal( graph, weights, hasZeroWeights, hasNonZeroWeights, MinQuasiTransitiveSize ) );
          // The helper nodes are removed before the split edges are restored.
          foreach ( Node node in newNodes )
          {
            graph.Remove( node );
          }
        }
        //put the removed edges back
        RestoreSplitEdges( graph, splitEdges );
      }
      
      if ( changeSetHelper != null )
      {
        changeSetHelper.Finish();
      }

      hider.UnhideAll( );
      graph.DisposeDataMap( degree );
      return result;
    }

    /// <summary>
    /// Stops at the first mismatch; an empty node set yields true.
    /// </summary>
    static bool IsDegreeEqual( ILinkedItemEnumerable<Node> nodes, IMapper<Node, int> degree )
    {
      foreach ( Node v in nodes )
      {
        if ( degree[v] != v.Degree )
        {
          return false;
        }
      }
      return true;
    }
    
    /// <summary>
    /// Zero weights present: check with false; neither kind present: check with true; only nonzero
    /// weights: false without any check.
    /// </summary>
    static bool HasTree( LayoutGraph graph, bool[] zeroWeightsResult )
    {
      bool hasZeroWeights = zeroWeightsResult[0];
      bool hasNonZeroWeights = zeroWeightsResult[1];
      bool hasTree = false;
      if ( hasZeroWeights )
      {
        hasTree = SubstructureAlgorithms.HasTree( graph, false );
      }
      else if ( !hasNonZeroWeights )
      {
        hasTree = SubstructureAlgorithms.HasTree( graph, true );
      }
      return hasTree;
    }
    
    static IList<Substructure> FindQuasiTransitivesInternal(LayoutGraph graph, IMapper<Edge, double?> weights, bool hasZeroWeights, bool hasNonZeroWeights, int minQuasiTransitiveSize)
    {
      List<Substructure> result = new List<Substructure>();

      // findAll holds when the split saw neither zero- nor nonzero-weight edges; components are
      // then computed with true, and with false when zero weights exist, each one of at least the
      // minimum size becoming a group.
      bool findAll = !hasZeroWeights && !hasNonZeroWeights;
      if ( hasZeroWeights || findAll )
      {
        foreach ( YList<Node> component in SubstructureAlgorithms.GetConnectedComponents(graph, !hasZeroWeights) )
        {
          if ( component.Count >= minQuasiTransitiveSize )
          {
            result.Add( new Substructure( component ) );
          }
        }
      }
      else
      {
        result.AddRange( FindGeneralQuasiTransitives( graph, weights, minQuasiTransitiveSize ) );
      }
      return result;
    }

    static bool IsOuterEdge(Edge e, IMapper<Edge, double?> weights)
    {
      var edgeWeight = weights[e];
      // A null weight yields 0, so an edge without a weight counts as outer.
      return edgeWeight.GetValueOrDefault( ) == 0;
    }

    /**
    * Returns the quasi-transitive substructures of a general graph by repeatedly
    * removing leaves, first along inner edges and then along outer edges.
    * @param graph the graph to look for substructures.
    * @return a List of the found substructures.
    */
    static IList<Substructure> FindGeneralQuasiTransitives( LayoutGraph graph, IMapper<Edge, double?> weights, int minQuasiTransitiveSize )
    {
      List<Substructure> result = new List<Substructure>();

      // these two arrays store the nodes that form the paths.
      // The visited ring part stores the nodes collected along inner edges.
      YList<Node>[] pathsVisitedRing = new YList<Node>[graph.Nodes.Count];
      // The unvisited ring part stores the nodes collected along outer edges.
      YList<Node>[] pathsUnvisitedRing = new YList<Node>[graph.Nodes.Count];
      
      // Count, per node, how many child paths were merged into it in each pass; like the path
      // arrays they are indexed by Node.Index, which must stay below the node count.
      int[] visitedDegree = new int[graph.Nodes.Count];
      int[] unvisitedDegree = new int[graph.Nodes.Count];

      // initialize the queue of forest leaves
      YList<Node> visitedQueue = new YList<Node>( );
      YList<Node> unvisitedQueue = new YList<Node>( );
      // finished keeps a node from entering the outer queue twice; oppositeVisited holds the outer
      // edge each queued node follows to its parent.
      HashSet<Node> finished = new HashSet<Node>();
      IMapper<Node, Edge> oppositeVisited = graph.CreateNodeDataMap<Edge>( );
      HashSet<Node> reported;
      
      foreach ( Node node in graph.Nodes )
      {
        if ( node.Degree == 1 )
        {
          // A start leaf's only edge must be inner and point at the leaf, so FirstInEdge below is
          // that edge and its source is the parent.
          var edge = node.FirstEdge;
          // find forest leaves
          if ( !IsOuterEdge( edge, weights ) && edge.Target == node )
          {
            visitedQueue.Add( node);
            pathsVisitedRing[node.Index] = new YList<Node>();
          }
        }
      }

      // go around until we have reached all nodes or there are no
      // forest-leaves anymore
      while ( visitedQueue.Count != 0 )
      {
        // A popped leaf hands itself and its own path to its parent. Example: a parent of degree 3
        // that has taken two leaves has visitedDegree 2 = 3-1, and if its one remaining edge is a
        // single inner in-edge it is queued as a leaf too.
        Node node = visitedQueue.Pop( );
        
        Node oppositeNode = node.FirstInEdge.Source;
        int oppNodeIndex = oppositeNode.Index;
        if ( pathsVisitedRing[oppNodeIndex] == null )
        {
          pathsVisitedRing[oppNodeIndex] = new YList<Node>();
        }
        YList<Node> list = pathsVisitedRing[oppNodeIndex];
        list.Add( node );
        list.Splice( pathsVisitedRing[node.Index] );
        visitedDegree[oppNodeIndex]++;
        // check if there is only one edge left
        if ( visitedDegree[oppNodeIndex] == oppositeNode.Degree - 1 && oppositeNode.InDegree == 1 &&
             !IsOuterEdge( oppositeNode.FirstInEdge, weights ) )
        {
          visitedQueue.AddLast( oppositeNode );
        }
      }
      reported = new HashSet<Node>();
      // check for blob-cycles
      foreach ( Node node in graph.Nodes )
      {
        int index = node.Index;
        YList<Node> list = pathsVisitedRing[index];
        if ( list != null )
        {
          // Leaves have empty lists and count as size 1; any node with a list, itself prepended,
          // is reported once list size plus one reaches the minimum.
          if ( list.Count + 1 >= minQuasiTransitiveSize && !reported.Contains( node))
          {
            // blob cycle
            reported.Add( node);
            list.AddFirst( node );
            result.Add( new Substructure( list ) );
          }
        }
        else if ( node.Degree == 1 )
        {
          var edge = node.FirstEdge;
          //search remaining leaves connected to an outer edge
          if ( IsOuterEdge( edge, weights ) )
          {
            // An outer-edge leaf starts the second pass only if its neighbour gathered no path in
            // the inner pass.
            Node opp = edge.Opposite(node);
            if ( pathsVisitedRing[opp.Index] == null )
            {
              unvisitedQueue.Add( node );
              pathsUnvisitedRing[node.Index] = new YList<Node>();
              //avoid double adding edges reaching the same node
              finished.Add( node);
              oppositeVisited[node] = edge;
            }
          }
        }
      }
      // go around again to recognize rings formed by unvisited forests
      while ( unvisitedQueue.Count != 0 )
      {
        Node node = unvisitedQueue.Pop( );
        Node oppositeNode = oppositeVisited[node].Opposite(node);
        int opoNodeIndex = oppositeNode.Index;
        if ( pathsUnvisitedRing[opoNodeIndex] == null )
        {
          pathsUnvisitedRing[opoNodeIndex] = new YList<Node>();
        }
        YList<Node> list = pathsUnvisitedRing[opoNodeIndex];
        list.Add( node );
        list.Splice( pathsUnvisitedRing[node.Index] );
        unvisitedDegree[opoNodeIndex]++;   
        //check if there is only one edge left
        if (unvisitedDegree[opoNodeIndex] == oppositeNode.Degree - 1)
        {
          bool noOutEdge = false;
          foreach (Edge edge in oppositeNode.Edges)
          {
            Node opp = edge.Opposite(oppositeNode);
            //avoid returning nodes, avoid adding nodes more than once,
            //avoid returning nodes reached by the left-right scan
            if ( !finished.Contains( opp ) && pathsVisitedRing[opp.Index] == null && IsOuterEdge( edge, weights ) )
            {
              noOutEdge = true;
              oppositeVisited[oppositeNode] = edge;
            }
          }
          if (noOutEdge) 
          {
            unvisitedQueue.AddLast( oppositeNode );
            finished.Add( oppositeNode );
          }
        }
      }
      // check for blob-cycles based on forests
      foreach ( Node node in graph.Nodes )
      {
        int index = node.Index;
        YList<Node> ilist = pathsUnvisitedRing[index];
        // Shares reported with the inner check, so a node reported there is not reported again.
        if ( ilist != null && ilist.Count + 1 >= minQuasiTransitiveSize && 
          !reported.Contains( node))
        {
          // found unvisited forest in blob-cycle
          reported.Add( node);
          ilist.AddFirst( node );
          result.Add( new Substructure( ilist ) );
        }
      }
      graph.DisposeDataMap( oppositeVisited );
      return result;
    }

  }     
}
