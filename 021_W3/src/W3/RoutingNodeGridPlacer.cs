/*
 * Gives each node marked original in an orthogonal representation a grid cell sized by how many
 * edges meet each of its four sides, and resizes the node to match. eNiT must run first: it fills
 * the per-node map that bNSk and zNSh read, and Dispose frees that map through the same graph.
 */
namespace W3
{
	internal sealed class RoutingNodeGridPlacer : G2HK
	{
		private OrthogonalRepresentation routingData;
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, RoutingNodeGridPlacer.GridCell> cells;
		private readonly int gridSpacing;
		public RoutingNodeGridPlacer(int spacing)
		{
			gridSpacing = spacing;
		}

		/// <summary>
		/// Only nodes for which IsOriginal holds get a cell and a new size. The span on each axis
		/// is the larger of the two opposite side counts minus one. Example: counts {3,1,2,0} give
		/// column 2 and row 0, so with spacing 10 the size becomes 25 by 5.
		/// </summary>
		public void eNiT(OrthogonalRepresentation data)
		{
			routingData = data;
			cells = data.GetGraph().CreateNodeDataMap<RoutingNodeGridPlacer.GridCell>();
			foreach (zaldaNia.Layout.Graph.Node node in data.GetGraph().Nodes)
			{
				if (data.IsOriginal(node))
				{
					int column = 0;
					int row = 0;
					int[] sideCounts = data.CountEdgesPerSide(node);
					// When no side has more than one edge, the cell stays 0 by 0 and the node
					// becomes a square of half the spacing; integer division makes spacing 7 yield
					// 3.
					if (sideCounts[0] > 1 || sideCounts[1] > 1 || sideCounts[2] > 1 || sideCounts[3] > 1)
					{
						row = sideCounts[1] > sideCounts[3] ? sideCounts[1] : sideCounts[3];
						column = sideCounts[0] > sideCounts[2] ? sideCounts[0] : sideCounts[2];
						if (row > 0)
						{
							row--;
						}
						if (column > 0)
						{
							column--;
						}
					}
					cells[node] = new RoutingNodeGridPlacer.GridCell(column, row);
					node.Layout.SetSize(column * gridSpacing + gridSpacing / 2, row * gridSpacing + gridSpacing / 2);
				}
			}
		}

		public bool yNSt()
		{
			return false;
		}

		public bool xNSq(zaldaNia.Layout.Graph.Node node)
		{
			return routingData.IsOriginal(node);
		}

		public int bNSk(zaldaNia.Layout.Graph.Node node)
		{
			return cells[node].Column;
		}

		public int zNSh(zaldaNia.Layout.Graph.Node node)
		{
			return cells[node].Row;
		}

		public bool YNSV(zaldaNia.Layout.Graph.Node node)
		{
			return xNSq(node);
		}

		public double dNSp()
		{
			return 1.0;
		}

		public int NNSF()
		{
			return 1;
		}

		public bool ANSf()
		{
			return false;
		}

		public int qNS0(zaldaNia.Layout.Graph.Node node)
		{
			return 0;
		}

		public int oNSI(zaldaNia.Layout.Graph.Node node)
		{
			return 0;
		}

		public void Dispose()
		{
			routingData.GetGraph().DisposeDataMap<RoutingNodeGridPlacer.GridCell>(cells);
		}

		private sealed class GridCell
		{
			internal readonly int Column;
			internal readonly int Row;
			internal GridCell(int column, int row)
			{
				Column = column;
				Row = row;
			}
		}
	}
}
