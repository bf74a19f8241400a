using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// This stage preselects the port candidates of the edges before the core layout runs.
  /// </summary>
  internal sealed class PortCandidatePreselectionStage : LayoutStageBase
  {
    /// <summary>
    /// The data key that identifies <see cref="LayoutPortCandidate">port candidates</see> at the beginning of the edge.
    /// </summary>
    [NotNull]
    internal static readonly EdgeDataKey<LayoutPortCandidate> b7t4 = bXdP.SX2j;

    /// <summary>
    /// The data key that identifies <see cref="LayoutPortCandidate">port candidates</see> at the end of the edge.
    /// </summary>
    [NotNull]
    internal static readonly EdgeDataKey<LayoutPortCandidate> h7tz = bXdP.VX2w;

    public PortCandidatePreselectionStage() : base(null)
    {
    }

    protected override void ApplyLayoutImpl(LayoutGraph graph)
    {
      var portCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
      var targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
      // Without any port candidates the core layout runs directly and the graph context is left
      // unchanged.
      if (portCandidates == null && targetPortCandidates == null)
      {
        //we don't offer anything anyway, so just call the core algo
        CoreLayout?.ApplyLayout(graph);
        return;
      }

      //don't change user's output
      var originalSelectedSourceCandidate =
          graph.Context.GetItemData<LayoutPortCandidate>(b7t4);
      var originalSelectedTargetCandidate =
          graph.Context.GetItemData<LayoutPortCandidate>(h7tz);

      //Hides the originally selected PortCandidates from the caller and also other algorithm parts
      var savedSelectedSourceCandidate = graph.CreateEdgeDataMap<LayoutPortCandidate>();
      // The selected candidate keys are replaced for the core run; the tokens bring back the
      // caller's data afterwards.
      var sourceCandidateRevertToken = graph.Context.MapItemData<LayoutPortCandidate>(b7t4, savedSelectedSourceCandidate);
      var savedSelectedTargetCandidate = graph.CreateEdgeDataMap<LayoutPortCandidate>();
      var targetCandidateRevertToken = graph.Context.MapItemData<LayoutPortCandidate>(h7tz, savedSelectedTargetCandidate);

      foreach (var e in graph.Edges)
      {
        // Both ends are computed before the core layout runs, so it sees one selection for every
        // edge.
        sourceCandidateRevertToken[e] = GetSelectedCandidate(e, true, originalSelectedSourceCandidate, originalSelectedTargetCandidate, portCandidates, targetPortCandidates);
        targetCandidateRevertToken[e] = GetSelectedCandidate(e, false, originalSelectedSourceCandidate, originalSelectedTargetCandidate, portCandidates, targetPortCandidates);
      }

      CoreLayout?.ApplyLayout(graph);

      // The maps are freed before the restore, which puts the original registrations back.
      graph.DisposeDataMap(savedSelectedSourceCandidate);
      graph.DisposeDataMap(savedSelectedTargetCandidate);

      //Restore the user's original data - avoid to leave modified settings in the graph context 
      sourceCandidateRevertToken.Restore();
      targetCandidateRevertToken.Restore();
    }

    [CanBeNull]
    private static LayoutPortCandidate GetSelectedCandidate(Edge edge, bool isSource, IMapper<Edge, LayoutPortCandidate> originalSelectedSourceCandidate, IMapper<Edge, LayoutPortCandidate> originalSelectedTargetCandidate, IMapper<Edge, EdgePortCandidates> sourceCandidates, IMapper<Edge, EdgePortCandidates> targetCandidates)
    {
      //Check the user's original settings first, if any.
      LayoutPortCandidate suggestedSrcEdgeEndPortCandidate = null;
      if (isSource && originalSelectedSourceCandidate != null)
      {
        suggestedSrcEdgeEndPortCandidate = originalSelectedSourceCandidate[edge];
      } else if (!isSource && originalSelectedTargetCandidate != null)
      {
        suggestedSrcEdgeEndPortCandidate = originalSelectedTargetCandidate[edge];
      }
      // A candidate that the caller has already selected always comes first.
      if (suggestedSrcEdgeEndPortCandidate != null)
      {
        return suggestedSrcEdgeEndPortCandidate;
      }

      //if no pre-selection candidates are specified, try the user-defined ones.
      if (isSource && sourceCandidates != null)
      {
        var portCandidatesSource = sourceCandidates[edge];
        // A candidate is picked here only when the edge has exactly one candidate.
        if (portCandidatesSource != null && portCandidatesSource.CandidateCount() == 1)
        {
          //suppress automated port location change - callers should consider the options if they don't want our algo's output

          var result = SequenceEnds.FirstOrDefault<LayoutPortCandidate>(portCandidatesSource.portCandidates);
          // The port offset is set only for a matching candidate that is not taken from the
          // sketch.
          if (result.IsConcrete && result.Type != PortCandidateType.FixedFromSketch)
            edge.SourcePortOffset = result.Offset;
          return result;
        }
      }
      else if (!isSource && targetCandidates != null)
      {
        var portCandidatesTarget = targetCandidates[edge];
        if (portCandidatesTarget != null && portCandidatesTarget.CandidateCount() == 1)
        {
          //suppress automated port location change - callers should consider the options if they don't want our algo's output

          var result = SequenceEnds.FirstOrDefault<LayoutPortCandidate>(portCandidatesTarget.portCandidates);
          if (result.IsConcrete && result.Type != PortCandidateType.FixedFromSketch)
            edge.TargetPortOffset = result.Offset;
          return result;
        }
      }
      return null;
    }
  }
}
