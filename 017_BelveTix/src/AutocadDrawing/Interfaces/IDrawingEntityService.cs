/*
 * Declares lookups that resolve a handle string to an AutoCAD block entity or ObjectId and check
 * an entity.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace BelveTix.AutocadDrawing.Interfaces
{
    public interface IDrawingEntityService
    {
        object GetBlockEntity(Database db, Transaction trans, string handleString);
        bool IsBlockEntityValid(object entity);
        ObjectId GetObjectIdFromHandle(Database db, string handleString);
    }
}
