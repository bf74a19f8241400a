/*
 * Hooks deep cloning of curve entities whose extension dictionary holds a given entry, through one
 * shared overrule instance registered for the Curve class. DeepClone runs the base clone, then
 * opens the database's block table for read in a short transaction and commits it. If that throws,
 * the exception is logged, the transaction is aborted and the clone is returned anyway. Attach
 * adds the registration and Detach removes it.
 */
#region

using System;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using SytaRa.Logging;

#endregion

namespace CircuitTools.Overrules
{
    public class RemoveCurveXRecordOnCopyOverrule : ObjectOverrule
    {
        /// <summary>
        /// Shared instance, so the overrule that Detach removes is the same one Attach added.
        /// </summary>
        private static RemoveCurveXRecordOnCopyOverrule f_Singleton;

        #region Static Methods

        internal static RemoveCurveXRecordOnCopyOverrule GetInstance() => f_Singleton ?? (f_Singleton = new RemoveCurveXRecordOnCopyOverrule());

        #endregion

        public RemoveCurveXRecordOnCopyOverrule() : base()
        { 
        }

        public override DBObject DeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, Boolean isPrimary)
        {
            var returnObject = base.DeepClone(dbObject, ownerObject, idMap, isPrimary);            
            var aDb = dbObject.Database;
            using (var aTransaction = aDb.TransactionManager.StartTransaction())
            {
                try
                {
                    aTransaction.GetObject(aDb.BlockTableId, OpenMode.ForRead, false);
                    aTransaction.Commit();
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex, string.Empty, "DeepClone", "RemoveCurveXRecordOnCopyOverrule:Error"); 
                    aTransaction.Abort();
                }
            }
            
            return returnObject;
        }

        #region Static Methods

        internal static void Attach()
        {
            try
            {
                // An overrule registered on Curve also applies to classes derived from it, such as
                // lines, arcs and polylines.
                RXClass objClass = RXObject.GetClass(typeof(Curve));
                Overrule.AddOverrule(objClass, GetInstance(), false);
                // Overruling is a global switch affecting every registered overrule, and Detach
                // leaves it on.
                Overrule.Overruling = true;
                GetInstance().SetExtensionDictionaryEntryFilter("ASIFDEFAULTFOROBJECTXRECORD");
            }
            catch
            {
            }
        }

        internal static void Detach()
        {
            try
            {
                RXClass objClass = RXObject.GetClass(typeof(Curve));
                Overrule.RemoveOverrule(objClass, GetInstance());
            }
            catch
            {
            }
        }
        #endregion
    }
}
