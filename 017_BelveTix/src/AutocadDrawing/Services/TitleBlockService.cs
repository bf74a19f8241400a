/*
 * Records which object in a drawing is its title block, and reads that record back. Saving stores
 * the object's handle, the UTC time, the block definition name and, for tables only, a SHA-256
 * fingerprint of the cell text. These go into one XRecord under a fixed key. Reading back returns
 * the record only while the entity with the stored handle is still valid. Validation recomputes a
 * table's fingerprint and compares it with the stored one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using Serilog;
using System.Security.Cryptography;
using System.Text;

namespace BelveTix.AutocadDrawing.Services
{
    /// <summary>
    ///     Service for managing title block operations including fingerprint computation and metadata storage
    /// </summary>
    public class TitleBlockService : ITitleBlockService
    {
        private readonly IDrawingEntityService _entityService;
        private readonly IDrawingFingerprintService _fingerprintService;

        public TitleBlockService(
            IDrawingEntityService entityService,
            IDrawingFingerprintService fingerprintService)
        {
            _entityService = entityService ?? throw new ArgumentNullException(nameof(entityService));
            _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        }

        /// <summary>
        ///     Computes SHA256 fingerprint of table content (rows, columns, and cell text)
        /// </summary>
        public string? ComputeTableFingerprint(Table table)
        {
            // A null or erased table gives null rather than an exception; validation treats a null
            // fingerprint as a mismatch.
            if (table == null || table.IsErased) return null;

            try
            {
                var fingerprintBuilder = new StringBuilder();

                // Include table dimensions
                fingerprintBuilder.Append($"ROWS:{table.Rows.Count};COLS:{table.Columns.Count};");

                // Include cell contents
                for (var row = 0; row < table.Rows.Count; row++)
                    for (var col = 0; col < table.Columns.Count; col++)
                        try
                        {
                            // A cell that throws is left out entirely, so its label is missing too
                            // and the hash differs from one where the cell reads as empty.
                            var cell = table.Cells[row, col];
                            fingerprintBuilder.Append($"CELL[{row},{col}]:");
                            fingerprintBuilder.Append(cell.TextString ?? string.Empty);
                            fingerprintBuilder.Append("|");
                        }
                        catch
                        {
                            // Skip cells that can't be read
                        }

                // Compute SHA256 hash
                var content = Encoding.UTF8.GetBytes(fingerprintBuilder.ToString());
                var hash = SHA256.HashData(content);
                // BitConverter gives "AB-CD-..."; removing dashes and lowering case yields a
                // 64-character lowercase hex string.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and turned into null instead of propagating.
                ErrorLogger.LogException(ex, "TitleBlockService.ComputeTableFingerprint");
                return null;
            }
        }

        /// <summary>
        ///     Saves title block metadata to database as XRecord
        /// </summary>
        public void SetDrawingTitleBlockInfo(Database db, Transaction trans, ObjectId titleBlockId)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(trans);

            var titleBlockObj = trans.GetObject(titleBlockId, OpenMode.ForRead);
            string? tableFingerprint = null;

            // If it's a table, compute fingerprint
            if (titleBlockObj is Table table) tableFingerprint = ComputeTableFingerprint(table);

            // The handle string is what the read path later resolves to check the title block
            // still exists.
            var info = new TitleBlockInfo
            {
                TitleBlockHandle = titleBlockId.Handle.ToString(),
                InsertionDate = DateTime.UtcNow,
                BlockDefinitionName = GetBlockDefinitionName(db, titleBlockId),
                TableFingerprint = tableFingerprint
            };

            try
            {
                // A false return is turned into an exception so the catch below logs it and the
                // caller sees the failure.
                var stored = XRecordHelper.AddXRecordSetting(db, trans, info, XRecordEnums.TITLE_BLOCK_INFO_KEY);
                if (!stored)
                    throw new InvalidOperationException("Failed to store title block metadata via AddXRecordSetting");

                // The log shows only the first 8 hex characters of the fingerprint, or "N/A" when
                // there is none.
                Log.Information(
                    "Title block info saved: {TitleBlockId}, Block: {BlockName}, Fingerprint: {Fingerprint}",
                    titleBlockId, info.BlockDefinitionName, tableFingerprint?.Substring(0, 8) ?? "N/A");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "TitleBlockService.SetDrawingTitleBlockInfo");
                // Rethrows after logging so the caller's transaction can react to the failed save.
                throw;
            }
        }

        /// <summary>
        ///     Gets title block info from database
        /// </summary>
        public TitleBlockInfo? GetDrawingTitleBlockInfo(Database db, Transaction trans)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(trans);

            try
            {
                var info =
                    XRecordHelper.GetXRecordSetting<TitleBlockInfo>(db, trans, XRecordEnums.TITLE_BLOCK_INFO_KEY);

                if (info != null)
                {
                    // If the stored handle no longer resolves to a valid block entity, a warning
                    // is logged and null is returned; the XRecord itself is left in place.
                    var titleBlockEntity = _entityService.GetBlockEntity(db, trans, info.TitleBlockHandle);
                    if (_entityService.IsBlockEntityValid(titleBlockEntity)) return info;

                    Log.Warning("Title block entity no longer exists: {TitleBlockHandle}", info.TitleBlockHandle);
                }

                return null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "TitleBlockService.GetDrawingTitleBlockInfo");
                // Any failure also returns null, so callers cannot tell a missing record from a
                // read error.
                return null;
            }
        }

        /// <summary>
        ///     Validates if a title block's table content matches its fingerprint
        /// </summary>
        public bool ValidateTitleBlockFingerprint(TitleBlockInfo titleBlockInfo, Table table)
        {
            // A null record or a record without a fingerprint, as saved for block references,
            // counts as valid.
            if (string.IsNullOrEmpty(titleBlockInfo?.TableFingerprint)) return true; // No fingerprint to validate

            var currentFingerprint = ComputeTableFingerprint(table);
            // A null current fingerprint, from an erased table or a hashing failure, never
            // matches.
            return currentFingerprint != null && currentFingerprint == titleBlockInfo.TableFingerprint;
        }

        /// <summary>
        ///     Gets the name of the block definition
        /// </summary>
        private string GetBlockDefinitionName(Database db, ObjectId titleBlockId)
        {
            try
            {
                // Reads through its own transaction from the database's manager, separate from the
                // caller's; it is disposed without a commit and only reads.
                using var trans = db.TransactionManager.StartTransaction();
                if (titleBlockId.IsNull) return string.Empty;

                var blockRef = trans.GetObject(titleBlockId, OpenMode.ForRead);
                // For a block reference the name comes from the block table record it points to.
                if (blockRef is BlockReference blockReference)
                {
                    var blockDef =
                        trans.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) as
                            BlockTableRecord;
                    return blockDef?.Name ?? string.Empty;
                }

                // Tables have no definition record, so they get a fixed constant name.
                if (blockRef is Table) return FireCADConstants.FIRECAD_TITLE_BLOCK;

                return string.Empty;
            }
            catch
            {
                // Any failure yields an empty name, so the metadata is still saved.
                return string.Empty;
            }
        }
    }
}
