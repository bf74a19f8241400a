namespace zaldaNia.Analysis
{
	using System;
	using System.Collections.Generic;
	using zaldaNia.Annotations;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;
	using Algorithm = zaldaNia.Analysis.LayoutGraphNodeAggregationAlgorithm;
	using SingleTaskRunner = zaldaNia.Utils.SingleTaskRunner;

	/// <summary>
	/// This class aggregates multiple <see cref="Node">nodes</see> of a layout graph
	/// to single nodes. The result of this aggregation is a tree structure
	/// containing two different kinds of node representations which are called
	/// supernodes and aggregation elements. A supernode is a node in the
	/// original layout graph. An aggregation element is a node in an
	/// aggregation graph or a simple node in a layout graph that is not
	/// aggregated at all.
	/// <para>
	/// When the origin of nodes does not matter, the <see cref="NodeAggregationInfo"/>
	/// has to be considered. It allows it to make use of the information provided
	/// by aggregation graphs.
	/// </para>
	/// </summary>
	public sealed class LayoutGraphNodeAggregation
	{
		// contains the list of aggregation algorithms
		// that are provided by default
		// we use a list instead of a collection in order to preserve the order
		private readonly IList<Algorithm> aggregationAlgorithms;

		// attributes
		private Algorithm selectedAlgorithm;
		private int realNumberOfTasks;
		private int minimumClusterSize = 5;
		private int maximumClusterSize = 10;
		private TimeSpan stopDuration = TimeSpan.MaxValue;
		private bool nodesOnlyOnLeaves = true;
		private NodeTypePolicy nodeTypePolicy;
		private NodeAggregationPolicy aggregationPolicy;
		private bool allowMultiThreading = true;
		/// <summary>
		/// Node provider.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<bool> TopLevelNodesDataKey = W3.LayoutDataKeys.NodeAggregationTopLevelNodesDataKey;
		/// <summary>
		/// Node weight provider.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<double> NodeWeightDataKey = W3.LayoutDataKeys.NodeAggregationNodeWeightDataKey;
		/// <summary>
		/// Edge weight provider.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<double> EdgeWeightDataKey = W3.LayoutDataKeys.NodeAggregationEdgeWeightDataKey;

		/// <summary>
		/// Instantiates a new instance of this class with default settings.
		/// </summary>
		public LayoutGraphNodeAggregation()
		{
			aggregationAlgorithms = AggregationAlgorithmFactory.CreateAlgorithmInstances();
		}

		/// <summary>
		/// Gets or sets whether clusters should only be formed between leaf nodes.
		/// The default is <c>true</c>.
		/// </summary>
		/// <value>Whether to restrict nodes that are aggregated to leaf nodes in the tree.</value>
		public bool NodesOnlyOnLeaves
		{
			get { return nodesOnlyOnLeaves; }
			set { nodesOnlyOnLeaves = value; }
		}

		/// <summary>
		/// Stop calculation after given time. Results of each hierarchy level will be used.  
		/// </summary>
		/// <value>The duration until the hierarchy calculation needs to stop.</value>
		public TimeSpan StopDuration
		{
			get { return stopDuration; }
			set
			{
				if (value.Ticks < 0)
				{
					throw new ArgumentException("Stop duration must be non-negative.");
				}
				stopDuration = value;
			}
		}

		/// <summary>
		/// Gets or sets a policy that controls which <see cref="Node"/>s will form clusters.
		/// </summary>
		/// <value>A policy that defines node types.</value>
		public NodeTypePolicy NodeTypePolicy
		{
			get { return nodeTypePolicy; }
			set { nodeTypePolicy = value; }
		}

		/// <summary>
		/// Gets or sets a policy that defines how the node aggregation restricts the jobs of its aggregation algorithms.
		/// </summary>
		/// <value>A policy for controlling node aggregation.</value>
		public NodeAggregationPolicy AggregationPolicy
		{
			get { return aggregationPolicy; }
			set { aggregationPolicy = value; }
		}

		/// <summary>
		/// Gets or sets whether running multiple aggregation algorithms can be distributed over multiple threads.
		/// </summary>
		/// <value>True - If aggregation can use multiple algorithms in parallel.</value>
		public bool AllowMultiThreading
		{
			get { return allowMultiThreading; }
			set { allowMultiThreading = value; }
		}

		/// <summary>
		/// Gets or sets the minimum number of nodes that make up a cluster.
		/// </summary>
		/// <value>The minimum cluster size has to be a value above 0. Default value is 5.</value>
		public int MinimumClusterSize
		{
			get { return minimumClusterSize; }
			set
			{
				if (value < 1)
				{
					throw new ArgumentException("Minimum cluster size has to be greater to or equal to 1");
				}
				minimumClusterSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of nodes that make up a cluster.
		/// </summary>
		/// <value>The maximum cluster size has to be a value larger than 1. Default value is 10.</value>
		public int MaximumClusterSize
		{
			get { return maximumClusterSize; }
			set
			{
				if (value < 2)
				{
					throw new ArgumentException("Maximum cluster size has to be greater to or equal to 2");
				}
				maximumClusterSize = value;
			}
		}

		/// <summary>
		/// Returns the selected aggregation algorithm that led the resulting hierarchy <see cref="SelectedAggregationResult"/>.
		/// After running <see cref="Aggregate"/> the method returns the algorithm that led to the resulting hierarchy.
		/// </summary>
		/// <returns> The algorithm picked that created the final hierarchy. Either plugged in by the user or default. Returns <c> null </c> if not run.</returns> 
		internal Algorithm SelectedAggregationResult()
		{
			return selectedAlgorithm;
		}

		/// <summary>
		/// Returns the listed aggregation algorithm that led the resulting hierarchy <see cref="SelectedAggregationResult"/>.
		/// After running <see cref="Aggregate"/> the method returns the algorithm that led to the resulting hierarchy.
		/// </summary>
		/// <returns> The number of algorithms used during multi-threaded run of this instance. Is a value between 1 and 8. Returns a value of 0 if <see cref="Aggregate"/> has never
		/// been called.
		/// </returns>
		internal int NumberOfTasks()
		{
			return realNumberOfTasks;
		}

		/// <summary>
		/// Performs the hierarchy calculation with given settings.
		/// </summary>
		/// <param name="graph">graph for which to aggregate nodes and to set algorithm objects to. Algorithm objects are needed for certain algorithms to retrieve important information about
		/// structural elements of the graph e.g. trees or biconnected structures within the given graph</param>
		/// <param name="aggregationResult">A map that maps each newly created aggregation element in the hierarchy to a <see cref="NodeAggregationInfo"/>. The keys of the map are all nodes in
		/// the resulting hierarchy.</param>
		public void Aggregate([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, NodeAggregationInfo> aggregationResult)
		{
			// Node weights are computed only when the caller supplied none. The temporary map is
			// registered under the shared key so that algorithms and RetainSubstructures read it.
			// It is removed again at the end, so the caller's context is left as it was found.
			IMapper<Node, double> tmpNodeWeights = graph.Context.GetItemData(NodeWeightDataKey) == null ? graph.CreateNodeDataMap<double>() : null;
			if (tmpNodeWeights != null)
			{
				ComputeNodeWeights(graph, tmpNodeWeights);
				graph.Context.AddItemData(NodeWeightDataKey, tmpNodeWeights);
			}
			AggregationContext context = CreateConfiguration(graph);
			IList<Algorithm> algorithms = CreateAlgorithmsToRun(context);

			if (algorithms.Count == 0)
			{
				throw new InvalidOperationException("No valid aggregation algorithms added");
			}

			// The list is cut to a task cap after the CanRun filter, so which algorithms survive
			// depends on the order the factory returns them in.
			IList<Algorithm> algorithmsToRun = RefineListOfAlgorithms(algorithms, graph);
			// This records the count of algorithms actually run, not the count that could run.
			// NumberOfTasks reports it.
			realNumberOfTasks = algorithmsToRun.Count;
			ParallelRunner runner = new ParallelRunner(this, graph, context);

			// A rating is produced only when more than one task runs. With a single task its
			// result stays null, and that task is still chosen because it is the only entry.
			runner.beParallel = algorithmsToRun.Count > 1;
			// define a list of tasks that have to be run
			runner.RunAllAlgorithms(CreateCallables(algorithmsToRun, runner));
			// wait for their completion
			runner.ExecuteAll();
			// The winning hierarchy must be copied into aggregationResult before
			// ShutdownThreadPool disposes the tasks. Disposal releases each task's aggregation map
			// and graph copy.
			runner.FinishAggregations(aggregationResult);
			runner.ShutdownThreadPool();
			// This runs after the result is mapped back to the original nodes. It reads
			// NodeWeightDataKey, so it must also run before the temporary weights are removed.
			RetainSubstructures(graph, aggregationResult);

			if (tmpNodeWeights != null)
			{
				graph.Context.Remove(NodeWeightDataKey);
				graph.DisposeDataMap(tmpNodeWeights);
			}
		}

		private static void ComputeNodeWeights(LayoutGraph graph, IMapper<Node, double> nodeWeights)
		{
			IMapper<Edge, double?> edgeDirectednessMapper = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);
			IMapper<Edge, double> edgeWeightMapper = graph.Context.GetItemData(EdgeWeightDataKey);

			// compute pagerank as node importance measure!
			PageRankComputation.Compute(graph, nodeWeights, null, null, edgeWeightMapper, edgeDirectednessMapper, 0.85, 0.001);
			// compute node degree
			if (graph.Edges.Count < 1000)
			{
				IMapper<Node, double> nodeDegreeMap = graph.CreateNodeDataMap<double>();
				NodeWeighting.UpdateNodeDegreeWeights(graph, nodeDegreeMap, false, edgeWeightMapper);

				// compute node weight by combining min-max normalized values of node degrees and pageranks
				double maxNodeDegree = 1;
				double maxPageRank = 1;
				foreach (Node node in graph.Nodes)
				{
					maxNodeDegree = Math.Max(maxNodeDegree, nodeDegreeMap[node]);
					maxPageRank = Math.Max(maxPageRank, nodeWeights[node]);
				}
				foreach (Node node in graph.Nodes)
				{
					// The sum of the two normalized terms lies between 0 and 2 when the inputs are
					// non-negative.
					double finalNodeWeight = nodeWeights[node] / maxPageRank + nodeDegreeMap[node] / maxNodeDegree;
					nodeWeights[node] = finalNodeWeight;
				}
				graph.DisposeDataMap(nodeDegreeMap);
			}
		}

		private static bool IsTopLevelNodeInfoAvailable(LayoutGraph graph, IMapper<Node, bool> mapper)
		{
			// This returns true only if the map exists and marks at least one node. An all-false
			// map counts as no information.
			if (mapper == null)
			{
				return false;
			}
			foreach (Node node in graph.Nodes)
			{
				if (mapper[node])
				{
					return true;
				}
			}
			return false;
		}

		private AggregationContext CreateConfiguration(LayoutGraph graph)
		{
			AggregationContext result = new AggregationContext(graph);

			result.SetMinimumClusterSize(MinimumClusterSize);
			result.SetMaximumClusterSize(MaximumClusterSize);
			// Restricting clusters to leaves is expressed inversely as "connected components
			// only".
			result.SetConnectedComponentsOnly(!NodesOnlyOnLeaves);
			result.SetNodeTypePolicy(NodeTypePolicy);
			result.SetAggregationPolicy(AggregationPolicy);
			result.SetHasTopLevelNodeInfo(IsTopLevelNodeInfoAvailable(graph, graph.Context.GetItemData(TopLevelNodesDataKey)));
			result.SetTimeLimit(StopDuration);
			return result;
		}

		private IList<Algorithm> RefineListOfAlgorithms(IList<Algorithm> algorithms, LayoutGraph graph)
		{
			// Above 3000 edges the cap is halved, both with and without multithreading. Without
			// multithreading the cap is 4, or 2 for a big graph. With it the cap is 8, or 4 for a
			// big graph.
			bool bigGraph = graph.Edges.Count > 3000;
			int maximumTasksNumber;
			if (AllowMultiThreading)
			{
				maximumTasksNumber = bigGraph ? 4 : 8;
			}
			else
			{
				maximumTasksNumber = bigGraph ? 2 : 4;
			}
			if (algorithms.Count <= maximumTasksNumber)
			{
				return algorithms;
			}
			List<Algorithm> result = new List<Algorithm>();
			int i = 0;
			// This keeps the first maximumTasksNumber algorithms in list order.
			for (IEnumerator<Algorithm> it = algorithms.GetEnumerator(); i < maximumTasksNumber && it.MoveNext(); i++)
			{
				result.Add(it.Current);
			}
			return result;
		}

		/// <summary>
		/// Creates a list of all <see cref="LayoutGraphNodeAggregationAlgorithm"/>
		/// that can be executed in this context.
		/// </summary>
		/// <param name="context">the context for the configuration.</param>
		/// <returns>returns a list of <see cref="LayoutGraphNodeAggregationAlgorithm"/> suitable for this context</returns>
		internal IList<Algorithm> CreateAlgorithmsToRun(AggregationContext context)
		{
			List<Algorithm> result = new List<Algorithm>();
			foreach (Algorithm algorithm in aggregationAlgorithms)
			{
				if (algorithm.CanRun(context))
				{
					result.Add(algorithm);
				}
			}
			return result;
		}

		/// <summary>
		/// Wraps the concrete jobs in task objects.
		/// </summary>
		/// <returns>A list containing one task for each given algorithm</returns>
		internal List<IUtilTask> CreateCallables(IList<Algorithm> algorithms, ParallelRunner runner)
		{
			List<IUtilTask> callables = new List<IUtilTask>(algorithms.Count);
			foreach (Algorithm algorithm in algorithms)
			{
				callables.Add(new AlgorithmTask(algorithm, runner));
			}
			return callables;
		}

		/// <summary>
		/// Copies the given graph together with its node and edge data into the given structure graph.
		/// </summary>
		/// <param name="originalGraph"> The original graph structure. </param>
		/// <param name="structure"> The structure graph. </param>
		/// <param name="graphMapper"> Contains the mappings from the structure graph nodes to the original graph nodes. </param>
		internal static void CreateSuperGraphCopy(LayoutGraph originalGraph, LayoutGraph structure, IMapper<Node, Node> graphMapper)
		{
			// Insert all node data into the structure
			IMapper<Node, bool> tmp_topLevelNodes = originalGraph.Context.GetItemData(TopLevelNodesDataKey);
			IMapper<Node, object> tmp_nodeTypes = originalGraph.Context.GetItemData(LayoutKeys.NodeTypeDataKey);
			IMapper<Node, double> tmp_nodeWeights = originalGraph.Context.GetItemData(NodeWeightDataKey);

			IMapper<Edge, double> tmp_edgeWeights = originalGraph.Context.GetItemData(EdgeWeightDataKey);
			IMapper<Edge, double?> tmp_edgeDirectet = originalGraph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);

			// Each data map is created and registered in the copy only when the original context
			// provides the same key, so algorithms see the same set of keys on the copy.
			IMapper<Node, bool> mapper_topLevelNodes_ = tmp_topLevelNodes == null ? null : structure.CreateNodeDataMap<bool>();

			if (mapper_topLevelNodes_ != null)
			{
				structure.Context.AddItemData(TopLevelNodesDataKey, mapper_topLevelNodes_);
			}

			IMapper<Node, object> mapper_nodeTypes_ = tmp_nodeTypes == null ? null : structure.CreateNodeDataMap<object>();

			if (mapper_nodeTypes_ != null)
			{
				structure.Context.AddItemData(LayoutKeys.NodeTypeDataKey, mapper_nodeTypes_);
			}

			IMapper<Node, double> mapper_nodeWeights_ = tmp_nodeWeights == null ? null : structure.CreateNodeDataMap<double>();
			if (mapper_nodeWeights_ != null)
			{
				structure.Context.AddItemData(NodeWeightDataKey, mapper_nodeWeights_);
			}

			IMapper<Edge, double> mapper_edgeWeights = tmp_edgeWeights == null ? null : structure.CreateEdgeDataMap<double>();
			if (mapper_edgeWeights != null)
			{
				structure.Context.AddItemData(EdgeWeightDataKey, mapper_edgeWeights);
			}
			IMapper<Edge, double?> mapper_edgeDirectednessMap = tmp_edgeDirectet == null ? null : structure.CreateEdgeDataMap<double?>();
			if (mapper_edgeDirectednessMap != null)
			{
				structure.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey, mapper_edgeDirectednessMap);
			}

			DictionaryMapper<Node, Node> structureToGraphMap = new DictionaryMapper<Node, Node>(null);

			foreach (Node node in originalGraph.Nodes)
			{
				Node structureGraphNode = structure.CreateNode();
				// Geometry is copied only from a non-structure graph.
				if (!originalGraph.IsStructureOnlyGraph)
				{
					structureGraphNode.Layout.SetSize(node.Layout.Width, node.Layout.Height);
					structureGraphNode.Layout.SetLocation(node.Layout.X, node.Layout.Y);
				}
				graphMapper[structureGraphNode] = node; // mapper from structure nodes to original nodes
				structureToGraphMap[node] = structureGraphNode;
				if (mapper_topLevelNodes_ != null)
				{
					mapper_topLevelNodes_[structureGraphNode] = tmp_topLevelNodes[node];
				}
				if (mapper_nodeTypes_ != null)
				{
					mapper_nodeTypes_[structureGraphNode] = tmp_nodeTypes[node];
				}
				if (mapper_nodeWeights_ != null)
				{
					mapper_nodeWeights_[structureGraphNode] = tmp_nodeWeights[node];
				}
			}

			// copy parent relationships to structure
			if (LayoutGraphGrouping.IsGrouped(originalGraph))
			{
				foreach (Node node in originalGraph.Nodes)
				{
					Node structureNode = structureToGraphMap[node];
					structure.SetIsGroupNode(structureNode, originalGraph.IsGroupNode(node));
					if (originalGraph.GetParent(node) != null)
					{
						structure.SetParent(structureNode, structureToGraphMap[originalGraph.GetParent(node)]);
					}
				}
			}

			Node[] nodeArray = structure.Collect_All_Nodes();

			foreach (Edge edge in originalGraph.Edges)
			{
				Edge structureGraphEdge = structure.CreateEdge(nodeArray[edge.Source.Index], nodeArray[edge.Target.Index]);
				if (mapper_edgeWeights != null)
				{
					mapper_edgeWeights[structureGraphEdge] = tmp_edgeWeights[edge];
				}
				if (mapper_edgeDirectednessMap != null)
				{
					mapper_edgeDirectednessMap[structureGraphEdge] = tmp_edgeDirectet[edge];
				}
			}

			// The copy shares the original's abort controller, so cancelling the layout also stops
			// algorithms that work on copies.
			structure.Context.LayoutAbortController = originalGraph.Context.LayoutAbortController;
		}

		/// <summary>
		/// Adds leaf weights to their direct parent aggregation, then rolls the totals up the
		/// hierarchy. Every node must have a weight in NodeWeightDataKey, and nodes that have no
		/// info or no parent contribute nothing.
		/// </summary>
		private void RetainSubstructures(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> nodeAggregationInfos)
		{
			IMapper<Node, double> weights = graph.Context.GetItemData(NodeWeightDataKey);
			//-----------------------------------------------
			// add the weight of each node to its parent aggregation
			//-----------------------------------------------
			foreach (Node node in graph.Nodes)
			{
				double weight = weights[node];
				NodeAggregationInfo wrappedNode = nodeAggregationInfos[node];
				if (wrappedNode != null && wrappedNode.ParentNodeAggregation != null)
				{
					wrappedNode.ParentNodeAggregation.IncludeDescendantNodeWithWeight(weight);
				}
			}
			//-----------------------------------------------
			// propagate the results from the farthest level upwards
			//-----------------------------------------------
			TopDownProcedure topDown = new TopDownProcedure(graph, nodeAggregationInfos);
			// Levels are taken by undirected distance from the top-level nodes of the aggregation
			// graph. They are processed from the deepest level up, so each element's totals are
			// complete before they are added to its parent.
			YList<Node>[] orderedNodes = LayoutGraphUtilities.ComputeDistances(topDown.AggregationGraph, new YList<Node>(topDown.AdjacentTopLevelNodes()), null, TraversalDirection.Undirected, 0);
			for (int distanceLevel = orderedNodes.Length - 1; distanceLevel >= 0; --distanceLevel)
			{
				foreach (Node node in orderedNodes[distanceLevel])
				{
					NodeAggregationInfo wrappedNode = topDown.SuperAggregationElement(node);
					if (wrappedNode != null && wrappedNode.ParentNodeAggregation != null)
					{
						wrappedNode.ParentNodeAggregation.IncludeSubordinateNodesResult(wrappedNode);
					}
				}
			}
			topDown.CleanUpGraph();
		}

		/// <summary>
		/// Encapsulates a parallel executing object whose purpose it is to aggregate nodes of the given layout graph.
		/// </summary>
		internal sealed class ParallelRunner
		{
			internal readonly LayoutGraph graph;
			internal readonly AggregationContext configuration;
			// the list of all currently running tasks competing for the given layout graph
			private List<IUtilTask> bunchOfTasks;
			// whether more than one task is run
			internal bool beParallel;
			// whether aggregation algorithms are allowed to work on duplicated sub-graphs from given layout graph
			internal bool allowDuplication;
			private readonly LayoutGraphNodeAggregation outerClass;

			internal ParallelRunner(LayoutGraphNodeAggregation parent, LayoutGraph g, AggregationContext config)
			{
				outerClass = parent;
				configuration = config;
				// Graph duplication is tied to AllowMultiThreading, so without it every task
				// shares and mutates the input graph.
				allowDuplication = outerClass.AllowMultiThreading;
				graph = g;
			}

			internal void RunAllAlgorithms(List<IUtilTask> bunch)
			{
				bunchOfTasks = bunch;
			}

			internal void ExecuteAll()
			{
				ITaskExecutor runner = outerClass.AllowMultiThreading ? SingleTaskRunner.GetGlobalInstance().CreateExecutor() : SingleTaskRunner.SingleThreadedInstance.CreateExecutor();
				runner.InvokeAll(bunchOfTasks);
				runner.Dispose();
			}

			internal void ShutdownThreadPool()
			{
				foreach (IUtilTask t in bunchOfTasks)
				{
					((AlgorithmTask) t).Dispose();
				}
			}

			private AlgorithmTask HighestScoredAggregation(IList<IUtilTask> bunch)
			{
				// The sort uses AlgorithmTask.CompareTo, which puts the best overall rating first
				// and null results last.
				W3.CollectionUtils.Sort(bunch);
				return (AlgorithmTask) bunch[0];
			}

			internal void FinishAggregations(IMapper<Node, NodeAggregationInfo> aggregationResult)
			{
				AlgorithmTask bestAlg = HighestScoredAggregation(bunchOfTasks);
				outerClass.selectedAlgorithm = bestAlg.algorithm;
				bestAlg.MapHighestScoredHierarchyTo(aggregationResult);
			}
		}

		/// <summary>
		/// Encapsulates an algorithm and it's result in order to enable parallel execution.
		/// </summary>
		internal sealed class AlgorithmTask : IUtilTask, IComparable
		{
			internal readonly Algorithm algorithm;
			private readonly bool beParallel;
			private readonly AggregationContext context;
			private LayoutGraph graph;
			private IMapper<Node, Node> graphMapper;
			private IMapper<Node, NodeAggregationInfo> aggregationInfoMapper;
			private AggregationRating result;

			// create a copy of given graph if algorithms are allowed to run in multiple threads at once.
			internal AlgorithmTask(Algorithm a, ParallelRunner bunch)
			{
				algorithm = a;
				beParallel = bunch.beParallel;
				// Each task gets its own copy of the context, so algorithms that run in parallel
				// do not share mutable configuration.
				context = bunch.configuration.CopyContext();
				if (bunch.allowDuplication)
				{
					// The copy keeps the structure-graph kind of the source graph.
					graph = bunch.graph.IsStructureOnlyGraph ? LayoutGraph.CreateStructureGraph() : new LayoutGraph();
					graphMapper = graph.CreateNodeDataMap<Node>();
					CreateSuperGraphCopy(bunch.graph, graph, graphMapper);
				}
				else // just reference the given layout graph
				{
					graph = bunch.graph;
					graphMapper = null;
				}
			}

			public int CompareTo(object @object)
			{
				AlgorithmTask other = (AlgorithmTask) @object;
				// A task without a result sorts after every task that has one. Ratings are
				// compared in descending order.
				if (result == null)
				{
					return other.result == null ? 0 : 1;
				}
				if (other.result == null)
				{
					return -1;
				}
				return -W3.IEnumerableExtensions.Compare(result.GetOverallRating(), other.result.GetOverallRating());
			}

			/// <summary>
			/// When a copy was used, results are keyed back to the original nodes through
			/// graphMapper. Otherwise the task's nodes already are the original nodes.
			/// </summary>
			internal void MapHighestScoredHierarchyTo(IMapper<Node, NodeAggregationInfo> aggregationResult)
			{
				foreach (Node node in graph.Nodes)
				{
					if (graphMapper != null)
					{
						Node originalNode = graphMapper[node];
						aggregationResult[originalNode] = aggregationInfoMapper[node];
					}
					else
					{
						aggregationResult[node] = aggregationInfoMapper[node];
					}
				}
			}

			internal AggregationRating ComputationResult()
			{
				return result;
			}

			internal Algorithm SelectedAlgorithm()
			{
				return algorithm;
			}

			/// <inheritdoc />
			public void Task()
			{
				aggregationInfoMapper = graph.CreateNodeDataMap<NodeAggregationInfo>();
				bool computationCompleted = algorithm.Run(graph, aggregationInfoMapper, context);
				// A rating is kept only for parallel runs whose algorithm completed and whose
				// context allows a result. Otherwise it is null, which ranks the task last.
				if (beParallel && computationCompleted && context.CanCreateResult())
				{
					result = AggregationRating.CreateResult(graph, aggregationInfoMapper, context);
				}
				else
				{
					result = null;
				}
			}

			internal void Dispose()
			{
				// After this call the task is unusable, because graph is null. It is therefore
				// invoked only after the result has been mapped.
				graph.DisposeDataMap(aggregationInfoMapper);
				if (graphMapper != null)
				{
					graph.DisposeDataMap(graphMapper);
					graphMapper = null;
				}
				graph = null;
			}
		}
	}
}
