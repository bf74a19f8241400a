using System ;
using System.Collections.Generic ;
using zaldaNia.Layout.Graph ;

namespace zaldaNia.Layout.Router
{
	using W3 ;

	/// <summary>
	/// Configuration used to initialize the <see cref="PathSearchContext" /> and to initialize and configure the PathSearch routing implementation specified by the corresponding <see cref="PathSearchContext" />.
	/// </summary>
	public sealed class PathSearchConfiguration
	{
		/// <summary>
		/// Edge and index pairs read once from the graph context when this configuration is built.
		/// Later changes to that context entry are not seen here.
		/// </summary>
		internal readonly List<Tuple<Edge,int>> edgeIndices;
		private DateTime startTime;
		private readonly LayoutGraph graph;
		private readonly LayoutGraphGrouping grouping;
		private readonly EdgeRouter edgeRouter;

		internal PathSearchConfiguration ( LayoutGraph graph , LayoutGraphGrouping grouping , EdgeRouter edgeRouter )
		{
			this.graph = graph ;
			edgeIndices = graph.Context.GetData<List<Tuple<Edge,int>>> (PathSearchEngine.StatisticsKey);
			this.grouping = grouping ;
			this.edgeRouter = edgeRouter ;
		}

		/// <summary>
		/// Gets the graph that is routed by this configuration.
		/// </summary>
		/// <value>The graph that is routed by this configuration.</value>
		public LayoutGraph Graph
		{
			get
			{
				return graph;
			}
		}

		/// <summary>
		/// Gets the <see cref="LayoutGraphGrouping" /> of the graph that is routed by this configuration.
		/// </summary>
		/// <value>The <see cref="LayoutGraphGrouping" /> of the graph that is routed by this configuration.</value>
		public LayoutGraphGrouping Grouping
		{
			get
			{
				return grouping;
			}
		}

		/// <summary>
		/// Gets the <see cref="EdgeRouter" /> instance, which uses this configuration.
		/// </summary>
		/// <value>The <see cref="EdgeRouter" /> instance, which uses this configuration.</value>
		public EdgeRouter EdgeRouter
		{
			get
			{
				return edgeRouter;
			}
		}

		/// <summary>
		/// Gets the partition of the graph used by this configuration.
		/// </summary>
		/// <value>The partition of the graph.</value>
		public IRouterPartition Partition
		{
			get
			{
				return this.EdgeRouter.CurrentPartition ;
			}
		}

		/// <summary>
		/// Returns the same partition as Partition, typed for internal use.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal ObstacleRouterPartition GetRouterPartition()
		{
			return this.EdgeRouter.CurrentPartition ;
		}

		/// <summary>
		/// Must be called before RemainingTime is read. Until then startTime is default(DateTime),
		/// and elapsed time is measured from that value.
		/// </summary>
		internal void SetStartTime ( DateTime a )
		{
			startTime = a ;
		}

		/// <summary>
		/// Gets the remaining time of this path search operation.
		/// </summary>
		/// <value>The remaining time of this path search operation or <see cref="TimeSpan.Zero" />, if the time limit has been exceeded.</value>
		/// <seealso cref="EdgeRouter.StopDuration" />
		public TimeSpan RemainingTime
		{
			get
			{
				// Elapsed time since startTime, subtracted from the router's StopDuration below.
				TimeSpan timeSpan = TimeLimitClock.Elapsed (startTime) ;
				TimeSpan timeSpan2 = this.EdgeRouter.StopDuration - timeSpan ;
				// Clamps an overrun to zero rather than going negative. For example, StopDuration
				// 5 s and 7 s elapsed gives -2 s, so zero is returned; 3 s elapsed gives 2 s.
				if (TimeSpan.Zero > timeSpan2)
				{
					return TimeSpan.Zero;
				}
				return timeSpan2;
			}
		}

		internal EdgePortCandidateAssignment GetPortCandidateInfo ( Edge a )
		{
			return GetLayoutDataProvider ().GetEdgeEndpoint (a) ;
		}

		internal zaldaNia.Layout.Internal.EdgeRoutingData GetLayoutDataProvider ()
		{
			return this.EdgeRouter.GetRoutingData () ;
		}
	}
}
