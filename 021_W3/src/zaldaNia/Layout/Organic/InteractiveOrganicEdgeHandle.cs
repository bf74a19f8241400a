using System.Diagnostics.CodeAnalysis;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Organic {
	/// <summary>
	/// Provides edge-specific information that is useful during a layout calculation.
	/// </summary>
	/// <remarks>
	/// Use the <see cref="P:zaldaNia.Layout.Organic.InteractiveOrganicLayout.EdgeHandleDataKey"/> data key to look up a particular handle for the
	/// currently processed edge.
	/// </remarks>
	[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Public API")]
	public sealed class InteractiveOrganicEdgeHandle {
		/// <summary>
		/// Bound by Attach and cleared by Detach; while bound, reads and writes go through to the
		/// live layout state.
		/// </summary>
		private InteractiveOrganicCore.UpdateQueue layout;
		private Edge edge;
		private W3.OrganicLayoutState.OrganicEdgeInfo information;

		internal void Attach(InteractiveOrganicCore.UpdateQueue layout, W3.OrganicLayoutState.OrganicEdgeInfo information, Edge edge) {
			this.layout = layout;
			this.edge = edge; 
			this.information = information;
			if (information != null) ApplyTo(information);
		}

		/// <summary>
		/// A negative preferredEdgeLength means it was never set, so the layout keeps its own value
		/// for this edge.
		/// </summary>
		private void ApplyTo(W3.OrganicLayoutState.OrganicEdgeInfo information) {
			if (preferredEdgeLength >= 0)
				information.JyAe(preferredEdgeLength);
		}

		internal void Detach() {
			// Copies the last live value back before unbinding, so the property still reports it
			// once the layout is gone.
			if (information != null) ReadFrom(information);
			Attach(null, null, null);
		}

		private void ReadFrom(W3.OrganicLayoutState.OrganicEdgeInfo information) {
			preferredEdgeLength = information.vyAR();
		}

		/// <summary>
		/// Returns or sets the preferred length of the associated edge during the layout calculation.
		/// </summary>
		public double PreferredEdgeLength {
			get {
				// Refreshes the cached field from live data so a later Detach or unbound read sees
				// the current value.
				if (information != null) return preferredEdgeLength = information.vyAR();
				return preferredEdgeLength;
			}
			set { 
				// With no layout attached, the value is only cached and is pushed on the next
				// Attach.
				layout?.YgH2(edge, value);
				preferredEdgeLength = value;
			}
		}

		private double preferredEdgeLength = -1;
	}
}
