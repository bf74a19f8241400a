using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// What the path and spline commands write on the curves they draw: the style record that the
/// curve copy overrule (RemoveCurveXRecordOnCopyOverrule) is filtered on, and the devices at the
/// curve's ends.
/// </summary>
internal static partial class CircuitLayout
{
    /// <summary>Extension-dictionary key of a drawn curve's style record (the copy overrule's filter).</summary>
    internal const string StyleSettingKey = "ASIFDEFAULTFOROBJECTXRECORD";

    /// <summary>Stores the layer and colour the curve was drawn with in its style record; a curve that has one keeps it.</summary>
    internal static void AddStyleSetting(Curve curve, Transaction transaction)
    {
        curve.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(curve.ExtensionDictionary, OpenMode.ForWrite);
        if (dictionary.Contains(StyleSettingKey))
            return;
        var record = new Xrecord
        {
            Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, curve.Layer), new TypedValue((int)DxfCode.Int16, curve.Color?.ColorIndex ?? (short)256)),
        };
        dictionary.SetAt(StyleSettingKey, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>atpoly's name for <see cref="AddStyleSetting"/>.</summary>
    internal static void POLYWRITEOVERRIDE(Polyline path, Transaction transaction) => AddStyleSetting(path, transaction);

    /// <summary>The block reference given by id when the spline starts or ends inside it (its end device); otherwise nothing.</summary>
    internal static List<ObjectId> CreateDamageMarker(this Transaction transaction, ObjectId blockId, ref Spline spline)
        => GeometryHelpers2.EndsInBlock(transaction, blockId, spline.StartPoint, spline.EndPoint, false);

    /// <summary>The drawing id of the entity's database: the current drawing when it is the active document's database, else Guid.Empty.</summary>
    internal static System.Guid GetDatabaseCurrentDrawing(DBObject dbObject, Database database)
        => database != null && database == Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
            ? LayoutCache.CurrentId
            : System.Guid.Empty;
}
