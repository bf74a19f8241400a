using System;
using System.IO;
using System.Linq;

namespace zalrora.UI
{
	/// <summary>
	/// The decisions of AssistantDrawerControl, kept pure so they can be tested without the UI.
	/// </summary>
	public static class AssistantDrawerLogic
	{
		public const double RailWidth = 181.0;

		/// <summary>Below this lane width the rail stays shut unless the user opened it there.</summary>
		public const double NarrowWidth = 520.0;
		public const string HideConversations = "Hide conversations";
		public const string ShowConversations = "Show conversations";

		/// <summary>
		/// True when the history rail belongs on screen: there is a rail, the user prefers it shown,
		/// and the lane is wide enough — or the user opened it while the lane was narrow.
		/// </summary>
		public static bool RailShown(bool hasHistory, bool preferred, bool narrow, bool shownWhileNarrow)
		{
			// All of: a rail exists, it is preferred, and the lane is either wide or was opened
			// while narrow.
			return hasHistory && preferred && (!narrow || shownWhileNarrow);
		}

		/// <summary>
		/// Reload the rail after a turn when there is a history that the chat itself does not write.
		/// </summary>
		public static bool ReloadRailWhenIdle(bool hasHistory, bool historyWrites)
		{
			return hasHistory && !historyWrites;
		}

		/// <summary>A lane narrower than <see cref="NarrowWidth"/>; an unmeasured width of zero is not narrow.</summary>
		public static bool IsNarrow(double width)
		{
			// A width of 0, as before first layout, counts as wide, so the rail is not shut on
			// startup.
			return width > 0.0 && width < NarrowWidth;
		}

		public static bool HeaderNewVisible(bool railShown, bool conversationAvailable = true)
		{
			// With the rail on screen its own New stands in for the header's.
			return conversationAvailable && !railShown;
		}

		public static bool HasRail(bool hasHistory, bool conversationAvailable)
		{
			return hasHistory && conversationAvailable;
		}

		/// <summary>
		/// True when the visible precheck is collapsed and no conversation is there to take the lane.
		/// </summary>
		public static bool PrecheckMustExpand(bool sectionVisible, bool expanded, bool conversationAvailable)
		{
			// A collapsed precheck with no conversation below would leave the lane empty.
			return sectionVisible && !expanded && !conversationAvailable;
		}

		/// <summary>The rail's toggle shows whenever there is a rail to toggle.</summary>
		public static bool RailToggleVisible(bool hasHistory)
		{
			return hasHistory;
		}

		public static string RailToggleTip(bool railShown)
		{
			return railShown ? HideConversations : ShowConversations;
		}

		/// <summary>
		/// The header label: the file name without an extension of one to five letters. A name whose
		/// only dot leads it, or whose ending is not such an extension, is kept whole. Null with no name.
		/// </summary>
		public static string ProjectTitle(string pathOrName)
		{
			var path = FileNameOf(pathOrName);

			if (path is null)
			{
				return null;
			}

			var lastDot = path.LastIndexOf('.');

			// lastDot is -1 with no dot and 0 for a name like ".config"; both keep the whole name.
			if (lastDot <= 0)
			{
				return path;
			}

			// The text after the last dot, e.g. "dwg" in "plan.v2.dwg", which gives "plan.v2".
			var coat = path[(lastDot + 1)..];

			// Only 1 to 5 letters count as an extension: "plan.dwg" gives "plan", while
			// "plan.2024" and "a.b_c" stay whole.
			return coat.Length is >= 1 and <= 5
			       && coat.All(char.IsLetter)
				? path[..lastDot]
				: path;
		}

		public static bool IsSwitchWithoutClose(string previousPath, string currentPath)
		{
			// True only when two non-blank paths differ after trimming, ignoring case; a blank
			// side never counts as a switch.
			return !string.IsNullOrWhiteSpace(previousPath)
			       && !string.IsNullOrWhiteSpace(currentPath)
			       && !string.Equals(
				       previousPath.Trim(),
				       currentPath.Trim(),
				       StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The label's tooltip: the file name, extension included.</summary>
		public static string ProjectTooltip(string pathOrName)
		{
			return FileNameOf(pathOrName);
		}

		static string FileNameOf(string pathOrName)
		{
			if (string.IsNullOrWhiteSpace(pathOrName))
			{
				return null;
			}

			// Trailing separators are cut so that "C:\\jobs\\plan\\" yields "plan" instead of an
			// empty name.
			var trimmed = pathOrName.Trim().TrimEnd('\\', '/');
			var name = Path.GetFileName(trimmed);

			return string.IsNullOrWhiteSpace(name) ? null : name;
		}

		/// <summary>
		/// A new conversation asked for while the chat is busy: it waits, and is taken once the chat is idle.
		/// </summary>
		public sealed class PendingNewConversation
		{
			public bool IsPending { get; private set; }

			/// <summary>An ask while busy waits (false); an ask while idle happens now (true).</summary>
			public bool Request(bool chatBusy)
			{
				// A later idle request clears one still parked, since that request is carried out
				// at once.
				IsPending = chatBusy;

				return !chatBusy;
			}

			/// <summary>Takes the standing ask when the chat is idle; busy leaves it standing.</summary>
			public bool TakeWhenIdle(bool chatBusy)
			{
				if (chatBusy || !IsPending)
				{
					return false;
				}

				IsPending = false;

				return true;
			}
		}

		/// <summary>
		/// Allows one re-list per <see cref="Interval"/>; a clock that went backwards allows it again.
		/// </summary>
		public sealed class RelistThrottle
		{
			public static readonly TimeSpan Interval = TimeSpan.FromSeconds(60.0);

			private DateTime? lastRelistUtc;

			public bool Allowed(DateTime nowUtc)
			{
				// A time earlier than the last re-list fails the last check and allows a re-list,
				// restarting the interval from that time.
				if (lastRelistUtc is { } last
				    && nowUtc - last < Interval
				    && nowUtc >= last)
				{
					return false;
				}

				lastRelistUtc = nowUtc;

				return true;
			}
		}
	}
}
