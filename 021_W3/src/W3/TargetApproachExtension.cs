/*
 * Restricts how the path enters target cells when source and target bounds overlap (within 1e-6)
 * and the request is not merged. Through the entrance listener, an entrance becomes marked once
 * its parent is marked or it lies outside a target cell. While enabled, IsValidTargetEntrance
 * accepts only marked entrances. IsLaneExpandable admits an unmarked entrance into a target cell
 * only when its location has not passed the target bound in its direction and its interval lies
 * within the other target range. The listener is added on every request, whatever the flag, and
 * removed on cancel or finalize.
 */
namespace W3;

using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;

/// <summary>
/// Path search extension for the orthogonal edge router that restricts crossing bends near the target
/// if the bounds of source and target overlap.
/// </summary>
sealed class TargetApproachExtension : PathSearchExtension, CWS4
{
    private bool enabled;
    private zaldaNia.Layout.Router.Interval targetRangeX;
    /// <summary>
    /// Target cell extent per axis; valid only while enabled, since they are not reset when a later
    /// request is disabled.
    /// </summary>
    private zaldaNia.Layout.Router.Interval targetRangeY;

    protected internal override void CleanUp()
    {
      base.CleanUp();
      targetRangeX = null;
      targetRangeY = null;
    }

    protected internal override void InitializeCurrentPathRequest()
    {
      PathSearchRequest request = Context.CurrentRequest;
      // A self loop is never excluded, but BoundsOverlap rejects it, so self loops stay disabled.
      enabled = !IsExcludedRequest(request) && BoundsOverlap(request);
      if (enabled)
      {
        RectD bounds = Context.CombinedTargetCell.Bounds;
        targetRangeX = new zaldaNia.Layout.Router.Interval(bounds.X, bounds.X + bounds.Width);
        targetRangeY = new zaldaNia.Layout.Router.Interval(bounds.Y, bounds.Y + bounds.Height);
      }
      Context.GetPathSearch().AddEntranceListener(this);
    }

    protected internal override void CancelCurrentPathRequest()
    {
      base.CancelCurrentPathRequest();
      Context.GetPathSearch().RemoveEntranceListener(this);
    }

    protected internal override void FinalizePath(PathSearchResult path)
    {
      base.FinalizePath(path);
      Context.GetPathSearch().RemoveEntranceListener(this);
    }

    /// <summary>
    /// Tests if a lane can be expanded.
    /// </summary>
    internal bool IsLaneExpandable([NotNull] CellEntrance candidate)
    {
      bool noEntrance = candidate.PreviousEntrance is null || !candidate.PreviousEntrance.IsMarked();
      // The enabled check comes first, so the stale ranges are never read while disabled.
      return enabled && noEntrance && IsTargetCell(candidate.Cell) && IsEnterLocationAllowed(candidate) && IsEnterIntervalCovered(candidate);
    }

    private bool IsEnterLocationAllowed(CellEntrance candidate)
    {
      Direction d = candidate.EnterDirection!.Value;
      // Right and Down compare against the maximum, the other directions against the minimum: with
      // range [10, 50], location 60 fails for Right and 5 fails for Left.
      zaldaNia.Layout.Router.Interval restrictingInterval = KPz.YOg(d) ? targetRangeX : targetRangeY;
      if (d == Direction.Right || d == Direction.Down)
      {
        return candidate.EnterInterval.Location <= restrictingInterval.Maximum;
      }

      return candidate.EnterInterval.Location >= restrictingInterval.Minimum;
    }

    private bool IsEnterIntervalCovered(CellEntrance candidate)
    {
      zaldaNia.Layout.Router.Interval restrictingInterval = KPz.YOg(candidate.EnterDirection!.Value) ? targetRangeY : targetRangeX;
      // CoveredBy allows 1e-6 slack on both bounds.
      return candidate.EnterInterval.Range.CoveredBy(restrictingInterval);
    }

    public void MNiE(CellEntrance dstEntrance, PathSearchContext context, SemaphoreStatus semaphoreStatus)
    {
      // When disabled, every entrance is marked, so IsValidTargetEntrance only requires a lane.
      if (!enabled)
      {
        dstEntrance.SetMarked(true);
        return;
      }
      // Only these two statuses change marks; a mark is inherited from a marked parent, otherwise
      // it is set outside target cells.
      if (semaphoreStatus == SemaphoreStatus.eWGb || semaphoreStatus == SemaphoreStatus.XWGa)
      {
        var prev = dstEntrance.PreviousEntrance;
        if (prev != null && prev.IsMarked())
        {
          dstEntrance.SetMarked(true);
          return;
        }
        CellEntrance entrance = dstEntrance;
        if (!IsTargetCell(entrance.Cell))
        {
          dstEntrance.SetMarked(true);
        }
      }
    }

    protected internal override bool IsValidTargetEntrance(CellEntrance candidateEntrance)
    {
      bool validTarget = candidateEntrance.PreviousEdgeCellInfo != null;
      return (!enabled || candidateEntrance.IsMarked()) && validTarget;
    }

    private bool BoundsOverlap(PathSearchRequest request)
    {
      if (request.Source == request.Target)
      {
        // self loop edges need special handling and should not be treated as special cases
        return false;
      }

      RectD sourceBounds = Context.CombinedSourceCell.Bounds;
      RectD targetBounds = Context.CombinedTargetCell.Bounds;

      // Touching counts as overlap: a source ending at x = 10 and a target starting at 10 pass,
      // since 10 > 10 − 1e-6.
      return sourceBounds.X + sourceBounds.Width > targetBounds.X - 1e-06 && sourceBounds.Y + sourceBounds.Height > targetBounds.Y - 1e-06 && sourceBounds.X < targetBounds.X + targetBounds.Width + 1e-06 && sourceBounds.Y < targetBounds.Y + targetBounds.Height + 1e-06;
    }
    
    private bool IsExcludedRequest(PathSearchRequest request)
    {
      if (request.Source == request.Target)
      {
        // self loop edges need special handling and should not be treated as special cases
        return false;
      }

      return request.IsMerged();
    }

    private bool IsTargetCell(PartitionCell c)
    {
      PathSearchRequest prq = Context.CurrentRequest;
      // For an original target, any cell intersecting the target node counts, not only the
      // context's target cells.
      if (prq.IsTargetOriginal())
      {
        Node node = (Node)prq.Target.Data;
        return c.GetIntersectingNodes().Contains(node);
      }
      return Context.IsTargetCell(c);
    }
}
