/*
 * Stores one int per pair of segments in a jagged array, addressed either by row and column or by
 * the P2Bc() values of two segments.
 */
namespace W3
{
	internal sealed  class SegmentMatrix
	{
		private readonly int[][] values;

		public SegmentMatrix(int size)
		{
			values = ArrayOps.NewJaggedArray<int>(size, size);
		}

		public SegmentMatrix(int rows, int columns)
		{
			values = ArrayOps.NewJaggedArray<int>(rows, columns);
		}

		public void p2BL(int row, int column, int value)
		{
			values[row][column] = value;
		}

		public int v2Bm(int row, int column)
		{
			return values[row][column];
		}

		public int W2BA(AxisSegment first, AxisSegment second)
		{
			return v2Bm(first.P2Bc(), second.P2Bc());
		}
	}
}
