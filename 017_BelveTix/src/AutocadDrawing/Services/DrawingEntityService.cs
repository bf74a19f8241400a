/*
 * Resolves hexadecimal handle strings to AutoCAD objects and checks whether a resolved object is a
 * live block reference or table. GetBlockEntity turns the string into an id through
 * GetObjectIdFromHandle, then opens that id read-only in the caller's transaction. The returned
 * object is therefore only usable while that transaction stays open. Both lookups log failures
 * through ErrorLogger and return null or ObjectId.Null instead of throwing.
 */
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Linq;
using Autodesk.AutoCAD.GraphicsInterface;


namespace BelveTix.AutocadDrawing.Services
{
    public class DrawingEntityService : IDrawingEntityService
    {
        public DrawingEntityService()
        {
        }

        /// <summary>
        /// Returns null for an empty or unresolvable handle or for any exception. The result is
        /// typed as object, so callers cast it or pass it to IsBlockEntityValid.
        /// </summary>
        public object GetBlockEntity(Database db, Autodesk.AutoCAD.DatabaseServices.Transaction trans, string handleString)
        {
            try
            {
                ObjectId objectId = GetObjectIdFromHandle(db, handleString);

                if (objectId.IsNull)
                {
                    return null;
                }

                return trans.GetObject(objectId, OpenMode.ForRead);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "đGetting block entity from handle: " + handleString,
                "GetBlockEntity", "LantaRia.Services/AutocadDrawing/Services/DrawingEntityService.cs");
                return null;
            }
        }

        /// <summary>
        /// Only a BlockReference or a Table that is not erased counts as valid. Every other object
        /// type returns false.
        /// </summary>
        public bool IsBlockEntityValid(object entity)
        {
            if (entity is null)
            {
                return false;
            }

            var blockRef = entity as BlockReference;
            if (blockRef is object)
            {
                return (bool)!blockRef.IsErased;
            }

            Autodesk.AutoCAD.DatabaseServices.Table table = entity as Autodesk.AutoCAD.DatabaseServices.Table;

            if (table is object)
            {
                return (bool)!table.IsErased;
            }

            return false;
        }

        public ObjectId GetObjectIdFromHandle(Database db, string handleString)
        {

            try
            {
                if (string.IsNullOrEmpty(handleString))
                {
                    return ObjectId.Null;
                }

                // For example, "2A3F" parses to 10815. A string that is not hex throws
                // FormatException, which the catch below logs before returning ObjectId.Null.
                Handle handle = new Handle(Convert.ToInt64(handleString, 16)); // assume hex string
                // Passing false means an unknown handle is not added to the database.
                return db.GetObjectId(false, handle, 0);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "Error getting object id from handle: " + handleString,
                "GetObjectIdFromHandle", "LantaRia.Services/AutocadDrawing/Services/DrawingEntityService.cs");
                return ObjectId.Null;
            }
        }
    }
}
