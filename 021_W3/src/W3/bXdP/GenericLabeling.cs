// Data keys that zaldaNia/Layout/Labeling/GenericLabeling.cs takes from the library's key registry.
using Node = zaldaNia.Layout.Graph.Node;
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeLabelCandidateProcessorDataKey.</summary>
    internal static readonly EdgeLabelDataKey<EdgeLabelCandidateProcessor> aX2a = new EdgeLabelDataKey<EdgeLabelCandidateProcessor>("bXdP.aX2a");
    /// <summary>The key behind NodeLabelCandidateProcessorDataKey.</summary>
    internal static readonly NodeLabelDataKey<NodeLabelCandidateProcessor> tX2q = new NodeLabelDataKey<NodeLabelCandidateProcessor>("bXdP.tX2q");
    /// <summary>The key behind EdgeLabelingCostsDataKey.</summary>
    internal static readonly EdgeLabelDataKey<LabelingCosts> uX2t = new EdgeLabelDataKey<LabelingCosts>("bXdP.uX2t");
    /// <summary>The key behind NodeLabelingCostsDataKey.</summary>
    internal static readonly NodeLabelDataKey<LabelingCosts> TX2V = new NodeLabelDataKey<LabelingCosts>("bXdP.TX2V");
    /// <summary>The key behind NodeLabelCandidatesDataKey.</summary>
    internal static readonly NodeLabelDataKey<NodeLabelCandidates> tX2h = new NodeLabelDataKey<NodeLabelCandidates>("bXdP.tX2h");
    /// <summary>The key behind EdgeLabelCandidatesDataKey.</summary>
    internal static readonly EdgeLabelDataKey<EdgeLabelCandidates> EX2c = new EdgeLabelDataKey<EdgeLabelCandidates>("bXdP.EX2c");
    /// <summary>The key behind NodeLabelCandidateResultDataKey.</summary>
    internal static readonly NodeLabelDataKey<LabelCandidate> uX2k = new NodeLabelDataKey<LabelCandidate>("bXdP.uX2k");
    /// <summary>The key behind EdgeLabelCandidateResultDataKey.</summary>
    internal static readonly EdgeLabelDataKey<LabelCandidate> kX29 = new EdgeLabelDataKey<LabelCandidate>("bXdP.kX29");
  }
}
