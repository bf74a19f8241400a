using Point = zalrora.PanelUI.Point;

namespace CircuitTools.Initialization
{
	/// <summary>
	/// The panel point that sub-points are added under, and its address.
	/// </summary>
	internal struct AddressState
	{
		public Point Position;
		public int? Index;
	}

	/// <summary>
	/// The next sub-point step under the current panel point.
	/// </summary>
	internal struct PanelCounter
	{
		public int Step;
	}
}
