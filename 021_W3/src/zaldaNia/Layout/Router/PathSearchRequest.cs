/*
 * Holds one routing request for an edge: the edge's own end nodes, the obstacles actually routed
 * between, the port candidates at both ends and the path once one is found. Whenever a port
 * candidate set is given, an assignment object is created on first need and updated after that.
 * SetFoundPath turns the path into per-cell route info, which RegisterPath records in the cells.
 * ReleaseStoredEntries takes back earlier registrations but keeps them, so the next RegisterPath
 * re-inserts those instead of rebuilding from the route info.
 */
using System.Collections.Generic ;
using zaldaNia.Layout.Graph ;
using zaldaNia.Utils ;

namespace zaldaNia.Layout.Router
{
	using W3 ;

	/// <summary>
	/// Represents the requests issued by <see cref="EdgeRouter" /> implementations to the path search implementation.
	/// </summary>
	public class PathSearchRequest
	{
		private readonly Edge originalEdge;
		private readonly Node sourceNode;
		private readonly Node targetNode;
		private readonly zaldaNia.Layout.Internal.EdgeRoutingData layoutDataProvider;
		private EdgePortCandidateAssignment portCandidateInfo;
		private FixedPortGroupNode mergeInfo;
		private PreRoutingResult preRoutingResult;
		private EdgeCellInfo[] edgeCellInfos;
		private List<CellOccupancy.Registration> storedEntries;
		private RoutingObstacle source;
		private RoutingObstacle target;
		private readonly EdgeRouterEdgeDescriptor descriptor;
		private ICollection<LayoutPortCandidate> sourcePortCandidates;
		private ICollection<LayoutPortCandidate> targetPortCandidates;
		private PathSearchResult foundPath;

		/// <summary>
		/// Shared by both internal constructors. The end nodes come from the edge itself, so
		/// GetSourceNode and GetTargetNode keep returning them even after SetSource or SetTarget
		/// replace the obstacles.
		/// </summary>
		private PathSearchRequest ( Edge originalEdge , RoutingObstacle source , RoutingObstacle target , zaldaNia.Layout.Internal.EdgeRoutingData ldp , EdgeRouterEdgeDescriptor descriptor )
		{
			this.originalEdge = originalEdge;
			Source = source;
			Target = target;
			sourceNode = originalEdge.Source;
			targetNode = originalEdge.Target;
			layoutDataProvider = ldp;
			this.descriptor = descriptor;
		}

		/// <summary>
		/// The candidates are read from the given assignment (true for the source side, false for
		/// the target side), and the assignment is kept as it is rather than rebuilt.
		/// </summary>
		internal PathSearchRequest ( Edge originalEdge , RoutingObstacle source , RoutingObstacle target , zaldaNia.Layout.Internal.EdgeRoutingData ldp , EdgeRouterEdgeDescriptor descriptor , EdgePortCandidateAssignment portCandidateInfo )
			:this (originalEdge, source, target, ldp, descriptor)
		{
			this.portCandidateInfo = portCandidateInfo;
			SourcePortCandidates = portCandidateInfo.LWq8 (true) ;
			TargetPortCandidates = portCandidateInfo.LWq8 (false) ;
		}

		/// <summary>
		/// portCandidateInfo is still null here, so UpdatePortCandidateInfo creates a fresh
		/// assignment; both sets must be assigned before that call.
		/// </summary>
		internal PathSearchRequest ( Edge originalEdge , RoutingObstacle source , RoutingObstacle target , zaldaNia.Layout.Internal.EdgeRoutingData ldp , EdgeRouterEdgeDescriptor descriptor , ICollection<LayoutPortCandidate> sourcePortCandidates , ICollection<LayoutPortCandidate> targetPortCandidates )
			:this (originalEdge, source, target, ldp, descriptor)
		{
			SourcePortCandidates = sourcePortCandidates;
			TargetPortCandidates = targetPortCandidates;
			UpdatePortCandidateInfo () ;
		}

		internal Edge GetOriginalEdge()
		{
			return originalEdge;
		}

		/// <summary>
		/// Gets <see cref="RoutingObstacle" /> that contains the source of the edge.
		/// </summary>
		/// <returns>The source obstacle.</returns>
		public RoutingObstacle Source
		{
			get
			{
				return source;
			}
			private set
			{
				source = value ;
			}
		}

		internal void SetSource ( RoutingObstacle a )
		{
			Source = a;
		}

		/// <summary>
		/// Gets <see cref="RoutingObstacle" /> that contains the target of the edge.
		/// </summary>
		/// <returns>The target obstacle.</returns>
		public RoutingObstacle Target
		{
			get
			{
				return target;
			}
			private set
			{
				target = value ;
			}
		}

		internal void SetTarget ( RoutingObstacle a )
		{
			Target = a;
		}

		internal Node GetSourceNode()
		{
			return sourceNode;
		}

		internal Node GetTargetNode()
		{
			return targetNode;
		}

		/// <summary>
		/// Gets the <see cref="EdgeRouterEdgeDescriptor" /> of the edge to be routed.
		/// </summary>
		/// <returns>The edge descriptor.</returns>
		public EdgeRouterEdgeDescriptor Descriptor
		{
			get
			{
				return descriptor;
			}
		}

		/// <summary>
		/// Gets the candidate ports for the source of the edge.
		/// </summary>
		/// <returns>The source port candidates.</returns>
		public ICollection<LayoutPortCandidate> SourcePortCandidates
		{
			get
			{
				return sourcePortCandidates;
			}
			private set
			{
				sourcePortCandidates = value ;
			}
		}

		/// <summary>
		/// The assignment is refreshed after every change of either candidate set, so it never lags
		/// behind the sets.
		/// </summary>
		internal virtual void SetSourcePortCandidates ( ICollection<LayoutPortCandidate> candidates )
		{
			SourcePortCandidates = candidates;
			UpdatePortCandidateInfo () ;
		}

		/// <summary>
		/// Gets the candidate ports for the target of the edge.
		/// </summary>
		/// <returns>The target port candidates.</returns>
		public ICollection<LayoutPortCandidate> TargetPortCandidates
		{
			get
			{
				return targetPortCandidates;
			}
			private set
			{
				targetPortCandidates = value ;
			}
		}

		internal virtual void SetTargetPortCandidates ( ICollection<LayoutPortCandidate> candidates )
		{
			TargetPortCandidates = candidates;
			UpdatePortCandidateInfo () ;
		}

		internal EdgePortCandidateAssignment GetPortCandidateInfo()
		{
			return portCandidateInfo;
		}

		internal zaldaNia.Layout.Internal.EdgeRoutingData GetLayoutDataProvider()
		{
			return layoutDataProvider;
		}

		/// <summary>
		/// Returns the route for this request or null if no route has been found or search for a route
		/// has not yet taken place.
		/// </summary>
		/// <returns>The found route.</returns>
		public PathSearchResult FoundPath
		{
			get
			{
				return foundPath;
			}
			private set
			{
				foundPath = value ;
			}
		}

		internal virtual void SetFoundPath ( PathSearchResult foundPath )
		{
			FoundPath = foundPath;
			// A null path also clears the route info, which makes a later RegisterPath do nothing.
			edgeCellInfos = foundPath != null ? EdgeCellRoute.HWxz (foundPath, this, portCandidateInfo, null) : null;
		}

		/// <summary>
		/// False when the source obstacle carries some object other than the edge's own source
		/// node.
		/// </summary>
		internal bool IsSourceOriginal()
		{
			return Source.Data == sourceNode;
		}

		internal bool IsTargetOriginal()
		{
			return Target.Data == targetNode;
		}

		internal bool IsMergedAtSource()
		{
			// Needs both merge info and a match between its returned object and the source
			// obstacle's data; IsMergedAtTarget applies the same test to the target.
			return mergeInfo != null && mergeInfo.fWuZ () == Source.Data;
		}

		internal bool IsMergedAtTarget()
		{
			return mergeInfo != null && mergeInfo.fWuZ () == Target.Data;
		}

		internal bool IsMerged()
		{
			return IsMergedAtSource () || IsMergedAtTarget () ;
		}

		internal void SetMergeInfo ( FixedPortGroupNode a )
		{
			mergeInfo = a;
		}

		internal FixedPortGroupNode GetMergeInfo()
		{
			return mergeInfo;
		}

		/// <summary>
		/// Without stored entries, each route-info item is added to its cell's attached data
		/// together with this request and the graph. With stored entries, these are inserted again
		/// and the list is put back into the graph's mapper under SelectionDataKey.
		/// </summary>
		internal void RegisterPath ( LayoutGraph a )
		{
			if (edgeCellInfos == null)
			{
				return;
			}
			if (storedEntries == null)
			{
				for (int i = 0 ; i < edgeCellInfos.Length ; i++)
				{
					EdgeCellInfo edgeCellInfo = edgeCellInfos[i];
					edgeCellInfo.Cell.GetAttachedData () .Add (edgeCellInfo, this, a) ;
				}
			}
			else
			{
				for (int i = 0 ; i < storedEntries.Count ; i++)
				{
					storedEntries[i].Insert () ;
				}
				a.Context.GetData<IMapper<object, List<CellOccupancy.Registration>>> (EdgeRouter.SelectionDataKey) [this] = storedEntries;
			}
		}

		/// <summary>
		/// Removes every registration stored for this request from its cell and clears the mapper
		/// entry, while the list stays in storedEntries for RegisterPath. If the mapper holds
		/// nothing for this request, storedEntries becomes null and RegisterPath falls back to the
		/// route info.
		/// </summary>
		internal void ReleaseStoredEntries ( LayoutGraph a )
		{
			IMapper<object, List<CellOccupancy.Registration>> data = a.Context.GetData<IMapper<object, List<CellOccupancy.Registration>>> (EdgeRouter.SelectionDataKey) ;
			storedEntries = data[this];
			if (storedEntries != null)
			{
				for (int i = 0 ; i < storedEntries.Count ; i++)
				{
					storedEntries[i].Remove () ;
				}
				data[this] = null;
			}
		}

		/// <summary>
		/// Creates the assignment on first use and otherwise updates the existing one from this
		/// request.
		/// </summary>
		private void UpdatePortCandidateInfo()
		{
			if (portCandidateInfo == null)
			{
				portCandidateInfo = new EdgePortCandidateAssignment (this) ;
			}
			else
			{
				portCandidateInfo.vWq7 (this) ;
			}
		}

		internal virtual PreRoutingResult GetPreRoutingResult()
		{
			return preRoutingResult;
		}

		internal virtual void SetPreRoutingResult ( PreRoutingResult preRoutingResult )
		{
			this.preRoutingResult = preRoutingResult;
		}
	}
}
