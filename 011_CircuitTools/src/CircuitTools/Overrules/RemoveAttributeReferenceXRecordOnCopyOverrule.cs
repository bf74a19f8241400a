/*
 * Intercepts deep cloning of attribute references that carry a given extension dictionary entry
 * and overwrites the clone's text with a fixed string. Attach registers one shared instance for
 * the AttributeReference class, turns overruling on and sets the entry filter, and Detach removes
 * that registration. DeepClone lets the base clone run first, then edits the returned object
 * inside its own transaction, logging and aborting if anything throws.
 */
#region

using System;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using SytaRa.Logging;

#endregion

namespace CircuitTools.Overrules
{
    public class RemoveAttributeReferenceXRecordOnCopyOverrule : ObjectOverrule
    {
        /// <summary>
        /// Created on the first GetInstance call, so Attach and Detach act on the same object.
        /// </summary>
        private static RemoveAttributeReferenceXRecordOnCopyOverrule f_Singleton;

        #region Static Methods

        internal static RemoveAttributeReferenceXRecordOnCopyOverrule GetInstance() => f_Singleton ?? (f_Singleton = new RemoveAttributeReferenceXRecordOnCopyOverrule());

        #endregion

        public RemoveAttributeReferenceXRecordOnCopyOverrule() : base()
        {
        }

        public override DBObject DeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, Boolean isPrimary)
        {
            // The base call must run first because it produces the clone that the following steps
            // edit.
            var returnObject = base.DeepClone(dbObject, ownerObject, idMap, isPrimary);
            var aDb = dbObject.Database;
            using (var aTransaction = aDb.TransactionManager.StartTransaction())
            {
                try
                {
                    aTransaction.GetObject(aDb.BlockTableId, OpenMode.ForRead, false);

                    // Only attribute-reference clones are changed; for any other result the
                    // transaction just commits.
                    if (returnObject is AttributeReference attReference)
                    {
                        attReference.TextString = "R_3130_9010e2c3-6231-403f-9db9-8b0aa6646f31"; 
                    }

                    aTransaction.Commit();
                }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException(ex, string.Empty, "DeepClone", "RemoveAttributeReferenceXRecordOnCopyOverrule:Error");
                    aTransaction.Abort();
                }
            }

            // The clone is returned whether the edit succeeded or the transaction was aborted.
            return returnObject;
        }

        #region Static Methods

        internal static void Attach() {
            try
            {
                RXClass objClass = RXObject.GetClass(typeof(AttributeReference));
                Overrule.AddOverrule(objClass, GetInstance(), false);
                Overrule.Overruling = true;
                // Restricts the overrule to objects whose extension dictionary holds this entry,
                // so other attribute references are cloned normally.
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
                RXClass objClass = RXObject.GetClass(typeof(AttributeReference));
                Overrule.RemoveOverrule(objClass, GetInstance());
            }
            catch
            {
            }
        }
        #endregion
    }
}
