using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// This class bundles information about two dependent edges (predecessor and successor edge) that will be routed
	/// together. Basically it externalizes information about 
	/// <ul>
	/// <li>the common node the two edges have</li> 
	/// <li>the successor/predecessor edge</li>
	/// <li>the flags for each edge whether to use the source or target endpoint</li>
	/// <li>references to the predecessor or successor edge group, if any</li>
	/// </ul>
	/// </summary>
	internal class DependentEdgePair
	{
		// the node at which the two edges touch.
		private readonly Node commonNode;

		// the dependent edges that touch at the node. 
		private readonly YList<Edge> edges;
		
		/// <summary>
		/// the subgraph object that the edge endpoints at the common node are matched against.
		/// </summary>
		private readonly object subgraph;

		/// <summary>
		/// the node that comprises the successor predecessor edge group(if any). Whether the two edges
		/// are part of a group can be determined by checking whether this property is non-null.
		/// </summary>
		private Node groupNode;

		/// <summary>
		/// the successor/predecessor edge from this class.
		/// </summary>
		private Edge partnerEdge;

		/// <summary>
		/// flag to be set to true by clients of this class, if the group is the return part of
		/// a round trip connection.
		/// </summary>
		private readonly bool returnEdge;

		/// <summary>
		/// flag to be set to true by clients of this class, if the edges comprise a resource flow path,
		/// i.e. the two edges cross over a common "resource" node, but are not connected.
		/// </summary>
		private readonly bool resourceFlow;

		/// <summary>
		/// for each edge in edges, this mapper stores whether the source endpoint is used.
		/// </summary>
		private readonly IMapper<Edge, bool> useSourceEnd;

		/// <summary>
		/// for each edge in edges, this mapper stores whether the target endpoint is used.
		/// </summary>
		private readonly IMapper<Edge, bool> useTargetEnd;

		/// <summary>
		/// caches the whole search result for both partial edges(still including possible anchor
		/// point(s)).
		/// </summary>
		private IMapper<Edge, PathSearchResult> searchResults;

		/// <summary>
		/// the CellEntrance where the two dependent edges intersect.
		/// </summary>
		private CellEntrance intersection;

		internal DependentEdgePair(Node start, YList<Edge> edges, bool returnEdge, bool resourceFlow, object subgraph, zaldaNia.Layout.Internal.EdgeRoutingData router)
		{
			this.commonNode = start;
			this.subgraph = subgraph;
			this.edges = edges;
			this.returnEdge = returnEdge;
			this.resourceFlow = resourceFlow;
			this.useSourceEnd = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
			this.useTargetEnd = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
			// An endpoint is used only if it touches the common node and matches the subgraph; an
			// edge that is a self-loop at that node may mark both ends.
			foreach (Edge edge in edges)
			{
				if (edge.Source == start && ((resourceFlow && subgraph.Equals(router.GetEdgeGroupId(edge, true))) || (!resourceFlow && subgraph.Equals(router.GetPortGroupId(edge, true)))))
				{
					this.useSourceEnd[edge] = true;
					if (resourceFlow)
					{
						// Clears the router's stored value for this end once it is taken over by
						// the pair.
						router.SetEdgeGroupId(edge, null, true);
					}
					else
					{
						router.SetPortGroupId(edge, null, true);
					}
				}

				if (edge.Target == start && ((resourceFlow && subgraph.Equals(router.GetEdgeGroupId(edge, false))) || (!resourceFlow && subgraph.Equals(router.GetPortGroupId(edge, false)))))
				{
					this.useTargetEnd[edge] = true;
					if (resourceFlow)
					{
						router.SetEdgeGroupId(edge, null, false);
					}
					else
					{
						router.SetPortGroupId(edge, null, false);
					}
				}
			}
		}

		internal object GetSubgraph()
		{
			return this.subgraph;
		}

		internal bool IsResourceFlow()
		{
			return this.resourceFlow;
		}

		internal Node GetCommonNode()
		{
			return this.commonNode;
		}

		internal YList<Edge> GetEdges()
		{
			return this.edges;
		}

		/// <summary>
		/// return whether the source endpoint is used for the sourceEdge.
		/// </summary>
		/// <param name="sourceEdge">the edge edge.</param>
		/// <returns>whether the source endpoint is used for the sourceEdge.</returns>
		internal bool UsesSource(Edge sourceEdge)
		{
			// Edges with no stored flag return the mapper's default.
			return this.useSourceEnd[sourceEdge];
		}

		/// <summary>
		/// return whether the target endpoint is used for the given edge.
		/// </summary>
		/// <param name="sourceEdge">edge</param>
		/// <returns>whether the target endpoint is used for the edge.</returns>
		internal bool UsesTarget(Edge sourceEdge)
		{
			return this.useTargetEnd[sourceEdge];
		}

		/// <summary>
		/// For the given edge, swaps its endpoints.
		/// </summary>
		/// <param name="edge">the successor edge.</param>
		internal void SwapEndpoints(Edge edge)
		{
			// Both flags are read first so the swap doesn't use an overwritten value.
			bool usesSource = this.useSourceEnd[edge];
			bool usesTarget = this.useTargetEnd[edge];
			this.useTargetEnd[edge] = usesSource;
			this.useSourceEnd[edge] = usesTarget;
		}

		internal Node GetGroupNode()
		{
			return this.groupNode;
		}

		internal bool HasGroupNode()
		{
			return this.groupNode != null;
		}

		internal void SetGroupNode(Node value)
		{
			this.groupNode = value;
		}

		internal Edge GetPartnerEdge()
		{
			return this.partnerEdge;
		}

		internal void SetPartnerEdge(Edge value)
		{
			this.partnerEdge = value;
		}

		internal bool IsReturnEdge()
		{
			return this.returnEdge;
		}

		internal void SetSearchResult(Edge edge, PathSearchResult pathInfo)
		{
			// The mapper is created only on first write; reads before that return null.
			if (searchResults == null)
			{
				this.searchResults = zaldaNia.Utils.Mappers.CreateMapper<Edge, PathSearchResult>();
			}

			this.searchResults[edge] = pathInfo;
		}

		internal PathSearchResult GetSearchResult(Edge edge)
		{
			if (this.searchResults != null)
			{
				return this.searchResults[edge];
			}

			return null;
		}

		internal void SetIntersection(CellEntrance value)
		{
			this.intersection = value;
		}

		internal CellEntrance GetIntersection()
		{
			return this.intersection;
		}
	}
}
