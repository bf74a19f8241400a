using System ;
using System.Collections.Generic ;
using System.Diagnostics ;
using zaldaNia.Annotations ;
using zaldaNia.Layout.Graph ;
using zaldaNia.Geometry ;
using zaldaNia.Utils ;
using System.Linq ;

namespace zaldaNia.Layout.Router
{
	using W3 ;

	/// <summary>
	/// Base class for extensions of the path search.
	/// </summary>
	public abstract class PathSearchExtension
	{
		/// <summary>
		/// Set by Initialize and cleared by CleanUp. Configuration throws whenever it is null.
		/// </summary>
		private PathSearchConfiguration configuration;
		private PathSearchContext context;
		/// <summary>
		/// Number of cost calculations still pending in the current CalculateAllCosts call.
		/// </summary>
		private int remainingCostCalculations;

		/// <summary>
		/// Protected constructor for subclasses of <see cref="PathSearchExtension" />.
		/// </summary>
		/// <seealso cref="Configuration" />
		/// <seealso cref="Context" />
		protected PathSearchExtension()
		{
		}

		/// <summary>
		/// Returns the the <see cref="PathSearchConfiguration" /> of this PathSearch instance.
		/// </summary>
		/// <exception cref="InvalidOperationException">if called before <see cref="Initialize(PathSearchConfiguration)" />.</exception>
		[NotNull]
		protected PathSearchConfiguration Configuration
		{
			// Throws rather than returning null, which is what the [NotNull] annotation relies on.
			get
			{
				if (configuration == null)
				{
					throw new InvalidOperationException ("Configuration of PathSearchExtension has not been initialized yet!") ;
				}
				return configuration;
			}
		}

		/// <summary>
		/// Returns the the <see cref="PathSearchContext" /> of this PathSearch instance.
		/// </summary>
		/// <exception cref="InvalidOperationException">if called before <see cref="InitializeEdges(PathSearchContext)" /></exception>
		/// <seealso cref="Initialize(PathSearchConfiguration)" />
		[NotNull]
		protected PathSearchContext Context
		{
			// Valid only between InitializeEdges and CleanUp.
			get
			{
				if (context == null)
				{
					throw new InvalidOperationException ("Context of PathSearchExtension has not been initialized yet!") ;
				}
				return context;
			}
		}

		/// <summary>
		/// Completes the initialization by storing the given configuration.
		/// </summary>
		/// <param name="configuration">The configuration provided by the path search.</param>
		/// <seealso cref="Configuration" />
		protected internal virtual void Initialize ( [NotNull] PathSearchConfiguration configuration )
		{
			this.configuration = configuration;
		}

		/// <summary>
		/// Initializes the search for the edges of the given context.
		/// </summary>
		/// <param name="context">The context for which the search should be initialized.</param>
		/// <seealso cref="Context" />
		protected internal virtual void InitializeEdges ( [NotNull] PathSearchContext context )
		{
			// Stored context is shared by all edges and requests of one group; its per-edge state
			// is reset between edges.
			this.context = context;
		}

		/// <summary>
		/// Invoked once for each edge that is being routed.
		/// </summary>
		protected internal virtual void InitializeCurrentEdge()
		{
		}

		/// <summary>
		/// Invoked once for each path request that is being routed.
		/// </summary>
		/// <seealso cref="PathSearchContext.CurrentRequest" />
		protected internal virtual void InitializeCurrentPathRequest()
		{
		}

		/// <summary>
		/// Appends additional start entrances to the given list.
		/// </summary>
		/// <param name="allStartEntrances">The list of start entrances to be populated with more entries.</param>
		protected internal virtual void AppendStartEntrances ( [NotNull] IList<CellEntrance> allStartEntrances )
		{
		}

		/// <summary>
		/// Calculates the extra costs for the given start entrance.
		/// </summary>
		/// <param name="startEntrance">The start entrance.</param>
		/// <returns>
		/// The cost that the entrance specified by the parameter should be charged with.
		/// </returns>
		protected internal virtual double CalculateStartEntranceCost ( [NotNull] CellEntrance startEntrance )
		{
			// The default adds no extra start cost, so overriding is optional.
			return 0.0;
		}

		/// <summary>
		/// Calculates the cost for transitioning <paramref name="currentEntrance" /> to
		/// <paramref name="enteredCell" />.
		/// </summary>
		/// <param name="currentEntrance">The current entrance.</param>
		/// <param name="enteredCell">The next cell.</param>
		/// <param name="enterInterval">The entrance interval for entering <paramref name="enteredCell" />.</param>
		/// <param name="edgeCellInfo">The <see cref="EdgeCellInfo" /> that describes the transition.</param>
		/// <param name="maxAllowedCosts">The maximum costs allowed for this transition.</param>
		/// <returns>The path search cost for <paramref name="currentEntrance" />.</returns>
		protected virtual double CalculateCosts ( [NotNull] CellEntrance currentEntrance , [NotNull] PartitionCell enteredCell , [NotNull] OrthogonalInterval enterInterval , [NotNull] EdgeCellInfo edgeCellInfo , double maxAllowedCosts )
		{
			return 0.0;
		}

		/// <summary>
		/// All four arrays are indexed by the same i, so they must be at least
		/// enterIntervals.Length long. When CalculateCosts runs for index i,
		/// remainingCostCalculations equals Length - i and still counts the current call. With 3
		/// intervals it reads 3, 2, 1, and is 0 afterwards.
		/// </summary>
		internal virtual void CalculateAllCosts ( CellEntrance currentEntrance , PartitionCell enteredCell , OrthogonalInterval [ ] enterIntervals , EdgeCellInfo [ ] edgeCellInfos , double [ ] costs , double [ ] maxAllowedCosts )
		{
			remainingCostCalculations = enterIntervals.Length;
			for (int i = 0 ; i < enterIntervals.Length ; i++)
			{
				costs[i] = CalculateCosts (currentEntrance, enteredCell, enterIntervals[i], edgeCellInfos[i], maxAllowedCosts[i]) ;
				remainingCostCalculations--;
			}
		}

		/// <summary>
		/// Calculates the heuristic cost distance (e.g. Euclidian or Manhattan) from the given
		/// entrance to the target.
		/// </summary>
		/// <param name="entrance">The entrance to compute the heuristic cost distance to the target from.</param>
		/// <returns>The estimated cost value.</returns>
		protected internal virtual double CalculateHeuristicCosts ( [NotNull] CellEntrance entrance )
		{
			// A zero heuristic means the target distance adds nothing to the search order;
			// overrides should estimate rather than add real costs.
			return 0.0;
		}

		/// <summary>
		/// Validates the given entrance, which has just entered the target cell.
		/// </summary>
		/// <param name="entrance">The entrance to test.</param>
		/// <returns><c>true</c> if this entrance is valid</returns>
		protected internal virtual bool IsValidTargetEntrance ( [NotNull] CellEntrance entrance )
		{
			// Returning false rejects this entrance as a way into the target cell.
			return true;
		}

		/// <summary>
		/// Invoked if the current path request failed.
		/// </summary>
		protected internal virtual void CancelCurrentPathRequest()
		{
		}

		/// <summary>
		/// Invoked as soon as the searched path is found.
		/// </summary>
		protected internal virtual void FinalizePath ( [NotNull] PathSearchResult path )
		{
		}

		/// <summary>
		/// Invoked when the current edge can't be routed.
		/// </summary>
		protected internal virtual void CancelCurrentEdge()
		{
		}

		/// <summary>
		/// Invoked as soon as the current edge has been processed.
		/// </summary>
		protected internal virtual void FinalizeCurrentEdge()
		{
		}

		/// <summary>
		/// Invoked after all edges have been processed.
		/// </summary>
		protected internal virtual void FinalizeEdges()
		{
		}

		internal virtual void OnPathSearchResults ( PathSearchResults pathSearchResults )
		{
		}

		/// <summary>
		/// Releases the configuration and the context used by this instance.
		/// </summary>
		protected internal virtual void CleanUp()
		{
			// After CleanUp, Configuration and Context throw again until Initialize and
			// InitializeEdges run once more.
			configuration = null;
			context = null;
		}

		/// <summary>
		/// Because of Conditional("DEBUG"), calls to these trace methods, including evaluation of
		/// their arguments, are dropped in builds without DEBUG.
		/// </summary>
		[Conditional ("DEBUG")]
		internal void TraceCost ( double a , bool b )
		{
		}

		[Conditional ("DEBUG")]
		internal void TraceCostWithMessage ( double a , bool b , string c )
		{
		}

		[Conditional ("DEBUG")]
		internal void TraceHeuristic ( double a , bool b )
		{
		}

		[Conditional ("DEBUG")]
		internal void TraceHeuristicWithMessage ( double a , bool b , string c )
		{
		}

		[Conditional ("DEBUG")]
		internal void TraceCosts ( double[] a , bool b , string c )
		{
		}
	}
}
