/*
 * Removes bends that lie on a straight line between their neighbours before the core layout runs,
 * then restores them afterwards at the same relative positions along the rerouted segments. The
 * first pass records, for each run of collinear points, the edge, a segment counter and each
 * removed point's distance from the run start. AddSegment then turns those distances into
 * fractions of the run length. After the core layout, the second pass finds the segment by that
 * counter in the new path and interpolates the bends between its two end points.
 */
using System.Collections.Generic;
namespace W3
{
	sealed class CollinearBendStage : zaldaNia.Layout.LayoutStageBase
	{
		public CollinearBendStage(zaldaNia.Layout.ILayoutAlgorithm coreLayout) : base(coreLayout)
		{
		}
		protected override void ApplyLayoutImpl([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			IList<CollinearSegment> segments = new List<CollinearSegment>();
			// With no mapper registered under the key, every edge is processed.
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> affectedEdges = graph.Context.GetItemData<bool>(AffectedEdgesDataKey);
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				if (affectedEdges == null || affectedEdges[edge])
				{
					zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path = GraphPathHelpers.GetPathList(edge);
					// Expects each processed path to hold at least two points; start and end
					// bracket the current run.
					zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = path.FirstCell;
					zaldaNia.Geometry.PointD start = cell.Info;
					cell = cell.Next;
					zaldaNia.Geometry.PointD end = cell.Info;
					int index = 1;
					int originalCount = path.Count;
					CollinearSegment segment = new CollinearSegment(edge, index);
					cell = cell.Next;
					while (cell != null)
					{
						zaldaNia.Geometry.PointD next = cell.Info;
						// When next lies on the line through start and end, the middle point end
						// is dropped, its distance from start is recorded, and the run extends to
						// next.
						if (zaldaNia.Geometry.GeometryUtilities.AreCollinear(start, next, end))
						{
							segment.Distances.Add(start.DistanceTo(end));
							path.RemoveCell(cell.Previous);
							end = next;
						}
						else
						{
							AddSegment(start, end, segment, segments);
							segment = new CollinearSegment(edge, index + 1);
							start = end;
							end = next;
						}
						cell = cell.Next;
						index++;
					}
					if (!CollectionUtil.IsNullOrEmpty<double>(segment.Distances))
					{
						AddSegment(start, end, segment, segments);
					}
					// Only paths that actually lost points are written back.
					if (path.Count < originalCount)
					{
						GraphPathHelpers.SetPath(edge, path);
					}
				}
			}
			CoreLayout.ApplyLayout(graph);
			foreach (CollinearSegment segment in segments)
			{
				zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path = GraphPathHelpers.GetPathList(segment.Edge);
				zaldaNia.Geometry.PointD start = path.First;
				zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = path.FirstCell;
				// After the loop, cell sits SegmentIndex steps from the first point and start is
				// the point just before it; a path that is too short leaves cell null, and the
				// segment is skipped.
				for (int remaining = segment.SegmentIndex; cell != null && remaining > 0; cell = cell.Next, remaining--)
				{
					if (remaining == 1)
					{
						start = cell.Info;
					}
				}
				if (cell != null)
				{
					zaldaNia.Geometry.PointD end = cell.Info;
					IForwardIterator<double> ratios = CollectionUtil.CreateIterator<double>(segment.Distances);
					while (ratios.HasNext)
					{
						double ratio = ratios.Next();
						zaldaNia.Geometry.PointD bend = new zaldaNia.Geometry.PointD(start.X + ratio * (end.X - start.X), start.Y + ratio * (end.Y - start.Y));
						// Inserting each bend before the same end cell keeps the recorded order.
						path.InsertBefore(bend, cell);
					}
					GraphPathHelpers.SetPath(segment.Edge, path);
				}
			}
		}
		private void AddSegment(zaldaNia.Geometry.PointD start, zaldaNia.Geometry.PointD end, CollinearSegment segment, IList<CollinearSegment> segments)
		{
			if (segment.Empty)
			{
				return;
			}
			segment.Normalize(start, end);
			segments.Add(segment);
		}
		public static readonly zaldaNia.Layout.Graph.EdgeDataKey<bool> AffectedEdgesDataKey = bXdP.oX7n;
		sealed class CollinearSegment
		{
			internal readonly zaldaNia.Layout.Graph.Edge Edge;
			internal readonly int SegmentIndex;
			internal IList<double> Distances;
			public CollinearSegment(zaldaNia.Layout.Graph.Edge edge, int segmentIndex)
			{
				Distances = new List<double>();
				Edge = edge;
				SegmentIndex = segmentIndex;
			}
			public bool Empty
			{
				get
				{
					return CollectionUtil.IsNullOrEmpty<double>(Distances);
				}
			}
			public void Normalize(zaldaNia.Geometry.PointD start, zaldaNia.Geometry.PointD end)
			{
				double length = start.DistanceTo(end);
				// For start (0,0), end (10,0) and a removed point 4 away, the ratio is 0.4; a
				// zero-length run keeps its raw distances.
				if (length > 0d)
				{
					IList<double> ratios = new List<double>();
					IForwardIterator<double> distances = CollectionUtil.CreateIterator<double>(Distances);
					while (distances.HasNext)
					{
						double distance = distances.Next();
						ratios.Add(distance / length);
					}
					Distances = ratios;
				}
			}
		}
	}
}
