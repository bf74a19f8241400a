using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CircuitTools
{
	/// <summary>Puts the wire paths a command draws on their layer.</summary>
	internal static class EmptyMarker
	{
		/// <summary>
		/// Puts the polyline on the named layer, made with the given colour index when the drawing
		/// lacks it; an empty name leaves the polyline on its layer.
		/// </summary>
		internal static void SetLayerAndColor(Transaction tr, ref Database db, ref Polyline polyline, string layerName, int colorIndex)
		{
			string name = CircuitTools.Initialization.Commands.NormalizeSymbolName(layerName);
			if (string.IsNullOrEmpty(name))
				return;
			var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
			if (!layers.Has(name))
			{
				layers.UpgradeOpen();
				var layer = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex) };
				layers.Add(layer);
				tr.AddNewlyCreatedDBObject(layer, true);
			}
			polyline.Layer = name;
		}
	}
}
