/*
 * Reads a drawing's custom summary properties and finds which of a given set of property names are
 * referenced by field codes in text, returning each referenced name with the text currently
 * displayed. ScanDrawingForPropertyReferences walks every block table record and its entities,
 * while ScanEntityForFieldReferences handles one entity. Both pass a shared result dictionary into
 * ScanEntityForProperties, which routes MText, DBText and block references (their attributes and
 * the texts of their definition) to ScanTextForProperties. That last method does the matching and
 * writes into the dictionary, keeping the first value found for each name. Failures are mostly
 * logged rather than thrown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BelveTix.AutocadDrawing.Services
{
    /// <summary>
    /// Service implementation for drawing custom properties and field references.
    /// This service provides methods related to the drawing's custom properties and field references.
    /// </summary>
    public class DrawingPropertiesService : IDrawingPropertiesService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DrawingPropertiesService"/> class.
        /// </summary>
        public DrawingPropertiesService()
        {
        }

        /// <summary>
        /// Gets all custom properties from the drawing.
        /// </summary>
        /// <param name="db">The AutoCAD database.</param>
        /// <returns>Dictionary with property names and their values.</returns>
        public Dictionary<string, string> GetCustomProperties(Database db)
        {
            // The custom property table is copied into a plain dictionary through the summary info
            // builder; each key and value is cast to string, so a non-string entry throws here
            // rather than being skipped.
            DatabaseSummaryInfo info = db.SummaryInfo;
            Dictionary<string, string> allProperties = new DatabaseSummaryInfoBuilder(info).CustomPropertyTable.Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value);
            return allProperties;
        }

        /// <summary>
        /// Scans all entities in the drawing for references to specific custom properties.
        /// </summary>
        /// <param name="db">The AutoCAD database.</param>
        /// <param name="transaction">The AutoCAD transaction.</param>
        /// <param name="propertiesToFind">The property names to search for.</param>
        /// <returns>Dictionary with property names and their resolved values.</returns>
        public Dictionary<string, string> ScanDrawingForPropertyReferences(Database db, Transaction transaction, IEnumerable<string> propertiesToFind)
        {
            // Only the name list is checked here; the database and transaction are used as given.
            ArgumentNullException.ThrowIfNull(propertiesToFind);

            Dictionary<string, string> result = new Dictionary<string, string>();
            // The target count drives the early exits below: once every requested name has a
            // value, the walk stops opening further objects.
            int totalPropertiesToFind = propertiesToFind.Count();

            try
            {
                BlockTable? blockTable = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blockTable == null)
                {
                    Log.Warning("Could not open BlockTable for property scanning");
                    return result;
                }

                // Every record is visited, including model space, layouts and block definitions,
                // so text inside a definition is reached both here and through any reference to
                // it; whichever is reached first supplies the value.
                foreach (ObjectId btrId in blockTable)
                {
                    // Checked before each record and again before each entity so that a complete
                    // result ends both loops without more lookups.
                    if (result.Count == totalPropertiesToFind)
                        break;

                    BlockTableRecord? btr = transaction.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null)
                        continue;

                    foreach (ObjectId entityId in btr)
                    {
                        if (result.Count == totalPropertiesToFind)
                            break;

                        // Objects that do not open as entities are skipped and take no part in the
                        // scan.
                        if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity || entity == null)
                            continue;

                        ScanEntityForProperties(entity, transaction, propertiesToFind, result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the walk is logged and whatever was found so far is returned,
                // so callers get a partial dictionary instead of an exception.
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceScanningFailed,
                    FireCADConstants.LogMethods.ScanDrawingForPropertyReferences,
                    "DrawingPropertiesService");
            }

            return result;
        }

        /// <summary>
        /// Scans a single entity into a fresh dictionary; unlike the drawing-wide scan, an id that
        /// does not open as an entity throws ArgumentException instead of being skipped.
        /// </summary>
        public Dictionary<string, string> ScanEntityForFieldReferences(ObjectId entityId, Transaction transaction, IEnumerable<string> propertiesToFind)
        {
            Entity? entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
            if (entity == null)
            {
                throw new ArgumentException(FireCADConstants.ErrorMessages.EntityCannotBeNullCast);
            }
            var result = new Dictionary<string, string>();
            ScanEntityForProperties(entity, transaction, propertiesToFind, result);
            return result;
        }

        /// <summary>
        /// Scans an entity for text field codes that reference custom properties.
        /// </summary>
        private void ScanEntityForProperties(Entity entity,
            Transaction transaction, IEnumerable<string> propertiesToFind, Dictionary<string, string> foundProperties)
        {
            try
            {
                // Only these three types are examined; any other entity leaves the dictionary
                // unchanged.
                switch (entity)
                {
                    case MText mtext:
                        // The field-code form of the text is searched for the reference, while the
                        // plain contents supply the value that gets stored.
                        ScanTextForProperties(mtext.getMTextWithFieldCodes(), mtext.Contents, propertiesToFind, foundProperties);
                        break;

                    case DBText dbText:
                        ScanTextForProperties(dbText.getTextWithFieldCodes(), dbText.TextString, propertiesToFind, foundProperties);
                        break;

                    case BlockReference blockRef:
                        // Проверяем атрибуты блока
                        foreach (ObjectId attId in blockRef.AttributeCollection)
                        {
                            // Erased or null attribute ids are skipped, and each attribute is
                            // opened in its own try block so one that fails to open does not stop
                            // the rest.
                            if (attId.IsErased || attId.IsNull)
                                continue;

                            try
                            {
                                AttributeReference? attRef = transaction.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                if (attRef != null)
                                {
                                    ScanTextForProperties(attRef.getTextWithFieldCodes(), attRef.TextString, propertiesToFind, foundProperties);
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Проверяем entities внутри блока
                        if (!blockRef.BlockTableRecord.IsErased && !blockRef.BlockTableRecord.IsNull)
                        {
                            try
                            {
                                // The referenced definition is scanned one level deep: only MText
                                // and DBText inside it are read, and nested block references are
                                // not followed.
                                BlockTableRecord? btr = transaction.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                if (btr != null)
                                {
                                    foreach (ObjectId innerId in btr)
                                    {
                                        if (innerId.IsErased || innerId.IsNull)
                                            continue;

                                        try
                                        {
                                            DBObject? innerObj = transaction.GetObject(innerId, OpenMode.ForRead);

                                            if (innerObj is MText innerMText)
                                            {
                                                ScanTextForProperties(innerMText.getMTextWithFieldCodes(), innerMText.Contents, propertiesToFind, foundProperties);
                                            }
                                                                                        else if (innerObj is DBText innerText)
                                            {
                                                ScanTextForProperties(innerText.getTextWithFieldCodes(), innerText.TextString, propertiesToFind, foundProperties);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the type switch are logged and swallowed, so one bad entity does
                // not end the drawing scan; values already added stay in the dictionary.
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceEntityScanFailed,
                    FireCADConstants.LogKeys.ScanEntityForProperties,
                    "DrawingPropertiesService");
            }
        }

        /// <summary>
        /// Scans text with field codes for references to custom properties.
        /// </summary>
        private void ScanTextForProperties(string? fieldCodeText, string? displayText, IEnumerable<string> propertiesToFind, Dictionary<string, string> foundProperties)
        {
            // Text without the field start marker cannot hold a reference, so it is dropped before
            // any name is tried.
            if (string.IsNullOrEmpty(fieldCodeText) || !fieldCodeText.Contains(FireCADConstants.LogKeys.FieldStart))
                return;

            foreach (string propertyName in propertiesToFind)
            {
                // The code searched for is the field start marker followed by the identifier and
                // the whole property name, which ends at the field's close (">") or at its format
                // switch (" \f"), so "A" does not match the field of "AB".
                string fieldCode = FireCADConstants.LogKeys.FieldIdentifier + propertyName;

                if (fieldCodeText.Contains(FireCADConstants.LogKeys.FieldStart + fieldCode + ">") || fieldCodeText.Contains(FireCADConstants.LogKeys.FieldStart + fieldCode + " \\"))
                {
                    // The first text found for a name wins and later matches are ignored, so scan
                    // order decides the value when several texts reference the same property.
                    if (!foundProperties.ContainsKey(propertyName))
                    {
                        // Если displayText пустой или FireCAD_Scale, то это MultiStatus (возвращаем null)
                        // Иначе - обычное значение поля, как сейчас
                        if (string.IsNullOrWhiteSpace(displayText) || displayText.Trim() == FireCADConstants.PropertyNames.FireCAD_Scale)
                        {
                            // A blank display text, or one that trims to the scale property name,
                            // is stored as null; for example "  " gives null, while any other text
                            // is stored exactly as shown, surrounding spaces included.
                            foundProperties[propertyName] = null;
                        }
                        else
                        {
                            foundProperties[propertyName] = displayText;
                        }
                    }
                }
            }
        }
    }
}
