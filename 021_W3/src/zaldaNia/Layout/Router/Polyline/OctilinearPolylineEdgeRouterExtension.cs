using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;

namespace zaldaNia.Layout.Router.Polyline {

  internal sealed class OctilinearPolylineEdgeRouterExtension : PathSearchExtension {
		/// <summary>
		/// Penalizes self-loops that enter their node on a side on which they are required to leave it.
		/// </summary>
		/// <param name="entrance">the cell that is entered, not null</param>
		/// <returns>0 if source and target node are different, otherwise EdgeRouterCosts.SingleSideSelfLoopCost if
		/// only the target candidates restrict the side and the edge enters the node on one of those sides; 0 else</returns>
		protected internal override double CalculateStartEntranceCost( CellEntrance entrance ) {
			PathSearchRequest curRequest = this.Context.CurrentRequest;
			// Only self-loops are penalized. Any other edge returns 0.
			if ( curRequest.Source != curRequest.Target )
				return 0D;
			PathSearchRequest layoutView = curRequest;
			if ( layoutView != null )
			{
				ICollection<LayoutPortCandidate> sidesSource = layoutView.SourcePortCandidates;
				ICollection<LayoutPortCandidate> sidesTarget = layoutView.TargetPortCandidates;
				// The penalty applies only when the source candidates leave the side open and at
				// least one target candidate fixes a side.
				if (!this.SIDES_VALID(sidesSource) && this.SIDES_VALID(sidesTarget))
				{
					IEnumerator<LayoutPortCandidate> sidesWanted = sidesTarget.GetEnumerator();
					while (sidesWanted.MoveNext())
					{
						LayoutPortCandidate candidate = sidesWanted.Current;
						// The first target candidate whose side matches the entry direction
						// triggers the penalty. Only one cost is charged, even if several
						// candidates match.
						if (this.PORT_DIR_EQUALS_ENTER_DIR(candidate.Side, entrance.EnterDirection))
						{
							return this.Context.CurrentEdgeDescriptor.EdgeRouterCosts.SingleSideSelfLoopCost;
						}
					}
				}
			}
			return 0D;
		}

		#region helper methods

		private bool PORT_DIR_EQUALS_ENTER_DIR( PortSides side, Direction? enterDir) {
      switch ( side )
      {
        case PortSides.Top:
          return enterDir == Direction.Up;
        case PortSides.Bottom:
          return enterDir == Direction.Down;
        case PortSides.Right:
          return enterDir == Direction.Right;
        case PortSides.Left:
          return enterDir == Direction.Left;
        default:
          // Sides other than the four listed count as a match.
          return true;
      }
    }

		private bool SIDES_VALID(ICollection<LayoutPortCandidate> candidates) {
			// A null or empty list means no side restriction. A list containing only Any
			// candidates means the same.
			if (candidates == null || candidates.Count == 0)
				return false;
			IEnumerator<LayoutPortCandidate> i = candidates.GetEnumerator();
			while (i.MoveNext()) {
				var candidate = i.Current;
				if (candidate.Side != PortSides.Any)
					return true;
			}
			return false;
		}
		#endregion
	}
}
