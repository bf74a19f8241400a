namespace W3
{
	/// <summary>
	/// A square or rectangular int matrix, indexed by segment ids through W2BA.
	/// </summary>
	internal sealed  class o2BN
	{
		private readonly int[][] values;

		public o2BN(int size)
		{
			values = Sh.yWq<int>(size, size);
		}

		public o2BN(int rows, int columns)
		{
			values = Sh.yWq<int>(rows, columns);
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
