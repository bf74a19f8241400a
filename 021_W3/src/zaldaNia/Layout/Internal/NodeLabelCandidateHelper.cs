using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal
{
	/// <summary>
	/// Helper methods to determine label candidates for node labels.
	/// </summary>
	internal sealed class NodeLabelCandidateHelper
	{
		private NodeLabelCandidateHelper()
		{
		}

		/// <summary>
		/// Gets the candidates for the given node label.
		/// If <paramref name="onPeninsula"/> is set, the current label layout is the only candidate; otherwise the
		/// candidates of the given collection apply or, if there is none, the default candidates.
		/// </summary>
		internal static YList<LabelCandidate> GetCandidates(
			LayoutGraph graph, Node owner, NodeLabel label,
			NodeLabelCandidates candidates, bool onPeninsula)
		{
			// The returned list is never null and never empty.
			var candidate = new YList<LabelCandidate>();
			if (onPeninsula)
			{
				// Only the label's current layout is offered, so the label stays where it is.
				candidate.Add(new LabelCandidate(label.Layout, 1));
			}
			else
			{
				// Defaults are used when no collection is given or when the collection yields no
				// candidates, as a collection with no groups returns an empty list, not null.
				var defaultCandidates = candidates != null ? candidates.BuildCandidates(label) : null;
				if (defaultCandidates == null || !defaultCandidates.Any())
				{
					// Default candidates keep a gap of 4 to the node.
					candidate.AddAll(GetDefaultCandidates(graph, owner, label, 4.0));
				}
				else
				{
					candidate.AddAll(defaultCandidates);
				}
			}
			return candidate;
		}

		/// <summary>
		/// Builds rows of candidates on all four sides of the node, each with cost 1. Each
		/// rectangle copies the label's current box and is only moved, so its orientation is kept.
		/// </summary>
		internal static IList<LabelCandidate> GetDefaultCandidates(LayoutGraph graph, Node owner, NodeLabel label, double distance)
		{
			var result = new List<LabelCandidate>();
			var nodeLabel = label;
			var box = nodeLabel.Layout;
			SizeD size = nodeLabel.Layout.GetBounds().GetSize();
			RectD layout = owner.Layout.Bounds;

			// add candidates left and right of the owner 
			int maxColumns = GetMaxPositionsPerSide(graph);
			// Fits about one label per label height along a side, but at least 3. For example, a
			// node 100 high and a label 20 high give 5 positions per side, unless the cap below is
			// lower.
			int numberOfPositions = (int) Math.Max(3, layout.Height / size.Height);
			numberOfPositions = Math.Min(numberOfPositions, maxColumns); // avoid too many candidates!
			// Positions are spread so the first label's top is at the node's top and the last
			// label's bottom is at the node's bottom. The count is at least 3, so the divisor is
			// never zero.
			double yDistance = (layout.Height - size.Height) / (numberOfPositions - 1);
			double x1 = layout.X - distance - size.Width; //left
			double x2 = layout.X + layout.Width + distance; //right
			double y = layout.Y; //first y-position equals the node's TOP

			for (int i = 0; i < numberOfPositions; i++)
			{
				var sourcePosition1 = new PointD(x1, y);
				var orientedRect1 = new OrientedRectangle(box);
				orientedRect1.SetCenter(sourcePosition1.X + size.Width * 0.5, sourcePosition1.Y + size.Height * 0.5);
				var candidate1 = new LabelCandidate(orientedRect1, 1.0d);
				result.Add(candidate1);

				var sourcePosition2 = new PointD(x2, y);
				var orientedRect2 = new OrientedRectangle(box);
				orientedRect2.SetCenter(sourcePosition2.X + size.Width * 0.5, sourcePosition2.Y + size.Height * 0.5);
				candidate1 = new LabelCandidate(orientedRect2, 1.0d);
				result.Add(candidate1);

				y += yDistance; //next position below
			}

			// Top and bottom rows reach one label width past each side, hence the +2. They are
			// capped at a fixed 15, not by the graph size. For example, a node 100 wide and a
			// label 50 wide give 4 positions, spaced 50 apart from x-50 to x+100.
			numberOfPositions = (int) Math.Max(3, layout.Width / size.Width + 2);
			numberOfPositions = Math.Min(numberOfPositions, 15);
			yDistance = (layout.Width + size.Width) / (numberOfPositions - 1);
			double y1 = layout.Y - distance - size.Height; //top
			double y2 = layout.Y + layout.Height + distance; //bottom
			double x = layout.X - size.Width; //first Pos

			for (int i = 0; i < numberOfPositions; i++)
			{
				var sourcePosition = new PointD(x, y1);
				var orientedRect = new OrientedRectangle(box);
				orientedRect.SetCenter(sourcePosition.X + size.Width * 0.5, sourcePosition.Y + size.Height * 0.5);
				var candidate = new LabelCandidate(orientedRect, 1.0d);
				result.Add(candidate);

				sourcePosition = new PointD(x, y2);
				orientedRect = new OrientedRectangle(box);
				orientedRect.SetCenter(sourcePosition.X + size.Width * 0.5, sourcePosition.Y + size.Height * 0.5);
				candidate = new LabelCandidate(orientedRect, 1.0d);
				result.Add(candidate);
				x += yDistance; //next position right
			}

			return result;
		}

		/// <summary>
		/// Larger graphs get fewer positions per side to limit the total number of candidates: 15
		/// up to 100 nodes, 10 up to 500, and 5 above that.
		/// </summary>
		private static int GetMaxPositionsPerSide(LayoutGraph graph)
		{
			int maxColumns = 15;
			if (graph.Nodes.Count > 500)
			{
				maxColumns = 5;
			}
			else if (graph.Nodes.Count > 100)
			{
				maxColumns = 10;
			}
			return maxColumns;
		}
	}
}
