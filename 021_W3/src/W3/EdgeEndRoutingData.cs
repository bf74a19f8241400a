/*
 * Holds the routing inputs for one edge: the chosen source and target port candidates, optional
 * overrides for each end, and the lengths of the first and last segments. The getters return an
 * override whenever one is set, so the base candidates matter only while no override exists. The
 * setters for base candidates leave the overrides untouched. CreateCopy folds the effective
 * candidates into the base slots, so a copy carries no overrides.
 */
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Organic;

namespace W3
{
	internal sealed class EdgeEndRoutingData
	{
		private readonly Edge edge;

		private LayoutPortCandidate sourcePortCandidate;

		private LayoutPortCandidate targetPortCandidate;

		private LayoutPortCandidate sourcePortCandidateOverride;

		private LayoutPortCandidate targetPortCandidateOverride;

		private double firstSegmentLength;

		private double lastSegmentLength;

		internal EdgeEndRoutingData(Edge inEdge, LayoutPortCandidate sourcePortCandidate, LayoutPortCandidate targetPortCandidate)
		{
			edge = inEdge;
			this.sourcePortCandidate = sourcePortCandidate;
			this.targetPortCandidate = targetPortCandidate;
		}
		internal Edge GetEdge()
		{
			return edge;
		}
		internal LayoutPortCandidate GetSourcePortCandidate()
		{
			if (sourcePortCandidateOverride != null)
			{
				return sourcePortCandidateOverride;
			}
			return sourcePortCandidate;
		}
		internal LayoutPortCandidate GetTargetPortCandidate()
		{
			if (targetPortCandidateOverride != null)
			{
				return targetPortCandidateOverride;
			}
			return targetPortCandidate;
		}
		internal void SetSourcePortCandidate(LayoutPortCandidate value)
		{
			sourcePortCandidate = value;
		}
		internal void SetTargetPortCandidate(LayoutPortCandidate value)
		{
			targetPortCandidate = value;
		}
		internal void SetSourcePortCandidateOverride(LayoutPortCandidate value)
		{
			sourcePortCandidateOverride = value;
		}
		internal void SetTargetPortCandidateOverride(LayoutPortCandidate value)
		{
			targetPortCandidateOverride = value;
		}
		internal double GetFirstSegmentLength()
		{
			return firstSegmentLength;
		}
		internal void SetFirstSegmentLength(double value)
		{
			firstSegmentLength = value;
		}
		internal double GetLastSegmentLength()
		{
			return lastSegmentLength;
		}
		internal void SetLastSegmentLength(double value)
		{
			lastSegmentLength = value;
		}
		/// <summary>
		/// Changes only the base candidate, so an end with an override still reports the override
		/// afterwards. A null candidate at the requested end is left null.
		/// </summary>
		internal void MakePortFree(bool atSource)
		{
			if (atSource && sourcePortCandidate != null)
			{
				sourcePortCandidate = ToFreeCandidate(sourcePortCandidate);
			}
			else if (!atSource && targetPortCandidate != null)
			{
				targetPortCandidate = ToFreeCandidate(targetPortCandidate);
			}
		}
		private static LayoutPortCandidate ToFreeCandidate(LayoutPortCandidate cand)
		{
			// The free candidate keeps the side and cost of the old one and drops any fixed
			// offset.
			return LayoutPortCandidate.CreateFree(cand.Side, cand.Cost, 1, null);
		}

		internal EdgeEndRoutingData CreateCopy()
		{
			// The copy receives the effective candidates, meaning the override where one is set.
			// Later changes to this instance do not reach the copy.
			EdgeEndRoutingData obj = new EdgeEndRoutingData(GetEdge(), GetSourcePortCandidate(), GetTargetPortCandidate());
			obj.SetFirstSegmentLength(GetFirstSegmentLength());
			obj.SetLastSegmentLength(GetLastSegmentLength());
			return obj;
		}
	}
}
