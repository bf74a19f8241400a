using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelveTix.AutocadDrawing.Helpers
{
    /// <summary>
    /// Keeps extension-dictionary JSON consistent when an entity is copied.
    /// </summary>
    public static class XRecordDrawingIds
    {
        public const string KeyPrefix = "at_XRecord";

        /// <summary>
        /// Reports whether a copy carries an id of its own, different from its source's.
        /// </summary>
        public static bool CopyHasOwnId(Guid copyId, Guid sourceId)
        {
            // A copy with an empty id counts as having no id of its own.
            return copyId != Guid.Empty && copyId != sourceId;
        }

        /// <summary>
        /// Rewrites top-level device "Id" values matching <paramref name="oldIds"/> and
        /// returns the new JSON, or null when no top-level Id matched. Only the direct
        /// "Id" property of the record object is rewritten.
        /// </summary>
        public static byte[]? Rewrite(byte[]? json, IReadOnlyCollection<Guid> oldIds, Guid newId)
        {
            // Every result that is not a rewrite returns null, including JSON that cannot be
            // parsed, so a caller can treat null simply as "leave the record unchanged".
            if (json == null || json.Length == 0 || oldIds.Count == 0) return null;
            JsonNode? root;
            try { root = JsonNode.Parse(json); }
            catch (JsonException) { return null; }
            // Only a string "Id" on the root object is considered; nested ids and ids stored as
            // numbers are left as they are.
            if (root is not JsonObject obj || obj["Id"] is not JsonValue idNode) return null;
            if (!idNode.TryGetValue<string>(out var s) || !Guid.TryParse(s, out var value)) return null;
            // Returns null when the id already equals newId, so running this again does not count
            // the record as changed.
            if (value == newId || !oldIds.Contains(value)) return null;
            obj["Id"] = newId.ToString();
            return JsonSerializer.SerializeToUtf8Bytes(obj);
        }

        /// <summary>
        /// Rewrites the top-level device ids in every entity-owned component xrecord
        /// of the drawing and returns the number of xrecords changed.
        /// </summary>
        public static int RewriteAll(Database db, IReadOnlyCollection<Guid> oldIds, Guid newId)
        {
            int changed = 0;
            // The whole drawing is changed in one transaction; if any xrecord throws, nothing is
            // committed.
            using var tr = db.TransactionManager.StartTransaction();
            if (tr.GetObject(db.BlockTableId, OpenMode.ForRead) is BlockTable blockTable)
            {
                foreach (ObjectId btrId in blockTable)
                {
                    if (tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord btr) continue;
                    foreach (ObjectId entityId in btr)
                    {
                        if (tr.GetObject(entityId, OpenMode.ForRead) is not DBObject entity || entity.ExtensionDictionary.IsNull) continue;
                        if (tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead) is not DBDictionary dict) continue;
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            // Only extension dictionary entries with this prefix are read as
                            // component JSON; all other entries are left untouched.
                            if (!entry.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) continue;
                            if (tr.GetObject(entry.Value, OpenMode.ForRead) is not Xrecord xrecord) continue;
                            try
                            {
                                using var buffer = xrecord.Data;
                                if (buffer == null) continue;
                                // The JSON is stored as a run of binary chunks with group code
                                // 310, which are joined in order before parsing.
                                var chunks = buffer.AsArray().Where(tv => tv.TypeCode == (int)DxfCode.BinaryChunk && tv.Value is byte[]).Select(tv => (byte[])tv.Value).ToList();
                                if (chunks.Count == 0) continue;
                                var updated = Rewrite(XRecordHelper.CombineByteArray(chunks), oldIds, newId);
                                if (updated == null) continue;
                                using var rebuilt = new ResultBuffer();
                                // The rewritten bytes are split into chunks of 127 bytes to fit
                                // the size of a single 310 binary chunk.
                                foreach (var part in XRecordHelper.SplitByteArray(updated, XRecordHelper.binary_segment_length))
                                    rebuilt.Add(new TypedValue((int)DxfCode.BinaryChunk, part));
                                // Upgraded only after a change has been found, so records that are
                                // left as they are stay open for read.
                                xrecord.UpgradeOpen();
                                xrecord.Data = rebuilt;
                                changed++;
                            }
                            catch (System.Exception ex)
                            {
                                ErrorLogger.LogException(ex, "XRecord 키 리매핑 실패: " + entry.Key + ")", "XRecordDrawingIds", "RewriteAll", 89);
                                throw;
                            }
                        }
                    }
                }
            }
            tr.Commit();
            return changed;
        }
    }
}
