using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines
{
	/// <summary>
	/// Which wires a move of one or more devices touches, and what may be done to them.
	/// 
	/// Kept in one place so every caller makes the same decision about which wires are looked at and what happens to them.
	/// </summary>
	public static class MovedUserWires
	{
		/// <summary>
		/// Every attached, drawn wire that meets a moved endpoint and is not ours.
		/// 
		/// One per handle: a wire found more than once is returned once.
		/// </summary>
		public static List<SyncSegment> Affected(IEnumerable<SyncSegment> segments, ICollection<string> movedDevices, ICollection<string> userRoutedHandles, ICollection<Leg> lockedLegs, ICollection<string> userStampedHandles = null)
		{
			// Any wire the user routed, stamped, or placed on a locked leg stays out, as does a
			// loose fragment; GroupBy keeps only the first wire per handle, comparing handles
			// without regard to case.
			return segments.Where(s => s.Drawn && JoinsTwoDevices(s) && (movedDevices.Contains(s.DeviceA) || movedDevices.Contains(s.DeviceB)) && !userRoutedHandles.Contains(s.Handle) && !lockedLegs.Contains(new Leg(s.DeviceA, s.DeviceB)) && !(userStampedHandles ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Contains(s.Handle)).GroupBy(s => s.Handle, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// Only a wire between two devices is a user wire. One with an end in nothing
		/// is an unattached fragment.
		/// </summary>
		public static bool JoinsTwoDevices(SyncSegment s)
			=> Attached(s.DeviceA) && Attached(s.DeviceB);

		/// <summary>
		/// The sync writer's none marker counts as no device, just as an empty id does.
		/// </summary>
		static bool Attached(string id) => !string.IsNullOrEmpty(id) && id != SyncWriter._none;

		/// <summary>
		/// What one way of dealing with a user wire is allowed to do.
		/// 
		/// Three things, never collapsed: withdrawing the wire, drawing it back,
		/// and touching its ends.
		/// </summary>
		public static (bool Remove, bool Redraw, bool Ends) Actions(MovedWireAction action)
		{
			switch (action)
			{
				// Reroute withdraws the wire, draws it again and moves its ends.
				case MovedWireAction.Reroute:
					return (true, true, true);
				// MoveEnds withdraws the wire and adjusts its ends but does not draw it back.
				case MovedWireAction.MoveEnds:
					return (true, false, true);
				// Any other action may touch only the ends, never removing or redrawing the wire.
				default:
					return (false, false, true);
			}
		}
	}
}
