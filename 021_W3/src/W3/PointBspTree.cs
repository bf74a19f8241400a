namespace W3
{
	/// <summary>
	/// Utility class for the organization of 3-dimensional points in a binary space partitioning (BSP) tree.
	/// The tree data structure is stored in a set of arrays that you can access directly:
	/// <see cref="wg5R"/> holds a permutation of all indices of the underlying array with points,
	/// <see cref="Xg5x"/> holds the x-, y- and z-coordinate of each point and
	/// <see cref="Jg5e"/> holds the nodes of the tree.
	/// </summary>
	/// <typeparam name="TPoint">the type of points to be handled by this tree builder</typeparam>
	internal class PointBspTree<TPoint>
	{
		// predicates to access the x-, y- and z-coordinate of a points
		private readonly System.Func<TPoint, double> xPredicate;
		private readonly System.Func<TPoint, double> yPredicate;
		private readonly System.Func<TPoint, double> zPredicate;
		internal readonly int[] wg5R;
		private readonly TPoint[] allPoints;
		internal readonly double[][] Xg5x;
		internal readonly O5zI[] Jg5e;
		private readonly int[] stack;

		/// <summary>
		/// Constructs a new tree builder for the given array of points as well as the three
		/// predicates that define how to deduct the x-, y- and z-coordinates of the points.
		/// The array of points must not be <c>null</c>.
		/// </summary>
		public PointBspTree(TPoint[] points, System.Func<TPoint, double> xPred, System.Func<TPoint, double> yPred, System.Func<TPoint, double> zPred)
		{
			xPredicate = xPred;
			yPredicate = yPred;
			zPredicate = zPred;
			allPoints = points;
			wg5R = new int[allPoints.Length];
			Xg5x = new double[points.Length][];
			for (int i = 0; i < Xg5x.Length; i++)
			{
				Xg5x[i] = new double[3];
			}
			// With a fixed depth of 32, the sp < 30 check below keeps pushes inside the array.
			stack = new int[32];
			// There can be no more nodes than points, since every split leaves at least five
			// points on each side.
			Jg5e = new O5zI[allPoints.Length];
			for (int i = 0; i < Jg5e.Length; i++)
			{
				Jg5e[i] = new O5zI();
			}
		}

		/// <summary>
		/// return the dimension (0, 1, or 2) of the range with the maximum range
		/// </summary>
		private static int GetSplitDimension(double xRange, double yRange, double zRange)
		{
			if (xRange > yRange)
			{
				if (xRange > zRange)
				{
					return 0;
				}
			}
			else
			{
				if (yRange > zRange)
				{
					return 1;
				}
			}
			return 2;
		}

		/// <summary>
		/// Sorts the points into a BSP tree. Each tree node covers the entries
		/// <see cref="O5zI.u5z6"/> up to (excluding) <see cref="O5zI.v5zB"/> of the permutation array
		/// and stores the center, the number and the spread of its points.
		/// A node is split at its center along the dimension with the largest range
		/// if both parts contain at least five points and the maximum depth is not reached.
		/// </summary>
		public void Rg5u()
		{
			int N = allPoints.Length;

			for (int i = 0; i < N; i++)
			{
				TPoint point = allPoints[i];
				wg5R[i] = i;

				Xg5x[i][0] = xPredicate.Invoke(point);
				Xg5x[i][1] = yPredicate.Invoke(point);
				Xg5x[i][2] = zPredicate.Invoke(point);
			}

			int point_to = 0;

			int num_nodes = 0;
			int sp = 0;

			int curr = num_nodes++;
			Jg5e[curr].u5z6 = 0;
			Jg5e[curr].v5zB = N;
			Jg5e[curr].C5z4 = 0;
			Jg5e[curr].u5zz = 0;

			stack[sp++] = curr;
			while (sp > 0)
			{
				int node_idx = stack[sp - 1];
				O5zI node = Jg5e[node_idx];
				// The node last handled, point_to, tells the direction. An index at or above it
				// means the node is new and is being entered, because children always get higher
				// indices than their parent.
				if (node_idx >= point_to)
				{
					//
					// We are traveling down the tree
					//
					//compute bounding box for points in this node and save result
					O5zI sortNode = Jg5e[node_idx];
					int fromPointsIndex = node.u5z6;
					int toPointsIndex = node.v5zB;
					int numNodes = toPointsIndex - fromPointsIndex;
					double sum_x = 0.0, sum_y = 0.0, sum_z = 0.0;
					double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
					double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
					double dims = 0.0;
					for (int j = fromPointsIndex; j < toPointsIndex; j++)
					{
						int x = wg5R[j];
						double[] cols = Xg5x[x];
						double p1_x = cols[0];
						double p1_y = cols[1];
						double p1_z = cols[2];

						dims += 1.0;

						// compute a bounding box for the points in the region
						sum_x += p1_x;
						sum_y += p1_y;
						sum_z += p1_z;
						minX = System.Math.Min(minX, p1_x);
						minY = System.Math.Min(minY, p1_y);
						minZ = System.Math.Min(minZ, p1_z);
						maxX = System.Math.Max(maxX, p1_x);
						maxY = System.Math.Max(maxY, p1_y);
						maxZ = System.Math.Max(maxZ, p1_z);
					}
					double rangeX = -minX + maxX;
					double rangeY = -minY + maxY;
					double rangeZ = -minZ + maxZ;
					// The center is the mean of the points, not the box midpoint. For x values 0,
					// 0 and 6, the center is 2 while the box midpoint is 3.
					sortNode.J5zs[0] = sum_x / numNodes;
					sortNode.J5zs[1] = sum_y / numNodes;
					sortNode.J5zs[2] = sum_z / numNodes;
					sortNode.r5zC = dims;
					// The spread is the box diagonal divided by 1.9. For ranges 3, 4 and 0 the
					// diagonal is 5, giving about 2.63.
					sortNode.dydd = System.Math.Sqrt(rangeX * rangeX + rangeY * rangeY + rangeZ * rangeZ) / 1.9; //std deviation

					int k = GetSplitDimension(rangeX, rangeY, rangeZ);
					double splitVal = node.J5zs[k];

					//
					// Permute the points such that those below the
					// split value along the chosen dimension are first
					//
					int middle = fromPointsIndex;
					for (int i = fromPointsIndex; i < toPointsIndex; i++)
					{
						int permutationIdx = wg5R[i];
						if (Xg5x[permutationIdx][k] < splitVal)
						{
							// Swapping only happens after a point at or above the split value has
							// been seen. Before that, middle equals i, and the swap would exchange
							// an entry with itself.
							if (middle < i)
							{
								int tmp = wg5R[middle];
								wg5R[middle] = permutationIdx;
								wg5R[i] = tmp;
							}
							middle++;
						}
					}

					// A split needs at least five points on each side. Only the left child is
					// pushed here; the right child is created on the way back up.
					if ((middle - fromPointsIndex) >= 5 && (toPointsIndex - middle) >= 5 && sp < 30)
					{
						int curName = num_nodes++;
						Jg5e[curName].u5z6 = fromPointsIndex;
						Jg5e[curName].v5zB = middle;
						Jg5e[curName].C5z4 = 0;
						Jg5e[curName].u5zz = 0;

						stack[sp++] = curName;
					}
					else
					{
						sp--;
					}
				}
				else if (node.C5z4 == 0)
				{
					//
					// We are climbing back up the tree,
					// the left child is done, so continue with the right child
					//
					node.C5z4 = point_to;

					curr = num_nodes++;
					// The right child starts where the just-finished left child ended and runs to
					// the end of the parent's range.
					Jg5e[curr].u5z6 = Jg5e[point_to].v5zB;
					Jg5e[curr].v5zB = node.v5zB;
					Jg5e[curr].C5z4 = 0;
					Jg5e[curr].u5zz = 0;

					stack[sp++] = curr;
				}
				else
				{
					// C5z4 and u5zz hold the indices of the left and right child. A value of 0
					// means no child, which works because the root has index 0 and is never
					// anyone's child.
					node.u5zz = point_to;
					sp--;
				}
				point_to = node_idx;
			}
		}

		internal class O5zI
		{
			internal readonly double[] J5zs = new double[3];
			internal int u5z6;
			internal int v5zB;
			internal double r5zC;
			internal int C5z4;
			internal int u5zz;

			internal double dydd; //std deviation
		}
	}
}
