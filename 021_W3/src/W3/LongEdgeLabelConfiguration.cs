/*
 * Works out where the labels of the edges meeting at one node of a long edge can sit beside that
 * edge, and finds the places where ports leave room for them. LongEdgeLabelConfiguration stacks
 * the labels above, below and on the edge line into one block in its constructor, turns itself off
 * when the block cannot fit, and later gets an x from TryComputeLabelX and a y from MoveToY, which
 * writes the positions. IncidentEdgeLabel records how far one label reaches left and right of its
 * port. Its nested PortCoordinates collects a node's sorted top and bottom port x values so
 * Overlaps can test a label against the ports beside it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
  //A helper class that calculates and stores the configuration of labels of adjacent edges to a long edge
  internal sealed class LongEdgeLabelConfiguration
  {

    /// <summary>
    /// Taken from the S7Lr mapper for this node; it is an empty list when there is no label
    /// handler, and then the block has zero size and stays disabled.
    /// </summary>
    private readonly List<EQJ> labels;


    private readonly LayoutGraph graph;


    private readonly HierarchicalEdgeLabelHandler labelSupport;
    /// <summary>
    /// Offset of each label from the block's top-left corner, filled in by ComputeConfiguration and
    /// read back by ApplyLabelPositions.
    /// </summary>
    private readonly DefaultingHashMap<EQJ, PointD> labelOffsets;

    private readonly Configuration configuration;
    /// <summary>
    /// startX and endX are the edge's two x coordinates, ordered by startAtFirst, so the label
    /// search in TryComputeLabelX runs from the start toward the end.
    /// </summary>
    private readonly double startX;
    private readonly double endX;

    /// <summary>
    /// Left x of the block, set only by a successful TryComputeLabelX; MoveToY writes positions
    /// with whatever value it holds.
    /// </summary>
    private double labelX;

    /// <summary>
    /// Top y of the block, so the edge line lies at labelY plus the above extent.
    /// </summary>
    private double labelY;
    private readonly double labelSpacing;
    private readonly double margin;

    private bool enabled;

    private readonly Node node;

    internal LongEdgeLabelConfiguration(Node node, HierarchicalLayoutContext context, PointD first, PointD second, bool startAtFirst, HierarchicalEdgeLabelHandler labelSupport,
      Edge edge)
    {
      graph = node.Graph;
      this.labelSupport = labelSupport;
      // Margin and spacing come from F7LD and z7LS on the handler, falling back to 10 each without
      // one.
      margin = this.labelSupport == null ? 10.0 : this.labelSupport.F7LD();
      labelSpacing = this.labelSupport == null ? 10.0 : this.labelSupport.z7LS();
      this.node = node;
      labelOffsets = new DefaultingHashMap<EQJ, PointD>();
      // Without label support there are no labels to place.
      IMapper<Node, List<EQJ>> labelsByNode = labelSupport?.S7Lr();
      labels = labelsByNode == null ? new List<EQJ>() : labelsByNode[node];
      var reversed = IsAssociatedEdgeReversed(node, context);
      // The block must be built in the constructor because its width and height feed the enabled
      // test on the following lines.
      configuration = ComputeConfiguration(reversed, first.X < second.X, edge, context);
      // The labels may use a placement only if it matches the node's end of the edge: AtTarget
      // when reversed equals startAtFirst, AtSource otherwise.
      LabelAlongEdgePlacements placement = reversed == startAtFirst ? LabelAlongEdgePlacements.AtTarget : LabelAlongEdgePlacements.AtSource;
      var requiredWidth = configuration.Width + 2.0 * margin;
      // Enabled only if the edge is wider than the block plus a margin on each side, the shared
      // placement allows this end, no angle follows the edge flow, and the block has positive
      // height and width.
      SetEnabled((System.Math.Abs(first.X - second.X) > requiredWidth) && SupportsPlacement(placement) && !HasEdgeFlowRelativeAngle() && configuration.Height > 0.0 && configuration.Width > 0.0);
      startX = startAtFirst ? first.X : second.X;
      endX = startAtFirst ? second.X : first.X;
    }


    internal void Disable()
    {
      SetEnabled(false);
    }


    //Returns whether this long edge's incident edge labels should be laid out
    public bool IsEnabled()
    {
      return enabled;
    }


    //Sets whether this long edge's incident edge labels should be laid out
    private void SetEnabled(bool value)
    {
      enabled = value;
    }


    //Returns the node at which the labels of incident edges should be placed
    
    public Node GetNode()
    {
      return node;
    }


    //Attempts to compute a new x-position of the labels of the incident edges
    //(used when long edges are straightened)
    
    public bool TryComputeLabelX(double[] portXs)
    {
      // Finds the first gap between ports, walking from startX toward endX, that holds the block
      // plus two margins; portXs must be sorted ascending for the binary search.
      var requiredWidth = configuration.Width + 2.0 * margin;

      var searchResult = ArrayOps.BinarySearch(portXs, startX);
      // A miss returns minus the insertion index minus one, so this turns it into the index of the
      // first port at or beyond startX.
      int startIndex = searchResult < 0 ? -searchResult - 1 : searchResult;

      double previous = startX;
      if (startX < endX)
      {
        for (int index = startIndex; index < portXs.Length && portXs[index] < endX; index++)
        {
          var x = portXs[index];
          if (x - previous >= requiredWidth)
          {
            // Example: ports 0, 30 and 100, startX -10, endX 150, width 40 and margin 10 need a
            // gap of 60; the gaps are 10, 30 and then 70, so labelX is 30 + 10 = 40 and the block
            // ends 20 before port 100.
            labelX = previous + margin;
            return true;
          }

          previous = x;
        }

        // The last gap runs from the final port before endX up to endX itself.
        if (endX - previous >= requiredWidth)
        {
          labelX = previous + margin;
          return true;
        }
      }
      else if (startX > endX)
      {
        // Walking right to left: after a miss, startIndex points past startX, so the scan begins
        // one port lower.
        for (int index = searchResult < 0 ? startIndex - 1 : startIndex; index >= 0 && portXs[index] > endX; index--)
        {
          var x = portXs[index];
          if (previous - x >= requiredWidth)
          {
            // Going leftward, the block is placed against the right side of the gap, ending one
            // margin before previous.
            labelX = (previous - configuration.Width) - margin;
            return true;
          }

          previous = x;
        }

        if (previous - endX >= requiredWidth)
        {
          labelX = (previous - configuration.Width) - margin;
          return true;
        }
      }

      return false;
    }


    //Returns whether the edge associated with the specified node is reversed
    
    private static bool IsAssociatedEdgeReversed(Node node, HierarchicalLayoutContext context)
    {
      // A node with no associated edge counts as not reversed.
      var associatedEdge = context.GetNodeContext(node).AssociatedEdge;
      return associatedEdge != null && context.GetEdgeContext(associatedEdge).Reversed;
    }


    //Returns whether the placement shared by all incident edge labels includes the specified placement
    
    private bool SupportsPlacement(LabelAlongEdgePlacements placement)
    {
      return (GetCommonPlacement() & placement) != 0;
    }


    //Returns the width of this configuration
    public double Width => configuration.Width;

    //Returns the extent of the incident edge labels above the edge for this long edge configuration 
    
    public double GetAboveHeight()
    {
      return configuration.GetAbove();
    }

    //Returns the extent of the incident edge labels below the edge for this long edge configuration 

    public double GetBelowHeight()
    {
      return configuration.GetBelow();
    }

    //Moves the incident edge labels for this configuration to a vertical level

    public void MoveToY(double y)
    {
      // Placing the top at y minus the above extent puts the edge line exactly at y.
      this.labelY = y - this.configuration.GetAbove();
      this.ApplyLabelPositions();
    }


    //Moves the labels of all incident edges to their positions relative to the computed location
    private void ApplyLabelPositions()
    {
      var support = HierarchicalEdgeLabelHandler.GetParentFilter(this.graph);
      foreach (var label in this.labels)
      {
        var offset = this.labelOffsets[label];
        label.mQv(this.labelX + offset.X, this.labelY + offset.Y);
        if (support != null)
        {
          // J7Lq is called once per label after its new coordinates are passed to mQv.
          this.labelSupport.J7Lq(this.graph, label);
        }
      }
    }


    //Determines the configuration of the incident edge labels of this long edge
    private Configuration ComputeConfiguration(bool reversed, bool leftToRight, Edge edge, HierarchicalLayoutContext context)
    {
      // Left when reversed equals leftToRight; the XOR tests below then put a label that allows
      // the left side below the edge for Left and above it for Right.
      var direction = reversed == leftToRight ? Direction.Left : Direction.Right;
      var support = HierarchicalEdgeLabelHandler.GetParentFilter(this.graph);
      var above = 0.0;
      var below = 0.0;
      foreach (var label in this.labels)
      {
        if (support != null)
        {
          support.MemorizeLabel(this.graph, label, direction);
          // With a parent filter, each label is memorized for the chosen direction and y7LI is
          // applied to its pQF before the extents are measured.
          HierarchicalEdgeLabelHandler.y7LI(label.pQF, edge, context);
        }

        var preferred = label.pQF;
        if (preferred.AllowsOnEdge())
        {
          // Labels allowed on the edge straddle the line, adding half their height to each side.
          var halfHeight = label.Height / 2.0;
          above = System.Math.Max(above, halfHeight);
          below = System.Math.Max(below, halfHeight);
        }
        else if (preferred.AllowsLeftOfEdge() ^ Direction.Left.Equals(direction))
        {
          // Side labels add their full height plus their anchored distance to one side; the
          // largest label sets each extent.
          above = System.Math.Max(above, label.Height + GetAnchoredDistance(label));
        }
        else
        {
          below = System.Math.Max(below, label.Height + GetAnchoredDistance(label));
        }
      }

      // Second pass: above labels and below labels are each laid out in a row from x 0, separated
      // by labelSpacing, and the on-edge labels are collected to follow both rows.
      var centeredLabels = new List<EQJ>(this.labels.Count);
      var aboveWidth = 0.0;
      var belowWidth = 0.0;
      foreach (var label in this.labels)
      {
        var preferred = label.pQF;
        if (preferred.AllowsOnEdge())
        {
          centeredLabels.Add(label);
        }
        else if (preferred.AllowsLeftOfEdge() ^ (Direction.Left == direction))
        {
          if (aboveWidth > 0.0)
          {
            aboveWidth += this.labelSpacing;
          }

          // The edge line sits at y offset above, so this puts the label's bottom edge its
          // anchored distance over the line.
          this.labelOffsets[label] = new PointD(aboveWidth, above - label.Height - GetAnchoredDistance(label));
          aboveWidth += label.Width;
        }
        else
        {
          if (belowWidth > 0.0)
          {
            belowWidth += this.labelSpacing;
          }

          // Below labels start their anchored distance under the edge line.
          this.labelOffsets[label] = new PointD(belowWidth, above + GetAnchoredDistance(label));
          belowWidth += label.Width;
        }
      }

      // On-edge labels start after the wider side row. Example: above widths 20 and 30 with
      // spacing 10 give 60, below gives 0, so a 15-wide centered label sits at x 70 and the total
      // width is 85.
      var width = System.Math.Max(aboveWidth, belowWidth);
      for (var index = 0; index < centeredLabels.Count; index++)
      {
        if (width > 0.0)
        {
          width += this.labelSpacing;
        }

        var label = centeredLabels[index];
        // Centered vertically on the edge line.
        this.labelOffsets[label] = new PointD(width, above - label.Height / 2.0);
        width += label.Width;
      }

      return new Configuration(width, below, above);
    }


    //Returns the distance of the edge label to the edge, in case it is to be placed anchored, otherwise 0
    
    private static double GetAnchoredDistance(EQJ label)
    {
      var preferred = label.pQF;
      // A label that allows neither side of the edge gets no distance; negative distances are
      // clamped to zero.
      if (!preferred.AllowsLeftOfEdge() && !preferred.AllowsRightOfEdge())
      {
        return 0.0;
      }

      return System.Math.Max(0.0, preferred.DistanceToEdge);
    }


    //Returns whether the angle of any label is relative to the edge flow
    private bool HasEdgeFlowRelativeAngle()
    {
      foreach (var label in this.labels)
      {
        if (label.pQF.AngleReference == LabelAngleReferences.RelativeToEdgeFlow)
        {
          return true;
        }
      }

      return false;
    }


    //Returns the edge label placement at which this long edge part's incident edges should be laid out
    private LabelAlongEdgePlacements GetCommonPlacement()
    {
      // Each flag stays set only while every scanned label allows that end; the loop stops as soon
      // as either flag clears.
      var atSource = true;
      var atTarget = true;
      var iterator = CollectionOps.ForwardIterator<EQJ>(this.labels);
      while (iterator.HasNext && atSource && atTarget)
      {
        var placement = iterator.Next().pQF.PlacementAlongEdge;
        if ((placement & LabelAlongEdgePlacements.AtSource) == 0)
        {
          atSource = false;
        }

        if ((placement & LabelAlongEdgePlacements.AtTarget) == 0)
        {
          atTarget = false;
        }
      }

      if (atSource && atTarget)
      {
        return LabelAlongEdgePlacements.AtSource | LabelAlongEdgePlacements.AtTarget;
      }

      if (atSource)
      {
        return LabelAlongEdgePlacements.AtSource;
      }

      if (atTarget)
      {
        return LabelAlongEdgePlacements.AtTarget;
      }

      // AtCenter means neither end qualified, so SupportsPlacement rejects both AtSource and
      // AtTarget.
      return LabelAlongEdgePlacements.AtCenter;
    }


    /// <summary>
    /// Immutable size of a label block: width plus the extents above and below the edge line.
    /// </summary>
    private sealed class Configuration
    {
      private readonly double above;
      private readonly double below;
      private readonly double height;
      private readonly double width;

      internal Configuration(double width, double below, double above)
      {
        this.width = width;
        this.below = below;
        this.above = above;
        // Height is the sum of the two extents, and a zero height keeps the configuration
        // disabled.
        height = above + below;
      }


      public double GetAbove()
      {
        return above;
      }

      public double GetBelow()
      {
        return below;
      }

      public double Height => height;

      public double Width => width;
    }
  }

  /// <summary>
  /// One label next to a node port, with its horizontal reach measured from the port x and a y
  /// offset set from outside before Place is called.
  /// </summary>
  internal sealed class IncidentEdgeLabel
  {
    private readonly PortContext portContext;
    private readonly Edge edge;
    private readonly double sortValue;
    private readonly EQJ label;
    private double yOffset;
    private readonly double height;
    private readonly double leftExtent;
    private readonly double rightExtent;
    internal IncidentEdgeLabel(EQJ label, bool flipped, PortContext portContext, double sortValue, Edge edge)
    {
      this.label = label;
      this.portContext = portContext;
      this.edge = edge;
      this.sortValue = sortValue;
      height = label.Height;
      var preferred = label.pQF;
      // On-edge labels are centered on the port, half their width on each side.
      if (preferred.AllowsOnEdge())
      {
        var halfWidth = label.Width / 2.0;
        rightExtent = halfWidth;
        leftExtent = halfWidth;
        return;
      }

      // A label that allows the left side, XORed with flipped, extends right of the port by its
      // width plus the side distance; otherwise it extends left by the same amount.
      if (preferred.AllowsLeftOfEdge() ^ flipped)
      {
        rightExtent = label.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(label);
        leftExtent = 0.0;
        return;
      }

      rightExtent = 0.0;
      leftExtent = label.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(label);
    }


    //Lays this edge's label out
    public void Place()
    {
      var center = GetPortContext().GetNode().Layout.Center;
      // Port x is relative to the node center. With a left extent, the label starts that far left
      // of the port; otherwise its right side ends at port plus right extent, which keeps the side
      // distance next to the port.
      var x = GetLeftExtent() > 0.0 ? center.X + GetPortContext().GetPortX() - GetLeftExtent() : (center.X + GetPortContext().GetPortX() + GetRightExtent()) - GetLabel().Width;
      // The label is vertically centered at the y offset from the node center.
      GetLabel().mQv(x, center.Y + GetYOffset() - Height * 0.5);
    }

    public PortContext GetPortContext()
    {
      return portContext;
    }


    public Edge GetEdge()
    {
      return edge;
    }


    public double GetSortValue()
    {
      return sortValue;
    }


    public EQJ GetLabel()
    {
      return label;
    }


    public double GetYOffset()
    {
      return yOffset;
    }


    public void SetYOffset(double value)
    {
      yOffset = value;
    }


    public double Height => height;

    public double Width => (GetLeftExtent() + GetRightExtent());

    public double GetLeftExtent()
    {
      return leftExtent;
    }


    public double GetRightExtent()
    {
      return rightExtent;
    }


    internal static PortCoordinates CreatePortCoordinates(Node node, HierarchicalLayoutContext context, LayoutGraph graph, double minDistance)
    {
      return new PortCoordinates(node, context, minDistance);
    }


    internal static bool IsOnSideOrUnrestricted(LayoutPortCandidate candidate, PortSides side)
    {
      // A missing candidate counts as unrestricted.
      return candidate == null || candidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN) || candidate.Side == side;
    }


    //Represents the port of an edge at a node
    internal sealed class PortContext
    {
      private readonly Node node;
      private readonly bool incoming;
      private readonly double portX;

      internal PortContext(Node node, bool incoming, double portX)
      {
        this.node = node;
        this.incoming = incoming;
        this.portX = portX;
      }


      //Returns the node of this context
      public Node GetNode()
      {
        return node;
      }


      //Returns whether the involved edges are incoming
      public bool IsIncoming()
      {
        return incoming;
      }


      //Returns the x coordinate of the port location relative to the node layout to which the edge part is connected to
      public double GetPortX()
      {
        return portX;
      }
    }


    //For a given node sorts the relative port coordinates in x-direction
    internal sealed class PortCoordinates
    {
      private readonly double minDistance;
      /// <summary>
      /// Holds a PortContext only for edges whose port passed the side filters in the constructor;
      /// other edges have no entry.
      /// </summary>
      private readonly IMapper<Edge, object> portContexts;

      private readonly double[] outPortXs;



      private readonly Node node;

      private readonly double[] inPortXs;

      internal PortCoordinates(Node node, HierarchicalLayoutContext context, double minDistance)
      {
        this.node = node;
        this.minDistance = minDistance;
        portContexts = zaldaNia.Utils.Mappers.CreateMapper<Edge, object>();
        var nodeContext = context.GetNodeContext(node);
        var outCount = 0;
        // Sized for every out edge plus every same-layer edge, which bounds the count; the arrays
        // are trimmed after filling.
        var outXs = new double[node.OutDegree + nodeContext.SameLayerEdgeCount];
        foreach (var outEdge in node.OutEdges)
        {
          // Out edges count only if their source port is on the bottom or unrestricted; in edges
          // below need the top side.
          if (IsOnSideOrUnrestricted(context.GetEdgeContext(outEdge).SelectedSourcePortCandidate, PortSides.Bottom))
          {
            var x = outEdge.SourcePortOffset.X;
            portContexts[outEdge] = (new PortContext(node, false, x));
            outXs[outCount++] = x;
          }
        }

        var inCount = 0;
        var inXs = new double[node.InDegree + nodeContext.SameLayerEdgeCount];
        foreach (var inEdge in node.InEdges)
        {
          if (IsOnSideOrUnrestricted(context.GetEdgeContext(inEdge).SelectedTargetPortCandidate, PortSides.Top))
          {
            var x = inEdge.TargetPortOffset.X;
            portContexts[inEdge] = new PortContext(node, true, x);
            inXs[inCount++] = x;
          }
        }

        {
          // Same-layer edges that touch this node and have a selected candidate join the out list
          // for a bottom port or the in list for a top port.
          var cell = nodeContext.FirstSameLayerEdgeCell;
          while (cell != null)
          {
            var edge = cell.Info;
            var edgeContext = context.GetEdgeContext(edge);
            bool atSource = edge.Source == node;
            if (atSource || edge.Target == node)
            {
              var candidate = atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
              if (candidate != null)
              {
                var x = atSource ? edge.SourcePortOffset.X : edge.TargetPortOffset.X;

                if (candidate.IsOnBottomSide)
                {
                  portContexts[edge] = new PortContext(node, false, x);
                  outXs[outCount++] = x;
                }
                else if (candidate.IsOnTopSide)
                {
                  portContexts[edge] = (new PortContext(node, true, x));
                  inXs[inCount++] = x;
                }
              }
            }
            cell = cell.Next;
          }
        }
        outPortXs = new double[outCount];
        Array.Copy(outXs, 0, GetOutPortXs(), 0, outCount);
        inPortXs = new double[inCount];
        Array.Copy(inXs, 0, GetInPortXs(), 0, inCount);
        // Sorting makes the arrays usable for binary search in Overlaps and in TryComputeLabelX.
        ArrayOps.Sort(GetOutPortXs());
        ArrayOps.Sort(GetInPortXs());
      }

      public bool Overlaps(IncidentEdgeLabel label)
      {
        var portContext = label.GetPortContext();
        var portXs = portContext.IsIncoming() ? this.GetInPortXs() : this.GetOutPortXs();
        // A port x missing from the array is treated as an overlap.
        var index = ArrayOps.BinarySearch(portXs, portContext.GetPortX());
        if (index < 0)
        {
          return true;
        }

        // Overlap on the left when the neighbor port plus minDistance reaches past the label's
        // left end.
        if (index <= 0 || !(portXs[index - 1] + this.minDistance > portContext.GetPortX() - label.GetLeftExtent()))
        {
          // Otherwise check the right neighbor. Example: ports 0 and 50, port x 0, right extent 45
          // and minDistance 10 give 50 − 10 = 40 < 45, an overlap.
          return index + 1 < portXs.Length && portXs[index + 1] - this.minDistance < portContext.GetPortX() + label.GetRightExtent();
        }

        return true;
      }


      public PortContext GetPortContext(Edge edge)
      {
        return (PortContext)portContexts[edge];
      }


      public double[] GetOutPortXs()
      {
        return outPortXs;
      }


      public Node GetNode()
      {
        return node;
      }


      public double[] GetInPortXs()
      {
        return inPortXs;
      }
    }
  }
}
