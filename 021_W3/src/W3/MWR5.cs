/*
 * Routes groups of edges that share a port group or edge group id at one node through a common
 * trunk, and then takes the trunk apart again. The static passes run first. LWRY and lWRO group a
 * node's edges by id, zWRr and CreateHyperEdge build SWMa objects, and mWRo with
 * PerformOptimization adds a fake node and a fake partner edge to each SWMa and moves its
 * hierarchical members onto that node. During path search the instance methods work only when the
 * EdgeRoutingData has bordered networks. They collect the entrances of member paths that are
 * already routed, offer them as extra start entrances, give members relaxed port candidates once
 * the partner edge is routed, and merge matching first entrances in FinalizeEdges. bWRb then moves
 * every edge back to the common node and removes the fake node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  // ReSharper disable once InconsistentNaming
  internal class MWR5 : PathSearchExtension
  {
    /// <summary>
    /// Set once in Initialize from HasBorderedNetworks. While it is false, every override returns
    /// at once and the two entrance collections are never allocated.
    /// </summary>
    private bool isEnabled;

    /// <summary>
    /// The SWMa of the edge being routed, or null when that edge has none or its SWMa has no group
    /// node. InitializeCurrentEdge compares it by reference, so the entrance cache is rebuilt only
    /// when routing moves on to a different SWMa.
    /// </summary>
    private SWMa currentHyperEdge;
    /// <summary>
    /// Gate set for entrancesToBeAppended: an entrance is listed only when AddIfAbsent on this set
    /// lets it through, so repeated collection from several paths does not list it twice.
    /// </summary>
    private ISet<CellEntrance> appendedEntrances;
    /// <summary>
    /// Entrances taken from paths already found for members of currentHyperEdge.
    /// InitializeCurrentEdge and FinalizeCurrentEdge fill it, and AppendStartEntrances hands its
    /// entries to the search as extra start entrances.
    /// </summary>
    private IList<CellEntrance> entrancesToBeAppended;
    /// <summary>
    /// Holds the negation of the current edge's SelfLoop flag. AppendStartEntrances adds entrances
    /// only while it is true.
    /// </summary>
    private bool isProperSelfLoop;

    /// <summary>
    /// Allocates the entrance caches only when bordered networks exist. Every SWMa that already has
    /// a group node then gets its port candidates prepared by InitializeOptimizedHyperEdge, before
    /// any edge is routed.
    /// </summary>
    protected internal override void Initialize(PathSearchConfiguration configuration)
    {
      base.Initialize(configuration);
      var edgeDataProvider = configuration.GetLayoutDataProvider();
      isEnabled = edgeDataProvider.HasBorderedNetworks();
      if (isEnabled)
      {
        appendedEntrances = new HashSet<CellEntrance>();
        entrancesToBeAppended = new List<CellEntrance>();
        foreach (var hyperEdge in edgeDataProvider.BorderedNetworks())
        {
          // PerformOptimization is where SetGroupNode is called. Only SWMa objects it processed
          // pass this check, here and in InitializeCurrentEdge, FinalizeEdges and bWRb.
          if (hyperEdge.HasGroupNode())
          {
            InitializeOptimizedHyperEdge(configuration, edgeDataProvider, hyperEdge);
          }
        }
      }
    }

    /// <summary>
    /// Looks up the SWMa of Context.CurrentEdge. When it differs from the cached one, both caches
    /// are emptied and refilled from the members of the new SWMa whose routes are known. Results
    /// stored on the SWMa come first and the context's path results are the fallback, so later
    /// members can start from cells the earlier ones already crossed.
    /// </summary>
    protected internal override void InitializeCurrentEdge()
    {
      if (!isEnabled)
      {
        return;
      }

      var edgeDataProvider = Configuration.GetLayoutDataProvider();
      var currentHyperEdge = edgeDataProvider.GetBorderedNetwork(Context.CurrentEdge);
      // Clearing the field here makes AppendStartEntrances and FinalizeCurrentEdge skip this edge.
      if (currentHyperEdge == null || !currentHyperEdge.HasGroupNode())
      {
        this.currentHyperEdge = null;
        return;
      }

      // Updated for every edge, even one of the same SWMa, because it depends on the edge itself
      // and not on the SWMa.
      isProperSelfLoop = !Context.CurrentEdge.SelfLoop;

      // Consecutive edges of the same SWMa keep the cache as it is, including the entrances
      // FinalizeCurrentEdge added after each of them was routed.
      if (!ReferenceEquals(currentHyperEdge, this.currentHyperEdge))
      {
        this.currentHyperEdge = currentHyperEdge;
        // The list and its gate set are cleared together so that the set never blocks an entrance
        // the list no longer holds.
        entrancesToBeAppended.Clear();
        appendedEntrances.Clear();

        if (this.currentHyperEdge != null)
        {
          // A resource-flow SWMa leaves both caches empty, so no start entrances are added for its
          // members.
          if (this.currentHyperEdge.IsResourceFlow())
          {
            return;
          }

          foreach (var e in currentHyperEdge.GetEdges())
          {
            // Only non-hierarchical members contribute entrances here.
            if (edgeDataProvider.IsHierarchicalEdge(e))
            {
              continue;
            }
            // A member can map to a different SWMa. Only members whose GetBorderedNetwork is this
            // same object are used.
            if (!ReferenceEquals(edgeDataProvider.GetBorderedNetwork(e), currentHyperEdge))
            {
              continue;
            }

            PathSearchResult optimizedResult = null;
            // A result stored on the SWMa itself takes priority. Otherwise the wW8D of the
            // context's path info is used, and it stays null when the context has no path for the
            // member.
            if (currentHyperEdge.GetSearchResult(e) != null)
            {
              optimizedResult = currentHyperEdge.GetSearchResult(e);
            }
            else
            {
              var info = Context.GetPathSearchResults().GetPath(e);
              if (info != null)
              {
                optimizedResult = info.wW8D;
              }
            }

            // Entrances are taken only from members whose source is the common node.
            if (optimizedResult != null && ReferenceEquals(e.Source, currentHyperEdge.GetCommonNode()))
            {
              var entrances = optimizedResult.GetEntrances();
              for (var i = 0; i < entrances.Size(); i++)
              {
                var entrance = entrances.Get(i);
                var cell = entrance.Cell;
                // Clearing the settled flag and zeroing the costs lets the entrance be expanded
                // again as a fresh start with no cost carried over from the earlier search.
                entrance.SetSettled(false);
                entrance.Costs = 0;
                // Skips cells that intersect the member's target node or lie within node-to-edge
                // distance of it, and entrances lacking an EnterInterval or a PreviousEntrance.
                // The AddIfAbsent gate keeps the list free of duplicates.
                if (!IsIgnoringOccupationCell(cell, e.Target)
                    && entrance.EnterInterval != null && entrance.PreviousEntrance != null
                    && CollectionUtil.AddIfAbsent(appendedEntrances, entrance))
                {
                  entrancesToBeAppended.Add(entrance);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// True when the node is in either the cell's intersecting-node list or its
    /// node-to-edge-distance list. A null list counts as not containing the node.
    /// </summary>
    private bool IsIgnoringOccupationCell(PartitionCell cell, Node node)
    {
      IList<Node> cellNodes = cell.GetIntersectingNodes();
      if (cellNodes != null && cellNodes.Contains(node))
      {
        return true;
      }

      IList<Node> nodesInNodeToEdgeDistance = cell.GetNodesInNodeToEdgeDistance();
      return nodesInNodeToEdgeDistance != null && nodesInNodeToEdgeDistance.Contains(node);
    }

    /// <summary>
    /// Gives the partner edge a single Any-side candidate on its target side. Each member then has
    /// its candidates read on the side facing the group or common node, after which that side's
    /// mapping is cleared to null. The candidate lists that are usable under FitDoesSidesConstraint
    /// are sorted largest first, and the largest goes to the partner edge's source side. For
    /// example, lists of sizes 2, 5, 5 sort to 5, 5, 2, and the earlier of the two size-5 lists is
    /// used.
    /// </summary>
    private static void InitializeOptimizedHyperEdge(PathSearchConfiguration context, zaldaNia.Layout.Internal.EdgeRoutingData edgeDataProvider, SWMa hyperEdge)
    {
      var representativeEdge = hyperEdge.GetPartnerEdge();
      edgeDataProvider.MapPortCandidates(representativeEdge, CreateSinglePortCandidates(), false);

      var sharedPortCandidates = new List<IList<LayoutPortCandidate>>();
      foreach (var edge in hyperEdge.GetEdges())
      {
        var candidateProvider = context.GetPortCandidateInfo(edge);
        // The member's source-side candidates are read when its source is the group node or the
        // common node. Otherwise its target-side candidates are read.
        var sourceSide = edge.Source == hyperEdge.GetGroupNode() || edge.Source == hyperEdge.GetCommonNode();
        var portCandidates = candidateProvider.LWq8(sourceSide);

        if (FitDoesSidesConstraint(portCandidates))
        {
          sharedPortCandidates.Add(portCandidates);
        }

        edgeDataProvider.MapPortCandidates(edge, null, sourceSide);
      }

      // When no member has a usable list, the partner edge keeps only the single Any candidate set
      // at the start.
      if (!CollectionOps.IsNullOrEmpty(sharedPortCandidates))
      {
        ListHelpers.StableSort(sharedPortCandidates, new SharedPortCandidatesComparer());
        edgeDataProvider.MapPortCandidates(representativeEdge, sharedPortCandidates[0], true);
      }
    }

    /// <summary>
    /// Negating the count comparison puts longer lists first. StableSort keeps lists of equal
    /// length in member order.
    /// </summary>
    private sealed class SharedPortCandidatesComparer : IComparer<IList<LayoutPortCandidate>>
    {
      public int Compare(IList<LayoutPortCandidate> x, IList<LayoutPortCandidate> y)
      {
        return -W3.IEnumerableExtensions.Compare(x.Count, y.Count);
      }
    }

    /// <summary>
    /// True when at least one candidate is concrete or names a side other than Any. A null or empty
    /// list gives false. For example, a list holding an unconstrained Any candidate and a Top
    /// candidate passes because of the Top one.
    /// </summary>
    private static bool FitDoesSidesConstraint(IList<LayoutPortCandidate> candidates)
    {
      if (candidates == null)
      {
        return false;
      }
      foreach (var candidate in candidates)
      {
        if (!DoesAnySideConstraint(candidate))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A candidate counts as unconstrained only when it is non-concrete and its side is Any.
    /// </summary>
    private static bool DoesAnySideConstraint(LayoutPortCandidate p)
    {
      return !p.IsConcrete && p.Side == PortSides.Any;
    }

    /// <summary>
    /// Adds the cached entrances as extra starts, but only when this edge's request begins at the
    /// group node and isProperSelfLoop holds. With direct group content routing, only a return-edge
    /// SWMa gets this far. The settled flag and costs are reset once more because the previous
    /// search may have changed them.
    /// </summary>
    protected internal override void AppendStartEntrances(IList<CellEntrance> entrancesToBeExpanded)
    {
      if (!isEnabled || currentHyperEdge == null)
      {
        return;
      }

      if (isProperSelfLoop)
      {
        var context = Context;
        if (!ReferenceEquals(currentHyperEdge.GetGroupNode(), context.CurrentRequest.Source.Data))
        {
          return;
        }
        var directGroupContentEdgeRouting = context.CurrentRequest.Descriptor.DirectGroupContentEdgeRouting;
        if (!currentHyperEdge.IsReturnEdge() && directGroupContentEdgeRouting)
        {
          return;
        }

        foreach (var appendedEntrance in entrancesToBeAppended)
        {
          var cell = appendedEntrance.Cell;
          var isSourceCell = context.IsSourceCell(cell);
          var isTargetCell = context.IsTargetCell(cell);

          // Because && binds tighter than ||, an entrance is added when its cell is neither a
          // source nor a target cell, or, under direct routing, when the cell is not both. For
          // example, a cell that is only a source cell is added with direct routing and skipped
          // without it.
          if (!isSourceCell && !isTargetCell || directGroupContentEdgeRouting && (!isSourceCell || !isTargetCell))
          {
            appendedEntrance.SetSettled(false);
            appendedEntrance.Costs = 0;
            entrancesToBeExpanded.Add(appendedEntrance);
          }
        }
      }
    }

    /// <summary>
    /// Drops the references to the SWMa and the entrance caches after base cleanup. isEnabled keeps
    /// the value Initialize set.
    /// </summary>
    protected internal override void CleanUp()
    {
      base.CleanUp();
      currentHyperEdge = null;
      entrancesToBeAppended = null;
      appendedEntrances = null;
    }

    /// <summary>
    /// Merges the starts of member paths in passes. Each pass takes the first remaining member as
    /// the reference and groups every member whose first entrance matches it. When a group has more
    /// than one path, it is split into BundleSpine pieces. The grouped members are then removed.
    /// The reference member is always selected, so every pass shrinks the list and the loop ends.
    /// </summary>
    private void UnifyEntrances(PathSearchContext context, SWMa ownerEdge)
    {
      // Grid settings for the EdgeRouter, handed to every BundleSpine that is created.
      var portCalculatorConfiguration = Configuration.EdgeRouter.Grid;

      var portOptimizationInfoList = new List<PortOptimizationInfo>(context.Edges.Count);

      // pick up results for member edges
      foreach (var memberEdge in ownerEdge.GetEdges())
      {
        // The live path search result comes first, and nWt1 of the stored results is the fallback.
        // A member with neither is left out.
        var result = context.GetPathSearch().GetResult(memberEdge);
        result ??= context.GetPathSearchResults().nWt1(memberEdge);
        if (result != null)
        {
          portOptimizationInfoList.Add(new PortOptimizationInfo(memberEdge, result));
        }
      }

      while (!CollectionOps.IsNullOrEmpty(portOptimizationInfoList))
      {
        CellEntrance nextEntrance = null;
        var infos = new List<EdgeCellRoute>(portOptimizationInfoList.Count);
        var selectedPortOptimizationInfo = new List<PortOptimizationInfo>(portOptimizationInfoList.Count);

        for (var i = 0; i < portOptimizationInfoList.Count; i++)
        {
          var info = portOptimizationInfoList[i];
          var entrance = info.Result.GetEntrance(0);

          if (nextEntrance == null)
          {
            nextEntrance = entrance;
            selectedPortOptimizationInfo.Add(info);
            infos.Add(context.GetPathSearchResults().GetPath(info.Edge));
          }
          else
          {
            // Entrances that are not Equal still join the group when they share the cell and the
            // enter direction and, if the reference has an interval, the same interval range. When
            // the reference has no interval, the range is not compared.
            if (!nextEntrance.Equals(entrance))
            {
              // mismatch occurred
              if (!nextEntrance.Cell.Equals(entrance.Cell) ||
                  nextEntrance.EnterDirection != entrance.EnterDirection ||
                  (nextEntrance.EnterInterval != null &&
                   !nextEntrance.EnterInterval.HasSameRange(entrance.EnterInterval)))
              {
                continue;
              }
            }

            infos.Add(context.GetPathSearchResults().GetPath(info.Edge));
            selectedPortOptimizationInfo.Add(info);
          }
        }

        // A single path needs no bundling. Otherwise one root spine over all grouped paths is
        // queued, and each spine taken from the front adds its CreateSubSpines result to the queue
        // until the queue's tRP reaches zero.
        if (infos.Count > 1)
        {
          var queue = new YList<BundleSpine>();
          queue.Add(new BundleSpine(infos, 0, portCalculatorConfiguration));
          while (queue.tRP != 0)
          {
            var list = queue.RemoveAt(0).CreateSubSpines();
            if (list.Count > 0)
            {
              queue.Splice(list);
            }
          }
        }

        // For example, with three members where only the first two share a first entrance, pass
        // one bundles those two and removes them. Pass two sees only the third, bundles nothing,
        // and clears the list.
        if (portOptimizationInfoList.Count == selectedPortOptimizationInfo.Count)
        {
          // no mismatch occurred
          portOptimizationInfoList.Clear();
        }
        else
        {
          CollectionOps.RemoveAll(portOptimizationInfoList, selectedPortOptimizationInfo);
        }
      }
    }
    /// <summary>
    /// Runs UnifyEntrances once for each SWMa that is reached through the context's edges, has a
    /// group node and is not a resource flow. HashSet.Add returns false for an SWMa already
    /// handled, which prevents a repeat.
    /// </summary>
    protected internal override void FinalizeEdges()
    {
      if (!isEnabled)
      {
        return;
      }

      var edgeDataProvider = Configuration.GetLayoutDataProvider();

      var processedOwners = new HashSet<SWMa>();
      foreach (var edge in Context.Edges)
      {
        var ownerEdge = edgeDataProvider.GetBorderedNetwork(edge);
        if (ownerEdge != null && ownerEdge.HasGroupNode() && !ownerEdge.IsResourceFlow() && processedOwners.Add(ownerEdge))
        {
          UnifyEntrances(Context, ownerEdge);
        }
      }
    }
    /// <summary>
    /// After an edge is routed, there are two cases. When it is the partner edge, the direction in
    /// which its path enters its last cell decides the relaxed port candidates for every member.
    /// For any other member of the SWMa, its path's entrances join the cache so that later members
    /// can start from them.
    /// </summary>
    protected internal override void FinalizeCurrentEdge()
    {
      if (!isEnabled || currentHyperEdge == null)
      {
        return;
      }

      var currentEdge = Context.CurrentEdge;

      var pathSearchResult = Context.GetPathSearch().GetResult(currentEdge);
      if (pathSearchResult == null)
      {
        return;
      }

      if (ReferenceEquals(currentHyperEdge.GetPartnerEdge(), currentEdge))
      {
        // The last entrance is the point where the partner path enters its final cell.
        var ownerDirection = pathSearchResult.GetEntrance(pathSearchResult.CellEntranceCount - 1).EnterDirection;

        // relaxed port candidates for member edges
        foreach (var memberEdge in currentHyperEdge.GetEdges())
        {
          // A member whose source is the group node gets its target candidates replaced. Any other
          // member gets its source candidates replaced.
          var sourceSide = memberEdge.Source == currentHyperEdge.GetGroupNode();
          var candidates = GetRelaxedPortCandidates(memberEdge, ownerDirection);

          var edgeCandidates = Context.GetAdjacencyHandler(memberEdge);
          if (sourceSide)
          {
            edgeCandidates.SetTargetPortCandidates(candidates);
          }
          else
          {
            edgeCandidates.SetSourcePortCandidates(candidates);
          }
        }
      }
      else
      {
        // Entrances are reset and filtered with the same cell rule as AppendStartEntrances, so
        // only entrances that AppendStartEntrances could later use are cached.
        var directGroupContentEdgeRouting = Context.CurrentEdgeDescriptor.DirectGroupContentEdgeRouting;
        var entrances = pathSearchResult.GetEntrances();
        for (var i = 0; i < entrances.Size(); i++)
        {
          var entrance = entrances.Get(i);
          var cell = entrance.Cell;
          entrance.SetSettled(false);
          entrance.Costs = 0;

          var isSourceCell = Context.IsSourceCell(cell);
          var isTargetCell = Context.IsTargetCell(cell);

          if (!isSourceCell && !isTargetCell || directGroupContentEdgeRouting && (!isSourceCell || !isTargetCell))
          {
            if (entrance.EnterInterval != null && entrance.PreviousEntrance != null && CollectionUtil.AddIfAbsent(appendedEntrances, entrance))
            {
              entrancesToBeAppended.Add(entrance);
            }
          }
        }
      }
    }
    /// <summary>
    /// Gives one candidate on the side matching the enter direction, with 0 as the third
    /// CreateFixed argument, and the two perpendicular sides with the edge's BendCost instead. For
    /// example, Up with a BendCost of 3 gives Top 0, Right 3, Left 3. A null direction leaves the
    /// list empty.
    /// </summary>
    private IList<LayoutPortCandidate> GetRelaxedPortCandidates(Edge edge, Direction? ownerEnterDirection)
    {
      IList<LayoutPortCandidate> relaxedCandidatesForEdge = new List<LayoutPortCandidate>();
      // Read from the member's own descriptor, so each member's perpendicular sides carry that
      // member's bend cost.
      var bandConstraint = Configuration.GetLayoutDataProvider().GetEdgeDescriptor(edge).EdgeRouterCosts.BendCost;

      switch (ownerEnterDirection)
      {
        case Direction.Up:
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, 0, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, bandConstraint, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, bandConstraint, 1));
          break;
        case Direction.Right:
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, 0, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, bandConstraint, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, bandConstraint, 1));
          break;
        case Direction.Down:
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, 0, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, bandConstraint, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, bandConstraint, 1));
          break;
        case Direction.Left:
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, 0, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, bandConstraint, 1));
          relaxedCandidatesForEdge.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, bandConstraint, 1));
          break;
      }
      return relaxedCandidatesForEdge;
    }

    /// <summary>
    /// One candidate on side Any at the origin offset, used for the partner edge's target side.
    /// </summary>
    private static IList<LayoutPortCandidate> CreateSinglePortCandidates()
    {
      return new List<LayoutPortCandidate> { LayoutPortCandidate.CreateFixed(PortSides.Any, PointD.Origin, 0, 1) };
    }

    /// <summary>
    /// Groups each node's edges by port group id and keeps only the ids that occur more than once
    /// or sit at both ends of a self loop. Each group is split into edges owned by this node and
    /// regular ones. Regular groups whose edges are all short get their port group ids turned into
    /// edge group ids, and the other groups become SWMa objects. The created SWMa objects that pass
    /// IsOptimizableHyperEdge are returned. Those that fail, and whose representative edge ends at
    /// the common node, have their members reverted.
    /// </summary>
    internal static List<SWMa> LWRY(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData edgeDataProvider, IMapper<Edge, FixedPortGroupNode> edgeOwnershipProvider)
    {
      var unoptimizableEdges = new List<SWMa>();

      foreach (var node in graph.Collect_All_Nodes())
      {
        var inOutEdgesMap = new Myk<object, YList<Edge>>();
        var neighborSet = new HashSet<object>();
        var neighbors = new List<object>();

        foreach (var edge in node.OutEdges)
        {
          // For out edges, the source-side port group id is read. Edges without one are ignored.
          var neighbor = edgeDataProvider.GetPortGroupId(edge, true);

          if (neighbor == null)
          {
            continue;
          }

          // The first sighting records the id in order, and a repeat marks it as shared in
          // neighborSet. For example, out edges with ids A, A, B mark A only, so B is skipped in
          // the loop below.
          if (!inOutEdgesMap.ContainsKey(neighbor))
          {
            inOutEdgesMap[neighbor] = new YList<Edge>();
            neighbors.Add(neighbor);
          }
          else
          {
            neighborSet.Add(neighbor);
          }

          inOutEdgesMap[neighbor].Add(edge);
        }

        foreach (var edge in node.InEdges)
        {
          var neighbor = edgeDataProvider.GetPortGroupId(edge, false);

          if (neighbor == null)
          {
            continue;
          }

          // A self loop with the same id at both ends marks the id as shared on its own, and is
          // not added to the group a second time since its out side was already added.
          if (edge.SelfLoop && neighbor.Equals(edgeDataProvider.GetPortGroupId(edge, true)))
          {
            neighborSet.Add(neighbor);
            continue;
          }

          if (!inOutEdgesMap.ContainsKey(neighbor))
          {
            inOutEdgesMap[neighbor] = new YList<Edge>();
            neighbors.Add(neighbor);
          }
          else
          {
            neighborSet.Add(neighbor);
          }

          inOutEdgesMap[neighbor].Add(edge);
        }

        foreach (var neighbor in neighbors)
        {
          if (!neighborSet.Contains(neighbor))
          {
            continue;
          }

          var ownerList = inOutEdgesMap[neighbor];
          var regularEdges = new YList<Edge>();
          var ownedEdges = new YList<Edge>();

          foreach (var edge in ownerList)
          {
            // An edge counts as owned only when edgeOwnershipProvider maps it to a
            // FixedPortGroupNode whose fWuZ is this node. With a null provider every edge is
            // regular.
            var owner = edgeOwnershipProvider?[edge];
            if (owner != null && ReferenceEquals(owner.fWuZ(), node))
            {
              ownedEdges.Add(edge);
            }
            else
            {
              regularEdges.Add(edge);
            }
          }

          if (regularEdges.Count > 1)
          {
            // Short groups get no SWMa. Each matching end moves its id from the port group to the
            // edge group, which is what lWRO later groups by.
            if (AreEdgesShort(regularEdges, graph, edgeDataProvider))
            {
              foreach (var edge in regularEdges)
              {
                var source = edgeDataProvider.GetPortGroupId(edge, true);
                if (neighbor.Equals(source))
                {
                  edgeDataProvider.SetPortGroupId(edge, null, true);
                  edgeDataProvider.SetEdgeGroupId(edge, source, true);
                }
                var target = edgeDataProvider.GetPortGroupId(edge, false);
                if (neighbor.Equals(target))
                {
                  edgeDataProvider.SetPortGroupId(edge, null, false);
                  edgeDataProvider.SetEdgeGroupId(edge, target, false);
                }
              }
            }
            else
            {
              var ownedNeighborRegularEdgesHE = CreateHyperEdge(edgeDataProvider, node, regularEdges, false, false, neighbor);
              if (ownedNeighborRegularEdgesHE != null)
              {
                unoptimizableEdges.Add(ownedNeighborRegularEdgesHE);
              }
            }
          }

          // Owned edges form their own SWMa, built with the self-loop flag set, once there are at
          // least two of them.
          if (ownedEdges.Count <= 1) continue;
          {
            var ownedNeighborOwnedEdgesHE = CreateHyperEdge(edgeDataProvider, node, ownedEdges, true, false, neighbor);
            if (ownedNeighborOwnedEdgesHE != null)
            {
              unoptimizableEdges.Add(ownedNeighborOwnedEdgesHE);
            }
          }
        }
      }

      // Holds the created SWMa objects that IsOptimizableHyperEdge accepts. These form the result.
      var optimizedEdges = new List<SWMa>();
      if (!CollectionOps.IsNullOrEmpty(unoptimizableEdges))
      {
        foreach (var hyperEdge in unoptimizableEdges)
        {
          if (IsOptimizableHyperEdge(hyperEdge, edgeDataProvider, graph, edgeOwnershipProvider))
          {
            optimizedEdges.Add(hyperEdge);
          }
          else
          {
            // Only a failing SWMa whose representative edge ends at the common node has its
            // members reverted. The others are left as created.
            if (GetsTargetPort(GetRepresentativeEdge(hyperEdge), hyperEdge.GetCommonNode()))
            {
              RevertOptimizedEdges(hyperEdge, edgeDataProvider);
            }
          }
        }
      }
      return optimizedEdges;
    }

    /// <summary>
    /// Returns the first member that is not a self loop, or the first member when all members are
    /// self loops.
    /// </summary>
    private static Edge GetRepresentativeEdge(SWMa hyperEdge)
    {
      foreach (var member in hyperEdge.GetEdges())
      {
        if (!member.SelfLoop)
        {
          return member;
        }
      }
      return hyperEdge.GetEdges().First;
    }

    /// <summary>
    /// A group is short only if every edge's distance between the margin bounds of its endpoint
    /// nodes, less the minimum first and last segment lengths, is at most 150. For example, a
    /// distance of 200 with minimums of 30 and 30 leaves 140, which still counts as short. An empty
    /// list is short.
    /// </summary>
    private static bool AreEdgesShort(YList<Edge> ownerList, LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData edgeDataProvider)
    {
      const int sensitivity = 150;
      foreach (var edge in ownerList)
      {
        var sourceBounds = NodeMarginSupport.GetBoundsWithMargins(graph, edge.Source);
        var targetBounds = NodeMarginSupport.GetBoundsWithMargins(graph, edge.Target);
        var borderDistance = RectangleOps.DistanceBetween(sourceBounds, targetBounds);
        var edgeRouterDescriptor = edgeDataProvider.GetEdgeDescriptor(edge);
        if (edgeRouterDescriptor != null)
        {
          borderDistance -= edgeRouterDescriptor.MinimumFirstSegmentLength;
          borderDistance -= edgeRouterDescriptor.MinimumLastSegmentLength;
        }
        if (borderDistance > sensitivity)
        {
          return false;
        }
      }
      return true;
    }
    /// <summary>
    /// Each member gets a descriptor copy that is reverted and then mapped back. The copy is taken
    /// before any change, so RevertEdgeOwnerships still reads the old descriptor.
    /// </summary>
    private static void RevertOptimizedEdges(SWMa hyperEdge, zaldaNia.Layout.Internal.EdgeRoutingData optimizationDataProvider)
    {
      // swap min lengths and remove HE from edge data maps
      foreach (var member in hyperEdge.GetEdges())
      {
        var reverseDescriptor = optimizationDataProvider.GetEdgeDescriptor(member).CreateCopy();
        RevertEdgeOwnerships(member, hyperEdge, reverseDescriptor, optimizationDataProvider);
        optimizationDataProvider.MapEdgeDescriptor(member, reverseDescriptor);
      }
    }

    /// <summary>
    /// Reverses the edge's state and swaps its endpoints in the SWMa and in any secondary network.
    /// The target descriptor then gets the mapped descriptor's first and last minimum lengths
    /// swapped and its intermediate points reversed. The caller must map the target descriptor only
    /// after this call, because the values are read from the descriptor still mapped.
    /// </summary>
    private static void RevertEdgeOwnerships(Edge edge, SWMa hyperEdge, EdgeRouterEdgeDescriptor descriptor, zaldaNia.Layout.Internal.EdgeRoutingData dropbox)
    {
      dropbox.ReverseBackState(edge);
      hyperEdge.SwapEndpoints(edge);
      var owner = dropbox.GetSecondaryBorderedNetwork(edge);
      if (owner != null)
      {
        owner.SwapEndpoints(edge);
      }

      var optimizedEdgeDescriptor = dropbox.GetEdgeDescriptor(edge);
      descriptor.MinimumLastSegmentLength = optimizedEdgeDescriptor.MinimumFirstSegmentLength;
      descriptor.MinimumFirstSegmentLength = optimizedEdgeDescriptor.MinimumLastSegmentLength;
      descriptor.IntermediateRoutingPoints = optimizedEdgeDescriptor.IntermediateRoutingPoints?.Reverse();
    }
    /// <summary>
    /// Returns true at once for return edges, and, when the common node is a group node, for any
    /// member with an orthogonal connection. Otherwise it returns true at the first member that is
    /// owned, is not hierarchical, repeats an opposite node, meets the common node on the other end
    /// than the representative edge does, or maps to another SWMa. False means no member met any of
    /// these.
    /// </summary>
    private static bool IsOptimizableHyperEdge(SWMa candidateHE, zaldaNia.Layout.Internal.EdgeRoutingData optimizationDataProvider, LayoutGraph graph, IMapper<Edge, FixedPortGroupNode> edgeOwnershipProvider)
    {
      if (candidateHE.IsReturnEdge())
      {
        return true;
      }
      var common = candidateHE.GetCommonNode();
      if (graph.IsGroupNode(common))
      {
        foreach (var ownerEdge in candidateHE.GetEdges())
        {
          if (IsOrthogonalConnection(ownerEdge, common, common.Layout.Bounds,
            optimizationDataProvider))
          {
            return true;
          }
        }
      }

      var haveCommonSource = GetsSourcePort(GetRepresentativeEdge(candidateHE), common);
      var set = new HashSet<Node>();
      foreach (var edge in candidateHE.GetEdges())
      {
        if (edgeOwnershipProvider != null && edgeOwnershipProvider[edge] != null)
        {
          return true;
        }

        if (!optimizationDataProvider.IsHierarchicalEdge(edge))
        {
          return true;
        }

        // each opposite node must appear at most once
        var otherNodeWithIndividualPort = edge.Opposite(common);
        if (!set.Add(otherNodeWithIndividualPort))
        {
          return true;
        }

        // && binds tighter than ||, so there are three alternatives here. For example, when the
        // representative starts at the common node and this member ends there, the first
        // alternative holds.
        if (haveCommonSource &&
            !GetsSourcePort(edge, common) ||
            !haveCommonSource &&
            !GetsTargetPort(edge, common) ||
            !ReferenceEquals(optimizationDataProvider.GetBorderedNetwork(edge), candidateHE))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// True only when the edge has candidates on the end at the node and jWuV accepts every one of
    /// them for the given border. Null or empty candidate lists give false.
    /// </summary>
    private static bool IsOrthogonalConnection(Edge edge, Node node, RectD border,
        zaldaNia.Layout.Internal.EdgeRoutingData optimizationDataProvider)
    {
      var candidateProvider = optimizationDataProvider.GetEdgeEndpoint(edge);
      var sourceSide = GetsSourcePort(edge, node);
      var portCandidates = candidateProvider.gWqO(sourceSide);

      if (portCandidates == null || CollectionUtil.IsNullOrEmpty(portCandidates))
      {
        return false;
      }

      foreach (var candidate in portCandidates)
      {
        if (!GroupNodePathSearchExtension.jWuV(border, candidateProvider, candidate, sourceSide))
        {
          return false;
        }
      }

      return true;

    }

    private static bool GetsSourcePort(Edge edge, Node node) => edge.Source == node;

    private static bool GetsTargetPort(Edge edge, Node node) => edge.Target == node;

    /// <summary>
    /// Picks the side along the larger of the two axis offsets from p to the new location. For
    /// example, from (0,0) to (10,3) gives Right. A tie goes to the vertical axis, so (5,5) gives
    /// Bottom, and equal points give Top.
    /// </summary>
    private static PortSides GetSideConfigurationConstraint(IPoint p, IPoint newPortLocation)
    {
      if (Math.Abs(p.Y - newPortLocation.Y) < Math.Abs(p.X - newPortLocation.X))
      {
        return p.X < newPortLocation.X ? PortSides.Right : PortSides.Left;
      }
      else
      {
        return p.Y < newPortLocation.Y ? PortSides.Bottom : PortSides.Top;
      }
    }

    /// <summary>
    /// Does the same per-node grouping as LWRY, but by edge group id. Each id seen more than once,
    /// or at both ends of a self loop, becomes a NeighborEdgeGroup holding its edges. Nodes left
    /// with no group get no entry in the result.
    /// </summary>
    internal static Myk<Node, List<NeighborEdgeGroup>> lWRO(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData edgeDataProvider)
    {
      var nodes = graph.Collect_All_Nodes();
      var edgeOwnershipMap = new Myk<Node, List<NeighborEdgeGroup>>();
      for (var j = 0; j < nodes.Length; j++)
      {
        var redundant = new HashSet<object>();
        var node = nodes[j];
        var neighbors = new List<NeighborEdgeGroup>();
        var map = new Myk<object, NeighborEdgeGroup>();

        foreach (var edge in node.OutEdges)
        {
          var neighbor = edgeDataProvider.GetEdgeGroupId(edge, true);
          if (neighbor == null)
          {
            continue;
          }

          if (!map.ContainsKey(neighbor))
          {
            var pair = new NeighborEdgeGroup(neighbor);
            map[neighbor] = pair;
            neighbors.Add(pair);
          }
          else
          {
            redundant.Add(neighbor);
          }

          map[neighbor].e5G2.Add(edge);
        }

        foreach (var edge in node.InEdges)
        {
          var neighbor = edgeDataProvider.GetEdgeGroupId(edge, false);
          if (neighbor == null)
          {
            continue;
          }

          if (edge.SelfLoop && neighbor.Equals(edgeDataProvider.GetEdgeGroupId(edge, true)))
          {
            redundant.Add(neighbor);
            continue;
          }

          if (!map.ContainsKey(neighbor))
          {
            var pair = new NeighborEdgeGroup(neighbor);
            map[neighbor] = pair;
            neighbors.Add(pair);
          }
          else
          {
            redundant.Add(neighbor);
          }

          map[neighbor].e5G2.Add(edge);
        }

        // Drops every group whose id was seen only once for this node.
        neighbors.RemoveAll(o => !redundant.Contains(o.g5GW)
        );

        if (!CollectionOps.IsNullOrEmpty(neighbors))
        {
          edgeOwnershipMap[node] = neighbors;
        }
      }

      return edgeOwnershipMap;
    }

    /// <summary>
    /// Lets CollectCommonPoints work either on descriptor intermediate points or on actual edge
    /// paths, and decides which members are compared.
    /// </summary>
    private interface IPointSource
    {
      IEnumerable<IPoint> GetPoints(Edge edge);

      bool IsApplicable(Edge edge);
    }

    /// <summary>
    /// Pairs an edge group id with the edges of one node that carry it. lWRO fills it and zWRr
    /// reads it.
    /// </summary>
    internal sealed class NeighborEdgeGroup
    {
      internal readonly object g5GW;
      internal readonly YList<Edge> e5G2;

      internal NeighborEdgeGroup(object neighbor)
      {
        this.g5GW = neighbor;
        this.e5G2 = new YList<Edge>();
      }
    }


    /// <summary>
    /// Applies to every member and yields the descriptor's intermediate points, or null when the
    /// edge has no descriptor.
    /// </summary>
    private sealed class RoutingPointsSource : IPointSource
    {
      private readonly zaldaNia.Layout.Internal.EdgeRoutingData dataProvider;

      internal RoutingPointsSource(zaldaNia.Layout.Internal.EdgeRoutingData dataProvider)
      {
        this.dataProvider = dataProvider;
      }

      public IEnumerable<IPoint> GetPoints(Edge edge)
      {
        return dataProvider.GetEdgeDescriptor(edge)?.IntermediateRoutingPoints;
      }

      public bool IsApplicable(Edge edge)
      {
        return true;
      }
    }

    /// <summary>
    /// Applies only to non-hierarchical members and yields their full current path from JWRD.
    /// </summary>
    private sealed class PathPointsSource : IPointSource
    {
      private readonly zaldaNia.Layout.Internal.EdgeRoutingData dataProvider;

      internal PathPointsSource(zaldaNia.Layout.Internal.EdgeRoutingData dataProvider)
      {
        this.dataProvider = dataProvider;
      }

      public IEnumerable<IPoint> GetPoints(Edge edge)
      {
        return MWR5.JWRD(edge);
      }

      public bool IsApplicable(Edge edge)
      {
        return !dataProvider.IsHierarchicalEdge(edge);
      }
    }

    /// <summary>
    /// Ties a member edge to the search result that UnifyEntrances compares and removes during its
    /// passes.
    /// </summary>
    private sealed class PortOptimizationInfo
    {
      internal readonly Edge Edge;
      internal readonly PathSearchResult Result;

      internal PortOptimizationInfo(Edge edge, PathSearchResult result)
      {
        Edge = edge;
        Result = result;
      }
    }

    /// <summary>
    /// For each node group from lWRO, a shared single candidate is requested first. When one is
    /// given, it is mapped onto the hierarchical edges on the grouped side. Otherwise the group is
    /// split into owned and regular edges, each part becomes an SWMa built with regular-edge
    /// handling set, and it is kept only when it holds more than one edge.
    /// </summary>
    internal static void zWRr(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter edgeRouter, zaldaNia.Layout.Internal.EdgeRoutingData edgeDataProvider, IMapper<Edge, FixedPortGroupNode> edgeOwnershipProvider, Myk<Node, List<NeighborEdgeGroup>> pairsByNode, List<SWMa> unoptimizableHyperEdges)
    {
      if (pairsByNode.RyI())
      {
        return;
      }

      var nodePortCandidates = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
      var nodePortCandidatesAllocator = new SharedPortCandidateSelector(edgeRouter, nodePortCandidates);

      foreach (var node in graph.Nodes)
      {
        // Nodes without an entry from lWRO are skipped through this null check.
        var node1 = pairsByNode[node];
        if (node1 == null)
        {
          continue;
        }

        foreach (var pair in node1)
        {
          var neighbor = pair.g5GW;
          var owner = pair.e5G2;
          var singlePortCandidate = nodePortCandidatesAllocator.eWqF(owner, node, graph, edgeDataProvider, neighbor);
          if (singlePortCandidate != null)
          {
            ICollection<LayoutPortCandidate> sharedPortCandidates = new YList<LayoutPortCandidate>();
            sharedPortCandidates.Add(singlePortCandidate);
            foreach (var edge in owner)
            {
              if (edgeDataProvider.IsHierarchicalEdge(edge))
              {
                // The source side is used only when the node is the source and the source-side id
                // matches. Otherwise the target side is mapped, and a self loop matching on both
                // ends gets both sides.
                var isSourceSide = edge.Source == node && neighbor.Equals(edgeDataProvider.GetEdgeGroupId(edge, true));
                edgeDataProvider.MapPortCandidates(edge, sharedPortCandidates, isSourceSide);
                if (isSourceSide && edge.Target == node && neighbor.Equals(edgeDataProvider.GetEdgeGroupId(edge, false)))
                {
                  edgeDataProvider.MapPortCandidates(edge, sharedPortCandidates, false);
                }
              }
            }
          }
          else
          {
            var regulars = new YList<Edge>();
            var owneds = new YList<Edge>();

            foreach (var edge in owner)
            {
              var owner2 = edgeOwnershipProvider?[edge];
              if (owner2 != null && ReferenceEquals(owner2.fWuZ(), node))
              {
                owneds.Add(edge);
              }
              else
              {
                regulars.Add(edge);
              }
            }

            var optimizedEdgesWithRegularEdgesHE = CreateHyperEdge(edgeDataProvider, node, regulars, false, true, neighbor);
            if (optimizedEdgesWithRegularEdgesHE != null && regulars.Count > 1)
            {
              unoptimizableHyperEdges.Add(optimizedEdgesWithRegularEdgesHE);
            }

            var selfLoopOptimizedEdgesHE = CreateHyperEdge(edgeDataProvider, node, owneds, true, true, neighbor);
            if (selfLoopOptimizedEdgesHE != null && owneds.Count > 1)
            {
              unoptimizableHyperEdges.Add(selfLoopOptimizedEdgesHE);
            }
          }
        }
      }
    }
    /// <summary>
    /// Runs PerformOptimization for every collected SWMa with one shared EdgeGroupJunctionHelper,
    /// then calls vWxE on the graph once after all of them are done.
    /// </summary>
    internal static void mWRo(LayoutGraph graph, LayoutGraphGrouping grouping, zaldaNia.Layout.Router.EdgeRouter edgeRouter,
      zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationDatabase, IMapper<Edge, FixedPortGroupNode> edgeOwnershipProvider, List<SWMa> unoptimizableHyperEdges)
    {
      if (CollectionOps.IsNullOrEmpty(unoptimizableHyperEdges))
      {
        return;
      }

      var hyperEdgeMediator = new EdgeGroupJunctionHelper(graph, grouping, edgeRouter);

      foreach (var unoptimizableHE in unoptimizableHyperEdges)
      {
        PerformOptimization(graph, edgeRouter, edgeOptimizationDatabase, unoptimizableHE, hyperEdgeMediator, edgeOwnershipProvider);
      }

      hyperEdgeMediator.vWxE(graph);
    }

    /// <summary>
    /// Returns null for an empty list or when no member is hierarchical. Otherwise it builds the
    /// SWMa and registers it through IdentifyBorder before returning it.
    /// </summary>
    private static SWMa CreateHyperEdge(zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationDatabase, Node ownerNode, YList<Edge> sharedEdges, bool isSelfloop, bool withRegularEdges, object otherNode)
    {
      if (sharedEdges.tRP == 0)
      {
        return null;
      }

      var containsAnyArc = false;
      foreach (var edge in sharedEdges)
      {
        if (edgeOptimizationDatabase.IsHierarchicalEdge(edge))
        {
          containsAnyArc = true;
          break;
        }
      }

      if (containsAnyArc)
      {
        var hyperEdge = new SWMa(ownerNode, sharedEdges, isSelfloop, withRegularEdges, otherNode, edgeOptimizationDatabase);
        edgeOptimizationDatabase.IdentifyBorder(hyperEdge);
        return hyperEdge;
      }

      return null;
    }

    /// <summary>
    /// Collects the members that are not hierarchical, in member order.
    /// </summary>
    private static YList<Edge> CollectTransparentEdges(SWMa hyperEdge, zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationDatabase)
    {
      var transparentEdgesInHE = new YList<Edge>();
      foreach (var edge in hyperEdge.GetEdges())
      {
        if (!edgeOptimizationDatabase.IsHierarchicalEdge(edge))
        {
          transparentEdgesInHE.Add(edge);
        }
      }

      return transparentEdgesInHE;
    }

    /// <summary>
    /// Gives an SWMa its own junction. The steps are: choose trunk points, create a fake node at
    /// the last point, reconnect the hierarchical members to that node, shorten their minimum end
    /// segments by the trunk's first segment, and link the common node to the new node with a fake
    /// partner edge. An SWMa whose members are all non-hierarchical is left as it is.
    /// </summary>
    private static void PerformOptimization(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter edgeRouter, zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationDatabase,
        SWMa hyperEdge, EdgeGroupJunctionHelper hyperEdgeMediator, IMapper<Edge, FixedPortGroupNode> owneredges)
    {
      var transparentEdgesInHE = CollectTransparentEdges(hyperEdge, edgeOptimizationDatabase);
      if (transparentEdgesInHE.Count == hyperEdge.GetEdges().Count)
      {
        return;
      }

      var layoutPortPolicy = edgeRouter.CurrentPartition.WWSP;
      var commonNode = hyperEdge.GetCommonNode();

      var edgesInHE = hyperEdge.GetEdges();
      var largestMinLength = 0.0;
      // largestMinLength is the longest minimum segment at the ends the SWMa uses. For example,
      // hierarchical members with minimum first lengths of 20 and 35 give 35, and self loops can
      // add their last length too.
      foreach (var edge in edgesInHE)
      {
        if (edgeOptimizationDatabase.IsHierarchicalEdge(edge))
        {
          var edgeRouterDescriptor = edgeOptimizationDatabase.GetEdgeDescriptor(edge);
          if (hyperEdge.UsesSource(edge))
          {
            largestMinLength = Math.Max(largestMinLength, edgeRouterDescriptor.MinimumFirstSegmentLength);
          }
          if (hyperEdge.UsesTarget(edge))
          {
            largestMinLength = Math.Max(largestMinLength, edgeRouterDescriptor.MinimumLastSegmentLength);
          }
        }
      }

      // Stays Any unless the nearest-transparent-edge branch below chooses a side.
      var newDirectionMapping = PortSides.Any;
      IList<IPoint> optimizedPoints;
      // Without transparent members, the trunk is the shared prefix of the members' intermediate
      // points.
      if (transparentEdgesInHE.tRP == 0)
      {
        optimizedPoints = CollectCommonPoints(hyperEdge, new RoutingPointsSource(edgeOptimizationDatabase));
      }
      else
      {
        optimizedPoints = new List<IPoint>();
        var freePoints = CollectCommonPoints(hyperEdge, new PathPointsSource(edgeOptimizationDatabase));
        var ownerBorder = GetCommonOwnerBorder(hyperEdge, graph, owneredges);
        // A short shared path prefix, a first segment shorter than largestMinLength, or an owner
        // border switches to a two-point trunk taken from the transparent member with the shortest
        // first step.
        if (freePoints.Count <= 2 || GetFirstSegmentLength(freePoints) < largestMinLength || ownerBorder.HasValue)
        {
          var minDistance = Double.MaxValue;
          foreach (var edge in transparentEdgesInHE)
          {
            // The path is oriented so that index 0 lies at the end this SWMa shares. Its second
            // point is then clamped into the owner border if there is one.
            var pointsWithoutBends = OrientPoints(edge, hyperEdge, JWRD(edge));
            var candidate = ClampToBorder(pointsWithoutBends[1], ownerBorder);
            var distance = PointD.Distance(pointsWithoutBends[0], candidate);
            if (distance < minDistance)
            {
              minDistance = distance;
              optimizedPoints.Clear();
              optimizedPoints.Add(pointsWithoutBends[0]);
              // For example, a first point (0,0) and a clamped second point (40,0) give the
              // midpoint (20,0) and the Right side. The second point is kept as it is only when
              // the path has more than two points and there is no border.
              if (pointsWithoutBends.Length > 2 && !ownerBorder.HasValue)
              {
                optimizedPoints.Add(candidate);
              }
              else
              {
                optimizedPoints.Add(GetMidpoint(pointsWithoutBends[0], candidate));
              }
              newDirectionMapping = GetSideConfigurationConstraint(pointsWithoutBends[0], candidate);
            }
          }
        }
        else
        {
          // At most four points are taken, and at most one less than the prefix length. For
          // example, seven prefix points allow four and three allow two. After the first two, the
          // loop stops at the first point outside the node bounds grown by 100 on each side.
          var maxNumberOfOptimizationPoints = Math.Min(4, freePoints.Count - 1);
          double allowedBorderOffset = 100;
          var bounds = commonNode.Layout.Bounds;
          var offsetBorderNodeShape = new RectD(bounds.X - allowedBorderOffset, bounds.Y - allowedBorderOffset,
            bounds.Width + 2 * allowedBorderOffset, bounds.Height + 2 * allowedBorderOffset);
          var e = CollectionUtil.CreateIterator(freePoints);
          while (e.HasNext && optimizedPoints.Count < maxNumberOfOptimizationPoints)
          {
            var nextPoint = (PointD)e.Next();
            if (optimizedPoints.Count >= 2 && !RectangleOps.Contains(offsetBorderNodeShape, nextPoint))
            {
              break;
            }
            optimizedPoints.Add((IPoint)nextPoint);
          }
        }
      }


      PointD resultPoint;
      // With no points, NWxY supplies the junction location. Otherwise the junction sits at the
      // last trunk point, after the members' intermediate points have been trimmed.
      if (CollectionUtil.IsNullOrEmpty(optimizedPoints))
      {
        resultPoint = hyperEdgeMediator.NWxY(hyperEdge, graph, edgeOptimizationDatabase, largestMinLength);
      }
      else
      {
        PreserveNodeRelativeInformation(edgeOptimizationDatabase, hyperEdge, optimizedPoints);
        resultPoint = (PointD)CollectionUtil.TakeLast(optimizedPoints);
      }

      var newCommonNode = edgeOptimizationDatabase.AddFakeNode(resultPoint);

      hyperEdgeMediator.kWx1(newCommonNode, layoutPortPolicy);
      hyperEdge.SetGroupNode(newCommonNode);
      // The distance between the first two trunk points, or 0 with fewer than two. The reconnected
      // ends are shortened by this amount.
      var totalExtension = GetFirstSegmentLength(optimizedPoints);
      var onePortCandidateListOnly = new YList<LayoutPortCandidate> {LayoutPortCandidate.CreateFixed(newDirectionMapping, PointD.Origin, 0, 1)};
      foreach (var edge in edgesInHE)
      {
        if (!edgeOptimizationDatabase.IsHierarchicalEdge(edge))
        {
          continue;
        }
        var edgeDescriptor = edgeOptimizationDatabase.GetEdgeDescriptor(edge);
        var newDescriptor = edgeDescriptor.CreateCopy();

        if (hyperEdge.UsesSource(edge))
        {
          graph.ChangeEdge(edge, newCommonNode, edge.Target, null, RelativePosition.After,
            null,
            RelativePosition.After);

          // For example, a minimum of 30 with an extension of 12 leaves 18, and the single
          // side-constrained candidate is mapped because 18 > 0. An extension of 40 leaves 0.
          // Without transparent members the value is always 0.
          var patchStart = transparentEdgesInHE.tRP == 0 ? 0 : Math.Max(0.0, edgeDescriptor.MinimumFirstSegmentLength - totalExtension);
          newDescriptor.MinimumFirstSegmentLength = patchStart;
          if (patchStart > 0.0)
          {
            edgeOptimizationDatabase.MapPortCandidates(edge, onePortCandidateListOnly, true);
          }

          // A member that uses both ends, such as a self loop at the common node, has its target
          // moved to the new node as well.
          if (hyperEdge.UsesTarget(edge))
          {
            graph.ChangeEdge(edge, edge.Source, newCommonNode, null, RelativePosition.After,
              null,
              RelativePosition.After);

            var patchEnd = transparentEdgesInHE.tRP == 0 ? 0 : Math.Max(0.0, edgeDescriptor.MinimumLastSegmentLength - totalExtension);
            newDescriptor.MinimumLastSegmentLength = patchEnd;
            if (patchEnd > 0.0)
            {
              edgeOptimizationDatabase.MapPortCandidates(edge, onePortCandidateListOnly, false);
            }
          }
        }
        else
        {
          graph.ChangeEdge(edge, edge.Source, newCommonNode, null, RelativePosition.After,
            null,
            RelativePosition.After);

          var patchEnd = transparentEdgesInHE.tRP == 0 ? 0 : Math.Max(0.0, edgeDescriptor.MinimumLastSegmentLength - totalExtension);

          // For a member mapped to this SWMa, RevertEdgeOwnerships swaps the copy's lengths and
          // reverses its points. The shortened length then goes into the first segment, with
          // candidates on the source side.
          if (edgeOptimizationDatabase.GetBorderedNetwork(edge) == hyperEdge)
          {
            RevertEdgeOwnerships(edge, hyperEdge, newDescriptor, edgeOptimizationDatabase);
            newDescriptor.MinimumFirstSegmentLength = patchEnd;
            if (patchEnd > 0.0)
            {
              edgeOptimizationDatabase.MapPortCandidates(edge, onePortCandidateListOnly, true);
            }
          }
          else
          {
            newDescriptor.MinimumLastSegmentLength = patchEnd;
            if (patchEnd > 0.0)
            {
              edgeOptimizationDatabase.MapPortCandidates(edge, onePortCandidateListOnly, false);
            }
          }
        }
        // Each hierarchical member's copy is mapped once, after every change to it is done.
        edgeOptimizationDatabase.MapEdgeDescriptor(edge, newDescriptor);
      }

      // The partner edge runs from the old common node to the new junction. It is hierarchical
      // only when no member is transparent. Otherwise its path is the non-null trunk points
      // followed by the junction's center.
      var optimizedHyperEdge = edgeOptimizationDatabase.AddFakeEdge(commonNode, newCommonNode);
      if (transparentEdgesInHE.tRP == 0)
      {
        edgeOptimizationDatabase.SetHierarchicalEdge(optimizedHyperEdge, true);
      }
      else
      {
        edgeOptimizationDatabase.SetHierarchicalEdge(optimizedHyperEdge, false);
        var oldBends = optimizedPoints.Where(d => d != null).ToList();
        oldBends.Add((IPoint)newCommonNode.Layout.Center);
        GraphPathHelpers.SetPathPoints(optimizedHyperEdge, oldBends.Select(point => new PointD(point.X, point.Y)).ToArray());
      }

      // InitializeOptimizedHyperEdge, FinalizeCurrentEdge and bWRb later find the trunk through
      // this link.
      hyperEdge.SetPartnerEdge(optimizedHyperEdge);
      edgeOptimizationDatabase.MapOriginal(optimizedHyperEdge, hyperEdge);
      // A partner edge that is not given a path gets a descriptor copied from the first member. It
      // has the largest minimum length at its start, a bend cost of 10, and a first and last
      // segment length cost of 5. With no trunk points it has no intermediate points and is
      // restricted to monotonic paths in both directions.
      if (transparentEdgesInHE.tRP == 0)
      {
        var descriptor = edgeRouter.GetEdgeDescriptor(edgesInHE.First).CreateCopy();
        descriptor.MinimumFirstSegmentLength = largestMinLength;
        descriptor.DirectGroupContentEdgeRouting = hyperEdge.IsReturnEdge();
        const double bendCost = 10.0;
        descriptor.EdgeRouterCosts.BendCost = bendCost;
        descriptor.EdgeRouterCosts.MinimumFirstLastSegmentLengthCost = bendCost * 0.5;
        if (CollectionUtil.IsNullOrEmpty(optimizedPoints))
        {
          descriptor.IntermediateRoutingPoints = null;
          descriptor.MonotonicPathRestriction = MonotonicPathRestrictions.Both;
        }
        else
        {
          descriptor.IntermediateRoutingPoints = optimizedPoints.Where(d => d != null).ToList();
        }
        edgeOptimizationDatabase.MapEdgeDescriptor(optimizedHyperEdge, descriptor);

        // For return edges, ownership moves to the partner edge: it maps to a FixedPortGroupNode
        // for the common node, and the members' entries are set to null.
        if (hyperEdge.IsReturnEdge())
        {
          owneredges[optimizedHyperEdge] = new FixedPortGroupNode(commonNode);
          foreach (var edge in hyperEdge.GetEdges())
          {
            owneredges[edge] = null;
          }
        }
      }
    }

    /// <summary>
    /// For example, (0,0) and (40,10) give (20,5).
    /// </summary>
    private static IPoint GetMidpoint(IPoint p, IPoint resultPoint)
    {
      return (IPoint)new PointD((p.X + resultPoint.X) / 2, (p.Y + resultPoint.Y) / 2);
    }

    /// <summary>
    /// Builds the source port location, each bend in order, and the target port location, so the
    /// list always has at least two points.
    /// </summary>
    internal static List<IPoint> JWRD(Edge edge)
    {
      var l = new List<IPoint> { (IPoint)edge.SourcePortLocation };
      foreach (var edgeBend in edge.Bends)
      {
        l.Add((IPoint)edgeBend.Location);
      }

      l.Add((IPoint)edge.TargetPortLocation);
      return l;
    }

    /// <summary>
    /// Gives 0 when there are fewer than two points, which is the case for an empty trunk.
    /// </summary>
    private static double GetFirstSegmentLength(IList<IPoint> points)
    {
      if (points.Count < 2)
      {
        return 0;
      }

      return PointD.Distance(points[0], points[1]);
    }

    /// <summary>
    /// Leaves the point unchanged when there is no border or the point is already inside. Otherwise
    /// each coordinate is clamped separately. For example, border (0,0,100,50) and point (130,-10)
    /// give (100,0).
    /// </summary>
    private static IPoint ClampToBorder(IPoint point, RectD? border)
    {
      if (!border.HasValue || RectangleOps.Contains(border.Value, point.X, point.Y))
      {
        return point;
      }

      var bounds = border.Value;
      double x = point.X;
      if (x < bounds.X)
      {
        x = bounds.X;
      }
      else if (x > bounds.X + bounds.Width)
      {
        x = bounds.X + bounds.Width;
      }

      double y = point.Y;
      if (y < bounds.Y)
      {
        y = bounds.Y;
      }
      else if (y > bounds.Y + bounds.Height)
      {
        y = bounds.Y + bounds.Height;
      }

      return (IPoint)new PointD(x, y);
    }

    /// <summary>
    /// Null when the graph has no padding data registered, or when the data holds no value for the
    /// node.
    /// </summary>
    private static InsetsD? GetGroupNodePadding(Node node, LayoutGraph graph)
    {
      var nodePaddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
      return nodePaddings?[node];
    }

    /// <summary>
    /// Shrinks the layout bounds by the padding. For example, bounds (10,10,100,80) with left 5,
    /// top 20, right 5 and bottom 5 give (15,30,90,55).
    /// </summary>
    private static RectD GetInnerBounds(Node node, LayoutGraph graph)
    {
      var layout = node.Layout.Bounds;
      var insets = GetGroupNodePadding(node, graph);
      if (!insets.HasValue)
      {
        return layout;
      }

      var value = insets.Value;
      return new RectD(layout.X + value.Left, layout.Y + value.Top, layout.Width - value.Left - value.Right,
        layout.Height - value.Top - value.Bottom);
    }

    /// <summary>
    /// Intersects the inner bounds of every member owner. For example, owners (0,0,100,100) and
    /// (50,20,100,100) give (50,20,50,80). It returns null for return edges, for a null provider,
    /// and when no member has an owner, since maxX then stays at MinValue.
    /// </summary>
    private static RectD? GetCommonOwnerBorder(SWMa hyperEdge, LayoutGraph graph,
        IMapper<Edge, FixedPortGroupNode> edgeOwnershipProvider)
    {
      if (hyperEdge.IsReturnEdge() || edgeOwnershipProvider == null)
      {
        return null;
      }

      // intersect borders
      var maxX = double.MinValue;
      var minX = double.MaxValue;
      var maxY = double.MinValue;
      var minY = double.MaxValue;
      foreach (var member in hyperEdge.GetEdges())
      {
        var edgeOwner = edgeOwnershipProvider[member];
        if (edgeOwner == null) continue;
        var border = GetInnerBounds(edgeOwner.fWuZ(), graph);

        maxX = Math.Max(maxX, border.X);
        maxY = Math.Max(maxY, border.Y);

        minX = Math.Min(minX, border.X + border.Width);
        minY = Math.Min(minY, border.Y + border.Height);
      }

      if (maxX > double.MinValue)
      {
        return new RectD(maxX, maxY, minX - maxX, minY - maxY);
      }

      return null;
    }

    /// <summary>
    /// Removes the part covered by the trunk from each hierarchical member's intermediate points.
    /// The points are oriented first, the first optimizedPoints.Count of them are skipped, and the
    /// rest are stored in their original direction in a fresh descriptor copy. For example, five
    /// points with a two-point trunk keep oriented indices 2 to 4.
    /// </summary>
    private static void PreserveNodeRelativeInformation(zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationDatabase, SWMa hyperEdge, IList<IPoint> optimizedPoints)
    {
      var it = hyperEdge.GetEdges().GetCursor();
      while (it.Ok)
      {
        var edge = it.Current;
        if (edgeOptimizationDatabase.IsHierarchicalEdge(edge))
        {
          var edgeDescriptor = edgeOptimizationDatabase.GetEdgeDescriptor(edge);
          var points = edgeDescriptor.IntermediateRoutingPoints?.ToList();
          if (points != null && points.Any())
          {
            var pathPoints = OrientPoints(edge, hyperEdge, points);
            var intermediateRoutingPoints = new List<IPoint>();
            if (ReferenceEquals(edge.Source, hyperEdge.GetCommonNode()))
            {
              for (var j = optimizedPoints.Count; j < pathPoints.Length; j++)
              {
                intermediateRoutingPoints.Add(pathPoints[j]);
              }
            }
            else
            {
              // Walking backward restores the member's own order, because OrientPoints reversed it
              // for members not starting at the common node.
              for (var j = pathPoints.Length - 1; j >= optimizedPoints.Count; j--)
              {
                intermediateRoutingPoints.Add(pathPoints[j]);
              }
            }

            var newDescriptor = edgeDescriptor.CreateCopy();
            newDescriptor.IntermediateRoutingPoints = intermediateRoutingPoints;
            edgeOptimizationDatabase.MapEdgeDescriptor(edge, newDescriptor);
          }
        }

        it.Next();
      }
    }

    /// <summary>
    /// Finds the longest oriented prefix shared by all applicable members, and sets positions to
    /// null from each member's first mismatch onward. For example, [a,b,c] and [a,b,d] give [a,b].
    /// An applicable member with no points, or a mismatch at position 0, empties the result.
    /// </summary>
    private static IList<IPoint> CollectCommonPoints(SWMa hyperEdge, IPointSource pointSource)
    {
      var points = new List<IPoint>();
      foreach (var edge in hyperEdge.GetEdges())
      {
        if (pointSource.IsApplicable(edge))
        {
          var pointsForEdge = pointSource.GetPoints(edge)
              ?.ToList();
          if (pointsForEdge != null && pointsForEdge.Count > 0)
          {
            var edgePoints = OrientPoints(edge, hyperEdge, pointsForEdge);
            if (CollectionOps.IsNullOrEmpty(points))
            {
              for (var i = 0; i < edgePoints.Length; i++)
              {
                points.Add(edgePoints[i]);
              }
            }
            else
            {
              for (var i = 0; i < points.Count; i++)
              {
                var point = points[i];
                if (point == null)
                {
                  continue;
                }

                // A member shorter than the current prefix counts as a mismatch at its end. Points
                // are equal when both coordinates differ by less than 1e-6.
                if (i <= edgePoints.Length - 1 && AreEqualPoints(point, edgePoints[i]))
                {
                  continue;
                }

                for (var j = i; j < points.Count; j++)
                {
                  points[j] = null;
                }

                break;
              }
            }
          }
          else
          {
            points.Clear();
            break;
          }

          if (!CollectionOps.IsNullOrEmpty(points) && points[0] == null)
          {
            points.Clear();
            break;
          }
        }
      }

      if (!CollectionOps.IsNullOrEmpty(points))
      {
        // remove nulls in list
        for (var i = 0; i < points.Count; i++)
        {
          if (points[i] == null)
          {
            // Decrementing i checks the element that shifted into the removed slot.
            points.RemoveAt(i--);
          }
        }
      }

      return points;
    }

    /// <summary>
    /// Keeps the order for members that use the SWMa's source end and reverses it otherwise. For
    /// example, [p,q,r] on the target side becomes [r,q,p].
    /// </summary>
    private static IPoint[] OrientPoints(Edge edge, SWMa ownerEdge, IList<IPoint> points)
    {
      var newPoints = new IPoint[points.Count];
      var isSourceSide = ownerEdge.UsesSource(edge);
      var i = isSourceSide ? 0 : points.Count - 1;
      foreach (var point in points)
      {
        newPoints[i] = point;
        if (isSourceSide)
        {
          i++;
        }
        else
        {
          i--;
        }
      }

      return newPoints;
    }

    private static bool AreEqualPoints(IPoint a, IPoint b)
    {
      return Math.Abs(a.X - b.X) < 1.0E-6 && Math.Abs(a.Y - b.Y) < 1.0E-6;
    }

    /// <summary>
    /// Undoes the junction for every SWMa with a group node. Each edge at the junction except the
    /// partner is moved to the common node with the partner's path joined on, and the junction node
    /// is then removed. The node's edges are copied with ToYList first because ChangeEdge changes
    /// that edge set during the loop.
    /// </summary>
    internal static void bWRb(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData edgeOptimizationController)
    {
      if (!edgeOptimizationController.HasBorderedNetworks())
      {
        return;
      }

      foreach (var edge1 in edgeOptimizationController.BorderedNetworks())
      {
        if (!edge1.HasGroupNode())
        {
          continue;
        }

        var commonNode = edge1.GetCommonNode();
        var otherCommonNode = edge1.GetGroupNode();
        var hyperEdge = edge1.GetPartnerEdge();
        var points = GraphPathHelpers.GetPathList(hyperEdge);
        foreach (var edge in otherCommonNode.Edges.ToYList())
        {
          if (edge == hyperEdge)
          {
            continue;
          }
          var edgePoints = GraphPathHelpers.GetPathList(edge);
          if (edge.Source == otherCommonNode)
          {
            // Outgoing edges get the partner path followed by their own path.
            var allPoints = new YList<PointD>(points);
            allPoints.Splice(edgePoints);
            graph.ChangeEdge(edge, commonNode, edge.Target, null, RelativePosition.After,
              null,
              RelativePosition.After);
            GraphPathHelpers.SetPath(edge, allPoints);
          }
          else
          {
            // Incoming edges get the partner path appended in reverse, walked from its last cell
            // to its first.
            for (ListCell<PointD> ll = points.LastCell; ll != null; ll = ll.Previous)
            {
              edgePoints.Add(ll.Info);
            }

            graph.ChangeEdge(edge, edge.Source, commonNode, null, RelativePosition.After,
              null,
              RelativePosition.After);

            GraphPathHelpers.SetPath(edge, edgePoints);
          }
        }

        // Removed only after every other edge has been moved off it.
        graph.Remove(otherCommonNode);
      }
    }
  }
}
