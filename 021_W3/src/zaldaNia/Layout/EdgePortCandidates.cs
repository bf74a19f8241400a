/*
 * Holds an ordered list of port candidates for one end of an edge, filled through chained calls
 * that each append one free or fixed candidate and return the same object. Two edge data keys keep
 * source candidates and target candidates apart.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
    public sealed class EdgePortCandidates
    {
        [NotNull]
        public static readonly EdgeDataKey<EdgePortCandidates>
            SourcePortCandidatesDataKey = W3.bXdP.zXWE;

        [NotNull]
        public static readonly EdgeDataKey<EdgePortCandidates>
            TargetPortCandidatesDataKey = W3.bXdP.WXW3;

        /// <summary>
        /// Candidates kept in insertion order; duplicates are allowed.
        /// </summary>
        [NotNull]
        internal readonly List<LayoutPortCandidate> portCandidates =
            new List<LayoutPortCandidate>();

        public EdgePortCandidates()
        {
        }

        /// <summary>
        /// Stores the given list itself rather than a copy, so later changes made through either
        /// reference are seen by both.
        /// </summary>
        internal EdgePortCandidates([NotNull] List<LayoutPortCandidate> portCandidates)
        {
            this.portCandidates = portCandidates;
        }

        internal EdgePortCandidates([NotNull] LayoutPortCandidate candidate)
        {
            this.portCandidates = new List<LayoutPortCandidate> { candidate };
        }

        [NotNull]
        public IEnumerable<LayoutPortCandidate> Candidates
        {
            // Exposes the live list, so an enumeration made later also sees candidates added after
            // this property was read.
            get { return portCandidates; }
        }

        [NotNull]
        public EdgePortCandidates AddFreeCandidate(
            PortSides side,
            double cost = 0,
            [CanBeNull] object matchingId = null)
        {
            // Each call creates a new candidate and appends it; nothing checks whether an equal
            // candidate is already present.
            portCandidates.Add(LayoutPortCandidate.CreateFree(side,
                                                              cost,
                                                              1,
                                                              matchingId));
            return this;
        }

        [NotNull]
        public EdgePortCandidates AddFixedCandidate(
            PortSides side,
            [W3.uXv2] PointD? offset = null,
            double cost = 0,
            [CanBeNull] object matchingId = null)
        {
            portCandidates.Add(LayoutPortCandidate.CreateFixed(side,
                                                              offset,
                                                              cost,
                                                              1,
                                                              matchingId));
            return this;
        }

        [NotNull]
        internal EdgePortCandidates AddCandidate(
            [NotNull] LayoutPortCandidate candidate)
        {
            portCandidates.Add(candidate);
            return this;
        }

        internal int CandidateCount()
        {
            return portCandidates.Count;
        }
    }
}
