namespace W3
{
	using System.Collections.Generic;
	using System.Linq;
	using Edge = zaldaNia.Layout.Graph.Edge;
	using LayoutPortCandidate = zaldaNia.Layout.LayoutPortCandidate;
	using EdgeRouterEdgeDescriptor = zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor;
	using IPoint = zaldaNia.Geometry.IPoint;
	using PathSearchRequest = zaldaNia.Layout.Router.PathSearchRequest;
	using PathSearchResult = zaldaNia.Layout.Router.PathSearchResult;
	using RoutingObstacle = zaldaNia.Layout.Router.RoutingObstacle;

	/// <summary>
	/// Encapsulates a path search request that is to be solved for an <see cref="Edge"/>.
	/// The request can be broken up into several successive sub-requests
	/// for each of which the search for a shortest path has to start at the ending port of the path
	/// of the previous sub-request.
	/// </summary>
	class EdgePathRequest : PathSearchRequest
	{
		/// <summary>
		/// The list keeps the chain order, where each element starts where the one before it ends;
		/// the set answers membership tests and must always hold the same requests.
		/// </summary>
		private readonly IList<PathSearchRequest> subRequests;
		private readonly HashSet<PathSearchRequest> subRequestSet;

		private readonly IList<IPoint> intermediatePoints;

		/// <summary>
		/// Constructor that initializes the request at least with an edge and the nodes it connects.
		/// Additionally edge-specific routing settings may be specified.
		/// </summary>
		public EdgePathRequest(Edge edge, RoutingObstacle source, RoutingObstacle target, zaldaNia.Layout.Internal.EdgeRoutingData settings)
			: base(edge, source, target, settings, settings.GetEdgeDescriptor(edge), settings.GetEdgeEndpoint(edge))
		{
			this.subRequestSet = new HashSet<PathSearchRequest>();
			IList<IPoint> intermediatePoints = this.Descriptor.IntermediateRoutingPoints != null ? this.Descriptor.IntermediateRoutingPoints.ToList() : null;
			this.intermediatePoints = intermediatePoints;
			int size = 1;
			this.subRequests = new List<PathSearchRequest>(size);
			// A new request always holds one sub-request that covers the whole route between
			// source and target with the edge's own port candidates.
			this.InsertSubRequest(0, new PathSearchRequest(edge, source, target, settings, new OverridingEdgeDescriptor(this.Descriptor), this.SourcePortCandidates, this.TargetPortCandidates));
		}

		/// <summary>
		/// Notifies all sub-requests that this path request has been invalidated
		/// and thus no longer has a valid solution to any of its sub-requests.
		/// </summary>
		internal void Invalidate()
		{
			for (int i = 0; i < this.subRequests.Count; i++)
			{
				// Clearing each stored result removes every partial path, so the next search has
				// to solve all of them again.
				this.subRequests[i].SetFoundPath(null);
			}
		}

		internal override void SetTargetPortCandidates(ICollection<LayoutPortCandidate> sourcePortCandidates)
		{
			base.SetTargetPortCandidates(sourcePortCandidates);
			// Source candidates belong to the first sub-request only, and target candidates go to
			// the last sub-request only.
			this.subRequests[0].SetTargetPortCandidates(sourcePortCandidates);
		}

		internal override void SetSourcePortCandidates(ICollection<LayoutPortCandidate> targetPortCandidates)
		{
			base.SetSourcePortCandidates(targetPortCandidates);
			this.subRequests[subRequests.Count - 1].SetSourcePortCandidates(targetPortCandidates);
		}

		internal IList<PathSearchRequest> GetSubRequests()
		{
			return this.subRequests;
		}

		internal PathSearchRequest GetFirstSubRequest()
		{
			return this.subRequests[0];
		}

		internal PathSearchRequest GetLastSubRequest()
		{
			return this.subRequests[subRequests.Count - 1];
		}

		internal IList<IPoint> GetIntermediatePoints()
		{
			return this.intermediatePoints;
		}

		/// <summary>
		/// Splits the given sub-request by introducing a new obstacle at its target by adjusting
		/// the given sub-request's target and creating a new sub-request whose source is
		/// the new target.
		/// </summary>
		/// <param name="subRequest"> A sub-request of the calling request.
		/// </param>
		/// <param name="newTarget"> The new target obstacle of the given sub-request that replaces the previous one. </param>
		/// <returns> the new sub-request, or <c>null</c> if the given request is not a sub-request of this request. </returns>
		internal PathSearchRequest SplitSubRequest(PathSearchRequest subRequest, RoutingObstacle newTarget)
		{
			int index = subRequests.IndexOf(subRequest);
			if (index < 0)
			{
				return null;
			}

			// The new part runs from the new obstacle to the old target and takes over the old
			// target's candidates; the first part ends at the new obstacle with EdgePortCandidateAssignment.EmptyCandidates as its
			// candidates.
			PathSearchRequest nextRequest = new PathSearchRequest(subRequest.GetOriginalEdge(), newTarget, subRequest.Target, subRequest.GetLayoutDataProvider(), subRequest.Descriptor.CreateCopy(), EdgePortCandidateAssignment.EmptyCandidates, subRequest.TargetPortCandidates);
			subRequest.SetTarget(newTarget);
			subRequest.SetSourcePortCandidates(EdgePortCandidateAssignment.EmptyCandidates);
			// Inserting after the given index updates this request's target when the new part
			// becomes the last one.
			this.InsertSubRequest(index + 1, nextRequest);
			return nextRequest;
		}

		/// <summary>
		/// Inserts the given sub-request into the chain of sub-requests at the given index position.
		/// All other sub-requests are shifted right. If it becomes the first or last sub-request,
		/// the source or target of this request is adjusted accordingly.
		/// </summary>
		internal void InsertSubRequest(int index, PathSearchRequest subRequest)
		{
			this.subRequests.Insert(index, subRequest);
			this.subRequestSet.Add(subRequest);
			// Only a new first or last element changes the outer source or target, and candidates
			// are copied only when the obstacle actually changes.
			if (index == 0 && this.Source != subRequest.Source)
			{
				this.SetSource(subRequest.Source);
				this.SetTargetPortCandidates(subRequest.SourcePortCandidates);
			}
			if (index == (this.subRequests.Count - 1) && this.Target != subRequest.Target)
			{
				this.SetTarget(subRequest.Target);
				this.SetSourcePortCandidates(subRequest.TargetPortCandidates);
			}
		}

		/// <summary>
		/// Joins the given sub-request with its successor removing the intermediate obstacle.
		/// </summary>
		/// <param name="subRequest"> A sub-request of the calling request. It must <i>not</i> be the last one in the chain.
		/// </param>
		/// <exception cref="System.ArgumentException"> if the given request does not exist
		///                                      or is contained but is the last one in the chain. </exception>
		internal void JoinWithNext(PathSearchRequest subRequest)
		{
			int index = this.subRequests.IndexOf(subRequest);
			if (index < 0 || index == subRequests.Count - 1)
			{
				throw new System.ArgumentException("There is no next path request to combine with!");
			}
			PathSearchRequest other = this.subRequests[index + 1];
			// new source start at the old source, new target starts at the old target...
			PathSearchRequest combination = new PathSearchRequest(subRequest.GetOriginalEdge(), subRequest.Source, other.Target, subRequest.GetLayoutDataProvider(), subRequest.Descriptor.CreateCopy(), subRequest.SourcePortCandidates, other.TargetPortCandidates);
			// Both parts are removed from the list and the set before the combination is inserted,
			// so the list and set stay in step.
			this.subRequestSet.Remove(subRequest);
			this.subRequestSet.Remove(other);
			this.subRequests.RemoveAt(index);
			// After the first removal the successor has moved to index, so the same index is
			// removed twice.
			this.subRequests.RemoveAt(index);
			// insert in old two sub requests, change sources and targets
			this.InsertSubRequest(index, combination);
		}

		/// <summary>
		/// Joins the given sub-request with its predecessor removing the intermediate obstacle.
		/// </summary>
		/// <param name="subRequest"> A sub-request of the calling request. It must <i>not</i> be the first one in the chain.
		/// </param>
		internal void JoinWithPrevious(PathSearchRequest subRequest)
		{
			int index = this.subRequests.IndexOf(subRequest);
			// A request not found and the first request are both rejected; for any other request,
			// JoinWithNext on its predecessor gives the same result.
			if (index <= 0)
			{
				throw new System.ArgumentException("There is no previous path request to combine the given request with!");
			}
			JoinWithNext(subRequests[index - 1]);
		}

		internal bool ContainsSubRequest(PathSearchRequest pathSearchRequest)
		{
			return subRequestSet.Contains(pathSearchRequest);
		}

		internal override PreRoutingResult GetPreRoutingResult()
		{
			// Results are kept per sub-request only, so the outer request rejects reading or
			// writing them.
			throw new System.InvalidOperationException("Should not query pre-routing result on EdgePathRequest - query on inner PathRequest(s) instead.");
		}

		internal override void SetPreRoutingResult(PreRoutingResult value)
		{
			throw new System.InvalidOperationException("Should not set pre-routing result on EdgePathRequest - set on inner PathRequest(s) instead.");
		}

		internal override void SetFoundPath(PathSearchResult value)
		{
			throw new System.InvalidOperationException("Should not set found path on EdgePathRequest, but on inner PathRequest(s).");
		}
	}
}
