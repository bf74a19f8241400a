/*
 * Tracks which path search results use each port candidate of a node. portUsages maps a candidate
 * to its users, and two maps remember the candidate each result took at the source or the target,
 * so zWva can remove what eWv9 recorded. PWvK and BWvH compare usage counts with candidate
 * capacity.
 */
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using NodePortCandidates = zaldaNia.Layout.NodePortCandidates;
namespace W3
{
	internal sealed class PortCandidateUsage
	{
		/// <summary>
		/// A candidate without a list here is treated as unused.
		/// </summary>
		private readonly Myk<LayoutPortCandidate, List<PathSearchResult>> portUsages;
		private readonly DefaultingHashMap<PathSearchResult, LayoutPortCandidate> sourceAssignments;
		private readonly DefaultingHashMap<PathSearchResult, LayoutPortCandidate> targetAssignments;
		private readonly NodePortCandidates candidates;
		internal PortCandidateUsage(NodePortCandidates nodePortCandidates)
		{
			candidates = nodePortCandidates;
			portUsages = new Myk<LayoutPortCandidate, List<PathSearchResult>>();
			sourceAssignments = new DefaultingHashMap<PathSearchResult, LayoutPortCandidate>();
			targetAssignments = new DefaultingHashMap<PathSearchResult, LayoutPortCandidate>();
		}
		internal NodePortCandidates rWvc()
		{
			return candidates;
		}
		internal List<LayoutPortCandidate> BWvH()
		{
			return rWvc().HTB.Where(PWvK).ToList();
		}
		/// <summary>
		/// Example: capacity 2 with two recorded results is not free; with one it is.
		/// </summary>
		internal bool PWvK(LayoutPortCandidate portCandidate)
		{
			List<PathSearchResult> list = portUsages[portCandidate];
			return list == null || portCandidate.Capacity > list.Count;
		}
		/// <summary>
		/// True only for a concrete candidate whose offset equals the given one exactly.
		/// </summary>
		internal bool QWvb(PointD offset)
		{
			foreach (LayoutPortCandidate item in rWvc().HTB)
			{
				if (item.IsConcrete && item.Offset == offset)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Removes the result from the usage list of the candidate recorded for it on that side; a
		/// result never recorded is ignored. Only the usage list changes here.
		/// </summary>
		internal void zWva(PathSearchResult result, bool source)
		{
			DefaultingHashMap<PathSearchResult, LayoutPortCandidate> assignments = (source ? sourceAssignments : targetAssignments);
			if (!assignments.VY7(result))
			{
				return;
			}
			LayoutPortCandidate key = assignments[result];
			if (portUsages.TryGetValue(key, out var value))
			{
				value.Remove(result);
			}
		}
		/// <summary>
		/// A null match, or one without a node candidate, records nothing. Capacity is not checked
		/// here, only in PWvK.
		/// </summary>
		internal void eWv9(PathSearchResult result, PortCandidateMatcher.CandidateMatch chosenMatch, bool source)
		{
			if (chosenMatch == null || chosenMatch.NodeCandidate == null)
			{
				return;
			}
			LayoutPortCandidate t5yh = chosenMatch.NodeCandidate;
			List<PathSearchResult> list = portUsages[t5yh];
			if (list != null)
			{
				list.Add(result);
			}
			else
			{
				portUsages[t5yh] = new List<PathSearchResult>
				{
					result
				};
			}
			if (source)
			{
				sourceAssignments[result] = t5yh;
			}
			else
			{
				targetAssignments[result] = t5yh;
			}
		}
	}
}
