using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Organic {
	/// <summary>
	/// Handle to the node associated with this instance.
	/// </summary>
	/// <remarks>
	/// This handle can be used to query current position and to set new position of the associated node.
	/// -1 means that the specific information has not been changed by the user and is not used (defaults).
	///
	/// Use the <see cref="P:zaldaNia.Layout.Organic.InteractiveOrganicLayout.NodeHandleDataKey"/> data key to look up a
	/// particular handle for the currently processed node.
	/// </remarks>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Public API")]
	public sealed class InteractiveOrganicNodeHandle {
		/// <summary>
		/// -1 marks "not set by the user"; ApplyTo skips negative values so the layout's defaults
		/// stay in effect.
		/// </summary>
		private double stress = -1;
		private double inertia = -1;
		private double radius = -1;
		/// <summary>
		/// NaN marks an unset coordinate, since any finite value could be a real position.
		/// </summary>
		private double centerX = Double.NaN;
		private double centerY = Double.NaN;
		private double centerZ = Double.NaN;
		private InteractiveOrganicCore.UpdateQueue layout;
		private Node node;
		private W3.OrganicLayoutState.OrganicNodeInfo information;

		internal void Attach(InteractiveOrganicCore.UpdateQueue layout, W3.OrganicLayoutState.OrganicNodeInfo information, Node node) {
			this.layout = layout;
			this.node = node;
			this.information = information;
			// Pending values set while detached are pushed into the live information at attach
			// time.
			if (information != null) ApplyTo(information);
		}

		private void ApplyTo([NotNull] W3.OrganicLayoutState.OrganicNodeInfo information) {
			if (stress >= 0) information.SetCharge(stress);
			if (inertia >= 0) information.SetSpeed(inertia);
			if (radius >= 0) information.ryEr(radius);
			// X and Y are applied only as a pair. If only Z is set, the current live X and Y are
			// kept. If X and Y are set without Z, the live Z is kept.
			if (!double.IsNaN(centerX) && !double.IsNaN(centerY)) {
				if (!double.IsNaN(centerZ)) information.wyAU(centerX, centerY, centerZ);
				else information.wyAU(centerX, centerY, information.GetCenterZ());
			} else {
				if (!double.IsNaN(centerZ)) information.wyAU(information.GetCenterX(), information.GetCenterY(), centerZ);
			}
		}

		internal void Detach() {
			// Snapshots all live values before unbinding, so reads after the run return the final
			// layout state.
			if (information != null) ReadFrom(information);
			Attach(null, null, null);
		}

		private void ReadFrom([NotNull] W3.OrganicLayoutState.OrganicNodeInfo nodeInformation) {
			centerX = nodeInformation.GetCenterX();
			centerY = nodeInformation.GetCenterY();
			centerZ = nodeInformation.GetCenterZ();
			stress = nodeInformation.GetCharge();
			radius = nodeInformation.lyEO();
			inertia = nodeInformation.GetSpeed();
		}
	
		/// <summary>
		/// Returns the center position during the layout procedure.
		/// </summary>
		public PointD GetCenter() {
			// Refreshing Z here too keeps the three cached coordinates consistent with each other.
			if (information != null) {
				centerX = information.GetCenterX();
				centerY = information.GetCenterY();
				centerZ = information.GetCenterZ();
			}
			// Returns NaN coordinates if no center was ever set and no layout is attached.
			return new PointD(centerX, centerY);
		}
	
		/// <summary>
		/// Returns the z-coordinate for this node during a layout algorithm run.
		/// </summary>
		public double GetZ() {
			if (information != null) {
				centerX = information.GetCenterX();
				centerY = information.GetCenterY();
				centerZ = information.GetCenterZ();
			}
			return centerZ;
		}
	
		/// <summary>
		/// Sets the current center coordinates of the associated node.
		/// </summary>
		public void SetCenter(double x, double y) {
			layout?.xgHm(node, x, y);
			centerX = x;
			centerY = y;
		}

		/// <summary>
		/// Sets the current center coordinates of the associated node.
		/// </summary>
		public void SetCenter3D(double x, double y, double z) {
			layout?.ngHA(node, x, y, z);
			centerX = x;
			centerY = y;
			centerZ = z;
		}

		/// <summary>
		/// Returns or sets the stress parameter for the given node.
		/// This parameter is of importance when edge lengths are graded.
		///
		/// In case stress is zero, the node is positioned such that its own edges reflect their particular lengths.
		/// If stress is one, the node positions itself as to best satisfy the necessities of its neighbors.
		/// For values between 0 .. 1, a weighted sum is used as an input.
		/// </summary>
		/// <seealso cref="P:zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle.PreferredEdgeLength"/>
		public double Stress {
			get {
				if (information != null) return stress = information.GetCharge(); 
				// An unset value (-1) reads as 0 rather than exposing the sentinel.
				if (stress != -1) return stress;
				return 0;
			}
			set {
				if (value < 0 || value > 1) {
					throw new ArgumentException("Stress value must lie within the interval [0,1].");
				}
				layout?.jgHg(node, value);
				stress = value;
			}
		}

		/// <summary>
		/// Returns or sets the inertia of this node during incremental layout procedures.  
		/// 
		/// This value is a real number of interval [0,1]:
		/// 
		/// 0 means no inertia, and one is a rather rigid behavior
		/// </summary>
		public double Inertia {
			get {
				if (information != null) return inertia = information.GetSpeed(); 
				if (inertia != -1) return inertia;
				return 0;
			}
			set {
				if (value < 0 || value > 1) {
					throw new ArgumentException("Inertia must lie within the interval [0,1].");
				}
				layout?.KgH7(node, value);
				inertia = value;
			}
		}

		/// <summary>
		/// Returns or sets the radius that should be respected for this node during incremental layout runs.
		/// 
		/// A negative value indicates the default behavior, no additional space is guaranteed around this node.
		/// </summary>
		public double Radius {
			get {
				if (information != null) return radius = information.lyEO(); 
				if (radius != -1) return radius;
				return 0;
			}
			// No range check, because a negative radius means default spacing. Setting -1 reads
			// back as 0.
			set {
				layout?.xgHN(node, value);
				radius = value;
			}
		}
	}
}
