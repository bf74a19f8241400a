/*
 * Takes the spanning group nodes of a layout grid out of the graph for the layout and puts them
 * back afterward. Prepare and Restore are called as a pair around the layout, and both act only
 * when the graph has a layout grid. Prepare flattens the grouping so each node hangs under its
 * nearest non-spanning ancestor, then hides the spanning groups. Restore unhides them, sizes each
 * non-dynamic one to cover its grid cells and restores the original grouping. Both steps share the
 * spanning group list, hider and grouping held in the fields.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  sealed class SpanningGroupStage
  {
    private readonly LayoutGraph _graph;

    private readonly LayoutGrid _layoutGrid;
    YList<Node> _spanningGroups;
    LayoutGraphHider _hider;
    LayoutGraphGrouping _grouping;

    internal SpanningGroupStage(LayoutGraph graph)
    {
      _graph = graph;

      _layoutGrid = GraphPathHelpers.GetLayoutGrid(graph);
    }

    internal void Prepare()
    {
      if (_layoutGrid != null && GraphPathHelpers.HasLayoutGrid(_graph))
      {
        if (_grouping != null)
        {
          // Prepare sets _grouping and Restore clears it, so a second Prepare without a Restore in
          // between throws.
          throw new System.InvalidOperationException("Called method twice");
        }
        // reconfigure spanning groups:
        _spanningGroups = new YList<Node>();
        var gridCellDescriptor = _graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
        var nodeToParentMapping = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
        foreach (var node in _graph.Nodes)
        {
          var descriptor = gridCellDescriptor[node];
          if (_graph.IsGroupNode(node) && descriptor != null && descriptor.IsSpanning)
          {
            _spanningGroups.Add(node);
          }
          else
          {
            //Retrieve the actual parent from the hierarchy.
            //If the parent was a spanning group node before, we need to skip it.
            var parent = _graph.GetParent(node);
            var descriptr = parent == null ? null : gridCellDescriptor[parent];
            // Climbs past spanning ancestors: a node in spanning group S that lies inside
            // non-spanning group G is mapped to G.
            while (descriptr != null && descriptr.IsSpanning)
            {
              parent = _graph.GetParent(parent);
              descriptr = parent == null ? null : gridCellDescriptor[parent];
            }
            nodeToParentMapping[node] = parent;
          }
        }

        // Temporarily flatten the hierarchy and remove all spanning group nodes => they will later be repaired
        _grouping = LayoutGraphGrouping.ReplaceGrouping(_graph, node => _graph.IsGroupNode(node), node => nodeToParentMapping[node]);
        _hider = new LayoutGraphHider(_graph);
        _hider.HideNodes(_spanningGroups);
      }
    }

    internal void Restore()
    {
      if (_layoutGrid != null && GraphPathHelpers.HasLayoutGrid(_graph))
      {
        _hider.UnhideAll();
        var gridCellDescriptor = _graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);

        foreach (var node in _spanningGroups)
        {
          var descriptor = gridCellDescriptor?[node];
          if (descriptor != null && !descriptor.IsDynamic) //skip dynamic groups => for them the layout calculates the bounds
          {
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            // Example: cells in columns at 0 (width 50) and 50 (width 30) and a row at 10 (height
            // 20) give a size of 80 by 20 at (0,10).
            foreach (var cell in descriptor.Cells)
            {
              var column = cell.Column;
              minX = Math.Min(minX, column.Position);
              maxX = Math.Max(maxX, column.Position + column.Width);
              var row = cell.Row;
              minY = Math.Min(minY, row.Position);
              maxY = Math.Max(maxY, row.Position + row.Height);
            }
            node.Layout.SetSize(maxX - minX, maxY - minY);
            node.Layout.SetLocation(minX, minY);
          }
        }
        foreach (var groupNode in _spanningGroups)
        {
          foreach (var edge in groupNode.Edges)
          {
            // Edges at spanning groups have their paths reset once the groups have their new
            // bounds.
            edge.ResetPath(true);
          }
        }

        // Restore hierarchy
        _grouping.Restore();
        // Clearing the grouping allows Prepare to run again.
        _grouping = null;
      }
    }
  }
}
