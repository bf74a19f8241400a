// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;

  /// <summary>
  /// The path search results of one routing run: the path of each edge, built from the result
  /// the path search found for it or given fixed.
  /// </summary>
  internal partial class PathSearchResults
  {
    private readonly PathSearchConfiguration configuration;
    private readonly Dictionary<Edge, EdgeCellRoute> paths = new Dictionary<Edge, EdgeCellRoute>();
    private bool segmentsSplit;

    internal PathSearchResults(PathSearchConfiguration configuration)
    {
      this.configuration = configuration;
    }

    /// <summary>The result behind the edge's path, found or fixed, or null.</summary>
    internal PathSearchResult nWt1(Edge edge)
    {
      return GetPath(edge)?.wW8D;
    }

    /// <summary>The edge's path, or null when it has none.</summary>
    internal EdgeCellRoute GetPath(Edge edge)
    {
      return paths.TryGetValue(edge, out EdgeCellRoute path) ? path : null;
    }

    /// <summary>Registers a given (fixed) path of the edge.</summary>
    internal void QWtu(Edge edge, EdgeCellRoute path)
    {
      paths[edge] = path;
    }

    /// <summary>Builds the edge's path from the result found for it; null removes the path.</summary>
    internal void UWtY(Edge edge, PathSearchResult result)
    {
      if (result == null)
      {
        paths.Remove(edge);
        return;
      }
      paths[edge] = new EdgeCellRoute(edge, result, configuration);
    }

    /// <summary>Records whether the last segment routing split segments.</summary>
    internal void WWte(bool split)
    {
      segmentsSplit = split;
    }
  }
}
