/*
 * Runs the core layout while every port candidate of type FixedFromSketch is swapped for a fixed
 * candidate at the edge's current port offset, keeping its side and cost.
 * ReplaceFixedFromSketchCandidates builds a replacement map over all edges for each candidate key
 * that is registered, remaps that key in the graph context, and gathers the tokens into one
 * RestoreToken that is disposed once the core layout returns.
 */
using System;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
	internal class FixedFromSketchPortCandidateStage : LayoutStageBase {
		public FixedFromSketchPortCandidateStage() : base(null) {
		}
		protected override void ApplyLayoutImpl(LayoutGraph graph) {
			// With no core layout, the candidate data is left untouched and no layout runs.
			if (CoreLayout == null) {
				return;
			}
			using (ReplaceFixedFromSketchCandidates(graph)) {
				CoreLayout?.ApplyLayout(graph);
			}
		}
		internal static RestoreToken ReplaceFixedFromSketchCandidates(LayoutGraph layoutGraph) {
			var restorer = new RestoreTokenCore();
			var sourcePortCandidatesBefore = layoutGraph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
			if (sourcePortCandidatesBefore != null) {
				var map = new Myk<Edge, EdgePortCandidates>();
				foreach (var edge in layoutGraph.Edges) {
					// An edge without candidates stays null, so edges with no entry keep having no
					// candidates.
					map[edge] = ConvertPortCandidates(sourcePortCandidatesBefore?[edge], edge, true);
				}
				var rt = layoutGraph.Context.MapItemData(EdgePortCandidates.SourcePortCandidatesDataKey, map);
				restorer.AddToken(rt);
			}
			var targetPortCandidatesBefore = layoutGraph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);
			if (targetPortCandidatesBefore != null) {
				var map = new Myk<Edge, EdgePortCandidates>();
				foreach (var edge in layoutGraph.Edges) {
					map[edge] = ConvertPortCandidates(targetPortCandidatesBefore?[edge], edge, false);
				}
				var rt = layoutGraph.Context.MapItemData(EdgePortCandidates.TargetPortCandidatesDataKey, map);
				restorer.AddToken(rt);
			}
			return restorer;
		}
		private static EdgePortCandidates ConvertPortCandidates(EdgePortCandidates portCandidates, Edge edge, bool source) {
			if (portCandidates == null) {
				return null;
			}
			return new EdgePortCandidates(
				portCandidates.portCandidates.Select(cand => ConvertCandidate(cand, edge, source)).ToList());
		}
		internal static LayoutPortCandidate ConvertCandidate(LayoutPortCandidate cand, Edge edge, bool source) {
			// Candidates of any other type are passed on as the same instance.
			if (cand.Type != PortCandidateType.FixedFromSketch) {
				return cand;
			}
			// The offset comes from the edge's current geometry: a source candidate reads
			// SourcePortOffset, a target candidate reads TargetPortOffset.
			var po = source ? edge.SourcePortOffset : edge.TargetPortOffset;
			return LayoutPortCandidate.CreateFixed(cand.Side, po, cand.Cost, 1, null);
		}
	}
}
