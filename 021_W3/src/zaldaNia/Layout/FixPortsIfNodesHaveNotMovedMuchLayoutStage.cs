/*
 * Records each edge's source and target port offsets, runs the core layout, and then tries to move
 * ports back using the port restorers registered in the graph context, skipping a port when its
 * fixed candidates say it is sketch-fixed. A restorer gets the port's current offset and the unit
 * direction of the adjacent segment; if it returns a location at least 0.2 away on some axis, that
 * offset is adopted. If the new port does not lie on the old segment's line, a bend is added at
 * the old port location. Labels of changed edges are snapshotted before the change and written
 * back at the end.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout {
  /// <summary>
  /// Helper layout stage.  Moves edge ports back to their initial positions if the respective nodes 
  /// were not moved more than a given threshold.
  /// </summary>
  internal class FixPortsIfNodesHaveNotMovedMuchLayoutStage : LayoutStageBase {
    /// <summary>
    /// Edges whose labels were snapshotted, in the order they were first changed; created lazily
    /// together with the snapshot mapper.
    /// </summary>
    private YList<Edge> _changedEdges;
    /// <summary>
    /// Keys are edges (mapped to null, only as a marker that the edge was stored) and edge labels
    /// (mapped to a copy of their layout).
    /// </summary>
    private Mapper<object, OrientedRectangle> _nodeOrEdgeLabelMementos;
    /// <summary>
    /// Port offsets captured before the core layout; IsSketch compares against them to tell whether
    /// a port kept its offset.
    /// </summary>
    private IMapper<Edge, PointD> _oldSourcePorts;
    private IMapper<Edge, PointD> _oldTargetPorts;

    public FixPortsIfNodesHaveNotMovedMuchLayoutStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
      : base(coreLayout) {
    }

    /// <summary>
    /// Overrides <see cref="LayoutStageBase.ApplyLayoutImpl"/>.
    /// </summary>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
      // remember port settings prior to layout
      _oldSourcePorts = Mappers.CreateMapper<Edge, PointD>();
      _oldTargetPorts = Mappers.CreateMapper<Edge, PointD>();
      foreach (Edge edge in graph.Edges) {
        _oldSourcePorts[edge] = edge.SourcePortOffset;
        _oldTargetPorts[edge] = edge.TargetPortOffset;
      }

      // The offsets must be captured before this call because the core layout may change them.
      ApplyCoreLayout(graph);

      // Ports are fixed first so that label snapshots are taken while labels still sit where the
      // core layout put them; RestoreLabelLayouts then writes those bounds back.
      FixUnchangedPorts(graph);

      RestoreLabelLayouts();
    }

    /// <summary>
    /// Fix ports of nodes that are adjacent to edges with movement lower threshold if this realigns the edge
    /// to the original direction when the node has been place at its new location.
    /// </summary>
    private void FixUnchangedPorts([NotNull] LayoutGraph graph) {
      // Used both as the minimum length of the adjacent segment and as the tolerance of the
      // collinearity test.
      const double eps = 0.001;
      IMapper<Edge, W3.IPortLocationFinder> sourcePortCandidates = graph.Context.GetItemData(PortRestorerDataKeys.SourcePortRestorer);
      IMapper<Edge, W3.IPortLocationFinder> targetPortCandidates = graph.Context.GetItemData(PortRestorerDataKeys.TargetPortRestorer);
      IMapper<Edge, EdgePortCandidates> fixedSourcePortCandidates = graph.Context.GetItemData (EdgePortCandidates.SourcePortCandidatesDataKey);
      IMapper<Edge, EdgePortCandidates> fixedTargetPortCandidates = graph.Context.GetItemData (EdgePortCandidates.TargetPortCandidatesDataKey);
      foreach (Edge edge in graph.Edges) {
        // Fix source port
        W3.IPortLocationFinder sourcePortRestorer = null;
        // A null fixed-candidates mapper or null candidates count as not sketch-fixed, so the
        // restorer is still used.
        if (sourcePortCandidates != null && !IsSketch(fixedSourcePortCandidates != null ? fixedSourcePortCandidates[edge]?.Candidates : null, edge.SourcePortOffset, _oldSourcePorts[edge])) {
          sourcePortRestorer = sourcePortCandidates[edge];
        }

        if (sourcePortRestorer != null) {
          Node source = edge.Source;
          // The reference is the other end of the first segment, so the direction below points
          // from that end towards the source port.
          PointD reference = edge.Bends.Count > 0 ? edge.Bends.First.Location : edge.TargetPortLocation;

          PointD p1 = edge.SourcePortLocation;
          double p1x = p1.X;
          double p1y = p1.Y;

          double dx = p1x - reference.X;
          double dy = p1y - reference.Y;

          double hypot = Math.Sqrt(dx * dx + dy * dy);
          // A segment shorter than eps has no usable direction, so the port is left alone.
          if (hypot > eps) {
            dx /= hypot;
            dy /= hypot;

            PointD sourceLocation = source.Layout.Center;
            PointD? newPortPoint = sourcePortRestorer.FindLocation(
                source.Layout, p1x - sourceLocation.X, p1y - sourceLocation.Y, dx, dy);
            if (newPortPoint != null) {
              PointD p = newPortPoint.Value;
              if (!IsSameLocation(sourceLocation.X + p.X, sourceLocation.Y + p.Y, p1x, p1y)) { // sketch restorer changed source location
                // Cross product of the new port's offset from the reference with the unit
                // direction gives its distance from the old segment's line. Example: reference
                // (0,0), old port (10,0), so direction (1,0); new port (12,3) gives |12*0 - 3*1| =
                // 3, so the first bend is moved to (10,0); new port (12,0) gives 0 and no bend is
                // touched.
                if (Math.Abs(
                  (sourceLocation.X + p.X - reference.X) * dy
                  - (sourceLocation.Y + p.Y - reference.Y) * dx
                    ) > eps) {
                  edge.Bends.First.Location = p1;
                }
                // The snapshot comes before the offset change, so the labels return to their
                // pre-change bounds later.
                StoreLabelLayout(edge);
                edge.SourcePortOffset = p;
              }
            }
          }
        }

        // Fix target port
        sourcePortRestorer = null;
        // The same variable is reused for the target restorer.
        if (targetPortCandidates != null && !IsSketch(fixedTargetPortCandidates != null ? fixedTargetPortCandidates[edge]?.Candidates : null, edge.TargetPortOffset, _oldTargetPorts[edge])) {
          sourcePortRestorer = targetPortCandidates[edge];
        }
        if (sourcePortRestorer != null) {
          // Mirrors the source case with the last segment: the reference is the last bend, or the
          // source port when the edge has no bends.
          PointD reference = edge.Bends.Count > 0 ? edge.Bends.Last.Location : edge.SourcePortLocation;

          PointD p1 = edge.TargetPortLocation;
          double p1x = p1.X;
          double p1y = p1.Y;

          double dx = p1x - reference.X;
          double dy = p1y - reference.Y;

          double hypot = Math.Sqrt(dx * dx + dy * dy);
          if (hypot > eps) {
            dx /= hypot;
            dy /= hypot;

            var target = edge.Target;
            PointD targetLocation = target.Layout.Center;

            var newPortPoint = sourcePortRestorer.FindLocation(
                target.Layout, p1x - targetLocation.X, p1y - targetLocation.Y, dx, dy);
            if (newPortPoint != null) {
              PointD p = newPortPoint.Value;
              if (!IsSameLocation(targetLocation.X + p.X, targetLocation.Y + p.Y, p1x, p1y)) { // sketch restorer changed location
                if (Math.Abs((targetLocation.X + p.X - reference.X) * dy
                    - (targetLocation.Y + p.Y - reference.Y) * dx) > eps) {
                  // Adds a bend at the old target location, so the last segment keeps its original
                  // direction when the new port is off that line.
                  edge.AddBend(p1.X, p1.Y, null, RelativePosition.After);
                }
                StoreLabelLayout(edge);
                edge.TargetPortOffset = p;
              }
            }
          }
        }
      }
    }

    private static bool IsSameLocation(double sketchedX, double sketchedY, double p1x, double p1y) {
      // Both axes must differ by less than 0.2; for example, 0.15 and 0.19 count as the same
      // location, while 0.25 on either axis does not.
      return Math.Abs(sketchedX - p1x) < 0.2 && Math.Abs(sketchedY - p1y) < 0.2;
    }

    /// <summary>
    /// True if a FixedFromSketch candidate exists and the offset is unchanged since before the
    /// layout, or if a FixedOffset candidate's offset equals the current offset.
    /// </summary>
    private static bool IsSketch([CanBeNull] IEnumerable<LayoutPortCandidate> candidates, PointD offset, PointD old) {
      if (candidates == null) {
        return false;
      }

      bool equal = offset.Equals(old);
      foreach (var candidate in candidates) {
        if ((candidate.Type == PortCandidateType.FixedFromSketch && equal) || (
            candidate.Type == PortCandidateType.FixedOffset && offset.Equals(candidate.Offset))) {
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Stores the bounds of all labels of the given edge.
    /// </summary>
    private void StoreLabelLayout([NotNull] Edge edge) {
      if (_nodeOrEdgeLabelMementos == null) {
        _nodeOrEdgeLabelMementos = new Mapper<object, OrientedRectangle>();
        _changedEdges = new YList<Edge>();
      }
      // Each edge is stored only once, so a later call cannot overwrite the first snapshot.
      if (!_nodeOrEdgeLabelMementos.ContainsKey(edge)) {
        _nodeOrEdgeLabelMementos[edge] = null;
        foreach (var label in edge.Labels) {
          var info = label.Layout;
          _nodeOrEdgeLabelMementos[label] = new OrientedRectangle(info);
        }
        _changedEdges.Add(edge);
      }
    }

    /// <summary>
    /// Restores the layout of all changed labels to the stored bounds.
    /// </summary>
    private void RestoreLabelLayouts() {
      if (_nodeOrEdgeLabelMementos != null) {
        foreach (var edge in _changedEdges) {
          // apply stored label layouts
          foreach (var label in edge.Labels) {
            var rectInfo = _nodeOrEdgeLabelMementos[label];
            label.Layout = rectInfo;
          }
        }
      }
      // The fields are cleared so the next run starts without stale snapshots.
      _nodeOrEdgeLabelMementos = null;
      _changedEdges = null;
    }

    /// <summary>
    /// Normalizes an endpoint.
    /// This means moving an edge's source or target port onto the port owner's bounds, if it lies outside of them.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="isSource">Flag indicating whether the port to normalize is the source port.</param>
    public static void NormalizeEndpoint([NotNull] Edge edge, bool isSource) {
      PointD portLocation = isSource ? edge.SourcePortLocation : edge.TargetPortLocation;
      RectD portOwnerBounds = (isSource ? edge.Source : edge.Target).Layout.Bounds;
      if (portOwnerBounds.Contains(portLocation)) {
        return;
      }

      // Clamps each coordinate into the owner bounds; for bounds (0,0,10,10), a port at (15,-2)
      // becomes (10,0).
      double newX = Math.Max(portOwnerBounds.X, Math.Min(portLocation.X, portOwnerBounds.GetMaxX()));
      double newY = Math.Max(portOwnerBounds.Y, Math.Min(portLocation.Y, portOwnerBounds.GetMaxY()));
      PointD newPortLocation = new PointD(newX, newY);
      if (isSource) {
        edge.SourcePortLocation = newPortLocation;
      }
      else {
        edge.TargetPortLocation = newPortLocation;
      }
    }

  }
}
