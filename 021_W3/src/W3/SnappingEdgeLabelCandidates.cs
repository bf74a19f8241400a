/*
 * Builds oriented label rectangles for an edge at each discrete position enabled in the Positions
 * bit mask, and either returns them to the labeling framework as candidates or picks one for
 * snapping a label. BuildCandidates and ComputeCandidateBounds both walk GetAllPositions in the
 * same fixed order, skip positions not in the mask, and hand the geometry to CreateLabelLayout.
 * CreateLabelLayout builds a fresh EdgeLabelBoxPlacer from the current settings on each call.
 * FindClosestCandidate passes the resulting rectangles and the label's center to
 * LabelRectangleHelpers.gQP. When the mask enables none of the nine positions, it falls back to
 * GetDefaultCandidate.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Candidate provider that tries to place edge labels at specified <see cref="Positions" />.
  /// </summary>
  internal class SnappingEdgeLabelCandidates : EdgeLabelCandidates, IEdgeLabelSnapper
  {
    /// <summary>
    /// These settings, like autoRotate and distance, are read only when CreateLabelLayout
    /// constructs a placer, so a change affects candidates built afterwards but never rectangles
    /// already returned.
    /// </summary>
    private bool reserveFreeSpace;
    private bool mirrorAtCenter;
    private double angleOffset;

    /// <summary>
    /// Delegates with SixPos, so the default provider enables the same set as the field
    /// initializer.
    /// </summary>
    public SnappingEdgeLabelCandidates() : this(DiscreteEdgeLabelPositions.SixPos)
    {
    }

    /// <summary>
    /// The initializer runs before the constructor body, so the value passed to the constructor
    /// replaces it; being readonly, the enabled set cannot change after construction.
    /// </summary>
    private readonly DiscreteEdgeLabelPositions positions = DiscreteEdgeLabelPositions.SixPos;
    private bool autoRotate = true;
    /// <summary>
    /// Every candidate this provider creates gets this same profit, so profit never favours one
    /// position over another.
    /// </summary>
    private double candidateProfit = 1.0;
    private double distance = 2.0;

    public SnappingEdgeLabelCandidates(DiscreteEdgeLabelPositions positions)
    {
      this.positions = positions;
    }

    public DiscreteEdgeLabelPositions Positions
    {
      get => this.positions;
    }

    public bool ReserveFreeSpace
    {
      get => this.reserveFreeSpace;
      set => this.reserveFreeSpace = value;
    }

    public bool AutoRotate
    {
      get => this.autoRotate;
      set => this.autoRotate = value;
    }

    public double CandidateProfit
    {
      get => this.candidateProfit;
      set => this.candidateProfit = value;
    }

    public bool MirrorAtCenter
    {
      get => this.mirrorAtCenter;
      set => this.mirrorAtCenter = value;
    }

    public double AngleOffset
    {
      get => this.angleOffset;
      set => this.angleOffset = value;
    }

    /// <summary>
    /// The distance used when the label layouts are created.
    /// </summary>
    public double Distance
    {
      get => this.distance;
      set => this.distance = value;
    }

    /// <summary>
    /// Returns the candidate closest to the center of the given label bounds.
    /// </summary>
    /// <param name="edge">The owner of the label.</param>
    /// <param name="bounds">The current bounds of the label.</param>
    public OrientedRectangle FindClosestCandidate(Edge edge, IOrientedRectangle bounds)
    {
      // An invalid box fails fast with ArgumentException instead of feeding its size into the
      // candidate geometry.
      if (LayoutGeometry.IsInvalidLabelBox(bounds))
        throw new ArgumentException("Invalid label bounds: " + bounds);
      // Only the label's size shapes the candidates; its current placement matters solely through
      // its center at the selection step below.
      YList<OrientedRectangle> boundsList = this.ComputeCandidateBounds(bounds.GetSize(), edge, edge.Source.Layout,
        edge.Target.Layout);
      // An empty list means the mask enables none of the nine positions in GetAllPositions, so the
      // default candidate is returned instead. Otherwise the list is copied into an ArrayList for
      // gQP.
      return boundsList.Count == 0
        ? this.GetDefaultCandidate(edge, bounds.GetSize())
        : LabelRectangleHelpers.gQP(new ArrayList<OrientedRectangle>(boundsList), bounds.GetCenter());
    }

    /// <summary>
    /// Returns the candidate at the preferred default position.
    /// </summary>
    /// <param name="edge">The owner of the label.</param>
    /// <param name="size">The size of the label.</param>
    public OrientedRectangle GetDefaultCandidate(Edge edge, ISize size)
    {
      OrientedRectangle result;
      this.ComputeDefaultCandidate(edge, size, out result);
      return result;
    }

    /// <summary>
    /// Tries Center, SourceCenter, Tail and SourceTail in that order, and the first one enabled in
    /// Positions wins.
    /// </summary>
    private void ComputeDefaultCandidate(Edge edge, ISize size, out OrientedRectangle result)
    {
      if ((this.Positions & DiscreteEdgeLabelPositions.Center) != 0)
      {
        result = this.CreateCandidate(size, edge, DiscreteEdgeLabelPositions.Center);
      }
      else
      {
        if ((this.Positions & DiscreteEdgeLabelPositions.SourceCenter) != 0)
        {
          result = this.CreateCandidate(size, edge, DiscreteEdgeLabelPositions.SourceCenter);
          return;
        }

        if ((this.Positions & DiscreteEdgeLabelPositions.Tail) != 0)
        {
          result = this.CreateCandidate(size, edge, DiscreteEdgeLabelPositions.Tail);
          return;
        }

        if ((this.Positions & DiscreteEdgeLabelPositions.SourceTail) != 0)
        {
          result = this.CreateCandidate(size, edge, DiscreteEdgeLabelPositions.SourceTail);
          return;
        }

        // This line runs when none of those four positions is enabled. For example, if Positions
        // is only Head, the candidate is still built at Center even though Center is not in the
        // mask.
        result = this.CreateCandidate(size, edge, DiscreteEdgeLabelPositions.Center);
      }
    }

    private YList<OrientedRectangle> ComputeCandidateBounds(
      ISize size,
      Edge edge,
      NodeLayout sourceLayout,
      NodeLayout targetLayout)
    {
      // Each layout is wrapped in a PositionedCandidate and then unwrapped again. The cast back to
      // OrientedRectangle relies on every candidate having been created from one in this loop.
      List<LabelCandidate> source = new List<LabelCandidate>();
      foreach (DiscreteEdgeLabelPositions orientedRectanglePosition in
        SnappingEdgeLabelCandidates.GetAllPositions())
      {
        if ((this.Positions & orientedRectanglePosition) != 0)
        {
          OrientedRectangle layout =
            this.CreateLabelLayout(size, edge, sourceLayout, targetLayout, orientedRectanglePosition);
          source.Add(new SnappingEdgeLabelCandidates.PositionedCandidate(layout, orientedRectanglePosition,
            this.CandidateProfit));
        }
      }

      YList<OrientedRectangle> boundsList = new YList<OrientedRectangle>();
      foreach (LabelCandidate candidate in source)
        boundsList.Add((OrientedRectangle) candidate.Layout);
      return boundsList;
    }

    /// <summary>
    /// Returns a new list on each call. Its order fixes the order of candidates in both
    /// BuildCandidates and ComputeCandidateBounds. Flags in Positions outside these nine are never
    /// looked at.
    /// </summary>
    private static List<DiscreteEdgeLabelPositions> GetAllPositions()
    {
      return new List<DiscreteEdgeLabelPositions>()
      {
        DiscreteEdgeLabelPositions.SourceHead,
        DiscreteEdgeLabelPositions.Head,
        DiscreteEdgeLabelPositions.TargetHead,
        DiscreteEdgeLabelPositions.SourceTail,
        DiscreteEdgeLabelPositions.Tail,
        DiscreteEdgeLabelPositions.TargetTail,
        DiscreteEdgeLabelPositions.SourceCenter,
        DiscreteEdgeLabelPositions.Center,
        DiscreteEdgeLabelPositions.TargetCenter
      };
    }

    /// <summary>
    /// Uses the label's current size and the owner edge's end node layouts. For example, with
    /// Positions set to Head | Center, it yields two candidates, Head first and then Center, each
    /// with CandidateProfit.
    /// </summary>
    public override IEnumerable<LabelCandidate> BuildCandidates(EdgeLabel label)
    {
      Edge edge = label.Owner;
      ISize size = label.Layout.GetSize();
      List<LabelCandidate> labelCandidateList = new List<LabelCandidate>();
      List<DiscreteEdgeLabelPositions> edgeLabelPositionsList = SnappingEdgeLabelCandidates.GetAllPositions();
      for (int index = 0; index < edgeLabelPositionsList.Count; ++index)
      {
        DiscreteEdgeLabelPositions edgeLabelPositions = edgeLabelPositionsList[index];
        if ((this.Positions & edgeLabelPositions) != 0)
        {
          OrientedRectangle layout = this.CreateLabelLayout(size, edge, edge.Source.Layout,
            edge.Target.Layout, edgeLabelPositions);
          labelCandidateList.Add(new SnappingEdgeLabelCandidates.PositionedCandidate(layout,
            edgeLabelPositions, this.CandidateProfit));
        }
      }

      return labelCandidateList;
    }

    private OrientedRectangle CreateCandidate(
      ISize size,
      Edge edge,
      DiscreteEdgeLabelPositions position)
    {
      return this.CreateLabelLayout(size, edge, edge.Source.Layout, edge.Target.Layout, position);
    }

    /// <summary>
    /// Creates the actual geometric representation of the labels.
    /// </summary>
    /// <param name="labelSize">The size the representation should have.</param>
    /// <param name="edge">The edge that owns the label.</param>
    /// <param name="sourceLayout">The layout of the edge's source node.</param>
    /// <param name="targetLayout">The layout of the edge's target node.</param>
    /// <param name="position">The position of this representation.</param>
    /// <returns>
    /// An oriented rectangle reflecting the potential edge label.
    /// </returns>
    [NotNull]
    private OrientedRectangle CreateLabelLayout(
      [NotNull] ISize labelSize,
      [NotNull] Edge edge,
      [NotNull] NodeLayout sourceLayout,
      [NotNull] NodeLayout targetLayout,
      DiscreteEdgeLabelPositions position)
    {
      // A new placer per call carries the current values of all five settings, so candidates
      // always match the configuration at the moment they are built.
      return new EdgeLabelBoxPlacer(this.ReserveFreeSpace, this.AutoRotate, this.MirrorAtCenter, this.AngleOffset, this.Distance)
        .GetLabelBox(labelSize, edge.auxData, sourceLayout, targetLayout, position);
    }

    /// <summary>
    /// Records which discrete position produced the layout, so a chosen candidate can be mapped
    /// back to its position.
    /// </summary>
    internal sealed class PositionedCandidate : LabelCandidate
    {
      private readonly DiscreteEdgeLabelPositions position;

      internal DiscreteEdgeLabelPositions Position
      {
        get => this.position;
      }

      public PositionedCandidate(OrientedRectangle layout, DiscreteEdgeLabelPositions position, double profit) :
        base(layout, profit)
      {
        this.position = position;
      }
    }
  }
}
