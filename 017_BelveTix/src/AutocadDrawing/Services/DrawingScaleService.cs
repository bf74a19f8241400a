using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using Serilog;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelveTix.AutocadDrawing.Services
{
    /// <summary>
    /// Service implementation for drawing scale operations.
    /// </summary>
    public class DrawingScaleService : IDrawingScaleService
    {
        private readonly IDrawingEntityService _drawingEntityService;
        private readonly IDrawingFingerprintService _fingerprintService;

        /// <summary>
        /// Initializes a new instance of the <see cref="DrawingScaleService"/> class.
        /// </summary>
        /// <param name="entityService">Service for entity operations.</param>
        public DrawingScaleService(
            IDrawingEntityService entityService, IDrawingFingerprintService fingerprintService)
        {
            _drawingEntityService = entityService ?? throw new ArgumentNullException(nameof(entityService));
            _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        }

        /// <summary>
        /// Computes a SHA-256 fingerprint for a text entity based on its content, height, and position.
        /// </summary>
        /// <param name="text">The text entity (DBText or MText).</param>
        /// <returns>SHA-256 hash as a hex string.</returns>
        public string ComputeTextFingerprint(Entity text)
        {
            // The fingerprint covers the type tag, the text, the height and the insertion point.
            // Changing any of them, even moving the text, gives a different hash.
            StringBuilder sb = new StringBuilder();

            switch (text)
            {
                case DBText dbText:
                    sb.Append(FireCADConstants.SHA256.DBText);
                    sb.Append($"{FireCADConstants.SHA256.ContentPrefix}{dbText.TextString}{FireCADConstants.SHA256.ContentSuffix}");
                    // Numbers are formatted with the invariant culture, so the same drawing hashes
                    // the same under any culture.
                    sb.Append(FormattableString.Invariant($"{FireCADConstants.SHA256.HeightPrefix}{dbText.Height}{FireCADConstants.SHA256.ContentSuffix}"));
                    sb.Append(FormattableString.Invariant($"{FireCADConstants.SHA256.PositionPrefix}{dbText.Position.X}{FireCADConstants.SHA256.PositionSeparator}{dbText.Position.Y}{FireCADConstants.SHA256.PositionSeparator}{dbText.Position.Z}{FireCADConstants.SHA256.ContentSuffix}"));
                    break;

                case MText mText:
                    sb.Append(FireCADConstants.SHA256.MText);
                    // MText uses the plain Text without formatting codes, so a change made only to
                    // formatting does not change the fingerprint.
                    sb.Append($"{FireCADConstants.SHA256.ContentPrefix}{mText.Text}{FireCADConstants.SHA256.ContentSuffix}");
                    sb.Append(FormattableString.Invariant($"{FireCADConstants.SHA256.HeightPrefix}{mText.TextHeight}{FireCADConstants.SHA256.ContentSuffix}"));
                    sb.Append(FormattableString.Invariant($"{FireCADConstants.SHA256.LocationPrefix}{mText.Location.X}{FireCADConstants.SHA256.PositionSeparator}{mText.Location.Y}{FireCADConstants.SHA256.PositionSeparator}{mText.Location.Z}{FireCADConstants.SHA256.ContentSuffix}"));
                    break;

                default:
                    // Any other entity type returns an empty string, not a hash. SetDrawingScale
                    // stores no fingerprint in that case.
                    return string.Empty;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] hashBytes = SHA256.HashData(bytes);
            // The hex digits are lowercased. The comparison in ValidateScaleFingerprint ignores
            // case anyway.
            return BitConverter.ToString(hashBytes).Replace(FireCADConstants.SHA256.HyphenSeparator, string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Sets a global drawing scale setting with strict validation.
        /// </summary>
        /// <param name="db">The AutoCAD database.</param>
        /// <param name="trans">The current transaction.</param>
        /// <param name="scaleText">The scale text value.</param>
        /// <param name="scaleFactor">The numeric scale factor.</param>
        /// <param name="scaleEntityId">ObjectId of the scale text entity (for fingerprinting).</param>
        /// <param name="annotationScaleName">The AutoCAD annotation scale name (e.g., "1:50").</param>
        /// <exception cref="ArgumentException">Thrown when an empty or whitespace scale text is provided.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the operation fails.</exception>
        public void SetDrawingScale(Database db, Transaction trans, string scaleText, double scaleFactor, ObjectId scaleEntityId = default, string? annotationScaleName = null)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(trans);

            if (string.IsNullOrWhiteSpace(scaleText))
            {
                throw new ArgumentException(FireCADConstants.ErrorMessages.ScaleTextNull, nameof(scaleText));
            }

            // Compute fingerprint of scale entity for synchronization
            string? entityFingerprint = null;
            if (!scaleEntityId.IsNull)
            {
                DBObject obj = trans.GetObject(scaleEntityId, OpenMode.ForRead);
                // Only DBText and MText get a fingerprint. Any other entity is still stored by
                // handle, but with no fingerprint.
                if (obj is Entity entity && (obj is DBText || obj is MText))
                {
                    entityFingerprint = ComputeTextFingerprint(entity);
                }
            }

            var scaleInfo = new DrawingScaleInfo
            {
                ScaleText = scaleText,
                ScaleFactor = scaleFactor,
                ScaleEntityHandle = scaleEntityId.IsNull ? null : scaleEntityId.Handle.ToString(),
                AnnotationScaleName = annotationScaleName,
                InsertionDate = DateTime.UtcNow,
                EntityFingerprint = entityFingerprint
            };

            try
            {
                // The setting is written under a fixed key, which RemoveDrawingScale later looks
                // up in the variable dictionary. The key must stay in step between the two.
                bool success = XRecordHelper.AddXRecordSetting(db, trans, scaleInfo, FireCADConstants.TechnicalConstants.DrawingScalePrefix);

                if (!success)
                {
                    throw new InvalidOperationException(FireCADConstants.ErrorMessages.SaveScaleFailed);
                }

                // Only the first 8 hex digits of the fingerprint are logged.
                Log.Information(FireCADConstants.LogMessages.ScaleSaved,
                    scaleText, scaleFactor,
                    entityFingerprint?.Substring(0, 8) ?? FireCADConstants.LogKeys.NoFingerprintAvailable);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceSetScaleFailed,
                    FireCADConstants.LogMethods.SetDrawingScale,
                    FireCADConstants.LogKeys.DrawingScaleService);
                // The exception is rethrown after logging, so the caller can abort the
                // transaction. Removal, by contrast, swallows its errors.
                throw;
            }
        }

        /// <summary>
        /// Gets the drawing scale setting without any actualization.
        /// </summary>
        /// <param name="db">The AutoCAD database.</param>
        /// <param name="trans">The current transaction.</param>
        /// <returns>The raw drawing scale information from XRecord, or null if not found.</returns>
        /// <exception cref="ArgumentNullException">Thrown when db or trans is null.</exception>
        public DrawingScaleInfo? GetDrawingScale(Database db, Transaction trans)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(trans);

            try
            {
                var scaleInfo = XRecordHelper.GetXRecordSetting<DrawingScaleInfo>(db, trans, FireCADConstants.TechnicalConstants.DrawingScalePrefix);

                // Validate that referenced entity still exists
                if (scaleInfo != null && !string.IsNullOrEmpty(scaleInfo.ScaleEntityHandle))
                {
                    // A missing entity is only logged. The stale setting is returned unchanged, so
                    // callers must check for themselves before using the handle.
                    if (!ValidateScaleEntityExists(scaleInfo, db, trans))
                    {
                        Log.Warning(FireCADConstants.LogMessages.ScaleEntityMissing,
                            scaleInfo.ScaleEntityHandle);
                        // Don't delete automatically — leave for manual cleanup
                        // Return scaleInfo anyway, but caller should handle restoration
                    }
                }

                return scaleInfo;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceGetScaleFailed,
                    FireCADConstants.LogMethods.GetDrawingScale,
                    FireCADConstants.LogKeys.DrawingScaleService);
                // A read failure returns null, the same as "no setting", so callers cannot tell
                // the two apart.
                return null;
            }
        }

        /// <summary>
        /// Checks if the entity referenced by DrawingScaleInfo still exists in the drawing.
        /// </summary>
        public bool ValidateScaleEntityExists(
            DrawingScaleInfo scaleInfo, Database db, Transaction trans)
        {
            if (string.IsNullOrEmpty(scaleInfo?.ScaleEntityHandle))
                return false;

            try
            {
                ObjectId entityId = _drawingEntityService.GetObjectIdFromHandle(
                    db, scaleInfo.ScaleEntityHandle);

                if (entityId.IsNull)
                    return false;

                DBObject obj = trans.GetObject(entityId, OpenMode.ForRead);
                // Text and block references count as existing while not erased. Any other type at
                // the handle counts as missing.
                if (obj is DBText dbTextObj)
                    return !dbTextObj.IsErased;
                if (obj is MText mTextObj)
                    return !mTextObj.IsErased;
                if (obj is BlockReference blockObj)
                    return !blockObj.IsErased;

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceEntityExistsCheckFailed + scaleInfo.ScaleEntityHandle,
                    FireCADConstants.LogMethods.ValidateScaleEntityExists,
                    FireCADConstants.LogKeys.DrawingScaleService);
                return false;
            }
        }

        /// <summary>
        /// Checks if the scale entity's fingerprint still matches (i.e., entity hasn't been replaced).
        /// </summary>
        /// <param name="scaleInfo">The scale info from XRecord.</param>
        /// <param name="text">The current scale entity.</param>
        /// <returns>True if fingerprints match; false otherwise.</returns>
        public bool ValidateScaleFingerprint(DrawingScaleInfo scaleInfo, Entity text)
        {
            // An absent fingerprint is reported as a mismatch, not a match, so settings saved from
            // non-text entities never validate.
            if (string.IsNullOrEmpty(scaleInfo?.EntityFingerprint))
                return false; // No fingerprint to validate

            string currentFingerprint = ComputeTextFingerprint(text);
            return scaleInfo.EntityFingerprint.Equals(currentFingerprint, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the drawing scale setting from the NOD safely.
        /// No-op if the scale setting doesn't exist.
        /// </summary>
        /// <param name="db">The AutoCAD database.</param>
        /// <param name="trans">The current transaction.</param>
        /// <exception cref="ArgumentNullException">Thrown when db or trans is null.</exception>
        public void RemoveDrawingScale(Database db, Transaction trans)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(trans);

            try
            {
                DBDictionary? nod = trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (nod == null || !nod.Contains(FireCADConstants.AutoCADKeys.PlStyleDictionary))
                    return;

                ObjectId plStyleId = nod.GetAt(FireCADConstants.AutoCADKeys.PlStyleDictionary);
                DBDictionary? plStyleDict = trans.GetObject(plStyleId, OpenMode.ForRead) as DBDictionary;
                if (plStyleDict == null || !plStyleDict.Contains(FireCADConstants.AutoCADKeys.AcDbVariableDictionary))
                    return;

                ObjectId variableDictId = plStyleDict.GetAt(FireCADConstants.AutoCADKeys.AcDbVariableDictionary);
                // Only the variable dictionary is opened for write, because the Remove call below
                // modifies it.
                DBDictionary? variableDict = trans.GetObject(variableDictId, OpenMode.ForWrite) as DBDictionary;
                if (variableDict != null && variableDict.Contains(FireCADConstants.TechnicalConstants.DrawingScalePrefix))
                {
                    ObjectId scaleId = variableDict.GetAt(FireCADConstants.TechnicalConstants.DrawingScalePrefix);
                    if (!scaleId.IsNull)
                    {
                        // Mark the XRecord for deletion - it will be erased when transaction completes
                        DBObject obj = trans.GetObject(scaleId, OpenMode.ForWrite);
                        // The XRecord is erased and also removed from the dictionary, so the key
                        // lookup no longer finds it within this transaction. Both take effect only
                        // if the caller commits.
                        obj.Erase(); // Marks object for deletion
                        variableDict.Remove(scaleId); // Remove from dictionary
                        Log.Information(FireCADConstants.LogMessages.ScaleKeyRemoved);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    FireCADConstants.ErrorMessages.ServiceRemoveScaleFailed,
                    FireCADConstants.LogMethods.RemoveDrawingScale,
                    FireCADConstants.LogKeys.DrawingScaleService);
                // Don't throw — removal failure shouldn't break the transaction
            }
        }
    }
}
