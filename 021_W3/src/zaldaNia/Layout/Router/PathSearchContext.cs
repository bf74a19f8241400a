using System ;
using System.Collections.Generic ;
using zaldaNia.Geometry ;
using zaldaNia.Layout.Graph ;
using zaldaNia.Utils ;

namespace zaldaNia.Layout.Router
{
	using W3 ;

	/// <summary>
	/// Object representing the current state of a path search regarding to one of the included edges.
	/// Note that this editable object has a limited life-time.
	/// Within the path search an instance of this class is shared with all (potentially joined) edges of one group and their respective requests.
	/// Before the request of the next edge is initialized, this instance will be reset.
	/// </summary>
	/// <seealso cref="PathSearchExtension.InitializeCurrentEdge()" />
	public sealed class PathSearchContext
	{
		/// <summary>
		/// Width plus height of the partition bounds, e.g. 800 x 600 gives 1400. It is fixed for
		/// this context's lifetime and is used to normalize path lengths in transition costs.
		/// </summary>
		private readonly double maxDistance;
		private YList<Edge> edges;
		private Edge currentEdge;
		private PathSearchRequest currentRequest;
		private FYu<PartitionCell> sourceCellSet;
		private FYu<PartitionCell> targetCellSet;
		private ArrayList<PartitionCell> sourceCells;
		private ArrayList<PartitionCell> targetCells;
		private PartitionCell combinedSourceCell;
		private PartitionCell combinedTargetCell;
		private long primaryMark;
		private long secondaryMark;
		private bool marked;
		private readonly PathSearchEngine pathSearch;
		private readonly PathSearchConfiguration configuration;
		private EdgeRouterEdgeDescriptor currentEdgeDescriptor;
		private readonly PathSearchResults pathSearchResults;

		internal PathSearchContext ( PathSearchEngine pathSearch , PathSearchConfiguration configuration )
		{
			this.pathSearch = pathSearch;
			this.configuration = configuration;
			RectD bounds = configuration.Partition.Bounds ;
			maxDistance = bounds.Width + bounds.Height;
			pathSearchResults = new PathSearchResults (configuration) ;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal PathSearchEngine GetPathSearch ()
		{
			return pathSearch;
		}

		/// <summary>
		/// Gets the path search configuration.
		/// </summary>
		/// <returns>The <see cref="PathSearchConfiguration" />.</returns>
		public PathSearchConfiguration Configuration
		{
			get
			{
				return configuration;
			}
		}

		/// <summary>
		/// Gets the list of edges.
		/// </summary>
		/// <returns>The list of edges.</returns>
		public System.Collections.Generic.IReadOnlyList<Edge> Edges
		{
			get
			{
				return edges;
			}
		}

		internal void SetEdges ( YList<Edge> a )
		{
			edges = a;
		}

		/// <summary>
		/// Gets the <see cref="Edge" /> that is currently being processed.
		/// </summary>
		/// <returns>The <see cref="Edge" /> that is currently being routed.</returns>
		public Edge CurrentEdge
		{
			get
			{
				return currentEdge;
			}
			// Setting the edge also replaces the descriptor. Setting CurrentRequest later
			// overwrites it with the request's own descriptor, so the last setter called wins.
			internal set
			{
				currentEdge = value;
				CurrentEdgeDescriptor = Configuration.EdgeRouter.GetEdgeDescriptor (value) ;
			}
		}

		/// <summary>
		/// Returns the current <see cref="PathSearchRequest" /> for which a path is being searched.
		/// </summary>
		/// <returns>The current <see cref="PathSearchRequest" /> for which a path is being searched.</returns>
		/// <exception cref="InvalidOperationException">Thrown if no current <see cref="PathSearchRequest" /> has been set yet.</exception>
		/// <seealso cref="PathSearchExtension.InitializeCurrentPathRequest()" />
		public PathSearchRequest CurrentRequest
		{
			get
			{
				// Throws instead of returning null, so callers that reach this before a request is
				// set fail fast.
				if (currentRequest == null)
				{
					throw new InvalidOperationException ("Request is null") ;
				}
				return currentRequest;
			}
			// Replaces both source and target cell collections with fresh ones sized to the
			// covered cell count. Each covered cell goes into both the list and the lookup set, so
			// counts, indexed access and membership tests stay consistent. Unlike AddSourceCell,
			// no membership check is made here.
			internal set
			{
				currentRequest = value;
				IList<PartitionCell> coveredCells = Configuration.Partition.GetCoveredCells (value.Source) ;
				// Resetting also clears the cached combined source cell, so it is rebuilt from the
				// new cells.
				ResetSourceCells (coveredCells.Count);
				for (int i = 0 ; i < coveredCells.Count ; i++)
				{
					PartitionCell o = coveredCells[i];
					sourceCells.Append (o) ;
					sourceCellSet.hYP (o) ;
				}
				IList<PartitionCell> coveredCells2 = Configuration.Partition.GetCoveredCells (value.Target) ;
				ResetTargetCells (coveredCells2.Count);
				for (int i = 0 ; i < coveredCells2.Count ; i++)
				{
					PartitionCell o = coveredCells2[i];
					targetCells.Append (o) ;
					targetCellSet.hYP (o) ;
				}
				// The request's descriptor takes precedence over the one derived from CurrentEdge.
				CurrentEdgeDescriptor = value.Descriptor ;
				// Port candidate info may be null; the call is then skipped.
				value.GetPortCandidateInfo () ?.EWqL () ;
			}
		}

		internal oWPy GetAdjacencyHandler ( Edge a )
		{
			return Configuration.GetLayoutDataProvider () .GetRouteProcess (a, Configuration.GetRouterPartition ()) ;
		}

		internal oWPy GetCurrentAdjacencyHandler ()
		{
			return GetAdjacencyHandler (CurrentEdge) ;
		}

		/// <summary>
		/// Gets the edge descriptor of the current edge.
		/// </summary>
		/// <returns>The edge descriptor of the current edge.</returns>
		/// <seealso cref="CurrentEdge" />
		public EdgeRouterEdgeDescriptor CurrentEdgeDescriptor
		{
			get
			{
				return currentEdgeDescriptor;
			}
			private set
			{
				currentEdgeDescriptor = value ;
			}
		}

		/// <summary>
		/// Returns the number of the source cells for the current request.
		/// </summary>
		/// <returns>The number of source cells.</returns>
		/// <seealso cref="CurrentRequest" />
		public int SourceCellCount()
		{
			return sourceCells.Size () ;
		}

		/// <summary>
		/// Adds the given cell to the source cells.
		/// </summary>
		/// <param name="cell">The <see cref="PartitionCell" />.</param>
		public void AddSourceCell ( PartitionCell cell )
		{
			// Cells already present are ignored, so the list never gains duplicates through this
			// method. The cached combined cell is dropped only when a cell is actually added.
			if (! IsSourceCell (cell) )
			{
				sourceCellSet.hYP (cell) ;
				sourceCells.Append (cell) ;
				combinedSourceCell = null;
			}
		}

		/// <summary>
		/// Gets the source cell at the specified index.
		/// </summary>
		/// <param name="index">Index of the cell.</param>
		/// <returns>The <see cref="PartitionCell" /> which position is specified by the given index.</returns>
		public PartitionCell GetSourceCell ( int index )
		{
			return sourceCells.Get (index) ;
		}

		/// <summary>
		/// Checks if the given cell is in the list of source cells.
		/// </summary>
		/// <param name="cell">The <see cref="PartitionCell" />.</param>
		/// <returns>True if the given cell is in the list of source cells otherwise false.</returns>
		public bool IsSourceCell ( PartitionCell cell )
		{
			return sourceCellSet.JYr (cell) ;
		}

		/// <summary>
		/// Gets the already combined source cell for the current request.
		/// </summary>
		/// <returns>The combined source cell.</returns>
		public PartitionCell CombinedSourceCell
		{
			get
			{
				// Built lazily from the current source cells and cached. AddSourceCell and
				// ResetSourceCells set it back to null so it is rebuilt on the next read.
				if (combinedSourceCell == null)
				{
					combinedSourceCell = PartitionCell.CreateEnclosingCell (sourceCells) ;
				}
				return combinedSourceCell;
			}
		}

		/// <summary>
		/// Returns the number of the target cells for the current request.
		/// </summary>
		/// <returns>The number of target cells.</returns>
		/// <seealso cref="CurrentRequest" />
		public int TargetCellCount()
		{
			return targetCells.Size () ;
		}

		/// <summary>
		/// Adds the given cell to the target cells.
		/// </summary>
		/// <param name="cell">The <see cref="PartitionCell" />.</param>
		public void AddTargetCell ( PartitionCell cell )
		{
			// Same rule as AddSourceCell: duplicates are ignored, and the combined-cell cache is
			// invalidated only on a real addition.
			if (! targetCellSet.JYr (cell) )
			{
				targetCellSet.hYP (cell) ;
				targetCells.Append (cell) ;
				combinedTargetCell = null;
			}
		}

		/// <summary>
		/// Gets the target cell at the specified index.
		/// </summary>
		/// <param name="index">Index of the cell.</param>
		/// <returns>The <see cref="PartitionCell" /> which position is specified by the given index.</returns>
		public PartitionCell GetTargetCell ( int index )
		{
			return targetCells.Get (index) ;
		}

		/// <summary>
		/// Checks if the given cell is in the list of target cells.
		/// </summary>
		/// <param name="cell">The <see cref="PartitionCell" />.</param>
		/// <returns>True the given cell is in the list of target cells otherwise false.</returns>
		public bool IsTargetCell ( PartitionCell cell )
		{
			return targetCellSet.JYr (cell) ;
		}

		/// <summary>
		/// Gets the already combined target cell for the current request.
		/// </summary>
		/// <returns>The combined target cell.</returns>
		public PartitionCell CombinedTargetCell
		{
			get
			{
				// Lazy cache; AddTargetCell and ResetTargetCells invalidate it.
				if (combinedTargetCell == null)
				{
					combinedTargetCell = PartitionCell.CreateEnclosingCell (targetCells) ;
				}
				return combinedTargetCell;
			}
		}

		/// <summary>
		/// Uses a default initial capacity of 10 when the expected cell count is unknown.
		/// </summary>
		internal void ResetSourceCells()
		{
			ResetSourceCells (10) ;
		}

		/// <summary>
		/// Creates new instances instead of clearing the old ones, and keeps the list, the set and
		/// the combined-cell cache reset together.
		/// </summary>
		internal void ResetSourceCells ( int a )
		{
			sourceCells = new ArrayList<PartitionCell> (a) ;
			sourceCellSet = new FYu<PartitionCell> (a) ;
			combinedSourceCell = null;
		}

		internal void ResetTargetCells()
		{
			ResetTargetCells (10) ;
		}

		internal void ResetTargetCells ( int a )
		{
			targetCells = new ArrayList<PartitionCell> (a) ;
			targetCellSet = new FYu<PartitionCell> (a) ;
			combinedTargetCell = null;
		}

		internal double GetMaxDistance ()
		{
			return maxDistance;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal PathSearchResults GetPathSearchResults ()
		{
			return pathSearchResults;
		}

		internal void SetPrimaryMark ( long a )
		{
			primaryMark = a;
		}

		internal long GetPrimaryMark ()
		{
			return primaryMark;
		}

		internal void SetSecondaryMark ( long a )
		{
			secondaryMark = a;
		}

		internal long GetSecondaryMark ()
		{
			return secondaryMark;
		}

		/// <summary>
		/// Goes through CurrentRequest, so this throws InvalidOperationException when no request is
		/// set.
		/// </summary>
		internal PreRoutingResult GetPreRoutingResult ()
		{
			return CurrentRequest.GetPreRoutingResult () ;
		}

		internal bool IsMarked ()
		{
			return marked;
		}

		internal void SetMarked ( bool a )
		{
			marked = a;
		}
	}
}
