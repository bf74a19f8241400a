/*
 * Moves circuit entities onto the wire path layer inside the caller's transaction, first creating
 * that layer if the drawing lacks it, alongside static layout defaults.
 */
using zalrora.Enums;

internal sealed class LayoutDefaults
{
    private static bool enabled = false;
    private static double fontSize = 12d;
    private static double offset = 0d;
    private static double padding = 3d;
    private static ClLineWeight lineWeight = ClLineWeight.LineWeight030;
    private static double spacing = 6d;

    /// <summary>The given circuit entities go onto the wire path layer, which is made when the drawing lacks it.</summary>
    internal static void AssignCircuitEntitiesToLayer(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref Autodesk.AutoCAD.DatabaseServices.Database database, System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId> entityIds)
    {
        var layers = (Autodesk.AutoCAD.DatabaseServices.LayerTable)transaction.GetObject(database.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (!layers.Has(zalrora.Settings.Defaults.PolylineLayer))
        {
            // The table was opened for read, and it must be upgraded to write before Add is
            // called.
            layers.UpgradeOpen();
            var layer = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = zalrora.Settings.Defaults.PolylineLayer };
            layers.Add(layer);
            // Registers the new record with the transaction so it is committed or discarded
            // together with the entity edits.
            transaction.AddNewlyCreatedDBObject(layer, true);
        }
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in entityIds)
        {
            // Null and erased ids are skipped before opening for write, and objects that are not
            // entities are passed over.
            if (!id.IsNull && !id.IsErased && transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) is Autodesk.AutoCAD.DatabaseServices.Entity entity)
                entity.Layer = zalrora.Settings.Defaults.PolylineLayer;
        }
    }
}
