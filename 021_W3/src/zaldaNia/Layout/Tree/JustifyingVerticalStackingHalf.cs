/*
 * Searches for ways to wrap a local root's children into rows and records each feasible size in
 * the profile tables. CreateWedge sorts the children by descending priority and caches their
 * profiles. It then tries each integer wedge width from root width plus first child width up to
 * the summed subtree width, with a 100 ms deadline for graphs of more than 4000 nodes without
 * local balancing and 10 s otherwise. For each width, CheckWidthAndUpdateBounds packs the children
 * greedily under each height bound and hands accepted results to StoreSolution. StoreSolution
 * lowers the lhs/rhs bounds and stores row data in the context, which ArrangeNode later reads
 * back.
 */
using System;
using System.Linq;
using Debug = System.Diagnostics.Debug;
using Math = System.Math;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using CursorHelper = zaldaNia.Utils.LinkedItemEnumerableExtensions;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// A variant of vertical stacking that arranges the children of the local root in rows.
  /// </summary>
  /// <remarks>
  /// All wedge widths between the minimal width and the width of the whole subtree are tried, within a time limit.
  /// </remarks>
  internal class JustifyingVerticalStackingHalf : VerticalStackingHalf
  {
    /// <summary>
    /// Static, so they are shared by every instance and set again by InitFields on each
    /// CreateWedge; they bound the accepted totals and the index ranges walked in StoreSolution.
    /// </summary>
    private static int maxWidth;
    private static int maxHeight;

    private SizeD localRootSize;
    private Node localRoot;
    private ProfileTable[] rectangleHalves;
    private StackingContext context;
    /// <summary>
    /// Lets StoreSolution fill its row map lazily at most once per call; CheckWidthAndUpdateBounds
    /// resets it after each stored solution so the next one writes its own map.
    /// </summary>
    private bool mapWritten;

    public override void CreateWedge( Node localRoot, ProfileTable lhs, ProfileTable rhs, ProfileTable[] halves, StackingContext context ){
      this.context = context;
      this.localRoot = localRoot;
      InitFields( lhs, rhs );

      // The arguments are swapped (o2 before o1), so children end up in descending priority order,
      // and Successors is read afterwards in that order.
      SortChildren( context, localRoot, delegate( Edge o1, Edge o2 ) { return W3.IEnumerableExtensions.Compare( context.GetPriority( o2.Target ), context.GetPriority( o1.Target ) ); } );

      // Index i here matches rectangleHalves[i], which CopyHalvesToArray fills from the same
      // array.
      Node[] orderedChildren = CursorHelper.ToArray( localRoot.Successors );
      CopyHalvesToArray( orderedChildren, rectangleHalves );
      // Used as the lowest height bound tried: the tallest child profile entry at its last index
      // plus root height, never below root height.
      int bottomMargin = GetMaxLowerHalfHeight( orderedChildren );
      // Sums every node in the subtree as if laid out in one line, e.g. root 30x20 with leaves
      // 40x10 and 50x10 gives 120x40, which caps the widths tried.
      SizeD subtreeSize = ComputeSubtreeSize( localRoot );
      int currentWedgeWidth = (int) subtreeSize.Width;
      // Requires at least one child, since the first child's width sets the narrowest wedge tried.
      SizeD firstChildSize = context.GetSize( orderedChildren[0] );
      int minWidth = (int) ( localRootSize.Width + firstChildSize.Width );
      int height = (int) subtreeSize.Height;
      DateTime endTime;
      if( context.GetGraph().Nodes.Count > 4000 && !context.IsLocalBalancing ){
        endTime = W3.Clock.Now().AddMilliseconds( 100 );
      } else {
        endTime = W3.Clock.Now().AddMilliseconds( 10000 );
      }
      // E.g. root width 30, first child 40 and subtree width 120 try widths 70 to 119; once the
      // deadline passes, the solutions stored so far stand and wider widths are not tried.
      for( int width = minWidth; width < currentWedgeWidth; ++width ){
        if( W3.Clock.Now() > endTime ){
          return;
        }
        CheckWidthAndUpdateBounds( orderedChildren, lhs, rhs, bottomMargin, height, width, halves );
      }
    }

    private void InitFields( ProfileTable lhs, ProfileTable rhs ){
      maxWidth = lhs.GetLength();
      maxHeight = rhs.GetLength();
      this.localRootSize = context.GetSize( localRoot );
      this.rectangleHalves = new ProfileTable[localRoot.OutDegree];
    }

    /// <summary>
    /// Iterative depth-first walk; nodes marked for removal are still traversed so their
    /// descendants count, but add no size themselves.
    /// </summary>
    private SizeD ComputeSubtreeSize( Node current ){
      YList<Node> stack = new YList<Node>( current );
      double width = 0;
      double height = 0;
      while( stack.Size != 0 ){
        Node node = stack.Pop();
        SizeD size = context.GetSize( node );
        if( !context.NeedsRemoval( node ) ){
          width += size.Width;
          height += size.Height;
        }
        for( Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next ){
          stack.Push( edge.Target );
        }
      }
      return new SizeD( width, height );
    }

    /// <summary>
    /// Checks all heights for the given width and stores each valid arrangement of the children in rows.
    /// </summary>
    private void CheckWidthAndUpdateBounds( Node[] orderedChildren, ProfileTable lhs, ProfileTable rhs, int minHeight, int heightLimit, int width,
                                            ProfileTable[] halves ){
      // Each height bound restarts the packing from scratch; rowIndices records the 1-based row of
      // each child for this bound.
      for( int h = minHeight; h < heightLimit; h++ ){
        double totalWidth = localRootSize.Width;
        // Height starts at root height plus 0.5; each later row adds its child's profile height
        // plus 0.5.
        double totalHeight = localRootSize.Height + 0.5;
        double rowWidth = localRootSize.Width;
        int rowCount = 1;
        var rowIndices = new int[orderedChildren.Length];
        var placed = 0;
        int i = 0;
        while( i < orderedChildren.Length ){
          Node child = orderedChildren[i];
          ProfileTable rectangleHalf = rectangleHalves[i];
          // int.MaxValue means no profile width of this child fits under h, so the whole bound
          // fails.
          int possibleWidth = GetMinimalWidth( child, h, rectangleHalf );
          if( possibleWidth == int.MaxValue ){
            totalWidth = int.MaxValue;
            break;
          }
          int stackingHalfHeight = rectangleHalf.Get( possibleWidth );
          if( possibleWidth > width ){
            break;
          }
          // Greedy packing, e.g. width 100 and root 30: a child of 40 fits (70); the next of 50
          // would make 120, so it opens row 2 starting at 30+50=80, and every row starts indented
          // by the root width.
          if( rowWidth + possibleWidth <= width ){
            rowWidth += possibleWidth;
            totalHeight = Math.Max( totalHeight, stackingHalfHeight + localRootSize.Height + 0.5 );
          } else {
            // A child that does not fit even into an empty first row ends the attempt.
            if( placed == 0 ){
              break;
            }
            totalHeight += stackingHalfHeight + 0.5;
            totalWidth = Math.Max( totalWidth, rowWidth );
            rowCount++;
            rowWidth = possibleWidth + localRootSize.Width;
          }
          rowIndices[i] = rowCount;
          i++;
          placed++;
        }
        totalWidth = (int) Math.Max( totalWidth, rowWidth );
        // Accepted only if every child was placed, the packing fits the width, the height below
        // the root stays within h, and both totals stay under the static caps.
        if( totalWidth <= width && totalHeight - localRootSize.Height <= h && placed == localRoot.OutDegree && totalWidth < maxWidth &&
            totalHeight < maxHeight ){
          // Ceiling rounds the fractional height up, e.g. 60.5 becomes 61.
          StoreSolution( localRoot, (int) Math.Ceiling( totalHeight ), (int) totalWidth, h, rowCount, orderedChildren, rowIndices, rhs, lhs, halves );
          mapWritten = false;
        }
      }
    }

    public override void CombineHalves( int width, int height, ProfileTable lhs, ProfileTable rhs, ProfileTable[] halves ){
      throw new System.InvalidOperationException( "This method should not be called" );
    }

    private void StoreSolution( Node localRoot, int newHeight, int newWidth, int rowHeight, int rowCount, Node[] children,
                                int[] rowIndices, ProfileTable rhs, ProfileTable lhs, ProfileTable[] halves ){
      IMapper<Node, int> rowMap = MapperUtil.CreateMap<Node, int>();
      // rhs holds, per width index, the best height found so far; walking upward, each entry still
      // worse than newHeight is lowered, and the walk stops at the first entry that is already as
      // good.
      for( int width = newWidth; width < maxHeight; width++ ){
        if( newHeight >= rhs.Get( width ) ){
          break;
        }
        if( !mapWritten ){
          mapWritten = WriteToMap( children, rowIndices, rowMap );
        }
        // The value 3 marked here is the one ArrangeNode tests for when choosing row placement.
        halves[LhsInt].Set( width, 3 );
        context.SetRowHeight( rowHeight, width, localRoot );
        context.SetRowAssignment( width, rowMap, localRoot );
        context.SetRowCount( rowCount, width, localRoot );
        rhs.Set( width, Math.Min( rhs.Get( width ), newHeight ) );
      }
      // Symmetric pass over lhs, indexed by height, lowering widths that exceed newWidth.
      for( int height = newHeight; height < maxWidth; height++ ){
        if( newWidth >= lhs.Get( height ) ){
          break;
        }
        halves[RhsInt].Set( height, 3 );
        lhs.Set( height, Math.Min( lhs.Get( height ), newWidth ) );
      }
    }

    /// <summary>Writes the row index of each child into the map.</summary>
    private static bool WriteToMap( Node[] orderedChildren, int[] rowIndices, IMapper<Node, int> rowMap ){
      for( int i = 0; i < orderedChildren.Length; i++ ){
        rowMap[orderedChildren[i]] = rowIndices[i];
      }
      return true;
    }

    private void CopyHalvesToArray( Node[] orderedChildren, ProfileTable[] rectangleHalves ){
      for( int i = 0; i < orderedChildren.Length; i++ ){
        rectangleHalves[i] = context.GetProfile( orderedChildren[i] );
      }
    }

    /// <summary>
    /// Picks the narrowest profile width whose height fits in what the parent allows at this width,
    /// then stores the resulting size and arrangement; for arrangement 3 each child gets an offset
    /// from the context's row positions.
    /// </summary>
    public override void ArrangeNode( Node node, SizeD size, StackingContext context ){
      Node parent = node.Parent;
      ProfileTable profile = context.GetProfile( node );
      ProfileTable[] arrangements = context.GetArrangementProfiles( node );
      int width = (int) size.Width;
      int availableHeight = context.GetAvailableHeight( width, parent );
      int minimalWidth = GetMinimalWidth( node, availableHeight, profile );
      int height = profile.Get( minimalWidth );
      int arrangement = arrangements[RhsInt].Get( height );
      context.SetSubtreeSize( node, new SizeD( minimalWidth, height ) );
      context.SetArrangement( node, (StackingArrangement) arrangement );
      if( arrangement == 3 ){
        IMapper<Node, int> placements = context.ComputeChildPositions( minimalWidth, node );
        foreach( Node child in node.Successors ){
          context.SetOffset( child, placements[child] );
        }
      }
    }

    public override StackingArrangement GetArrangement(){
      return StackingArrangement.Stacked;
    }

    /// <summary>
    /// E.g. root height 20 and child last entries 15 and 35 give max(20, 35, 55) = 55.
    /// </summary>
    private int GetMaxLowerHalfHeight( Node[] nodes ){
      int maxHeight = (int) localRootSize.Height;
      for( int i = 0; i < nodes.Length; i++ ){
        Node node = nodes[i];
        ProfileTable profile = context.GetProfile( node );
        int stackingHalfTotalHeight = (int) ( profile.Get( profile.GetLength() - 1 ) + localRootSize.Height );
        maxHeight = Math.Max( maxHeight, stackingHalfTotalHeight );
      }
      return maxHeight;
    }

    /// <summary>
    /// Leaves use their own width; otherwise the first index from 1 up whose height is finite and
    /// at most the limit is returned as the width, e.g. entries MaxValue, 80, 50 at 1 to 3 with
    /// limit 60 give 3.
    /// </summary>
    private int GetMinimalWidth( Node localRoot, int height, ProfileTable stackingHalf ){
      if( localRoot.OutDegree == 0 ){
        return (int) context.GetSize( localRoot ).Width;
      }
      for( int j = 1; j < stackingHalf.GetLength(); j++ ){
        if( stackingHalf.Get( j ) != int.MaxValue &&
            stackingHalf.Get( j ) <= height ){
          return j;
        }
      }
      return int.MaxValue;
    }
  }
}
