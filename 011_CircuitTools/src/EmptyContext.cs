using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using CircuitTools;

/// <summary>The drawing copy of the proxy-object conversion before it is written as DXF.</summary>
internal static class EmptyContext
{
    /// <summary>
    /// Drops the drawing-id record from the copy: the conversion carries the id itself
    /// (DeviceDataService.OpenOldFile/OpenNewFile), so the DXF holds none of the plug-in's records.
    /// </summary>
    internal static void PrepareForDxfOut(Database db)
    {
        using Transaction transaction = db.TransactionManager.StartTransaction();
        DBDictionary dictionary = XRecordHelper.GetAppDictionary(db, transaction);
        if (dictionary != null && dictionary.Contains(EmptyState.DrawingIdKey))
            transaction.GetObject(dictionary.GetAt(EmptyState.DrawingIdKey), OpenMode.ForWrite).Erase();
        transaction.Commit();
    }
}
