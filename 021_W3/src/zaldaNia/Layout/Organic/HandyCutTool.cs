/*
 * Finds star-shaped groups of degree-one leaves around a hub node and wraps each group in a
 * substructure whose kind follows the layout's star style. DetermineSubstructures hands candidate
 * search to a Pruning subclass, which calls back into this tool for its node checks, and then
 * builds one substructure per candidate list. Only the SeparatedRadial style reads edge
 * directedness data and splits candidates by edge direction; every other style ignores direction.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic {
internal class HandyCutTool : SubstructureTool {
  internal HandyCutTool(OrganicLayout organicLayout, IMapper<Node,Substructure> replacedNodes) : base(organicLayout, replacedNodes)  {
    // The minimum leaf count passed to pruning is this size minus one, so a size of 4 asks for
    // hubs with at least 3 leaves. Pruning rejects counts below 2, so a size below 3 ends in an
    // ArgumentException.
    substructureSize = organicLayout.StarSubstructureSize;
  }

  internal override List<Substructure> DetermineSubstructures(LayoutGraph graph) {
    StarSubstructureStyle starSubstructureStyle = organicLayout.StarSubstructureStyle;
    bool groupNodesMode = starSubstructureStyle == StarSubstructureStyle.SeparatedRadial;
    // Direction data is only fetched in separated mode; in every other mode it stays null and
    // pruning also runs with directed set to false.
    IMapper<Edge, double?> edgeDirections = groupNodesMode ? graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey) : null;

    Pruning pruning = new ToolPruning(this);
    // Each returned list holds the leaves first and the hub appended as its last element.
    List<YList<Node>> overallNodes = pruning.DetermineSubstructureCandidates(graph, substructureSize - 1, edgeDirections, groupNodesMode);

    List<Substructure> determinedSubstructures = new List<Substructure>(overallNodes.Count);
    for (var eachNodeList = overallNodes.GetEnumerator(); eachNodeList.MoveNext();) {
      Substructure newSubstructure;
      if (groupNodesMode) {
        newSubstructure = new StarLikeRadialSymmetricSubstructure(eachNodeList.Current, graph, organicLayout);
      } else if (starSubstructureStyle == StarSubstructureStyle.Radial || starSubstructureStyle == StarSubstructureStyle.RadialNested) {
        newSubstructure = new RadialSubstructure(eachNodeList.Current, graph, organicLayout);
      } else {
        newSubstructure = new CircularSubstructure(eachNodeList.Current, graph, organicLayout);
      }
      determinedSubstructures.Add(newSubstructure);
    }
    return determinedSubstructures;
  }

  protected internal override object GetNodeType(Node node) {
    // Without type separation every node reports the same default type, so leaves of different
    // types end up in one candidate list.
    if (!organicLayout.StarSubstructureTypeSeparation) {
      return DefaultNodeType;
    }
    return base.GetNodeType(node);
  }

  /// <summary>
  /// Routes Pruning's virtual hooks to the owning tool, so candidate search uses the tool's
  /// prunability, compatibility and node type rules instead of the accept-everything defaults.
  /// </summary>
  private sealed class ToolPruning : Pruning {
    private readonly SubstructureTool tool;

    internal ToolPruning(SubstructureTool tool) {
      this.tool = tool;
    }

    internal override bool IsPrunableNode(Node node) {
      return tool.IsPrunableNode(node);
    }

    internal override bool IsCompatibleToNode(Node node, Node incidentNode) {
      return tool.IsCompatibleToNode(node, incidentNode);
    }

    internal override object GetGroupValueOrDefault(Node node) {
      return tool.GetNodeType(node);
    }
  }
}
}
