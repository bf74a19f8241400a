/*
 * Splits a local root's children into two groups and places one group to the left and the other to
 * the right of the root. If no mapper is registered under PrimaryNodesDataKey, GetNodesLhs takes
 * the first half of the out edges, rounded down, and GetNodesRhs takes the rest. Otherwise the
 * boolean mapper decides which group each child joins. The nested processor is created per root.
 * Its PreProcess puts two wedge nodes, carrying the primary and secondary placers, between the
 * root and those groups, and its PostProcess moves the edges back and deletes the wedges, so the
 * two calls must come as a pair. PlaceSubtree stacks each group's subtree shape against the root's
 * rectangle, aligned at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>Implementation of SingleSplitSubtreePlacer that uses the default edge ordering to determine primary placer nodes.</summary>
  internal sealed class InternalSingleSplitSubtreePlacer : AbstractPlacer
  {
    /// <summary>
    /// Assigned to the left wedge in MyProcessor.PreProcess and exposed by the public facade; it
    /// may be null, in which case null is written into the placer mapper.
    /// </summary>
    internal readonly ISubtreePlacer primaryPlacer;
    internal readonly ISubtreePlacer secondaryPlacer;

    internal InternalSingleSplitSubtreePlacer( [CanBeNull] ISubtreePlacer primaryPlacer = null, [CanBeNull] ISubtreePlacer secondaryPlacer = null ) : base( null ){
      this.primaryPlacer = primaryPlacer;
      this.secondaryPlacer = secondaryPlacer;
    }

    [CanBeNull]
    public override ISubtreePlacerProcessor CreateProcessor( [NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot ){
      // A fresh processor per call, so the wedge nodes it creates are tied to this one root and
      // its PreProcess/PostProcess pair.
      return new MyProcessor( this, graph, currentRoot );
    }

    /// <summary>
    /// Intentionally empty: no connector direction is recorded for any child.
    /// </summary>
    public override void DetermineChildConnectors( [NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap ){}

    [NotNull]
    public override TreeLayout.SubtreeShape PlaceSubtree( [NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
                                                    [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph,
                                                    [NotNull] Node localRoot, ParentConnectorDirection dc ){
      // A leaf has nothing to split, so its own node shape is returned and none of the inherited
      // fields are touched.
      if( localRoot.OutDegree == 0 ){
        return nodeShapeProvider[localRoot];
      }

      // CalculateFullStacking and CreateRectangleHalf read these inherited fields, so they must be
      // set before the first of those calls; rsList is reset so halves from a previous placement
      // do not carry over.
      this.nodeShapeProvider = nodeShapeProvider;
      this.subtreeShapeProvider = subtreeShapeProvider;
      this.graph = graph;
      rsList = new List<StackingHalf>();

      // The root's own stacking rectangle is the anchor; its left edge, right edge and bottom fix
      // where both groups go.
      var rootHalf = CalculateFullStacking( localRoot );
      var rootRectangle = rootHalf.Rectangle;
      double rootRectangleX = rootRectangle.X;
      double rootRectangleMaxX = rootRectangle.MaxX;
      double rootRectangleMaxY = rootRectangle.MaxY;
      {
        var first = GetNodesLhs( localRoot, graph );
        var second = GetNodesRhs( localRoot, graph );
        for( var i = 0; i < first.Count; i++ ){
          var node = first[i];
          var writable = CreateRectangleHalf( node );
          var half = CalculateFullStacking( node );
          // Moves the child so its right edge meets the root's left edge, e.g. root X 100 and
          // child MaxX 40 give offset 60; the Y offset aligns the child's bottom with the root's
          // bottom.
          writable.SetOffsetX( rootRectangleX - half.MaxX );
          writable.SetOffsetY( rootRectangleMaxY - half.MaxY );
          rootHalf.Push( writable );
        }
        for( var i = 0; i < second.Count; i++ ){
          var node = second[i];
          var writable = CreateRectangleHalf( node );
          var half = CalculateFullStacking( node );
          // Moves the child so its left edge meets the root's right edge, e.g. root MaxX 130 and
          // child X 10 give offset 120, again bottom-aligned.
          writable.SetOffsetX( rootRectangleMaxX - half.X );
          writable.SetOffsetY( rootRectangleMaxY - half.MaxY );
          rootHalf.Push( writable );
        }
      }
      // All halves must be pushed before finalizing, since GetShape returns the finalized combined
      // shape.
      rootHalf.FinalizeHalf();
      return rootHalf.GetShape();
    }

    /// <returns>
    /// the children of a layer that should be placed by the secondary placer, in reverse order. In the absence of a data provider registered under
    /// the key <see cref="SingleSplitSubtreePlacer.PrimaryNodesDataKey"/>, this provider gives the last half of all children, rounded up.
    /// </returns>
    [NotNull]
    public YList<Node> GetNodesRhs( [NotNull] Node localRoot, [NotNull] LayoutGraph graph ){
      // Fallback case, e.g. OutDegree 5: the primary side gets 2, so this side gets the last 3
      // children, walked from the last edge backwards, giving child 5, 4, 3; with OutDegree 1 this
      // side gets the only child.
      var resList = new YList<Node>();
      var isPrimaryNodeMapper = graph.Context.GetItemData( SingleSplitSubtreePlacer.PrimaryNodesDataKey );
      if( isPrimaryNodeMapper == null ){
        var localListCount = localRoot.OutDegree / 2;
        var totalCount = localRoot.OutDegree - localListCount;

        var counter = 0;
        for( var e = localRoot.LastOutEdge; e != null && counter < totalCount; counter++, e = e.Previous ){
          resList.Add( e.Target );
        }
      } else {
        // With a mapper, every child whose value is false lands here; AddFirst while walking
        // forward also yields reverse edge order, matching the fallback.
        var cursor = localRoot.GetOutEdgeCursor( null );
        while( cursor.Ok ){
          var edge = cursor.Current;
          if( !isPrimaryNodeMapper[edge.Target] ){
            resList.AddFirst( edge.Target );
          }
          cursor.Next();
        }
      }

      return resList;
    }

    /// <returns>
    /// the children of a layer that should be placed by the primary placer. In the absence of a data provider registered under
    /// the key <see cref="SingleSplitSubtreePlacer.PrimaryNodesDataKey"/>, this provider gives the first half of all children, rounded down.
    /// </returns>
    [NotNull]
    public YList<Node> GetNodesLhs( [NotNull] Node localRoot, [NotNull] LayoutGraph graph ){
      var resList = new YList<Node>();
      var isPrimaryNodeMapper = graph.Context.GetItemData( SingleSplitSubtreePlacer.PrimaryNodesDataKey );
      if( isPrimaryNodeMapper == null ){
        // Integer division rounds down, so for OutDegree 5 this takes children 1 and 2 in edge
        // order, and together with GetNodesRhs every child is in exactly one list.
        var localListCount = localRoot.OutDegree / 2;

        var counter = 0;
        for( var e = localRoot.FirstOutEdge; e != null && counter < localListCount; counter++, e = e.Next ){
          resList.Add( e.Target );
        }
      } else {
        // Children whose mapper value is true are kept in forward edge order, the complement of
        // the ones GetNodesRhs collects.
        var cursor = localRoot.GetOutEdgeCursor( null );
        while( cursor.Ok ){
          var edge = cursor.Current;
          if( isPrimaryNodeMapper[edge.Target] ){
            resList.Add( edge.Target );
          }
          cursor.Next();
        }
      }

      return resList;
    }

    protected override ParentConnectorDirection GetParentConnectorForPrimary( Node n ){
      throw new System.InvalidOperationException( "Should not reach" );
    }

    protected override StackingHalf CreateRectangleHalf( Node node, ParentConnectorDirection nodeLocation ){
      throw new System.InvalidOperationException( "Should not reach" );
    }

    /// <summary>
    /// From-sketch edge ordering is not offered by this placer; callers get NotSupportedException.
    /// </summary>
    public override Comparison<Edge> CreateFromSketchComparison(){
      throw new System.NotSupportedException( "SingleSplitSubtreePlacer does not support from-sketch" );
    }

    /// <summary>
    /// Restructures the graph around one root for the duration of the layout: PreProcess assigns
    /// leftWedge and rightWedge, and PostProcess relies on them, so it must only run after
    /// PreProcess.
    /// </summary>
    private sealed class MyProcessor : ISubtreePlacerProcessor
    {
      private readonly LayoutGraph graph;
      private readonly Node currentRoot;

      private Node leftWedge;
      private Node rightWedge;

      private readonly InternalSingleSplitSubtreePlacer evaluatedInstance;

      internal MyProcessor( InternalSingleSplitSubtreePlacer instance, LayoutGraph graph, Node currentRoot ){
        evaluatedInstance = instance;
        this.graph = graph;
        this.currentRoot = currentRoot;
      }

      public void PreProcess( IMapper<Node, ISubtreePlacer> subtreePlacerMapper, IMapper<Node, ITreeLayoutPortAssigner> treeLayoutPortAssignerMapper,
                              IMapper<Node, Comparison<Edge>> edgeComparatorMapper ){
        var currentRootLayout = currentRoot.Layout;

        // The wedge copies the root's size and location and inherits its port assigner and edge
        // comparison, so only the placer differs from the root's settings.
        leftWedge = graph.CreateNode();
        var leftWedgeLayout = leftWedge.Layout;
        leftWedgeLayout.SetSize( currentRootLayout.Width, currentRootLayout.Height );
        leftWedgeLayout.SetLocation( currentRootLayout.X, currentRootLayout.Y );
        subtreePlacerMapper[leftWedge] = evaluatedInstance.primaryPlacer;
        treeLayoutPortAssignerMapper[leftWedge] = treeLayoutPortAssignerMapper[currentRoot];
        edgeComparatorMapper[leftWedge] = edgeComparatorMapper[currentRoot];

        rightWedge = graph.CreateNode();
        var rightWedgeLayout = rightWedge.Layout;
        rightWedgeLayout.SetSize( currentRootLayout.Width, currentRootLayout.Height );
        rightWedgeLayout.SetLocation( currentRootLayout.X, currentRootLayout.Y );
        subtreePlacerMapper[rightWedge] = evaluatedInstance.secondaryPlacer;
        treeLayoutPortAssignerMapper[rightWedge] = treeLayoutPortAssignerMapper[currentRoot];
        edgeComparatorMapper[rightWedge] = edgeComparatorMapper[currentRoot];

        // Both groups are computed before any edge is moved, because both methods read the root's
        // current out edges.
        var fastLhs = evaluatedInstance.GetNodesLhs( currentRoot, graph );
        var fastRhs = evaluatedInstance.GetNodesRhs( currentRoot, graph );

        foreach( var node in fastLhs ){
          // ChangeEdge keeps the child as target and makes the wedge the source, so the child's
          // subtree now hangs below the wedge.
          var edge = currentRoot.GetEdgeTo( node );

          graph.ChangeEdge( edge, leftWedge, edge.Target );
        }
        foreach( var node in fastRhs ){
          var edge = currentRoot.GetEdgeTo( node );

          graph.ChangeEdge( edge, rightWedge, edge.Target );
        }

        // The root-to-wedge edges are created last, after all child edges have left the root, so
        // the root ends with just these two out edges.
        graph.CreateEdge( currentRoot, leftWedge );
        graph.CreateEdge( currentRoot, rightWedge );
      }

      public void PostProcess(){
        {
          var edge = leftWedge.FirstOutEdge;
          while( edge != null ){
            // Next is saved before ChangeEdge moves the edge back to the root, so the walk
            // continues along the wedge's remaining edges.
            var nextEdge = edge.Next;

            graph.ChangeEdge( edge, currentRoot, edge.Target );

            edge = nextEdge;
          }
        }
        // The wedge is removed only after every child edge is back on the root, so no child is
        // left detached.
        graph.Remove( leftWedge );
        {
          var edge = rightWedge.FirstOutEdge;
          while( edge != null ){
            var nextEdge = edge.Next;

            graph.ChangeEdge( edge, currentRoot, edge.Target );

            edge = nextEdge;
          }
        }
        graph.Remove( rightWedge );
      }
    }
  }
}
