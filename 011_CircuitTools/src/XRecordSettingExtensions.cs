using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;

/// <summary>
/// An object's own XRecord settings, called on the object: hands on to <see cref="XRecordHelper"/>.
/// </summary>
internal static class XRecordSettingExtensions
{
    internal static T GetXRecordSetting<T>(this DBObject dbObject, Database db, Transaction transaction, string name) =>
        XRecordHelper.GetXRecordSetting<T>(dbObject, db, transaction, name);

    internal static bool AddXRecordSetting<T>(this DBObject dbObject, Database db, Transaction transaction, T settings, string name) =>
        XRecordHelper.AddXRecordSetting(dbObject, db, transaction, settings, name);
}
