using zaldaNia.Layout;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Pair = zaldaNia.Layout.Grouping.Pair;

namespace W3
{
	/// <summary>
	/// An extension of the <see cref="HierarchicalLayoutEdgeContext"/> that allows to specify explicit sub-edge information together with port assignments.
	/// </summary>
	internal class PortAwareEdgeContext : HierarchicalLayoutEdgeContext
	{

		/// <summary>
		/// Copy constructor.
		/// </summary>
		internal PortAwareEdgeContext(Edge edge, HierarchicalLayoutEdgeContext context):this(context.EdgeDescriptor,context.Thickness,context.SourcePortGroup,context.TargetPortGroup,context.SourcePortAlignment,context.TargetPortAlignment,context.LastSourcePortPosition,context.LastTargetPortPosition,context.CrossingCost,context.CriticalEdgePriority,edge,false)
		{
			// Reversed is copied directly instead of going through ANj4, so the ports taken from
			// the given context are not swapped a second time.
			base.Reversed = context.Reversed;
		}

		/// <summary>
		/// Create an hierarchical layout edge context.
		/// </summary>
		/// <param name="edgeDescriptor">The edge descriptor</param>
		/// <param name="thickness">The edge thickness</param>
		/// <param name="sourcePortGroup">The source port group</param>
		/// <param name="targetPortGroup">The target port group</param>
		/// <param name="sourcePortAlignment">The source port alignment</param>
		/// <param name="targetPortAlignment">The target port alignment</param>
		/// <param name="sourcePortIndex">The source port index</param>
		/// <param name="targetPortIndex">The target port index</param>
		/// <param name="crossingCost">The cost for an edge crossing this one</param>
		/// <param name="criticalEdgePriority">The edge priority</param>
		/// <param name="associatedEdge">The associated edge</param>
		/// <param name="needsNonNaturalPortAssignment">If <c>true</c>, a non-natural port assignment is forced.</param>
		internal PortAwareEdgeContext(HierarchicalLayoutEdgeDescriptor edgeDescriptor,double thickness, object sourcePortGroup, object targetPortGroup, object sourcePortAlignment, object targetPortAlignment, int sourcePortIndex, int targetPortIndex, double crossingCost, double criticalEdgePriority, Edge associatedEdge = null, bool needsNonNaturalPortAssignment = false) : base(associatedEdge, null)
		{
			EdgeDescriptor = edgeDescriptor;
			SourcePortGroup = sourcePortGroup;
			TargetPortGroup = targetPortGroup;
			Thickness = thickness;
			CrossingCost = crossingCost;
			CriticalEdgePriority = criticalEdgePriority;
			SourcePortAlignment = sourcePortAlignment;
			TargetPortAlignment = targetPortAlignment;
			LastSourcePortPosition = sourcePortIndex;
			LastTargetPortPosition = targetPortIndex;
			this.needsNonNaturalPortAssignment = needsNonNaturalPortAssignment;
		}

		/// <summary>
		/// Create an hierarchical layout edge context.
		/// </summary>
		/// <param name="edgeDescriptor">The edge descriptor</param>
		/// <param name="thickness">The edge thickness</param>
		/// <param name="sourcePortGroup">The source port group</param>
		/// <param name="targetPortGroup">The target port group</param>
		/// <param name="sourcePortAlignment">The source port alignment</param>
		/// <param name="targetPortAlignment">The target port alignment</param>
		/// <param name="sourcePortIndex">The source port index</param>
		/// <param name="targetPortIndex">The target port index</param>
		/// <param name="sourcePortCandidates">The source port candidates</param>
		/// <param name="targetPortCandidates">The target port candidates</param>
		/// <param name="selectedSourcePortCandidate">The selected source port candidate</param>
		/// <param name="selectedTargetPortCandidate">The selected target port candidate</param>
		/// <param name="sourceGroup">The source group node</param>
		/// <param name="targetGroup">The target group node</param>
		/// <param name="crossingCost">The cost for an edge crossing this one</param>
		/// <param name="criticalEdgePriority">The edge priority</param>
		/// <param name="associatedEdge">The associated edge</param>
		/// <param name="needsNonNaturalPortAssignment">If <c>true</c>, a non-natural port assignment is forced.</param>
		internal PortAwareEdgeContext(HierarchicalLayoutEdgeDescriptor edgeDescriptor,double thickness, object sourcePortGroup, object targetPortGroup, object sourcePortAlignment, object targetPortAlignment, int sourcePortIndex, int targetPortIndex, EdgePortCandidates sourcePortCandidates, EdgePortCandidates targetPortCandidates, LayoutPortCandidate selectedSourcePortCandidate, LayoutPortCandidate selectedTargetPortCandidate, object sourceGroup, object targetGroup, double crossingCost, double criticalEdgePriority, Edge associatedEdge = null, bool needsNonNaturalPortAssignment = false) : base(associatedEdge, null)
		{
			EdgeDescriptor = edgeDescriptor;
			SourcePortGroup = sourcePortGroup;
			TargetPortGroup = targetPortGroup;
			Thickness = thickness;
			CrossingCost = crossingCost;
			CriticalEdgePriority = criticalEdgePriority;
			SourcePortAlignment = sourcePortAlignment;
			TargetPortAlignment = targetPortAlignment;
			LastSourcePortPosition = sourcePortIndex;
			LastTargetPortPosition = targetPortIndex;
			SourcePortCandidates = sourcePortCandidates;
			TargetPortCandidates = targetPortCandidates;
			SelectedSourcePortCandidate = selectedSourcePortCandidate;
			SelectedTargetPortCandidate = selectedTargetPortCandidate;
			SourceGroup = sourceGroup;
			TargetGroup = targetGroup;
			this.needsNonNaturalPortAssignment = needsNonNaturalPortAssignment;
		}

		internal static PortAwareEdgeContext CreateForGroups(HierarchicalLayoutEdgeDescriptor edgeDescriptor,object sourceGroupNode,object targetGroupNode, object sourcePortGroup, object targetPortGroup, object sourcePortAlignmentId, object targetPortAlignmentId, int sourcePortIndex, int targetPortIndex, double thickness, double crossingCost, double criticalEdgePriority)
		{
			// The group nodes are set after construction, because this constructor overload takes
			// no group parameters.
			return new PortAwareEdgeContext(edgeDescriptor,thickness,sourcePortGroup,targetPortGroup,sourcePortAlignmentId,targetPortAlignmentId,sourcePortIndex,targetPortIndex,crossingCost,criticalEdgePriority,null,true){SourceGroup=sourceGroupNode,TargetGroup=targetGroupNode};
		}

		internal static PortAwareEdgeContext CreateWithPortCandidates(Edge sourceEdge,HierarchicalLayoutEdgeDescriptor edgeDescriptor,object sourceGroupNode,object targetGroupNode,LayoutPortCandidate sourcePortCandidate,EdgePortCandidates sourcePortCandidates,LayoutPortCandidate targetPortCandidate,EdgePortCandidates targetPortCandidates, object sourcePortGroup, object targetPortGroup, object sourcePortAlignmentId, object targetPortAlignmentId, int sourcePortIndex, int targetPortIndex, double thickness, double crossingCost, double criticalEdgePriority, bool applyPortPositionsCallback = true, bool needsNonNaturalPortAssignment = false)
		{
			// The constructor always receives true for needsNonNaturalPortAssignment. The caller's
			// needsNonNaturalPortAssignment argument goes only to g7xs.
			PortAwareEdgeContext context = new PortAwareEdgeContext(edgeDescriptor,thickness,sourcePortGroup,targetPortGroup,sourcePortAlignmentId,targetPortAlignmentId,sourcePortIndex,targetPortIndex,sourcePortCandidates,targetPortCandidates,sourcePortCandidate,targetPortCandidate,sourceGroupNode,targetGroupNode,crossingCost,criticalEdgePriority,sourceEdge,true);
			context.g7xs(needsNonNaturalPortAssignment);
			// This must run after construction. The constructor assigns the selected candidates
			// with needsNonNaturalPortAssignment set to true, and that sets applyPortPositions to
			// true; only this call can lower it again.
			context.SetApplyPortPositions(applyPortPositionsCallback);
			return context;
		}

		/// <summary>
		/// Only the setter is overridden. With needsNonNaturalPortAssignment, any selection
		/// re-enables applying port positions.
		/// </summary>
		public override LayoutPortCandidate SelectedSourcePortCandidate
		{
			set
			{
				if (needsNonNaturalPortAssignment)
				{
					applyPortPositions = true;
				}
				base.SelectedSourcePortCandidate = value;
			}
		}

		public override LayoutPortCandidate SelectedTargetPortCandidate
		{
			set
			{
				if (needsNonNaturalPortAssignment)
				{
					applyPortPositions = true;
				}
				base.SelectedTargetPortCandidate = value;
			}
		}

		/// <summary>
		/// The source candidate decides first. The target candidate is consulted only if the source
		/// one gives neither answer, and the fallback only if neither does.
		/// </summary>
		public override bool UpperSameLayerEdge
		{
			get
			{
				LayoutPortCandidate sourcePortCandidate = SelectedSourcePortCandidate;
				LayoutPortCandidate targetPortCandidate = SelectedTargetPortCandidate;
				if (sourcePortCandidate != null)
				{
					if (sourcePortCandidate.IsOnTopSide)
					{
						return true;
					}
					else if (sourcePortCandidate.IsOnBottomSide)
					{
						return false;
					}
				}
				if (targetPortCandidate != null)
				{
					if (targetPortCandidate.IsOnTopSide)
					{
						return true;
					}
					else if (targetPortCandidate.IsOnBottomSide)
					{
						return false;
					}
				}
				return FallbackUpperSameLayerEdge;
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal override void ANj4(bool reversed)
		{
			// Reversing to the state the edge already has does nothing, so repeated calls with the
			// same value never swap the ends back and forth.
			if (Reversed==reversed)
			{
				return;
			}

			//switch ports
			LayoutPortCandidate selectedSourcePortCandidate = SelectedSourcePortCandidate;
			EdgePortCandidates sourcePortCandidates = SourcePortCandidates;
			object sourcePortAlignment = SourcePortAlignment;
			int port = LastSourcePortPosition;
			object sourcePortGroup = SourcePortGroup;
			object sourceGroup = SourceGroup;

			// These assignments go through the overridden setters, so with
			// needsNonNaturalPortAssignment the swap itself sets applyPortPositions to true.
			SelectedSourcePortCandidate = SelectedTargetPortCandidate;
			SourcePortCandidates = TargetPortCandidates;
			SourcePortAlignment = TargetPortAlignment;
			LastSourcePortPosition = LastTargetPortPosition;
			SourcePortGroup = TargetPortGroup;

			SelectedTargetPortCandidate = selectedSourcePortCandidate;
			TargetPortCandidates = sourcePortCandidates;
			TargetPortAlignment = sourcePortAlignment;
			LastTargetPortPosition = port;
			TargetPortGroup=sourcePortGroup;

			//switch groups
			if (reversed && needsNonNaturalPortAssignment && applyPortPositions || groupsWrapped)
			{
				if (groupsWrapped)
				{
					// Second of a wrapper yields the group object that was wrapped. A target group
					// that is not a wrapper becomes null here.
					SourceGroup = (TargetGroup as Pair)?.Second;
					TargetGroup = (sourceGroup as Pair)?.Second;
					groupsWrapped = false;
				}
				else
				{
					// A null group stays null rather than being wrapped.
					SourceGroup = TargetGroup != null ? new Pair(HierarchicalLayoutCore.ReversedEdgeGroupPrefix, TargetGroup) : null;
					TargetGroup = sourceGroup != null ? new Pair(HierarchicalLayoutCore.ReversedEdgeGroupPrefix, sourceGroup) : null;
					groupsWrapped = true;
				}
			}
			else
			{
				SourceGroup = TargetGroup;
				TargetGroup = sourceGroup;
			}
			// Reversed is updated last, so the whole swap runs against the previous state.
			Reversed = reversed;
		}

		private void SetApplyPortPositions(bool value)
		{
			applyPortPositions=value;
		}
		private void g7xs(bool value)
		{
			needsNonNaturalPortAssignment=value;
		}
		private bool needsNonNaturalPortAssignment;
		private bool groupsWrapped = false;
		private bool applyPortPositions = true;
	}
}
