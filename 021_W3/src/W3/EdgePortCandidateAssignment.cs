/*
 * Collects the port candidates at the source and target node of one edge or path search request,
 * turns them into matches, and answers a path search's questions about which matches fit a cell
 * transition or interval. Both constructors read the node bounds and candidate lists. Setup then
 * stores each end's candidates and provider, and EWqL builds the match lists, their IsFixed
 * subsets and, for the target only, penalties relative to the cheapest target match. Every query
 * takes a bool that picks source or target state. Assigning NWqw takes effect on source matches
 * only when EWqL runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using PortSides=zaldaNia.Layout.PortSides;
using Math=System.Math;

namespace W3
{
  //Represents the port candidate assignment for an edge
  //Provides the candidates available at the source and target of the edge and the matches derived from them
  internal sealed class EdgePortCandidateAssignment
  {
    /// <summary>
    /// Shared read-only empty lists returned instead of null results; because they are AsReadOnly
    /// wrappers, callers cannot add to them, so one instance can serve every assignment.
    /// </summary>
    public static readonly IList<LayoutPortCandidate> EmptyCandidates = new List<LayoutPortCandidate>().AsReadOnly();
    public static readonly IList<PortCandidateMatcher.CandidateMatch> EmptyMatches = new List<PortCandidateMatcher.CandidateMatch>().AsReadOnly();

    /// <summary>
    /// Bounds of the two end nodes, captured once; candidate offsets are added to their centers by
    /// vWqr, and cWqu and SelectMatches measure against them.
    /// </summary>
    private RectD sourceBounds;
    private RectD targetBounds;
    /// <summary>
    /// For each end: all matches, and the subset for which IsFixed holds as built by bWq3; both
    /// become EmptyMatches when the end has no candidates.
    /// </summary>
    private IList<PortCandidateMatcher.CandidateMatch> sourceMatches;
    private IList<PortCandidateMatcher.CandidateMatch> sourceMatchesWithSubPath;
    private IList<PortCandidateMatcher.CandidateMatch> targetMatches;
    private IList<PortCandidateMatcher.CandidateMatch> targetMatchesWithSubPath;
    /// <summary>
    /// Candidate lists as stored by InitCandidates: the given non-empty list, a single free
    /// candidate when only a provider exists, or null.
    /// </summary>
    private IList<LayoutPortCandidate> sourceCandidates;
    private IList<LayoutPortCandidate> targetCandidates;
    /// <summary>
    /// Provider of each end, possibly null; when present, matches are built through
    /// CreateProviderMatches and XWqo and nWqG report path results back to it.
    /// </summary>
    private PortCandidateUsage sourceProvider;
    private PortCandidateUsage targetProvider;
    /// <summary>
    /// Maps each target match to its cost minus the lowest target cost; filled by
    /// CalculateTargetPenalties and read by iWqE.
    /// </summary>
    private IMapper<PortCandidateMatcher.CandidateMatch, double> targetPenalties;
    /// <summary>
    /// Source match set through NWqw; when non-null at EWqL time it replaces every other source
    /// match.
    /// </summary>
    private PortCandidateMatcher.CandidateMatch fixedSourceMatch;

    internal EdgePortCandidateAssignment(Edge edge, zaldaNia.Layout.Internal.EdgeRoutingData candidateData)
    {
      // fixedSourceMatch is still null at this point, so the source matches come from the provider
      // or from the plain candidates.
      this.HWqg(edge, candidateData);
    }
    
    internal EdgePortCandidateAssignment(PathSearchRequest request)
    {
      this.vWq7(request);
    }

    //Initializes the source and target port candidate lists from the PathSearchRequest
    public void vWq7(PathSearchRequest request)
    {
      // Null candidate collections stay null rather than becoming empty lists, so InitCandidates
      // can fall back to a provider.
      this.sourceBounds = request.Source.Bounds;
      this.targetBounds = request.Target.Bounds;
      ICollection<LayoutPortCandidate> requestSourceCandidates = request.SourcePortCandidates;
      List<LayoutPortCandidate> sourceList = (requestSourceCandidates == null) ? null : requestSourceCandidates.ToList<LayoutPortCandidate>();
      ICollection<LayoutPortCandidate> requestTargetCandidates = request.TargetPortCandidates;
      List<LayoutPortCandidate> targetList = (requestTargetCandidates == null) ? null : requestTargetCandidates.ToList<LayoutPortCandidate>();
      // A provider is only looked up when IsSourceOriginal() or IsTargetOriginal() hold for the request; the cast assumes
      // the node data is a Node.
      PortCandidateUsage sourceCandidateProvider = request.IsSourceOriginal() ? request.GetLayoutDataProvider().GetNodePortCandidates((Node)request.Source.Data) : null;
      PortCandidateUsage targetCandidateProvider = request.IsTargetOriginal() ? request.GetLayoutDataProvider().GetNodePortCandidates((Node)request.Target.Data) : null;
      this.Setup(sourceList, targetList, sourceCandidateProvider, targetCandidateProvider);
    }
      
    //Initializes the source and target port candidate lists from the edge
    public void HWqg(Edge edge, zaldaNia.Layout.Internal.EdgeRoutingData candidateData)
    {
      // Bounds come from each node's layout and are not refreshed if the layout changes later.
      this.sourceBounds = edge.Source.Layout.Bounds;
      this.targetBounds = edge.Target.Layout.Bounds;

      // Null when candidateData holds no candidates for that end; InitCandidates treats that case
      // like an empty list.
      IList<LayoutPortCandidate> sourceList = this.GetEdgeCandidates(edge, candidateData, true);
      IList<LayoutPortCandidate> targetList = this.GetEdgeCandidates(edge, candidateData, false);
      
      PortCandidateUsage sourceCandidateProvider = candidateData.GetNodePortCandidates(edge.Source);
      PortCandidateUsage targetCandidateProvider = candidateData.GetNodePortCandidates(edge.Target);

      this.Setup(sourceList, targetList, sourceCandidateProvider, targetCandidateProvider);
    }

    //Sets up the candidates and providers of both ends and builds the matches
    private void Setup(IList<LayoutPortCandidate> sourceCandidates, IList<LayoutPortCandidate> targetCandidates, PortCandidateUsage sourceCandidateProvider, PortCandidateUsage targetCandidateProvider)
    {
      // Order matters: both ends' candidates and providers must be stored before EWqL reads them.
      this.InitCandidates(sourceCandidates, sourceCandidateProvider, true);
      this.InitCandidates(targetCandidates, targetCandidateProvider, false);
      this.EWqL();
    }

    private IList<LayoutPortCandidate> GetEdgeCandidates(Edge edge, zaldaNia.Layout.Internal.EdgeRoutingData candidateData, bool source)
    {
      IEnumerable<LayoutPortCandidate> enumerable = candidateData.GetPortCandidates(edge, source);
      if (enumerable == null) 
      {
        return null;
      }
      return enumerable.ToList<LayoutPortCandidate>();
    }

    //Stores the candidates and the port candidate provider of one end of the edge
    private void InitCandidates(IList<LayoutPortCandidate> edgePortCandidates, PortCandidateUsage provider, bool source)
    {
      IList<LayoutPortCandidate> edgePortCandidatesResult;
      
      // A non-empty explicit list takes precedence; an empty list counts as no candidates at all.
      if (edgePortCandidates != null && edgePortCandidates.Count > 0)
      {
        edgePortCandidatesResult = edgePortCandidates;
      }
      else if (provider != null)
      {
        //Create a free candidate that can be placed on any side
        edgePortCandidatesResult = new List<LayoutPortCandidate>() { LayoutPortCandidate.CreateFree(PortSides.Any, 0, 1, null) };
      }
      else
      {
        // With neither candidates nor a provider, this end stays null, so EWqL gives it
        // EmptyMatches and cWqu accepts any interval for it.
        edgePortCandidatesResult = null;
      }

      if (source)
      {
        sourceCandidates = edgePortCandidatesResult;
        sourceProvider = provider;
      }
      else
      {
        targetCandidates = edgePortCandidatesResult; 
        targetProvider = provider;
      }
    }

    //Builds the matches of one end from its port candidate provider, leaving out matches whose fixed target candidate the provider rejects
    private IList<PortCandidateMatcher.CandidateMatch> CreateProviderMatches(bool source, IList<LayoutPortCandidate> candidates, PortCandidateUsage provider)
    {
      // BWvH supplies the provider's candidates; only when it returns an empty list is rWvc().HTB
      // used instead.
      List<LayoutPortCandidate> providerCandidates = provider.BWvH();
      if (providerCandidates.Count == 0)
      {
        providerCandidates = provider.rWvc().HTB;
      }
      // Pairs the provider candidates with this end's candidates, weighting each pair by its Cost;
      // the null first argument and the final true flag are passed as they stand.
      List<PortCandidateMatcher.CandidateMatch> allMatches = PortCandidateMatcher.SelectBestMatchingCandidates(null, source, providerCandidates, candidates, (PortCandidateMatcher.CandidateMatch match) => new double?(match.Cost()), true);
      List<PortCandidateMatcher.CandidateMatch> filteredMatches = new List<PortCandidateMatcher.CandidateMatch>();
      foreach (PortCandidateMatcher.CandidateMatch match in allMatches)
      {
        // Only matches whose first candidate is present and fails IsConcrete while the second one
        // passes IsConcrete are offered to the provider for rejection; all others are kept as they are.
        if (match.NodeCandidate?.IsConcrete == false && match.EdgeCandidate.IsConcrete)
        {
          PointD offset = match.EdgeCandidate.Offset;
          // The offset of the edge candidate is handed to QWvb, and a true answer drops the match.
          if (provider.QWvb(offset))
          {
            continue;
          }
        }
        filteredMatches.Add(match);
      }
      // If rejection removes every match, the unfiltered list is returned, so an end with a
      // provider never ends up with fewer matches than SelectBestMatchingCandidates produced.
      if (filteredMatches.Count <= 0)
      {
        return allMatches;
      }
      return filteredMatches;
    }

    //Rebuilds the source and target matches
    public void EWqL()
    {
      // Source precedence is: the NWqw match, then provider matches, then plain candidates.
      if (this.sourceCandidates != null)
      {
        if (this.NWqw != null)
        {
          // A one-element list holding NWqw; its IsFixed result decides whether it also enters
          // sourceMatchesWithSubPath.
          this.sourceMatches = new List<PortCandidateMatcher.CandidateMatch>();
          this.sourceMatches.Add(this.NWqw);
        }
        else if (this.sourceProvider != null)
        {
          this.sourceMatches = this.CreateProviderMatches(true, this.sourceCandidates, this.sourceProvider); 
        }
        else
        {
          //Convert each candidate to a match without a sub path
          this.sourceMatches = Enumerable.ToList<PortCandidateMatcher.CandidateMatch>(Enumerable.Select<LayoutPortCandidate, PortCandidateMatcher.CandidateMatch>(this.sourceCandidates, (LayoutPortCandidate candidate) => new PortCandidateMatcher.CandidateMatch((LayoutPortCandidate)null, candidate)));
        }
        this.sourceMatchesWithSubPath = this.bWq3(this.sourceMatches);
      }
      else
      {
        this.sourceMatches = EdgePortCandidateAssignment.EmptyMatches;
        this.sourceMatchesWithSubPath = EdgePortCandidateAssignment.EmptyMatches;
      }
      if (this.targetCandidates != null)
      {
        if (this.targetProvider != null)
        {
          this.targetMatches = this.CreateProviderMatches(false, this.targetCandidates, this.targetProvider);
        }
        else
        {
          //Convert each candidate to a match without a sub path
          this.targetMatches = Enumerable.ToList<PortCandidateMatcher.CandidateMatch>(Enumerable.Select<LayoutPortCandidate, PortCandidateMatcher.CandidateMatch>(this.targetCandidates, (LayoutPortCandidate candidate) => new PortCandidateMatcher.CandidateMatch((LayoutPortCandidate)null, candidate)));
        }
        this.targetMatchesWithSubPath = this.bWq3(this.targetMatches);
        // Penalties are computed for target matches only; source matches never get an entry.
        this.CalculateTargetPenalties(this.targetMatches);
      }
      else
      {
        this.targetMatches = EdgePortCandidateAssignment.EmptyMatches;
        this.targetMatchesWithSubPath = EdgePortCandidateAssignment.EmptyMatches;
      }
    }
    
    //Returns the matches that have a sub path
    public IList<PortCandidateMatcher.CandidateMatch> bWq3(IList<PortCandidateMatcher.CandidateMatch> matches)
    {
      // A null input yields EmptyMatches; otherwise a new list keeps the matching entries in their
      // original order.
      if (matches == null)
      {
        return EdgePortCandidateAssignment.EmptyMatches;
      }
      List<PortCandidateMatcher.CandidateMatch> result = new List<PortCandidateMatcher.CandidateMatch>(matches.Count);
      foreach (PortCandidateMatcher.CandidateMatch match in matches)
      {
        if (match.IsFixed())
        {
          result.Add(match);
        }
      }
      return result;
    }

    //Returns the candidates whose side lies between the two cells, or an empty list if there are none
    public IList<LayoutPortCandidate> cWqY(IList<LayoutPortCandidate> candidates, PartitionCell fromCell, PartitionCell toCell, bool source)
    {
      // The cells are swapped for a target end, so the first argument to AreAdjacent is the cell
      // at the node, given the from/to order that WWq1 uses.
      if (candidates != null && !CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates))
      {
        IList<LayoutPortCandidate> result = null;
        foreach (LayoutPortCandidate candidate in candidates)
        {
          if (AreAdjacent(source ? fromCell : toCell, source ? toCell : fromCell, candidate.Side))
          {
            if (result == null)
            {
              // The list is created only on the first hit, so a call that matches nothing
              // allocates nothing and returns the shared EmptyCandidates.
              result = new List<LayoutPortCandidate>(5);
            }
            result.Add(candidate);
          }
        }
        if (result != null)
        {
          return result;
        }
      }
      return EdgePortCandidateAssignment.EmptyCandidates;
    }

    //Stores the penalty of each target match relative to the minimum penalty
    private void CalculateTargetPenalties(IList<PortCandidateMatcher.CandidateMatch> matches)
    {
      // A new mapper on each call replaces the previous one, so penalties always belong to the
      // latest target matches.
      this.targetPenalties = zaldaNia.Utils.Mappers.CreateMapper<PortCandidateMatcher.CandidateMatch, double>();

      //Find the minimum penalty
      double minimum = double.MaxValue;
      // For example, costs 3, 5 and 8 give a minimum of 3 and penalties of 0, 2 and 5; an empty
      // list leaves the minimum at MaxValue but writes no entries.
      foreach (PortCandidateMatcher.CandidateMatch match in matches)
      {
        if (match.Cost() < minimum)
        {
          minimum = match.Cost();
        }
      }
      foreach (PortCandidateMatcher.CandidateMatch match in matches)
      {
        this.targetPenalties[match] = match.Cost() - minimum;
      }
    }

    internal PortCandidateMatcher.CandidateMatch NWqw
    {
      get
      {
        return this.fixedSourceMatch;
      }
      set
      {
        this.fixedSourceMatch = value;
      }
    }

    //Returns the normalized penalty of a target match
    public double iWqE(PortCandidateMatcher.CandidateMatch match)
    {
      // The match must be one of the current targetMatches, since penalties are stored only for
      // them.
      return this.targetPenalties[match];
    }

    /// <summary>
    /// Returns the stored list itself, which can be the read-only EmptyMatches.
    /// </summary>
    public IList<PortCandidateMatcher.CandidateMatch> KWqe(bool source)
    {
      if (!source)
      {
        return this.targetMatches;
      }
      return this.sourceMatches;
    }

    /// <summary>
    /// True when the chosen end has at least one match.
    /// </summary>
    public bool xWqM(bool source)
    {
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatches : this.targetMatches;
      return matches != null && matches.Count > 0;
    }

    //Returns the candidates of the source or target matches
    public IList<LayoutPortCandidate> TWqx(bool source)
    {
      // Builds a fresh candidate per match through CreateCandidate, keeping the order of the
      // matches.
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatches : this.targetMatches;
      if (matches == null)
      {
        return null;
      }
      return matches.Select((PortCandidateMatcher.CandidateMatch m) => m.CreateCandidate()).ToList<LayoutPortCandidate>();
    }

    /// <summary>
    /// Returns the raw candidates as InitCandidates stored them, possibly null or the single free
    /// candidate.
    /// </summary>
    public IList<LayoutPortCandidate> LWq8(bool source)
    {
      if (!source)
      {
        return this.targetCandidates;
      }
      return this.sourceCandidates;
    }

    //Checks whether there are source/target matches with a sub path
    public bool JWqP(bool source)
    {
      // Reads the IsFixed subset built by bWq3, not the full match list.
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatchesWithSubPath : this.targetMatchesWithSubPath;
      return matches != null && matches.Count > 0;
    }
        
    /// <summary>
    /// Like TWqx, but only for matches that passed bWq3.
    /// </summary>
    public IList<LayoutPortCandidate> gWqO(bool source)
    {
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatchesWithSubPath : this.targetMatchesWithSubPath;
      if (matches == null)
      {
        return null;
      }
      return matches.Select((PortCandidateMatcher.CandidateMatch m) => m.CreateCandidate()).ToList<LayoutPortCandidate>();
    }
        
    //Absolute location of a candidate at the source or target node
    public PointD vWqr(LayoutPortCandidate candidate, bool source)
    {
      // For example, bounds at (0,0) of size 40x20 have center (20,10), and an offset of (20,0)
      // gives (40,10), on the right border.
      return GetAbsoluteLocation(candidate, (source ? this.sourceBounds : this.targetBounds));
    }    
        
    /// <summary>
    /// Passes the path and chosen match to the end's provider through eWv9; an end without a
    /// provider ignores the call.
    /// </summary>
    public void XWqo(PathSearchResult path, PortCandidateMatcher.CandidateMatch chosenMatch, bool source)
    {
      PortCandidateUsage provider = source ? this.sourceProvider : this.targetProvider;
      if (provider == null)
      {
        return;
      }
      provider.eWv9(path, chosenMatch, source);
    }

    /// <summary>
    /// Passes the path to the end's provider through zWva; an end without a provider ignores the
    /// call.
    /// </summary>
    public void nWqG(PathSearchResult path, bool source)
    {
      PortCandidateUsage provider = source ? this.sourceProvider : this.targetProvider;
      if (provider == null)
      {
        return;
      }
      provider.zWva(path, source);
    }

    /// <summary>
    /// Compares the edge of the node-side cell facing the given side with the neighbor's opposite
    /// edge, within 1e-6; for example, with Top, a cell MinY of 100 and a neighbor MaxY of 100 are
    /// adjacent.
    /// </summary>
    private static bool AreAdjacent(PartitionCell cell, PartitionCell neighbor, PortSides side)
    {
      if (side == PortSides.Top)
      {
        return Math.Abs(cell.MinY - neighbor.MaxY) < 1e-06;
      }
      if (side == PortSides.Bottom)
      {
        return Math.Abs(cell.MaxY - neighbor.MinY) < 1e-06;
      }
      if (side == PortSides.Right)
      {
        return Math.Abs(cell.MaxX - neighbor.MinX) < 1e-06;
      }
      // Left is tested last, so any value other than the four single sides, such as a combination
      // of flags, counts as adjacent.
      return side != PortSides.Left || Math.Abs(cell.MinX - neighbor.MaxX) < 1e-06;
    }

    //Computes absolute coordinates for a port candidate
    private static PointD GetAbsoluteLocation(LayoutPortCandidate candidate, RectD bounds)
    {
      // Offsets are relative to the node's center, not its top-left corner.
      return bounds.GetCenter() + candidate.Offset;
    }

    /// <summary>
    /// Returns true when the end has no matches, since nothing then constrains it; otherwise finds
    /// which side of the node the interval lies on.
    /// </summary>
    internal bool cWqu(OrthogonalInterval interval, bool source)
    {
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatches : this.targetMatches;
      if (matches == null)
      {
        return true;
      }
      if (CollectionUtil.IsNullOrEmpty<PortCandidateMatcher.CandidateMatch>(matches))
      {
        return true;
      }
      RectD bounds = source ? this.sourceBounds : this.targetBounds;
      zaldaNia.Layout.Router.Interval nodeRange;
      PortSides? side;
      // For a vertical interval, Location is an x value; with a node X of 10 and Width of 30, a
      // Location of 5 gives Left, 50 gives Right, and 20 gives no side.
      if (interval.Vertical)
      {
        nodeRange = new zaldaNia.Layout.Router.Interval(bounds.Y, bounds.Y + bounds.Height);
        if (bounds.X >= interval.Location - 1e-06)
        {
          side = new PortSides?(PortSides.Left);
        }
        else
        {
          if (bounds.X + bounds.Width > interval.Location + 1e-06)
          {
            side = null;
          }
          else
          {
            side = new PortSides?(PortSides.Right);
          }
        }
      }
      else
      {
        nodeRange = new zaldaNia.Layout.Router.Interval(bounds.X, bounds.X + bounds.Width);
        if (bounds.Y >= interval.Location - 1e-06)
        {
          side = new PortSides?(PortSides.Top);
        }
        else
        {
          if (bounds.Y + bounds.Height > interval.Location + 1e-06)
          {
            side = null;
          }
          else
          {
            side = new PortSides?(PortSides.Bottom);
          }
        }
      }
      // When no side was found because the interval crosses the node's span, the result is false.
      if (side != null)
      {
        foreach (PortCandidateMatcher.CandidateMatch match in matches)
        {
          // Only matches whose sides include the found side count; matches where IsFixed is false
          // need only an overlap of ranges, checked with the 1.0 argument as passed.
          if ((match.Sides() & side.Value) != 0)
          {
            if (!match.IsFixed())
            {
              if (interval.Range.Intersects(nodeRange, 1.0))
              {
                return true;
              }
            }
            else
            {
              // Matches where IsFixed holds need the coordinate of their absolute location to lie
              // inside the interval's range.
              LayoutPortCandidate candidate = (match.NodeCandidate?.IsConcrete ?? false) ? match.NodeCandidate : match.EdgeCandidate;
              PointD location = this.vWqr(candidate, source);
              double coordinate = interval.Vertical ? location.Y : location.X;
              if (interval.Range.Contains(coordinate))
              {
                return true;
              }
            }
          }
        }
      }
      return false;
    }

    //Checks whether the offset lies outside of the bounds
    private bool IsOutsideBounds(PointD offset, RectD bounds)
    {
      // For 40x20 bounds, an offset of (20,0) lies on the border and counts as inside, while
      // (21,0) is outside.
      double halfWidth = bounds.Width * 0.5;
      double halfHeight = bounds.Height * 0.5;
      return Math.Abs(offset.X) > halfWidth + 1e-06 || Math.Abs(offset.Y) > halfHeight + 1e-06;
    }

    //Selects the matches for the beginning or the end of the computed path
    public IList<PortCandidateMatcher.CandidateMatch> WWq1(PathSearchResult path, bool source)
    {
      // Source uses entrances 0 and 1 and target uses the last two, so the path needs at least two
      // entrances; the interval is the one where the second cell is entered.
      int entranceCount = path.CellEntranceCount;

      CellEntrance fromEntrance = path.GetEntrance(source ? 0 : (entranceCount - 2));
      CellEntrance toEntrance = path.GetEntrance(source ? 1 : (entranceCount - 1));
      return this.SelectMatches(fromEntrance.Cell, toEntrance.Cell, toEntrance.EnterInterval, source);
    }

    //Selects the matches that fit the transition between the two cells
    public IList<PortCandidateMatcher.CandidateMatch> SelectMatches(PartitionCell fromCell, PartitionCell toCell, OrthogonalInterval interval, bool source)
    {
      // A null list yields EmptyMatches.
      IList<PortCandidateMatcher.CandidateMatch> matches = source ? this.sourceMatches : this.targetMatches;
      if (matches == null)
      {
        return EdgePortCandidateAssignment.EmptyMatches;
      }
      // If IsNullOrEmpty holds for the matches, the list is returned as it is, without filtering by cells.
      if (CollectionUtil.IsNullOrEmpty<PortCandidateMatcher.CandidateMatch>(matches))
      {
        return matches;
      }
      //Keep the matches whose side lies between the two cells
      List<PortCandidateMatcher.CandidateMatch> adjacentMatches = matches.Where(m => AreAdjacent(source ? fromCell : toCell, source ? toCell : fromCell, m.Sides())).ToList<PortCandidateMatcher.CandidateMatch>();
      if (adjacentMatches.Count == 0)
      {
        return EdgePortCandidateAssignment.EmptyMatches;
      }
      List<PortCandidateMatcher.CandidateMatch> result = new List<PortCandidateMatcher.CandidateMatch>(adjacentMatches.Count); 

      zaldaNia.Layout.Router.Interval range = interval.Range;
      foreach (PortCandidateMatcher.CandidateMatch match in adjacentMatches)
      {
        // Matches where IsFixed is false pass without any location test.
        if (!match.IsFixed())
        {
          result.Add(match);
        }
        else
        {
          // The first candidate is preferred when it is present and IsConcrete holds for it, otherwise
          // the second candidate decides the location.
          LayoutPortCandidate candidate = (match.NodeCandidate?.IsConcrete ?? false) ? match.NodeCandidate : match.EdgeCandidate;
          PointD location = this.vWqr(candidate, source);
          double coordinate = interval.Vertical ? location.Y : location.X;
          RectD bounds = source ? this.sourceBounds : this.targetBounds;
          // A candidate outside the node bounds must also lie inside the node-side cell before its
          // coordinate is compared.
          if (this.IsOutsideBounds(candidate.Offset, bounds))
          {
            bool inCell = RectangleOps.Contains((source ? fromCell : toCell).Bounds, location.X, location.Y);
            // A fixed match passes only when the interval has zero size and its Minimum equals the
            // coordinate exactly, with no tolerance; a range of 50 to 50 keeps a candidate at 50,
            // while 40 to 60 drops it.
            if (inCell && range.Size == 0.0 && range.Minimum == coordinate)
            {
              result.Add(match);
            }
          }
          else
          {
            if (range.Size == 0.0 && range.Minimum == coordinate)
            {
              result.Add(match);
            }
          }
        }
      }
      // Callers receive a read-only view and cannot change the selection.
      return ListHelpers.AsReadOnly<PortCandidateMatcher.CandidateMatch>(result);
    }
  }
}
