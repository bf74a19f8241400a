using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CircuitTools
{
	/// <summary>Puts the wire paths a command draws on their layer.</summary>
	internal static class WirePathLayers
	{
		/// <summary>
		/// Puts the polyline on the named layer, made with the given colour index when the drawing
		/// lacks it; an empty name leaves the polyline on its layer.
		/// </summary>
		internal static void SetLayerAndColor(Transaction tr, ref Database db, ref Polyline polyline, string layerName, int colorIndex)
			=> tr.AssignLayerAndColorToEntity(ref db, ref polyline, layerName, colorIndex);

		/// <summary>atpoly's name for <see cref="SetLayerAndColor"/>.</summary>
		internal static void PruefePlineLayer(Transaction tr, ref Database db, ref Polyline polyline, string layerName, int colorIndex)
			=> SetLayerAndColor(tr, ref db, ref polyline, layerName, colorIndex);

		/// <summary>
		/// Puts the entity (a path or spline) on the named layer, made with the given colour index
		/// when the drawing lacks it; an empty name leaves the entity on its layer.
		/// </summary>
		internal static void AssignLayerAndColorToEntity<T>(this Transaction tr, ref Database db, ref T entity, string layerName, int colorIndex) where T : Entity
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
			entity.Layer = name;
		}
	}
}
