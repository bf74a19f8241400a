/*
 * Lays out a graph by building a hierarchy of nested node levels and placing them from coarsest to
 * finest. CreateFiltration sorts nodes by degree and repeatedly keeps a spread-out subset, so each
 * level is a prefix of orderedNodes and the coarsest holds exactly coarsestLevelSize nodes.
 * ApplyCoreLayout places that coarsest prefix on a circle. For each finer level it places the
 * newly added nodes near three nodes of a higher level, then runs force rounds over the whole
 * level. Per-node state lives in parallel arrays indexed by Node.Index; Initialize fills them, the
 * task callbacks share them and Cleanup releases them at the end of a run.
 */
namespace W3
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	/// <summary>
	/// Multilevel force directed layout. The nodes are split into levels of decreasing size,
	/// the coarsest level is placed on a circle and every finer level is placed close to already
	/// placed nodes and refined by local forces.
	/// </summary>
	internal class MultilevelForceLayout : zaldaNia.Layout.ILayoutAlgorithm
	{
		/// <summary>
		/// Runs task batches of ten or more; when multithreading is off it is the same object as
		/// defaultExecutor.
		/// </summary>
		private ITaskListRunner parallelExecutor;
		/// <summary>
		/// Runs task batches smaller than ten, using the runner made by IgnoreLogFactory.
		/// </summary>
		private ITaskListRunner defaultExecutor;
		private int nodeCount;
		/// <summary>
		/// Per-node step length: CalculateDisplacement and PlaceNode rescale each nonzero force to
		/// exactly this length before it is added to the position.
		/// </summary>
		private double[] heat;
		private double[] previousForceLength;
		/// <summary>
		/// Raw force of the latest computation; the previous arrays keep the one before, so
		/// UpdateHeat can compare directions.
		/// </summary>
		private double[] forceLength;
		private double[] forceX;
		private double[] forceY;
		private double[] previousForceX;
		private double[] previousForceY;
		/// <summary>
		/// Cosine between the last two forces of each node, starting at 1; its sign decides how
		/// strongly UpdateHeat reacts.
		/// </summary>
		private double[] previousCosine;
		/// <summary>
		/// Working coordinates indexed by Node.Index; they are written back to the graph only at
		/// the end of ApplyCoreLayout.
		/// </summary>
		private double[] positionX;
		private double[] positionY;
		private double squaredEdgeLength;
		private int levelCount;
		/// <summary>
		/// Level i consists of the first levelSizes[i] entries of orderedNodes; sizes shrink as i
		/// grows.
		/// </summary>
		private int[] levelSizes;
		private zaldaNia.Layout.Graph.Node[] orderedNodes;
		private Filtration filtration;
		/// <summary>
		/// Highest level each node belongs to, indexed by Node.Index.
		/// </summary>
		private int[] nodeLevels;
		private zaldaNia.Layout.Graph.LayoutGraph currentGraph;
		private zaldaNia.Layout.Graph.Node[] allNodes;
		private double averageNodeSize;
		/// <summary>
		/// Number of nearby nodes stored per neighborhood, one value per level.
		/// </summary>
		private int[] neighborhoodSizes;
		/// <summary>
		/// neighborhoods[node index][level] holds the nearby nodes of that level found by
		/// CollectNeighborhood, with their hop distances.
		/// </summary>
		private Neighborhood[][] neighborhoods;
		/// <summary>
		/// Seeds the per-task generators created in NodeTask.
		/// </summary>
		private RandomSource random;
		private double repulsionFactor;
		private double attractionFactor;
		private bool multiThreadingAllowed;
		private bool deterministic;
		private bool considerNodeSizes;
		/// <summary>
		/// The stack of layout stages that wrap the core layout.
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.LayoutStageStack LayoutStages { get { return stageStack; } }
		private readonly zaldaNia.Layout.LayoutStageStack stageStack = new zaldaNia.Layout.LayoutStageStack();
		private int preferredEdgeLength = 40;
		/// <summary>
		/// Target size of the coarsest level; Initialize lowers it to the node count when the graph
		/// is smaller.
		/// </summary>
		private int coarsestLevelSize = 3;
		private double laxity = 2f;
		private int refinementRounds = 10;
		private int finalRounds = 25;
		/// <summary>
		/// Base heat; ApplyCoreLayout scales it per level.
		/// </summary>
		private int initialHeat = 15;
		private bool intersectionPlacement = true;
		public MultilevelForceLayout()
		{
			// Initialize recomputes this for each run from the length in effect then.
			squaredEdgeLength = preferredEdgeLength * preferredEdgeLength;
			LayoutStages.EnableDefaults();
		}
		/// <summary>
		/// Whether the node placement may run on several threads.
		/// </summary>
		public bool IsMultiThreadingAllowed()
		{
			return multiThreadingAllowed;
		}
		public void SetMultiThreadingAllowed(bool allowed)
		{
			multiThreadingAllowed = allowed;
		}
		/// <summary>
		/// The number of refinement rounds per level.
		/// </summary>
		public int GetRefinementRounds()
		{
			return refinementRounds;
		}
		public void SetRefinementRounds(int rounds)
		{
			refinementRounds = rounds;
		}
		/// <summary>
		/// The number of refinement rounds on the finest level.
		/// </summary>
		public int GetFinalRounds()
		{
			return finalRounds;
		}
		public void SetFinalRounds(int rounds)
		{
			finalRounds = rounds;
		}
		/// <summary>
		/// The preferred edge length.
		/// </summary>
		public int GetPreferredEdgeLength()
		{
			return preferredEdgeLength;
		}
		public void SetPreferredEdgeLength(int length)
		{
			// Zero is accepted; only negative lengths are rejected. The squared length is
			// refreshed by Initialize, so a change applies from the next run.
			if (length < 0)
			{
				throw new System.ArgumentException("The preferred edge length is negative: " + length.ToString());
			}
			preferredEdgeLength = length;
		}
		/// <summary>
		/// Factor for the initial heat of the nodes on each level.
		/// </summary>
		public int GetInitialHeat()
		{
			return initialHeat;
		}
		public void SetInitialHeat(int value)
		{
			initialHeat = value;
		}
		[zaldaNia.Annotations.NotNull]
		private zaldaNia.Layout.OrientationStage OrientationStage { get { return LayoutStages.Get<zaldaNia.Layout.OrientationStage>(); } }
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.ComponentLayout"/> stage of the stage stack.
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.ComponentLayout ComponentLayout { get { return LayoutStages.Get<zaldaNia.Layout.ComponentLayout>(); } }
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Labeling.GenericLabeling"/> stage of the stage stack.
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Labeling.GenericLabeling Labeling { get { return LayoutStages.Get<zaldaNia.Layout.Labeling.GenericLabeling>(); } }
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Router.SelfLoopRouter"/> instance that handles self-loops.
		/// </summary>
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.SelfLoopRouter SelfLoopRouter { get { return LayoutStages.Get<zaldaNia.Layout.Router.SelfLoopRouter>(); } }
		/// <summary>
		/// Gets the <see cref="T:zaldaNia.Layout.Router.ParallelEdgeRouter"/> instance that handles parallel edges.
		/// </summary> 
		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.ParallelEdgeRouter ParallelEdgeRouter { get { return LayoutStages.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>(); } }
		/// <summary>
		/// The desired layout orientation.
		/// </summary>
		public zaldaNia.Layout.LayoutOrientation GetLayoutOrientation()
		{
			return OrientationStage.Orientation;
		}
		public void SetLayoutOrientation(zaldaNia.Layout.LayoutOrientation orientation)
		{
			OrientationStage.Orientation = orientation;
		}
		public void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Builds the chain of stacked stages around ApplyCoreLayout and runs it on the graph.
			zaldaNia.Layout.LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, new System.Action<zaldaNia.Layout.Graph.LayoutGraph>(ApplyCoreLayout)).ApplyLayout(graph);
		}
		protected internal void ApplyCoreLayout(zaldaNia.Layout.Graph.LayoutGraph layoutGraph)
		{
			int level = 0;
			IList<IRunnableTask> tasks = null;
			// With no graph or a single node there is nothing to place; edge paths are still reset
			// and node positions stay as they are.
			if (layoutGraph == null || layoutGraph.Nodes.Count < 2)
			{
				if (layoutGraph != null)
				{
					// 1 or 0 nodes
					foreach (zaldaNia.Layout.Graph.Edge edge in layoutGraph.Edges)
					{
						edge.ResetPath(true);
					}
				}
				return;
			}
			// Two nodes need no forces: the first is centered at the origin and the second on the
			// y axis, one preferred edge length away, or with that length between their borders
			// when node sizes count.
			if (layoutGraph.Nodes.Count == 2)
			{
				foreach (zaldaNia.Layout.Graph.Edge edge in layoutGraph.Edges)
				{
					edge.ResetPath(true);
				}
				{
					zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Node> cursor = layoutGraph.Create_Node_Cursor();
					{
						zaldaNia.Layout.Graph.Node first = cursor.Current;
						first.Layout.SetCenter(0f, 0f);
						cursor.Next();
						if (considerNodeSizes)
						{
							cursor.Current.Layout.SetCenter(0f, preferredEdgeLength + cursor.Current.Layout.Height / 2f + first.Layout.Height / 2f);
						}
						else
						{
							cursor.Current.Layout.SetCenter(0f, preferredEdgeLength);
						}
						return;
					}
				}
			}
			// The write-back at the end pairs allNodes[p] with position index p, so this array
			// must be in Node.Index order.
			allNodes = layoutGraph.Collect_All_Nodes();
			// if node sizes are taken into account, enlarge the preferred edge
			// length by the average node width+height while the layout runs
			int configuredEdgeLength = preferredEdgeLength;
			// Worked example: with all nodes 30 by 30, each adds (30 + 30) / 4 = 15, the average
			// is 15 and a length of 40 grows to 40 + 2 * 15 = 70 for this run; it is restored
			// after the levels are done.
			if (considerNodeSizes)
			{
				averageNodeSize = 0f;
				for (int h = allNodes.Length - 1; h >= 0; --h)
				{
					zaldaNia.Layout.Graph.Node n = allNodes[h];
					averageNodeSize += (n.Layout.Width + n.Layout.Height) / 4f;
				}
				averageNodeSize /= allNodes.Length;
				preferredEdgeLength = (int) (preferredEdgeLength + 2f * averageNodeSize);
			}
			// Must come after the length adjustment, because Initialize derives the squared length
			// and both force factors from the enlarged value.
			Initialize(layoutGraph);
			defaultExecutor = ModificationLogManager.IgnoreLogFactory.CreateLog();
			parallelExecutor = IsMultiThreadingAllowed() ? ModificationLogManager.GetLogFactory().CreateLog() : defaultExecutor;
			level = levelCount - 1;
			PlaceCoarsestLevel();
			// The coarsest level gets refinementRounds - 1 spring rounds; a setting of 1 or less
			// gives none.
			for (int p = GetRefinementRounds() - 1; p > 0; --p)
				RunRound(level, false);
			tasks = new List<IRunnableTask>();
			// Each pass adds one finer level: its first levelSizes[level + 1] entries are already
			// placed, the rest are new.
			for (level = levelCount - 2; level >= 0; --level)
			{
				int levelSize = levelSizes[level];
				double levelHeat;
				// Example with initial heat 15 and edge length 40: level 2 gets 15 * 4 * (1 + 40 /
				// 80) = 15 * 4 * 1 = 60, since the integer division gives 0; level 0 gets 15 * 0.5
				// = 7.5.
				if (level > 0)
				{
					levelHeat = GetInitialHeat() * (1 << (level - 1) * 2) * (1 + preferredEdgeLength / 80);
				}
				else
				{
					levelHeat = GetInitialHeat() * 0.5f * (1 + preferredEdgeLength / 80);
				}
				// Every node of the level, old or new, restarts from the level heat.
				for (int q = levelSize - 1; q >= 0; --q)
				{
					heat[orderedNodes[q].Index] = levelHeat;
				}
				// One task per new node; the copy nodeIndex gives each lambda its own position.
				// Tasks can run together because each writes only its own node's entries and reads
				// positions of higher-level nodes, which are already placed.
				for (int i = levelSizes[level + 1]; i < levelSize; ++i)
				{
					int nodeIndex = i;
					tasks.Add(ActionToken.Create(new Action(() => PlaceNode(nodeIndex))));
				}
				// Batches under ten run on the default runner even when multithreading is allowed.
				if (tasks.Count < 10)
				{
					defaultExecutor.RunAll<IRunnableTask>(tasks);
				}
				else
					parallelExecutor.RunAll<IRunnableTask>(tasks);
				tasks.Clear();
				// The finest level uses edge and repulsion forces for finalRounds - 1 rounds;
				// other levels use springs for (refinementRounds - 1) * (1 + level²) rounds, e.g.
				// 9 * 5 = 45 at level 2 with the default of 10.
				if (level < 1)
				{
					for (int c = GetFinalRounds() - 1; c > 0; --c)
						RunRound(level, true);
				}
				else
				{
					for (int d = (GetRefinementRounds() - 1) * (1 + level * level); d > 0; --d)
						RunRound(level, false);
				}
			}
			if (considerNodeSizes)
			{
				preferredEdgeLength = configuredEdgeLength;
			}
			// Until here the graph keeps its old centers; nodes move only now.
			for (int p = nodeCount - 1; p >= 0; --p)
			{
				allNodes[p].Layout.SetCenter(positionX[p], positionY[p]);
			}
			Cleanup();
		}
		/// <summary>
		/// Places one new node: CollectNeighborhood fills the node's neighborhoods and returns the
		/// first three higher-level nodes met, with their hop distances. The three slots are read
		/// without a check, so the walk is expected to reach three such nodes. The start point is
		/// either the circle-intersection estimate or the centroid of the three, followed by two
		/// placement steps.
		/// </summary>
		private void PlaceNode(int orderIndex)
		{
			zaldaNia.Layout.Graph.Node node = orderedNodes[orderIndex];
			int index = node.Index;
			zaldaNia.Layout.Graph.Node[] closestNodes = new zaldaNia.Layout.Graph.Node[3];
			int[] closestDistances = new int[3];
			CollectNeighborhood(node, closestNodes, closestDistances);
			int first = closestNodes[0].Index;
			int second = closestNodes[1].Index;
			int third = closestNodes[2].Index;
			if (intersectionPlacement)
			{
				double[][] candidates = new double[][]{ new double[2], new double[2], new double[2], new double[2], new double[2], new double[2] };
				IntersectCircles(0, 1, 0, closestNodes, closestDistances, candidates);
				IntersectCircles(0, 2, 2, closestNodes, closestDistances, candidates);
				IntersectCircles(1, 2, 4, closestNodes, closestDistances, candidates);
				PlaceAtTightestTriple(index, candidates);
			}
			else
			{
				positionX[index] = (positionX[first] + positionX[second] + positionX[third]) / 3f;
				positionY[index] = (positionY[first] + positionY[second] + positionY[third]) / 3f;
			}
			// Each step rescales like CalculateDisplacement: the raw force is saved as previous,
			// then scaled to length heat[index].
			for (int j = 2; j > 0; --j)
			{
				CalculatePlacementForce(node, 3, closestNodes, closestDistances);
				UpdateHeat(node);
				previousForceX[index] = forceX[index];
				previousForceY[index] = forceY[index];
				previousForceLength[index] = forceLength[index];
				forceX[index] *= heat[index];
				forceY[index] *= heat[index];
				// A zero force stays zero instead of dividing by zero.
				if (forceLength[index] != 0f)
				{
					forceX[index] /= forceLength[index];
					forceY[index] /= forceLength[index];
				}
				positionX[index] += forceX[index];
				positionY[index] += forceY[index];
			}
		}
		/// <summary>
		/// Drops the per-run arrays so the layout object does not keep them between runs, and
		/// disposes both runners; ApplyCoreLayout calls it last, so nothing may use these fields
		/// afterwards.
		/// </summary>
		private void Cleanup()
		{
			allNodes = null;
			forceX = null;
			forceY = null;
			heat = null;
			previousForceLength = null;
			forceLength = null;
			previousForceX = null;
			previousForceY = null;
			previousCosine = null;
			positionX = null;
			positionY = null;
			neighborhoodSizes = null;
			neighborhoods = null;
			levelSizes = null;
			orderedNodes = null;
			nodeLevels = null;
			parallelExecutor.Dispose();
			parallelExecutor = null;
			defaultExecutor.Dispose();
			defaultExecutor = null;
		}
		/// <summary>
		/// Picks the three of the six candidates with the smallest triangle perimeter and places
		/// the node at their centroid. All 20 triples are tried; the strict comparison keeps the
		/// first one on ties. Where two circles did not meet, both of their slots hold the same
		/// point, giving a side of length zero.
		/// </summary>
		private void PlaceAtTightestTriple(int index, double[][] candidates)
		{
			// Symmetric pairwise distances; the diagonal stays 0 and is never read.
			double[][] distances = new double[][]{ new double[6], new double[6], new double[6], new double[6], new double[6], new double[6] };
			int[] best = new int[3];
			double minimum;
			for (int i = 0; i < 6; i++)
			{
				for (int j = i + 1; j < 6; j++)
				{
					distances[i][j] = distances[j][i] = Math.Sqrt((candidates[i][0] - candidates[j][0]) * (candidates[i][0] - candidates[j][0]) + (candidates[i][1] - candidates[j][1]) * (candidates[i][1] - candidates[j][1]));
				}
			}
			minimum = double.MaxValue;
			for (int i = 0; i < 6; i++)
			{
				for (int j = i + 1; j < 6; j++)
				{
					for (int l = j + 1; l < 6; l++)
					{
						double perimeter = distances[i][j] + distances[i][l] + distances[j][l];
						if (perimeter < minimum)
						{
							minimum = perimeter;
							best[0] = i;
							best[1] = j;
							best[2] = l;
						}
					}
				}
			}
			positionX[index] = (candidates[best[0]][0] + candidates[best[1]][0] + candidates[best[2]][0]) / 3f;
			positionY[index] = (candidates[best[0]][1] + candidates[best[1]][1] + candidates[best[2]][1]) / 3f;
		}
		/// <summary>
		/// Writes two candidates into candidates[target] and candidates[target + 1] from circles
		/// around two close nodes, each with radius hop distance times half the edge length.
		/// </summary>
		private void IntersectCircles(int first, int second, int target, zaldaNia.Layout.Graph.Node[] closestNodes, int[] distances, double[][] candidates)
		{
			int firstIndex = closestNodes[first].Index;
			int secondIndex = closestNodes[second].Index;
			double dx = positionX[secondIndex] - positionX[firstIndex];
			double dy = positionY[secondIndex] - positionY[firstIndex];
			double firstRadius = distances[first] * preferredEdgeLength * 0.5f;
			double secondRadius = distances[second] * preferredEdgeLength * 0.5f;
			double distance = Math.Sqrt(dx * dx + dy * dy);
			if (distance > 0f)
			{
				// Distance from the first center, along the line to the second, to the chord
				// through both intersections, equal to (D² + r1² - r2²) / (2D). Example: D = 80
				// and r1 = r2 = 50 give along = 40 and height = 30, so the points lie 40 along the
				// line and 30 to either side.
				double along = (secondRadius * secondRadius - firstRadius * firstRadius - distance * distance) / (-2f * distance);
				double squaredHeight = firstRadius * firstRadius - along * along;
				double height;
				if (squaredHeight > 0f)
				{
					height = Math.Sqrt(squaredHeight);
					candidates[target][0] = positionX[firstIndex] + (dx * along + dy * height) / distance;
					candidates[target][1] = positionY[firstIndex] + (dy * along - dx * height) / distance;
					candidates[++target][0] = positionX[firstIndex] + (dx * along - dy * height) / distance;
					candidates[target][1] = positionY[firstIndex] + (dy * along + dx * height) / distance;
					return;
				}
				// Circles that do not cross yield one point on the line through the centers,
				// stored in both slots.
				double ratio;
				// First circle encloses the second: midpoint of their far edges, at (r1 + D + r2)
				// / 2 from the first center.
				if (firstRadius > secondRadius + distance)
				{
					ratio = (firstRadius + secondRadius + distance) / (2f * distance);
				}
				else
				if (secondRadius > firstRadius + distance)
				{
					// Second circle encloses the first: midpoint of -r1 and D - r2.
					ratio = (-firstRadius + (distance - secondRadius)) / (2f * distance);
				}
				else
				{
					// Separate circles: middle of the gap between r1 and D - r2.
					ratio = (firstRadius + (distance - secondRadius)) / (2f * distance);
				}
				candidates[target][0] = candidates[1 + target][0] = positionX[firstIndex] + dx * ratio;
				candidates[target][1] = candidates[1 + target][1] = positionY[firstIndex] + dy * ratio;
				return;
			}
			// Coincident centers give no direction, so both candidates sit on the first node.
			candidates[target][0] = candidates[1 + target][0] = positionX[firstIndex];
			candidates[target][1] = candidates[1 + target][1] = positionY[firstIndex];
		}
		/// <summary>
		/// One force round over the first levelSizes[level] ordered nodes. All displacements are
		/// computed before any position moves, so every task reads the same positions and writes
		/// only its own node's force entries; moving inside the tasks would make results depend on
		/// thread timing.
		/// </summary>
		private void RunRound(int level, bool finestLevel)
		{
			int count = levelSizes[level];
			List<IRunnableTask> tasks = new List<IRunnableTask>(count);
			for (int h = 0; h < count; ++h)
			{
				// Tasks are created on this thread, so their seeds are drawn from random in a
				// fixed order.
				NodeTask task = new NodeTask(this, orderedNodes[h], level);
				tasks.Add(ActionToken.Create(new Action(() => CalculateDisplacement(finestLevel, task))));
			}
			if (tasks.Count < 10)
			{
				defaultExecutor.RunAll<IRunnableTask>(tasks);
			}
			else
				parallelExecutor.RunAll<IRunnableTask>(tasks);
			for (int j = 0; j < count; ++j)
			{
				int k = orderedNodes[j].Index;
				positionX[k] += forceX[k];
				positionY[k] += forceY[k];
			}
			return;
		}
		/// <summary>
		/// Final rounds use edge attraction and neighborhood repulsion; earlier levels use springs.
		/// The force is then rescaled to length heat, e.g. force (3, 4) with heat 10 becomes (6,
		/// 8).
		/// </summary>
		private void CalculateDisplacement(bool finestLevel, NodeTask task)
		{
			if (finestLevel)
			{
				CalculateFinalForce(task);
			}
			else
			{
				CalculateSpringForce(task);
			}
			// Heat is updated before the previous force is overwritten, so the comparison is
			// against the last round.
			UpdateHeat(task.GetNode());
			int index = task.GetNode().Index;
			previousForceX[index] = forceX[index];
			previousForceY[index] = forceY[index];
			previousForceLength[index] = forceLength[index];
			forceX[index] *= heat[index];
			forceY[index] *= heat[index];
			if (forceLength[index] != 0f)
			{
				forceX[index] = (forceX[index] / forceLength[index]);
				forceY[index] = (forceY[index] / forceLength[index]);
			}
		}
		/// <summary>
		/// Puts the coarsest nodes evenly on a circle, the first at (0, radius), and fills their
		/// neighborhoods; the closest-node output is not used here. The positions are then shifted
		/// so their mean is the origin.
		/// </summary>
		private void PlaceCoarsestLevel()
		{
			int level = levelCount - 1;
			int count = levelSizes[level];
			double centerX = 0f;
			double centerY = 0f;
			// Integer division: with 3 levels and an edge length of 40 the radius is 8 * 10 = 80.
			double radius = (1 << levelCount) * (preferredEdgeLength / 4);
			zaldaNia.Layout.Graph.Node[] closestNodes = new zaldaNia.Layout.Graph.Node[3];
			int[] closestDistances = new int[3];
			for (int h = 0; h < coarsestLevelSize; ++h)
			{
				zaldaNia.Layout.Graph.Node node = orderedNodes[h];
				positionX[node.Index] = Math.Sin(h * Math.PI * 2f / coarsestLevelSize) * radius;
				positionY[node.Index] = Math.Cos(h * Math.PI * 2f / coarsestLevelSize) * radius;
				// Fills the neighborhoods CalculateSpringForce reads in the coarse rounds; these
				// nodes have no higher level, so no closest nodes are recorded.
				CollectNeighborhood(node, closestNodes, closestDistances);
			}
			for (int j = 0; j < count; ++j)
			{
				centerX += positionX[orderedNodes[j].Index];
				centerY += positionY[orderedNodes[j].Index];
			}
			centerX /= count;
			centerY /= count;
			for (int k = 0; k < count; ++k)
			{
				positionX[orderedNodes[k].Index] -= centerX;
				positionY[orderedNodes[k].Index] -= centerY;
			}
		}
		private void Initialize(zaldaNia.Layout.Graph.LayoutGraph layoutGraph)
		{
			currentGraph = layoutGraph;
			// A fixed seed makes the task seeds, and thus the random nudges, repeatable.
			RandomSource generator = deterministic ? new RandomSource(42L) : new RandomSource();
			random = generator;
			foreach (zaldaNia.Layout.Graph.Edge edge in layoutGraph.Edges)
			{
				edge.ResetPath(true);
			}
			nodeCount = layoutGraph.Nodes.Count;
			squaredEdgeLength = preferredEdgeLength * preferredEdgeLength;
			// With length 40 and laxity 2, repulsion is 64000 / 4 = 16000 and attraction 1/160. At
			// distance 40 an edge pulls with 40² / 160 = 10 and one repelling node pushes with
			// 16000 / 40² = 10, so they balance at the preferred length.
			repulsionFactor = squaredEdgeLength * preferredEdgeLength / (2 * laxity);
			attractionFactor = (1.0 / (2 * laxity * preferredEdgeLength));
			coarsestLevelSize = Math.Min(nodeCount, coarsestLevelSize);
			filtration = CreateFiltration(layoutGraph, coarsestLevelSize);
			levelCount = filtration.LevelCount;
			// number of nodes on each level
			levelSizes = filtration.LevelSizes;
			// graph nodes ordered by level
			orderedNodes = filtration.Nodes;
			// maps graph node indices to their coarsest level
			nodeLevels = filtration.NodeLevels;
			heat = new double[nodeCount];
			previousForceLength = new double[nodeCount];
			forceLength = new double[nodeCount];
			forceX = new double[nodeCount];
			forceY = new double[nodeCount];
			previousForceX = new double[nodeCount];
			previousForceY = new double[nodeCount];
			previousCosine = new double[nodeCount];
			positionX = new double[nodeCount];
			positionY = new double[nodeCount];
			// Needs the level sizes from the filtration, and must precede every
			// CollectNeighborhood call, which sizes its arrays from the result.
			CalculateNeighborhoodSizes();
			neighborhoods = ArrayOps.NewJaggedArray<Neighborhood>(nodeCount, levelCount);
			for (int c = 0; c < nodeCount; ++c)
			{
				heat[c] = GetInitialHeat();
				previousCosine[c] = 1.0;
				previousForceX[c] = .0;
				previousForceY[c] = .0;
				forceX[c] = .0;
				forceY[c] = .0;
				positionX[c] = allNodes[c].Layout.CenterX;
				positionY[c] = allNodes[c].Layout.CenterY;
			}
		}
		// node - the node to place
		// closestNodes - already placed nodes close to the node
		// distances - respective graph distances
		// count - number of close nodes
		private void CalculatePlacementForce(zaldaNia.Layout.Graph.Node node, int count, zaldaNia.Layout.Graph.Node[] closestNodes, int[] distances)
		{
			// Each close node w adds c4 * (w - v); c4 is zero when the node sits exactly hop
			// distance times edge length from w, positive (pull) when farther and negative (push)
			// when closer. Example: L = 40, d = 1, w 80 away: (6400 / 1600 - 1) / 80 = 0.0375,
			// times 80 gives a pull of 3.
			int vi = node.Index;
			double vx = positionX[vi];
			double vy = positionY[vi];
			double dx = .0;
			double dy = .0;
			zaldaNia.Layout.Graph.Node w;
			for (int i = count - 1; i >= 0; --i)
			{
				w = closestNodes[i];
				int wi = w.Index;
				double nx = positionX[wi] - vx;
				double ny = positionY[wi] - vy;
				double nl = nx * nx + ny * ny;
				// Coincident nodes contribute nothing here, unlike the random nudge in
				// CalculateSpringForce.
				if (nl > 0f)
				{
					int dd = distances[i];
					double ddd = dd * dd;
					double c4 = (nl / (ddd * squaredEdgeLength) - 1.0) / (Math.Sqrt(nl) * dd);
					dx += c4 * nx;
					dy += c4 * ny;
				}
			}
			forceX[vi] = dx;
			forceY[vi] = dy;
			forceLength[vi] = Math.Sqrt(dx * dx + dy * dy);
		}
		private void CalculateSpringForce(NodeTask task)
		{
			// Same spring rule as CalculatePlacementForce, taken over the node's neighborhood at
			// the task level instead of three close nodes.
			int index = task.GetNode().Index;
			int level = task.GetLevel();
			Neighborhood neighborhood = neighborhoods[index][level];
			zaldaNia.Layout.Graph.Node[] neighbors = neighborhood.Nodes;
			int[] distances = neighborhood.Distances;
			double sumX = 0f;
			double sumY = 0f;
			for (int k = neighborhoodSizes[level] - 1; k >= 0; --k)
			{
				int neighborIndex = neighbors[k].Index;
				int distance = distances[k];
				if (distance != 0)
				{
					double x = positionX[neighborIndex] - positionX[index];
					double y = positionY[neighborIndex] - positionY[index];
					double l = x * x + y * y;
					// Coincident positions get a random direction from the task's own generator,
					// with squared length fixed at 0.01, so overlapping nodes are pushed apart.
					if (l == 0f)
					{
						RandomSource rnd = task.GetRandom();
						x = rnd.CRj(-0.5, 0.5);
						y = rnd.CRj(-0.5, 0.5);
						l = 0.01;
					}
					double squaredDistance = distance * distance;
					double factor = (l / (squaredDistance * squaredEdgeLength) - 1.0) / (Math.Sqrt(l) * distance);
					sumX += x * factor;
					sumY += y * factor;
				}
			}
			forceX[index] = sumX;
			forceY[index] = sumY;
			forceLength[index] = (Math.Sqrt((sumX * sumX) + (sumY * sumY)));
		}
		private void CalculateFinalForce(NodeTask task)
		{
			// Each incident edge pulls with magnitude distance² * attractionFactor and each
			// neighborhood node pushes with repulsionFactor / distance²; Initialize shows where
			// they balance.
			zaldaNia.Layout.Graph.Node node = task.GetNode();
			int index = node.Index;
			zaldaNia.Layout.Graph.Node[] neighbors = neighborhoods[index][task.GetLevel()].Nodes;
			double sumX;
			double sumY;
			sumX = (sumY = (double) 0);
			zaldaNia.Layout.Graph.Edge edge;
			// Incoming edges are followed through NextLinked and outgoing ones through Next, the
			// same pairing CollectNeighborhood uses.
			for (edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
			{
				int other;
				double v = positionX[(other = edge.Source.Index)] - positionX[index];
				double y = positionY[other] - positionY[index];
				double l = (Math.Sqrt((v * v) + (y * y))) * attractionFactor;
				sumX += v * l;
				sumY += y * l;
			}
			for (edge = node.FirstOutEdge; edge != null; edge = edge.Next)
			{
				int other;
				double w = positionX[(other = edge.Target.Index)] - positionX[index];
				double z = positionY[other] - positionY[index];
				double l = (Math.Sqrt((w * w) + (z * z))) * attractionFactor;
				sumX += w * l;
				sumY += z * l;
			}
			for (int q = neighborhoodSizes[task.GetLevel()] - 1; q >= 0; --q)
			{
				int t;
				double v = positionX[index] - positionX[(t = neighbors[q].Index)];
				double y = positionY[index] - positionY[t];
				double w = v * v + y * y;
				if (w == 0f)
				{
					v = (task.GetRandom().CRj(-0.5, 0.5));
					y = (task.GetRandom().CRj(-0.5, 0.5));
					w = 0.01;
				}
				// The vector (v, y) has length √w, so scaling it by z gives a push of
				// repulsionFactor / w.
				double z = (repulsionFactor / (w * Math.Sqrt(w)));
				sumX += (v * z);
				sumY += (y * z);
			}
			forceX[index] = sumX;
			forceY[index] = sumY;
			forceLength[index] = (Math.Sqrt((sumX * sumX) + (sumY * sumY)));
		}
		/// <summary>
		/// Adapts the step length from the cosine between the new and previous force. Consecutive
		/// cosines of equal sign change heat by 0.45 * cosine, a sign change by 0.15 * cosine: two
		/// steady rounds add 0.45, a reversal after steady motion subtracts 0.15. Nothing changes
		/// when either force is zero.
		/// </summary>
		private void UpdateHeat(zaldaNia.Layout.Graph.Node node)
		{
			int index = node.Index;
			double nodeHeat = heat[index];
			double previousLength = previousForceLength[index];
			double length = forceLength[index];
			if (length != 0f && previousLength != 0f)
			{
				double cosine = (forceX[index] * previousForceX[index] + forceY[index] * previousForceY[index]) / (length * previousLength);
				if (previousCosine[index] * cosine > 0f)
				{
					nodeHeat += cosine * 0.45f;
				}
				else
				{
					nodeHeat += cosine * 0.15f;
				}
				previousCosine[index] = cosine;
				heat[index] = nodeHeat;
			}
		}
		private void CalculateNeighborhoodSizes()
		{
			// Levels from the first with at most 100 nodes (size² ≤ 10000) upward store every
			// other node of the level; finer levels get about 2 * budget / size, where budget is
			// twice the edge count but at least 10000. Example: 1000 nodes and 3000 edges give 2 *
			// 10000 / 1000 = 20, doubled for level 0 to 40. The coarsest level holds at most three
			// nodes, so such a level is always found.
			double threshold = 10000f;
			int firstSmallLevel = 0;
			double budget = currentGraph.Edges.Count * 2;
			if (budget < threshold)
			{
				budget = threshold;
			}
			for (int d = 0; d < levelCount; ++d)
			{
				if ((double) (levelSizes[d]) * (double) (levelSizes[d]) - threshold <= 0f)
				{
					firstSmallLevel = d;
					break;
				}
			}
			neighborhoodSizes = new int[levelCount];
			for (int e = 0; e < levelCount; ++e)
			{
				if (e >= firstSmallLevel)
				{
					neighborhoodSizes[e] = Math.Max(levelSizes[e] - 1, coarsestLevelSize - 1);
				}
				else
				{
					// Interpolate gives 2 for e = 0 and falls linearly toward 1 at e = 10000.
					neighborhoodSizes[e] = Math.Max(coarsestLevelSize - 1, Math.Min((int) (Interpolate(e, 0, 2, 10000, 1) * budget / levelSizes[e]), levelSizes[e] - 1));
				}
			}
			// Level 0 gets twice as many, capped at the number of other nodes.
			neighborhoodSizes[0] = Math.Min(2 * neighborhoodSizes[0], nodeCount - 1);
		}
		/// <summary>
		/// Linear interpolation from (start, startResult) to (end, endResult), clamped to
		/// startResult below start and endResult above end.
		/// </summary>
		private static double Interpolate(int value, int start, int startResult, int end, int endResult)
		{
			if (value <= start)
			{
				return startResult;
			}
			if (start <= value && value <= end)
			{
				return (double) (endResult - startResult) / (double) (end - start) * (value - start) + startResult;
			}
			return endResult;
		}
		/// <summary>
		/// Walks outward from node by hop depth with two jobs: filling neighborhoods[index][o] for
		/// each level o up to the node's own, and recording in closestNodes the first three nodes
		/// met whose level is higher than the node's, with their depths. The walk stops when the
		/// queue is empty or when three closest nodes are known and every level is full.
		/// </summary>
		private void CollectNeighborhood(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Node[] closestNodes, int[] closestDistances)
		{
			RingQueue<zaldaNia.Layout.Graph.Node> queue = new RingQueue<zaldaNia.Layout.Graph.Node>(nodeCount + 1);
			bool[] visited = new bool[nodeCount];
			int[] depth = new int[nodeCount];
			int index = node.Index;
			bool found = false;
			int foundCount = 0;
			int wanted = 3;
			int firstOpenLevel = 0;
			// Entries used so far per level; firstOpenLevel skips levels already found full.
			int[] fillCounts = new int[nodeLevels[index] + 1];
			for (int o = nodeLevels[index]; o >= 0; --o)
			{
				neighborhoods[index][o] = new Neighborhood();
				neighborhoods[index][o].Nodes = new zaldaNia.Layout.Graph.Node[neighborhoodSizes[o]];
				neighborhoods[index][o].Distances = new int[neighborhoodSizes[o]];
			}
			int currentDepth = 1;
			zaldaNia.Layout.Graph.Node current = node;
			do
			{
				visited[current.Index] = true;
				zaldaNia.Layout.Graph.Edge edge;
				for (edge = current.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					zaldaNia.Layout.Graph.Node neighbor = edge.Source;
					int neighborIndex = neighbor.Index;
					if (!visited[neighborIndex])
					{
						visited[neighborIndex] = true;
						queue.agx(neighbor);
						depth[neighborIndex] = currentDepth;
						// A node can be stored only in levels it belongs to, and only up to the
						// node's own level, so each neighborhood holds nodes of a single level in
						// order of discovery.
						int maxLevel = Math.Min(nodeLevels[neighborIndex], nodeLevels[index]);
						for (int o = firstOpenLevel; o <= maxLevel; ++o)
						{
							if (fillCounts[o] < neighborhoodSizes[o])
							{
								neighborhoods[index][o].Nodes[fillCounts[o]] = neighbor;
								neighborhoods[index][o].Distances[fillCounts[o]++] = currentDepth;
							}
							else
							if (o == firstOpenLevel)
							{
								// Only the lowest open level advances; a full higher level is
								// checked again on each visit until lower ones fill.
								++firstOpenLevel;
							}
						}
						// Higher-level nodes are already placed when this node is placed, which
						// PlaceNode relies on.
						if (!found && foundCount < wanted && nodeLevels[neighborIndex] > nodeLevels[index])
						{
							closestDistances[foundCount] = currentDepth;
							closestNodes[foundCount++] = neighbor;
							if (foundCount == wanted)
							{
								found = true;
							}
						}
					}
				}
				for (edge = current.FirstOutEdge; edge != null; edge = edge.Next)
				{
					zaldaNia.Layout.Graph.Node neighbor = edge.Target;
					int neighborIndex = neighbor.Index;
					if (!visited[neighborIndex])
					{
						visited[neighborIndex] = true;
						queue.agx(neighbor);
						depth[neighborIndex] = currentDepth;
						int maxLevel = Math.Min(nodeLevels[neighborIndex], nodeLevels[index]);
						for (int o = firstOpenLevel; o <= maxLevel; ++o)
						{
							if (fillCounts[o] < neighborhoodSizes[o])
							{
								neighborhoods[index][o].Nodes[fillCounts[o]] = neighbor;
								neighborhoods[index][o].Distances[fillCounts[o]++] = currentDepth;
							}
							else
							if (o == firstOpenLevel)
							{
								++firstOpenLevel;
							}
						}
						if (!found && foundCount < wanted && nodeLevels[neighborIndex] > nodeLevels[index])
						{
							closestDistances[foundCount] = currentDepth;
							closestNodes[foundCount++] = neighbor;
							if (foundCount == wanted)
							{
								found = true;
							}
						}
					}
				}
				if (queue.Empty)
				{
					break;
				}
				current = queue.Ugu();
				// Depth for the neighbors of the node just taken: one more than its own.
				currentDepth = depth[current.Index] + 1;
				if (found && firstOpenLevel > nodeLevels[index])
				{
					break;
				}
			}
			while (queue.PgO() >= 0);
		}
		/// <summary>
		/// Whether new nodes are placed by intersecting circles around close placed nodes.
		/// </summary>
		public bool IsIntersectionPlacement()
		{
			return intersectionPlacement;
		}
		public void SetIntersectionPlacement(bool enabled)
		{
			intersectionPlacement = enabled;
		}
		/// <summary>
		/// Whether a fixed random seed is used.
		/// </summary>
		public bool IsDeterministic()
		{
			return deterministic;
		}
		public void SetDeterministic(bool value)
		{
			deterministic = value;
		}
		internal double GetLaxity()
		{
			return laxity;
		}
		internal void SetLaxity(double value)
		{
			if (value <= 0)
			{
				throw new System.ArgumentException("Laxity value needs to be > 0.");
			}
			laxity = value;
		}
		/// <summary>
		/// Whether node sizes are taken into account.
		/// </summary>
		public bool IsConsiderNodeSizes()
		{
			return considerNodeSizes;
		}
		public void SetConsiderNodeSizes(bool value)
		{
			considerNodeSizes = value;
		}
		/// <summary>
		/// Picks a spread-out subset of the first count ordered nodes: going through them in order,
		/// each node not yet covered is selected and covers the nodes CollectWithinDistance reaches
		/// with radius 2^level. result[0] is the number selected; result[p + 1] ends as 1 if
		/// ordered[p] was selected and 0 if covered. Lower-degree nodes come first in ordered, so
		/// they are favored.
		/// </summary>
		internal static int[] SelectLevelNodes(zaldaNia.Layout.Graph.LayoutGraph layoutGraph, zaldaNia.Layout.Graph.Node[] ordered, int count, int level)
		{
			int radius = 1 << level;
			int g;
			int selectedCount = 0;
			int[] result = new int[count + 1];
			ArrayOps.Fill(result, -1);
			RingQueue<zaldaNia.Layout.Graph.Node> covered = new RingQueue<zaldaNia.Layout.Graph.Node>(layoutGraph.Nodes.Count);
			RingQueue<zaldaNia.Layout.Graph.Node> queue = new RingQueue<zaldaNia.Layout.Graph.Node>(layoutGraph.Nodes.Count + radius + 1);
			int[] positions = new int[layoutGraph.Nodes.Count];
			for (int o = 0; o < ordered.Length; ++o)
			{
				positions[ordered[o].Index] = o;
			}
			int[] marks = new int[layoutGraph.Nodes.Count];
			for (g = 0; g < count; ++g)
			{
				if (result[g + 1] == -1)
				{
					// The mark g + 1 differs for each call, so marks needs no reset between calls.
					CollectWithinDistance(ordered[g], radius, g + 1, queue, marks, covered);
					selectedCount++;
					result[g + 1] = 1;
					covered.Ugu();
					while (!covered.Empty)
					{
						int position = positions[covered.Ugu().Index];
						// Covered nodes beyond the first count positions are not part of this
						// level and are ignored.
						if (position < count)
						{
							result[position + 1] = 0;
						}
					}
				}
			}
			result[0] = selectedCount;
			return result;
		}
		/// <summary>
		/// Gathers the nodes at most radius - 1 hops from start, ignoring edge direction. null
		/// entries separate one depth from the next, and radius counts down at each one; marks
		/// holds mark once a node is collected and -mark while it waits, so each node is collected
		/// once per call. Example: radius 2 collects start and its direct neighbors.
		/// </summary>
		internal static void CollectWithinDistance(zaldaNia.Layout.Graph.Node start, int radius, int mark, RingQueue<zaldaNia.Layout.Graph.Node> queue, int[] marks, RingQueue<zaldaNia.Layout.Graph.Node> collected)
		{
			queue.YgP();
			queue.Rge(start);
			queue.Rge(null);
			while (!queue.Empty)
			{
				start = queue.Ugu();
				if (start == null)
				{
					--radius;
					// Stop when the radius is used up or nothing lies beyond the separator.
					if (radius == 0 || queue.Empty)
					{
						break;
					}
					if (!queue.Empty)
					{
						queue.Rge(null);
						start = queue.Ugu();
						if (start == null)
						{
							break;
						}
					}
				}
				collected.Rge(start);
				marks[start.Index] = mark;
				zaldaNia.Layout.Graph.Edge edge;
				for (edge = start.FirstOutEdge; edge != null; edge = edge.Next)
				{
					zaldaNia.Layout.Graph.Node target = edge.Target;
					int h = target.Index;
					if (marks[h] != mark && marks[h] != -mark)
					{
						queue.Rge(target);
						marks[h] = -mark;
					}
				}
				for (edge = start.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					zaldaNia.Layout.Graph.Node source = edge.Source;
					int h = source.Index;
					if (marks[h] != mark && marks[h] != -mark)
					{
						queue.Rge(source);
						marks[h] = -mark;
					}
				}
			}
		}
		/// <summary>
		/// Level 0 is every node; each level i keeps the nodes SelectLevelNodes picks from level i
		/// - 1, swapped to the front of ordered, so each level stays a prefix of the one below. The
		/// level count starts at floor(log10(count)) + 2, e.g. 4 for 500 nodes, and is cut short
		/// once a level has coarsestSize + 1 or fewer nodes. NodeLevels records each node's highest
		/// level.
		/// </summary>
		private static Filtration CreateFiltration(zaldaNia.Layout.Graph.LayoutGraph layoutGraph, int coarsestSize)
		{
			int count = layoutGraph.Nodes.Count;
			int levels = (int) (Math.Log((double) count) / Math.Log(10.0)) + 2;
			int[] sizes = new int[levels];
			int[] levelOfNode = new int[count];
			int h, i;
			Filtration result = new Filtration();
			zaldaNia.Layout.Graph.Node[] ordered = SortByDegree(layoutGraph);
			for (h = 0; h < count; h++)
			{
				levelOfNode[h] = 0;
			}
			sizes[0] = count;
			for (i = 1; i < levels; i++)
			{
				int m, n;
				int previousSize = sizes[i - 1];
				int[] selection = SelectLevelNodes(layoutGraph, ordered, previousSize, i);
				sizes[i] = selection[0];
				m = 0;
				// selection refers to positions before swapping; each swap moves position n - 1 to
				// m ≤ n - 1, a slot already read, so later positions still hold the nodes it
				// refers to.
				for (n = 1; n <= sizes[i - 1]; n++)
				{
					if (selection[n] == 1)
					{
						levelOfNode[ordered[n - 1].Index] = i;
						Swap(ordered, m++, n - 1);
					}
				}
				// Too few nodes picked: the nodes right behind them in ordered are promoted to
				// reach coarsestSize, this level becomes the coarsest and the loop ends. Example:
				// coarsestSize 3 and 2 picks promote ordered[2].
				if (sizes[i] < coarsestSize + 1)
				{
					for (int q = sizes[i]; q < coarsestSize; q++)
					{
						levelOfNode[ordered[q].Index] = i;
					}
					sizes[i] = coarsestSize;
					levels = i + 1;
				}
			}
			// If the planned levels ran out first, the coarsest level is cut to coarsestSize and
			// the extra nodes move down one level, so the coarsest level always has exactly
			// coarsestSize nodes.
			if (sizes[levels - 1] > coarsestSize)
			{
				for (int k = coarsestSize; k < sizes[levels - 1]; k++)
				{
					levelOfNode[ordered[k].Index] = levels - 2;
				}
				sizes[levels - 1] = coarsestSize;
			}
			result.LevelCount = levels;
			result.LevelSizes = sizes;
			result.Nodes = ordered;
			result.NodeLevels = levelOfNode;
			return result;
		}
		private static void Swap(zaldaNia.Layout.Graph.Node[] array, int first, int second)
		{
			zaldaNia.Layout.Graph.Node j = array[first];
			array[first] = array[second];
			array[second] = j;
		}
		/// <summary>
		/// Counting sort by ascending degree; nodes of equal degree keep their enumeration order.
		/// offsets counts each degree, becomes running totals, then shifts one slot right so
		/// offsets[d] is the first slot for degree d. Example: degrees 2, 1, 2 give counts [0, 1,
		/// 2], totals [0, 1, 3], starts [0, 0, 1], so the degree-1 node goes first.
		/// </summary>
		private static zaldaNia.Layout.Graph.Node[] SortByDegree(zaldaNia.Layout.Graph.LayoutGraph layoutGraph)
		{
			int[] offsets = new int[System.Linq.Enumerable.Max(System.Linq.Enumerable.Select(layoutGraph.Nodes, node => node.Degree)) + 1];
			foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes)
			{
				offsets[node.Degree]++;
			}
			for (int c = 1; c < offsets.Length; c++)
			{
				offsets[c] += offsets[c - 1];
			}
			for (int d = offsets.Length - 1; d > 0; d--)
			{
				offsets[d] = offsets[d - 1];
			}
			offsets[0] = 0;
			zaldaNia.Layout.Graph.Node[] sorted = new zaldaNia.Layout.Graph.Node[layoutGraph.Nodes.Count];
			foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes)
			{
				sorted[offsets[node.Degree]++] = node;
			}
			return sorted;
		}
		/// <summary>
		/// Parallel arrays: Nodes[k] was reached Distances[k] hops from the owning node; slots
		/// beyond what the walk found stay empty.
		/// </summary>
		internal sealed class Neighborhood
		{
			internal zaldaNia.Layout.Graph.Node[] Nodes;
			internal int[] Distances;
		}
		/// <summary>
		/// Result of CreateFiltration, copied into the layout's fields by Initialize.
		/// </summary>
		internal sealed class Filtration
		{
			internal int LevelCount;
			internal int[] LevelSizes;
			internal zaldaNia.Layout.Graph.Node[] Nodes;
			internal int[] NodeLevels;
		}
		/// <summary>
		/// One node's force computation for one round. Each task owns a generator seeded from the
		/// layout's random, so tasks on different threads never share one.
		/// </summary>
		private sealed class NodeTask
		{
			private readonly RandomSource random;
			private readonly zaldaNia.Layout.Graph.Node node;
			private readonly int level;
			private readonly MultilevelForceLayout layout;
			internal NodeTask(MultilevelForceLayout layout, zaldaNia.Layout.Graph.Node node, int level)
			{
				this.layout = layout;
				this.node = node;
				this.level = level;
				random = new RandomSource((long) (this.layout.random.NextInt()));
			}
			public RandomSource GetRandom()
			{
				return random;
			}
			public zaldaNia.Layout.Graph.Node GetNode()
			{
				return node;
			}
			public int GetLevel()
			{
				return level;
			}
		}
	}
}
