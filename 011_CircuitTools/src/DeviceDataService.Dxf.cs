using System;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using CircuitTools;

/// <summary>
/// The side databases of the proxy-object conversion: the drawing copy before its DXF round trip
/// and the drawing read back from the cleaned DXF. The drawing's id, which ties it to its rows in
/// the working database, is carried across in the conversion's <c>originalGuids</c>.
/// </summary>
internal sealed partial class DeviceDataService
{
    /// <summary>The drawing copy at <paramref name="path"/>; <paramref name="originalGuids"/> gets its drawing id (null when it has none).</summary>
    internal static Database OpenOldFile(string path, ref string originalGuids)
    {
        var db = new Database(false, true);
        db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            byte[] bytes = XRecordHelper.GetXRecordRawBytes(db, transaction, EmptyState.DrawingIdKey);
            originalGuids = bytes != null && bytes.Length == 16 ? new Guid(bytes).ToString() : null;
            transaction.Commit();
        }
        return db;
    }

    /// <summary>The converted drawing read from the DXF at <paramref name="dxfPath"/>, given back the drawing id of <paramref name="originalGuids"/>.</summary>
    internal static Database OpenNewFile(string dxfPath, ref string originalGuids)
    {
        var db = new Database(false, true);
        db.DxfIn(dxfPath, null);
        if (Guid.TryParse(originalGuids, out Guid drawingId))
        {
            using Transaction transaction = db.TransactionManager.StartTransaction();
            XRecordHelper.AddXRecordRawBytes(db, transaction, drawingId.ToByteArray(), EmptyState.DrawingIdKey);
            transaction.Commit();
        }
        return db;
    }
}
