/*
 * Stores application data in AutoCAD drawings as Xrecords. Each record lives either in an object's
 * extension dictionary or in the XRECORD_DICTIONARY sub-dictionary under APP_DICTIONARY in the
 * named objects dictionary, which GetAppDictionaryId finds or creates. Writers turn typed objects
 * into UTF-8 JSON or take raw bytes, cut them into 127-byte BinaryChunk values and store them
 * under a name. Readers rejoin the values and, for typed reads, choose JSON or a legacy decoder
 * from the leading bytes. Payloads too large for one record are written as numbered chunk records
 * plus a header holding the count, and a separate group keeps an 8-byte hash in an entity's XData.
 * Most public methods work in the caller's transaction, log exceptions through ErrorLogger and
 * return false, null or default instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using AlriMex.Infrastructure.Database;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers.LegacyBinary;
using BelveTix.AutocadDrawing.Models;
using Serilog;

namespace BelveTix.AutocadDrawing.Helpers;

public partial class XRecordHelper
{
    /// <summary>
    /// Length of each BinaryChunk value the writers cut a payload into, so a 300-byte payload
    /// becomes values of 127, 127 and 46 bytes. Readers join the values back in order, so reading
    /// does not depend on this length.
    /// </summary>
    internal const int binary_segment_length = 127;
    internal const int raw_binary_segment_length = 127;
    /// <summary>
    /// Messages already logged by LogDeserializeOnceSafe. The byte value is never read; the
    /// dictionary serves only as a thread-safe set of seen messages.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _loggedDeserializeErrors = new();

    /// <summary>
    /// Hands a payload that DetectPayloadFormat marked as legacy binary to
    /// LegacyXRecordDeserializer. Any exception becomes default(T) plus a warning logged once per
    /// distinct message, so a corrupt old record reads like a missing one.
    /// </summary>
    private static T DeserializeLegacyBinary<T>(byte[] b)
    {
        try
        {
            return LegacyXRecordDeserializer.Deserialize<T>(b);
        }
        catch (Exception ex)
        {
            LogDeserializeOnceSafe($"{typeof(T).Name} deserialize: {ex.Message}");
            return default!;
        }
    }

    private static void LogDeserializeOnceSafe(string detail)
    {
        // Logs each distinct detail once, and stops logging new details once 100 of them have been
        // stored.
        if (_loggedDeserializeErrors.Count >= 100 || !_loggedDeserializeErrors.TryAdd(detail, 0))
            return;
        Log.Warning("XRecord deserialization fallback: {Detail}", detail);
    }

    /// <summary>
    /// Kinds of stored payload that DeserializeBinaryData tells apart by looking only at the first
    /// bytes.
    /// </summary>
    private enum XRecordPayloadFormat
    {
        Unknown,
        Json,
        LegacyBinaryFormatter,
        LegacyUnicodeBytes
    }

    /// <summary>
    /// Classifies a payload by its leading bytes in a fixed order. Null or empty is Unknown, a
    /// single byte is LegacyUnicodeBytes and a 0x00 0x01 start is LegacyBinaryFormatter; otherwise
    /// the first non-whitespace byte decides. The length checks come first so reading b[1] never
    /// runs past a one-byte array.
    /// </summary>
    private static XRecordPayloadFormat DetectPayloadFormat(byte[] b)
    {
        if (b == null || b.Length == 0)
            return XRecordPayloadFormat.Unknown;

        if (b.Length == 1)
            return XRecordPayloadFormat.LegacyUnicodeBytes;

        if (b[0] == 0x00 && b[1] == 0x01)
            return XRecordPayloadFormat.LegacyBinaryFormatter;

        // Skips the ASCII whitespace JSON allows before a value: for CR, LF, space, space, then
        // '{', the scan stops at index 4 and reports Json. A payload of only whitespace leaves i
        // at b.Length and falls through to Unknown.
        int i = 0;
        while (i < b.Length && (b[i] == (byte)' ' || b[i] == (byte)'\t' || b[i] == (byte)'\n' || b[i] == (byte)'\r'))
            i++;

        if (i < b.Length)
        {
            byte c = b[i];
            // Only an object or array start counts as JSON; a top-level JSON string, number or the
            // text null is classed as Unknown.
            if (c == (byte)'{' || c == (byte)'[')
                return XRecordPayloadFormat.Json;
        }

        return XRecordPayloadFormat.Unknown;
    }

    /// <summary>
    /// Serializes the given object instance into a byte array.
    /// </summary>
    /// <param name="Obj">The instance of the object we want to serialize into a byte array.</param>
    internal static byte[] SerializeBinaryData<T>(T Obj)
    {
        var bytesArray = Array.Empty<byte>();

        try
        {
            // Writes the object as UTF-8 JSON, which the Json branch of DeserializeBinaryData
            // reads back. A class instance starts with '{', so DetectPayloadFormat recognizes it.
            // A null Obj gives the bytes of the text null, which reads back as default.
            bytesArray = JsonSerializer.SerializeToUtf8Bytes(Obj);
        }
        catch (SerializationException serEx)
        {
            throw serEx;
        }

        return bytesArray;
    }

    /// <summary>
    /// Reads a payload back by its format: JSON from SerializeBinaryData, or a legacy payload.
    /// An unknown payload gives default(T).
    /// </summary>
    internal static T DeserializeBinaryData<T>(byte[] bytes)
    {
        // The detected format picks the reader. A LegacyUnicodeBytes payload is decoded only when
        // T is string and otherwise falls to default, as do Unknown payloads.
        switch (DetectPayloadFormat(bytes))
        {
            case XRecordPayloadFormat.Json:
                // Exceptions from JsonSerializer, such as malformed JSON or a type mismatch, are
                // not caught here and reach the caller. The GetXRecordSetting methods catch them
                // and return default.
                return JsonSerializer.Deserialize<T>(bytes)!;
            case XRecordPayloadFormat.LegacyBinaryFormatter:
                return DeserializeLegacyBinary<T>(bytes);
            case XRecordPayloadFormat.LegacyUnicodeBytes when typeof(T) == typeof(string):
                return (T)(object)System.Text.Encoding.Unicode.GetString(bytes);
            default:
                return default!;
        }
    }

    /// <summary>
    /// Cuts bytes into consecutive pieces of segmentLength, with the last piece shorter when the
    /// length is not an exact multiple. 300 bytes at 127 give pieces of 127, 127 and 46, 254 bytes
    /// give two pieces of 127, and an empty array gives no pieces. segmentLength must be positive.
    /// </summary>
    internal static byte[][] SplitByteArray(byte[] bytes, int segmentLength)
    {
        // The segment count is the ceiling of length over segmentLength, computed in decimal so
        // the division is not truncated first: 300/127 is about 2.36, rounded up to 3.
        var numOfSegments = (int)Math.Ceiling((decimal)bytes.Length / segmentLength);

        var segment = new byte[numOfSegments][];

        for (var i = 0; i < numOfSegments; i++)
            if (i * segmentLength + segmentLength > bytes.Length)
            {
                // For the last of 3 pieces of a 300-byte array, the piece would end at 2*127+127 =
                // 381, which is 81 past the end, so it gets 127-81 = 46 bytes.
                var remaining = i * segmentLength + segmentLength - bytes.Length;
                var length = segmentLength - remaining;

                var bySegmentArr = new byte[length];
                Buffer.BlockCopy(bytes, i * segmentLength, bySegmentArr, 0, length);
                segment[i] = bySegmentArr;
            }
            else
            {
                var bySegmentArr = new byte[segmentLength];
                Buffer.BlockCopy(bytes, i * segmentLength, bySegmentArr, 0, segmentLength);
                segment[i] = bySegmentArr;
            }

        return segment;
    }

    /// <summary>
    /// Returns the id of the XRECORD_DICTIONARY sub-dictionary under APP_DICTIONARY in the
    /// drawing's named objects dictionary. With createIfNotExist false, a missing level gives
    /// ObjectId.Null and nothing is written; with true, missing levels are created. It runs and
    /// commits its own transaction, so the id it returns can then be opened by the caller's
    /// transaction.
    /// </summary>
    private static ObjectId GetAppDictionaryId(Database db, bool createIfNotExist)
    {
        var appDictionaryId = ObjectId.Null;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var appDictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

            if (!appDictionary.Contains(AcadConstants.APP_DICTIONARY))
            {
                // Returning here leaves the using block without Commit, so the transaction is
                // disposed with no changes made.
                if (!createIfNotExist)
                    return ObjectId.Null;

                var appDict = new DBDictionary();
                // The named objects dictionary was opened for read above, and it must be upgraded
                // before SetAt can add the new entry.
                if (!appDictionary.IsWriteEnabled)
                    appDictionary.UpgradeOpen();
                appDictionary.SetAt(AcadConstants.APP_DICTIONARY, appDict);
                tr.AddNewlyCreatedDBObject(appDict, true);

                // A brand-new app dictionary gets its XRECORD_DICTIONARY child at once, and the
                // child's id is the value returned.
                var xRecordDictionary = new DBDictionary();
                appDictionaryId = appDict.SetAt(AcadConstants.XRECORD_DICTIONARY, xRecordDictionary);
                tr.AddNewlyCreatedDBObject(xRecordDictionary, true);
            }
            else
            {
                var appSubDictionary = (DBDictionary)tr.GetObject(appDictionary.GetAt(AcadConstants.APP_DICTIONARY),
                    OpenMode.ForRead);

                if (!appSubDictionary.Contains(AcadConstants.XRECORD_DICTIONARY))
                {
                    if (!createIfNotExist)
                        return ObjectId.Null;

                    var xDictionary = new DBDictionary();
                    if (!appSubDictionary.IsWriteEnabled)
                        appSubDictionary.UpgradeOpen();
                    appDictionaryId = appSubDictionary.SetAt(AcadConstants.XRECORD_DICTIONARY, xDictionary);
                    tr.AddNewlyCreatedDBObject(xDictionary, true);
                }
                else
                {
                    // Both levels already exist, so the existing id is returned without any write.
                    appDictionaryId = appSubDictionary.GetAt(AcadConstants.XRECORD_DICTIONARY);
                }
            }

            tr.Commit();
        }

        return appDictionaryId;
    }

    /// <summary>
    /// Concatenation helpers: the result holds first, then second, then third, so [1,2] and [3]
    /// give [1,2,3]. A null argument throws.
    /// </summary>
    public static byte[] CombineByteArray(byte[] first, byte[] second)
    {
        var bytes = new byte[first.Length + second.Length];
        Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
        Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
        return bytes;
    }

    public static byte[] CombineByteArray(byte[] first, byte[] second, byte[] third)
    {
        var bytes = new byte[first.Length + second.Length + third.Length];
        Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
        Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
        Buffer.BlockCopy(third, 0, bytes, first.Length + second.Length, third.Length);
        return bytes;
    }

    /// <summary>
    /// Joins any number of arrays in order, sizing the result by the sum of their lengths; passing
    /// no arrays gives an empty result.
    /// </summary>
    public static byte[] CombineByteArray(params byte[][] arrays)
    {
        var result = new byte[arrays.Sum(a => a.Length)];
        var offset = 0;

        foreach (var curArray in arrays)
        {
            Buffer.BlockCopy(curArray, 0, result, offset, curArray.Length);
            offset += curArray.Length;
        }

        return result;
    }

    /// <summary>
    /// List form used by the readers, which collect one byte[] per BinaryChunk value and rejoin
    /// them here into the stored payload.
    /// </summary>
    public static byte[] CombineByteArray(List<byte[]> arrays)
    {
        var result = new byte[arrays.Sum(a => a.Length)];
        var offset = 0;

        foreach (var curArray in arrays)
        {
            Buffer.BlockCopy(curArray, 0, result, offset, curArray.Length);
            offset += curArray.Length;
        }

        return result;
    }

    /// <summary>
    /// Adds a Xrecord to an Drawing Database Object
    /// </summary>
    /// <typeparam name="T">The object to be serialized into the Xrecord</typeparam>
    /// <param name="dbo">DBObject where the serialized object will be stored</param>
    /// <param name="destDb">The database instance of the drawing</param>
    /// <param name="trDestDb">Transaction instance of the destination database</param>
    /// <param name="settings">Object instance to be serialized as the Xrecord data</param>
    /// <param name="name">The name of the Xrecord</param>
    public static bool AddXRecordSetting<T>(DBObject dbo, Database destDb, Transaction trDestDb, T settings, string name)
    {
        try
        {
            var extDictId = dbo.ExtensionDictionary;

            // An object with no extension dictionary gets one first. Creating it needs the object
            // open for write, hence the UpgradeOpen.
            if (extDictId == ObjectId.Null)
            {
                if (!dbo.IsWriteEnabled)
                    dbo.UpgradeOpen();
                dbo.CreateExtensionDictionary();

                extDictId = dbo.ExtensionDictionary;
            }

            // Opened for write because the new Xrecord is added to it by SetAt below.
            var xrecordDictionary = trDestDb.GetObject(extDictId, OpenMode.ForWrite) as DBDictionary;

            // The payload is JSON from SerializeBinaryData, split into 127-byte BinaryChunk values
            // so GetXRecordSetting can rejoin it and detect its format.
            var bytesArr = SerializeBinaryData(settings);
            var segmentedBytesArr = SplitByteArray(bytesArr, binary_segment_length);


            using (var dataBuffer = new ResultBuffer())
            {
                foreach (var bySegment in segmentedBytesArr)
                    dataBuffer.Add(new TypedValue((int)DxfCode.BinaryChunk, bySegment));

                var xrecordObj = new Xrecord();
                xrecordObj.Data = dataBuffer;

                if (xrecordDictionary != null)
                    xrecordDictionary.SetAt(name, xrecordObj);
                // Hands the new Xrecord to the caller's transaction; it becomes part of the
                // drawing only when that transaction commits.
                trDestDb.AddNewlyCreatedDBObject(xrecordObj, true);

                return true;
            }
        }
        catch (Exception exception)
        {
            // Any failure, including an object that cannot be upgraded for write, is logged and
            // reported as false instead of thrown.
            ErrorLogger.LogException(exception, string.Empty, "AddXRecordSetting",
                "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Adds a Xrecord to the ACAD_FIRECAD extension dictionary by object ID
    /// </summary>
    /// <param name="objectId">The ObjectId of the entity to save the hard pointer</param>
    /// <param name="destDb">The database instance of the drawing</param>
    /// <param name="trDestDb">Transaction instance of the destination database</param>
    /// <param name="name">The name of the Xrecord</param>
    public static bool AddXRecordHardPointer(ObjectId objectId, Database destDb, Transaction trDestDb, string name)
    {
        try
        {
            // Creates the app dictionaries when they are missing, so a fresh drawing gets them
            // before this write.
            var customDictId = GetAppDictionaryId(destDb, true);
            // The extra arguments open the dictionary even when it is erased or on a locked layer.
            var customDictObj = (DBDictionary)trDestDb.GetObject(customDictId, OpenMode.ForWrite, true, true);

            using (var dataBuffer = new ResultBuffer())
            {
                // The record holds one hard pointer to objectId and no serialized payload.
                dataBuffer.Add(new TypedValue((int)DxfCode.HardPointerId, objectId));

                var xrecordObj = new Xrecord();
                xrecordObj.Data = dataBuffer;

                customDictObj.SetAt(name, xrecordObj);
                trDestDb.AddNewlyCreatedDBObject(xrecordObj, true);

                return true;
            }
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, string.Empty, "AddXRecordHardPointer",
                "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Adds a Xrecord Setting to the ACAD_FIRECAD extension dictionary 
    /// You can retrieve the Xrecord with XrecordHelper.GetXRecordSetting
    /// </summary> 
    /// <typeparam name="T">Object type to save as an Xrecord</typeparam> 
    /// <param name="destDb">Database instance of the drawing</param>
    /// <param name="trDestDb">Transaction instance of the destination database</param>
    /// <param name="settings">Object to save as the Xrecord</param>
    /// <param name="name">Name of the Xrecord</param>
    public static bool AddXRecordSetting<T>(Database destDb, Transaction trDestDb, T settings, string name)
    {
        try
        {
            var customDictId = GetAppDictionaryId(destDb, true);
            var customDictObj = (DBDictionary)trDestDb.GetObject(customDictId, OpenMode.ForWrite, true, true);

            var bytesArr = SerializeBinaryData(settings);
            var segmentedBytesArr = SplitByteArray(bytesArr, binary_segment_length);

            using (var dataBuffer = new ResultBuffer())
            {
                foreach (var bySegment in segmentedBytesArr)
                    dataBuffer.Add(new TypedValue((int)DxfCode.BinaryChunk, bySegment));

                var xrecordObj = new Xrecord();
                xrecordObj.Data = dataBuffer;

                // An existing record under the same name is erased before SetAt, so afterwards the
                // key refers only to the new record and the old object does not stay in the
                // drawing.
                if (customDictObj.Contains(name))
                {
                    var existingId = customDictObj.GetAt(name);
                    var existing = trDestDb.GetObject(existingId, OpenMode.ForWrite);
                    existing.Erase();
                }

                customDictObj.SetAt(name, xrecordObj);
                trDestDb.AddNewlyCreatedDBObject(xrecordObj, true);

                return true;
            }
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, string.Empty, "AddXRecordSetting",
                "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Fetches an Xrecord from the ACAD_FIRECAD dictionary from the drawing database file
    /// </summary>
    /// <typeparam name="T">The type where the Xrecord data is to be deserialized</typeparam>
    /// <param name="srcDb">The drawing database where the Xrecord is to be queried from</param>
    /// <param name="trSrcDb">Transaction instance of the drawing database transactions object</param>
    /// <param name="name">Name of the Xrecord to get the data as the type T</param>
    public static T GetXRecordSetting<T>(Database srcDb, Transaction trSrcDb, string name)
    {
        try
        {
            // Passes false so a read never creates dictionaries; a drawing without them reads as
            // default.
            var appDictId = GetAppDictionaryId(srcDb, false);
            if (appDictId.IsNull)
                return default!;

            var xrecordDictionary = (DBDictionary)trSrcDb.GetObject(appDictId, OpenMode.ForRead);
            // A name that is not in the dictionary gives default(T) without logging.
            if (xrecordDictionary != null && !xrecordDictionary.Contains(name))
                return default!;

            var xrecordDictId = xrecordDictionary.GetAt(name);

           var res = trSrcDb.GetObject(xrecordDictId, OpenMode.ForRead);

            Xrecord? xRecordObj = null;
            if (res is Xrecord)
                xRecordObj = res as Xrecord;

            // If the entry is not an Xrecord, xRecordObj stays null and this dereference throws
            // into the catch block, which logs it and returns default.
            var dataBuffer = xRecordObj!.Data;
            using (dataBuffer)
            {
                var segmentedBytes = new List<byte[]>();
                // Each value is cast to byte[]. A record holding any other kind of value, such as
                // the hard pointer written by AddXRecordHardPointer, therefore throws here and
                // reads as default.
                foreach (var tvSegment in dataBuffer!.AsArray())
                {
                    var segmentData = (byte[])tvSegment.Value;
                    segmentedBytes.Add(segmentData);
                }

                var parsedBytes = CombineByteArray(segmentedBytes);
                // The joined bytes go through format detection, so both JSON records and legacy
                // records read back through this one call.
                return DeserializeBinaryData<T>(parsedBytes);
            }
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, string.Empty, "GetXRecordSetting",
                "XRecordHelper.cs");
            return default;
        }
    }

    /// <summary>
    /// Checks if the drawing entity's extension dictionary contains a Xrecord for the desired key
    /// </summary>
    /// <param name="dbo">Entity to test for the presence of an Xrecord</param>
    /// <param name="srcDb">The drawing database where the Xrecord's existence is to be checked</param>
    /// <param name="trSrcDb">Transaction instance of the drawing database transactions object</param>
    /// <param name="name">Name of the Xrecord to check against on the drawing entity extension dictionary</param>
    public static bool HasXRecordSetting(DBObject dbo, Database srcDb, Transaction trSrcDb, string name)
    {
        try
        {
            // Returns true only when the object has an extension dictionary, the name is in it and
            // the entry opens as an Xrecord. The payload itself is not read or checked.
            var extDictId = dbo.ExtensionDictionary;

            if (extDictId == ObjectId.Null)
                return false;

            var xrecordDictionary = trSrcDb.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;

            if (xrecordDictionary != null && !xrecordDictionary.Contains(name))
                return false;

            var xrecordDictId = xrecordDictionary.GetAt(name);

            if (xrecordDictId == ObjectId.Null)
                return false;

            var res = trSrcDb.GetObject(xrecordDictId, OpenMode.ForRead);

            Xrecord? xRecordObj = null;
            if (res is Xrecord)
                xRecordObj = res as Xrecord;

            if (xRecordObj == null)
                return false;

            return true;
        }
        catch (Exception exception)
        {
            ErrorLogger.LogException(exception, string.Empty, "HasXRecordSetting",
                "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Fetches an Xrecord from the an entity's extension dictionary
    /// </summary>
    /// <typeparam name="T">The type where the Xrecord data is to be deserialized</typeparam>
    /// <param name="dbo">An entity from the drawing database to fetch the Xrecord </param>
    /// <param name="srcDb">The drawing database where the Xrecord is to be queried from</param>
    /// <param name="trSrcDb">Transaction instance of the drawing database transactions object</param>
    /// <param name="name">Name of the Xrecord to get the data as the type T</param>
    public static T GetXRecordSetting<T>(DBObject dbo, Database srcDb, Transaction trSrcDb, string name)
    {
        try
        {
            // Same read path as the database overload, but on the object's extension dictionary,
            // which is where the DBObject overload of AddXRecordSetting writes.
            var extDictId = dbo.ExtensionDictionary;

            if (extDictId == ObjectId.Null)
                return default!;

            var xrecordDictionary = trSrcDb.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;

            if (xrecordDictionary != null && !xrecordDictionary.Contains(name))
                return default!;

            if (xrecordDictionary != null)
            {
                var xrecordDictId = xrecordDictionary.GetAt(name);

                if (xrecordDictId == ObjectId.Null)
                    return default!;

                var res = trSrcDb.GetObject(xrecordDictId, OpenMode.ForRead);

                Xrecord? xRecordObj = null;
                if (res is Xrecord)
                    xRecordObj = res as Xrecord;

                // An entry under this name that is some other object type reads as default rather
                // than throwing.
                if (xRecordObj == null)
                    return default!;

                var dataBuffer = xRecordObj.Data;
                using (dataBuffer)
                {
                    var segmentedBytes = new List<byte[]>();
                    foreach (var tvSegment in dataBuffer!.AsArray())
                    {
                        var segmentData = (byte[])tvSegment.Value;
                        segmentedBytes.Add(segmentData);
                    }

                    var parsedBytes = CombineByteArray(segmentedBytes);
                    return DeserializeBinaryData<T>(parsedBytes);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "GetXRecordSetting", "XRecordHelper.cs");
        }

        // Reached only after a logged exception; every other path returns inside the try.
        return default!;
    }

    // ── GeometryHash XData helpers ──────────────────────────────────────────

    public static bool TryReadXDataHash(Entity entity, string appName, out ulong hash)
    {
        // hash is zeroed first so callers see 0 whenever the method returns false.
        hash = 0;
        if (entity == null || string.IsNullOrEmpty(appName))
            return false;
        try
        {
            using var xdata = entity.GetXDataForApplication(appName);
            if (xdata == null)
                return false;
            // Takes the first binary chunk of at least 8 bytes and reads its first 8 bytes in the
            // machine's byte order, matching what WriteXDataHash stores with
            // BitConverter.GetBytes. Shorter chunks are skipped.
            foreach (var tv in xdata)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataBinaryChunk &&
                    tv.Value is byte[] bytes && bytes.Length >= sizeof(ulong))
                {
                    hash = BitConverter.ToUInt64(bytes, 0);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "TryReadXDataHash", "XRecordHelper.cs");
        }
        return false;
    }

    public static bool WriteXDataHash(Entity entity, Database db, Transaction tr, string appName, ulong hash)
    {
        if (entity == null || db == null || tr == null || string.IsNullOrEmpty(appName))
            return false;
        try
        {
            // The application name must be registered in the RegApp table before XData can use it,
            // so registration comes before the assignment below.
            EnsureAppRegistered(db, tr, appName);
            var hashBytes = BitConverter.GetBytes(hash);
            // The buffer starts with the app name and holds one 8-byte chunk; assigning it to
            // XData sets this application's data on the entity. The entity must already be open
            // for write, or the assignment throws and the method returns false.
            using var buffer = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName),
                new TypedValue((int)DxfCode.ExtendedDataBinaryChunk, hashBytes));
            entity.XData = buffer;
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "WriteXDataHash", "XRecordHelper.cs");
        }
        return false;
    }

    public static bool RemoveXData(Entity entity, Database db, Transaction tr, string appName)
    {
        if (entity == null || db == null || tr == null || string.IsNullOrEmpty(appName))
            return false;
        try
        {
            var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // An app name that was never registered cannot have XData on the entity, so there is
            // nothing to remove and the call counts as success.
            if (!regAppTable.Has(appName))
                return true;
            // A buffer holding only the app name and no values clears that application's XData
            // from the entity.
            using var buffer = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            entity.XData = buffer;
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "RemoveXData", "XRecordHelper.cs");
        }
        return false;
    }

    private static void EnsureAppRegistered(Database db, Transaction tr, string appName)
    {
        // Opens the table for read and upgrades it only when the name is missing, so repeated
        // calls for a registered name write nothing.
        var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (regAppTable.Has(appName))
            return;
        regAppTable.UpgradeOpen();
        var record = new RegAppTableRecord { Name = appName };
        regAppTable.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Removes Xrecord from the extension dictionary
    /// </summary>
    /// <param name="dbo">An entity from the drawing database to delete the Xrecord from</param>
    /// <param name="srcDb">The drawing database to remove the Xrecord from IF EXISTS other wise it returns null.</param>
    /// <param name="trSrcDb">Transaction instance of the drawing database transactions object </param>
    /// <param name="name">The Xrecord with the name to delete</param>
    public static void RemoveXRecordSetting(DBObject dbo, Database srcDb, Transaction trSrcDb, string name)
    {
        try
        {
            // Does nothing when the object has no extension dictionary or the name is absent from
            // it.
            var extDictId = dbo.ExtensionDictionary;

            if (extDictId != ObjectId.Null)
            {
                var xrecordDictionary = trSrcDb.GetObject(extDictId, OpenMode.ForWrite) as DBDictionary;

                if (xrecordDictionary != null)
                {
                    if (!xrecordDictionary.Contains(name))
                        return;

                    var xrecordDictId = xrecordDictionary.GetAt(name);

                    // The entry is removed from the dictionary by its id; the Xrecord object
                    // itself is not opened or erased here.
                    if (xrecordDictId != ObjectId.Null)
                        xrecordDictionary.Remove(xrecordDictId);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "RemoveXrecordSetting", "XRecordHelper.cs");
        }
    }

    public static void SerializeProjectData()
    {
        try
        {
            using var projectDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            // Applies the long timeout to this context before the table loads below run.
            jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(projectDb, jalnenex.Data.TimeoutType.Long);
            // Load all tables into the change tracker
            projectDb.AssemblyConfigurations.ToList();
            projectDb.AssemblyPartsTables.ToList();
            projectDb.Cables.ToList();
            projectDb.Categories.ToList();
            projectDb.CircuitClasses.ToList();
            projectDb.CircuitDevices.ToList();
            projectDb.CircuitLimits.ToList();
            projectDb.CircuitLimitTemplates.ToList();
            projectDb.Circuits.ToList();
            projectDb.CircuitTemplateDevices.ToList();
            projectDb.CircuitTemplateGroups.ToList();
            projectDb.CircuitTemplates.ToList();
            projectDb.CustomPropertiesTables.ToList();
            projectDb.DefaultBlockDefinitions.ToList();
            projectDb.DeviceDetails.ToList();
            projectDb.DeviceTables.ToList();
            projectDb.DeviceTypes.ToList();
            projectDb.DeviceTypeTemplateDevices.ToList();
            projectDb.DeviceTypeTemplateGroups.ToList();
            projectDb.DeviceTypeTemplates.ToList();
            projectDb.Drawings.ToList();
            projectDb.EntitiesTables.ToList();
            projectDb.EntityPropertiesTables.ToList();
            projectDb.EntityValidationTables.ToList();
            projectDb.LabelTables.ToList();
            projectDb.LimitTypes.ToList();
            projectDb.LockedAddresses.ToList();
            projectDb.MainCircuitTypes.ToList();
            projectDb.Manufacturers.ToList();
            projectDb.NodeMaps.ToList();
            projectDb.Options.ToList();
            projectDb.PreviousSegmentsTables.ToList();
            projectDb.ProductLines.ToList();
            projectDb.ProjectInfos.ToList();
            projectDb.SegmentTables.ToList();
            projectDb.TemplateDevices.ToList();
            projectDb.TemplateFiles.ToList();
            projectDb.Templates.ToList();
            projectDb.VersionTables.ToList();
            projectDb.VoltageTypes.ToList();

            var oDb = Application.DocumentManager.MdiActiveDocument.Database;

            using (var tr =
                   oDb.TransactionManager.StartTransaction())
            {
                try
                {
                    tr.Commit();
                }
                catch (Exception)
                {
                    tr.Abort();
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "SerializeProjectData", "XRecordHelper.cs");
        }
    }

    /// <summary>
    /// Serializes RiserDeviceXData and saves it as an Xrecord on the given DBObject.
    /// </summary>
    /// <param name="riserElement">The entity to save the riser device data to</param>
    /// <param name="db">Database instance</param>
    /// <param name="tr">Transaction instance</param>
    /// <param name="data">RiserDeviceXData to serialize</param>
    /// <returns>True if successful</returns>
    public static bool SetRiserDeviceData(DBObject riserElement, Database db, Transaction tr, RiserDeviceXData data)
    {
        // Riser wrappers: set, get and has all use the RISER_DEVICE_DATA key in the element's
        // extension dictionary, so all three see the same record.
        bool result = AddXRecordSetting(riserElement, db, tr, data, AcadConstants.RISER_DEVICE_DATA);

        return result;
    }

    /// <summary>
    /// Retrieves the RiserDeviceXData stored on the given DBObject extension dictionary.
    /// </summary>
    /// <param name="riserElement">The entity to read the riser device data from</param>
    /// <param name="db">Database instance</param>
    /// <param name="tr">Transaction instance</param>
    /// <returns>RiserDeviceXData if found, null otherwise</returns>
    public static RiserDeviceXData GetRiserDeviceData(DBObject riserElement, Database db, Transaction tr)
    {
        // Gives default(RiserDeviceXData) when the element has no such record or the record cannot
        // be read.
        var result =
            GetXRecordSetting<RiserDeviceXData>(riserElement, db, tr, AcadConstants.RISER_DEVICE_DATA);

        return result;
    }

    /// <summary>
    /// Checks whether the given DBObject has RiserDeviceXData stored in its extension dictionary.
    /// </summary>
    /// <param name="dbo">The entity to check</param>
    /// <param name="db">Database instance</param>
    /// <param name="tr">Transaction instance</param>
    /// <returns>True if RiserDeviceXData exists</returns>
    public static bool HasRiserDeviceData(DBObject dbo, Database db, Transaction tr)
    {
        bool result = HasXRecordSetting(dbo, db, tr, AcadConstants.RISER_DEVICE_DATA);

        return result;
    }

    /// <summary>
    /// Writes raw bytes as an Xrecord in the ACAD_FIRECAD extension dictionary.
    /// </summary>
    public static bool AddXRecordRawBytes(Database destDb, Transaction trDestDb, byte[] data, string name)
    {
        try
        {
            // Stores data exactly as given, without JSON. GetXRecordRawBytes and the fallback in
            // ReadSegmentedData read it back with no format check.
            var customDictId = GetAppDictionaryId(destDb, true);
            var customDictObj = (DBDictionary)trDestDb.GetObject(customDictId, OpenMode.ForWrite, true, true);

            var segmentedBytesArr = SplitByteArray(data, binary_segment_length);

            using (var dataBuffer = new ResultBuffer())
            {
                foreach (var bySegment in segmentedBytesArr)
                    dataBuffer.Add(new TypedValue((int)DxfCode.BinaryChunk, bySegment));

                var xrecordObj = new Xrecord();
                xrecordObj.Data = dataBuffer;

                // Replaces any record already stored under name, in the same way the database
                // overload of AddXRecordSetting does.
                if (customDictObj.Contains(name))
                {
                    var existingId = customDictObj.GetAt(name);
                    var existing = trDestDb.GetObject(existingId, OpenMode.ForWrite);
                    existing.Erase();
                }

                customDictObj.SetAt(name, xrecordObj);
                trDestDb.AddNewlyCreatedDBObject(xrecordObj, true);
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "AddXRecordRawBytes", "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Reads raw bytes from an Xrecord in the ACAD_FIRECAD extension dictionary.
    /// Returns the concatenated byte chunks as a single byte[].
    /// </summary>
    public static byte[] GetXRecordRawBytes(Database srcDb, Transaction trSrcDb, string name)
    {
        try
        {
            // Never creates dictionaries. A missing level, a non-Xrecord entry or a record with no
            // data gives null rather than an empty array.
            var appDictId = GetAppDictionaryId(srcDb, false);
            if (appDictId.IsNull)
                return null;

            var xrecordDictionary = (DBDictionary)trSrcDb.GetObject(appDictId, OpenMode.ForRead);
            if (xrecordDictionary == null || !xrecordDictionary.Contains(name))
                return null;

            var xrecordDictId = xrecordDictionary.GetAt(name);
            var res = trSrcDb.GetObject(xrecordDictId, OpenMode.ForRead);

            if (res is not Xrecord xRecordObj)
                return null;

            var dataBuffer = xRecordObj.Data;
            if (dataBuffer == null)
                return null;

            using (dataBuffer)
            {
                var segmentedBytes = new List<byte[]>();
                foreach (var tvSegment in dataBuffer.AsArray())
                {
                    var segmentData = (byte[])tvSegment.Value;
                    segmentedBytes.Add(segmentData);
                }

                // An Xrecord written from an empty array has no values, so this returns an empty
                // array, not null.
                return CombineByteArray(segmentedBytes);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "GetXRecordRawBytes", "XRecordHelper.cs");
            return null;
        }
    }

    /// <summary>
    /// Checks if an Xrecord exists in the app dictionary without deserializing.
    /// </summary>
    public static bool XRecordKeyExists(Database db, Transaction tr, string name)
    {
        try
        {
            // Only tests that the key is present; the entry may be any object type.
            var appDictId = GetAppDictionaryId(db, false);
            if (appDictId.IsNull)
                return false;

            var dict = (DBDictionary)tr.GetObject(appDictId, OpenMode.ForRead);
            return dict != null && dict.Contains(name);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "XRecordKeyExists", "XRecordHelper.cs");
            return false;
        }
    }

    /// <summary>
    /// Gets the app dictionary (ACAD_FIRECAD/XRECORD_ROOT) for batch use.
    /// </summary>
    public static DBDictionary GetAppDictionary(Database db, Transaction tr)
    {
        try
        {
            // Creates the dictionaries if missing and opens the result for write through the
            // caller's transaction. It can then be passed to WriteXRecordToDict or
            // WriteSegmentedData many times within that transaction.
            var appDictId = GetAppDictionaryId(db, true);
            if (appDictId.IsNull)
                return null;

            var dict = (DBDictionary)tr.GetObject(appDictId, OpenMode.ForWrite, true, true);
            return dict;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "GetAppDictionary", "XRecordHelper.cs");
            return null;
        }
    }

    /// <summary>
    /// Writes raw bytes as an Xrecord into the given app dictionary (for batch use).
    /// </summary>
    public static bool WriteXRecordToDict(DBDictionary dict, Transaction tr, byte[] data, string name)
    {
        try
        {
            // Batch form of AddXRecordRawBytes: the caller supplies a dictionary already open for
            // write, so no dictionary lookup happens per record.
            var segmentedBytesArr = SplitByteArray(data, binary_segment_length);

            using (var dataBuffer = new ResultBuffer())
            {
                foreach (var bySegment in segmentedBytesArr)
                    dataBuffer.Add(new TypedValue((int)DxfCode.BinaryChunk, bySegment));

                var xrecordObj = new Xrecord();
                xrecordObj.Data = dataBuffer;

                // The old record is erased before SetAt so the key points only to the new Xrecord.
                if (dict.Contains(name))
                {
                    var existingId = dict.GetAt(name);
                    var existing = tr.GetObject(existingId, OpenMode.ForWrite);
                    existing.Erase();
                }

                dict.SetAt(name, xrecordObj);
                tr.AddNewlyCreatedDBObject(xrecordObj, true);
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "WriteXRecordToDict", "XRecordHelper.cs");
            return false;
        }
    }

    // ── Segmented Data (>128 KB payload) ──────────────────────────────────────
    // Payloads are split into numbered chunks of 128 KB, with a header record
    // holding the chunk count.

    private const int SEGMENTED_CHUNK_SIZE = 131_072;

    /// <summary>
    /// Writes the keys name__SEG0 through name__SEG(n-1), then name__HDR. The header is written
    /// after all chunks, so a false return partway can leave some new chunks written in the
    /// caller's transaction.
    /// </summary>
    public static bool WriteSegmentedData(DBDictionary dict, Transaction tr, byte[] data, string name)
    {
        try
        {
            // Ceiling division with a floor of one: 300000 bytes give (300000+131071)/131072 = 3
            // chunks of 131072, 131072 and 37856 bytes. An empty array still gives one empty
            // chunk, so the header always has SEG0 to point to.
            int chunkCount = Math.Max(1, (data.Length + SEGMENTED_CHUNK_SIZE - 1) / SEGMENTED_CHUNK_SIZE);

            // Write chunks in order SEG0, SEG1, SEG2...
            for (int i = 0; i < chunkCount; i++)
            {
                int offset = i * SEGMENTED_CHUNK_SIZE;
                // Each chunk is cut again into 127-byte values by WriteXRecordToDict, so a full
                // chunk becomes 1033 values.
                int len = Math.Min(SEGMENTED_CHUNK_SIZE, data.Length - offset);
                var chunk = new byte[len];
                Buffer.BlockCopy(data, offset, chunk, 0, len);
                string chunkKey = $"{name}__SEG{i}";
                if (!WriteXRecordToDict(dict, tr, chunk, chunkKey))
                    return false;
            }

            // Read the chunk count of a previous write
            string headerKey = name + "__HDR";
            // The old header is still in place here because the new one is written only after this
            // read. A missing, unreadable or short header leaves prevCount at 0, so no stale
            // chunks are removed.
            int prevCount = 0;
            if (dict.Contains(headerKey))
            {
                try
                {
                    var prevId = dict.GetAt(headerKey);
                    var prevObj = tr.GetObject(prevId, OpenMode.ForRead);
                    if (prevObj is Xrecord prevXr)
                    {
                        using var buf = prevXr.Data;
                        if (buf != null)
                        {
                            var items = buf.AsArray();
                            if (items.Length > 0 && items[0].Value is byte[] b && b.Length >= 4)
                                prevCount = BitConverter.ToInt32(b, 0);
                        }
                    }
                }
                catch { }
            }

            // Delete stale chunks from previous write with higher count
            for (int i = chunkCount; i < prevCount; i++)
            {
                // If a previous write had 5 chunks and this one has 3, SEG3 and SEG4 are erased,
                // which keeps the chunk keys in step with the new header.
                string staleKey = $"{name}__SEG{i}";
                if (dict.Contains(staleKey))
                {
                    var staleId = dict.GetAt(staleKey);
                    var staleObj = tr.GetObject(staleId, OpenMode.ForWrite);
                    staleObj.Erase();
                }
            }

            // Record total chunk count as 4-byte little-endian int
            if (!WriteXRecordToDict(dict, tr, BitConverter.GetBytes(chunkCount), headerKey))
            {
                // A failed header write is logged here as well, in addition to the exception
                // WriteXRecordToDict has already logged.
                ErrorLogger.LogException(new InvalidOperationException("Failed to write header"), string.Empty, "WriteSegmentedData", "XRecordHelper.cs");
                return false;
            }

            // Delete any stale old non-segmented xrecord
            if (dict.Contains(name))
            {
                // A plain record under name from a non-segmented write is erased, so only the
                // segmented form remains.
                var staleId = dict.GetAt(name);
                var staleObj = tr.GetObject(staleId, OpenMode.ForWrite);
                staleObj.Erase();
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "WriteSegmentedData", "XRecordHelper.cs");
            return false;
        }
    }

    public static byte[] ReadSegmentedData(Database srcDb, Transaction tr, string name)
    {
        try
        {
            // Reads without creating dictionaries; when a header is present, it decides the
            // layout.
            var appDictId = GetAppDictionaryId(srcDb, false);
            if (appDictId.IsNull)
                return null;

            var dict = (DBDictionary)tr.GetObject(appDictId, OpenMode.ForRead);
            if (dict == null)
                return null;

            // Check header for chunk count
            string headerKey = name + "__HDR";
            if (dict.Contains(headerKey))
            {
                var headerId = dict.GetAt(headerKey);
                var headerObj = tr.GetObject(headerId, OpenMode.ForRead);
                var headerXr = headerObj as Xrecord;
                if (headerXr == null)
                    return null;
                using var buf = headerXr.Data;
                if (buf == null)
                    return null;
                var items = buf.AsArray();
                if (items.Length == 0 || items[0].Value is not byte[] b || b.Length < 4)
                    return null;
                // The count is read in the machine's byte order, as BitConverter.GetBytes wrote
                // it; a zero or negative count gives null.
                int chunkCount = BitConverter.ToInt32(b, 0);
                if (chunkCount <= 0)
                    return null;

                var segments = new List<byte[]>(chunkCount);
                int totalLen = 0;
                for (int i = 0; i < chunkCount; i++)
                {
                    string chunkKey = $"{name}__SEG{i}";
                    // Every chunk from SEG0 to SEG(count-1) must exist as an Xrecord with data. A
                    // single gap makes the whole read null rather than a partial payload.
                    if (!dict.Contains(chunkKey))
                        return null;
                    var chunkId = dict.GetAt(chunkKey);
                    var chunkObj = tr.GetObject(chunkId, OpenMode.ForRead);
                    var chunkXr = chunkObj as Xrecord;
                    if (chunkXr == null)
                        return null;
                    using var chunkBuf = chunkXr.Data;
                    if (chunkBuf == null)
                        return null;
                    var chunkItems = new List<byte[]>();
                    foreach (var tv in chunkBuf.AsArray())
                        chunkItems.Add((byte[])tv.Value);
                    // Rejoins this chunk's 127-byte values before the chunk is added to the whole.
                    var chunkData = CombineByteArray(chunkItems);
                    segments.Add(chunkData);
                    totalLen += chunkData.Length;
                }

                // Chunks are copied in key order into one array sized by their summed length.
                var result = new byte[totalLen];
                int offset = 0;
                foreach (var seg in segments)
                {
                    Buffer.BlockCopy(seg, 0, result, offset, seg.Length);
                    offset += seg.Length;
                }
                return result;
            }

            // Fall back to normal single Xrecord
            if (dict.Contains(name))
                return GetXRecordRawBytes(srcDb, tr, name);

            // Reached when there is neither a header nor a plain record named name. With a plain
            // record, the line above has already returned its raw bytes through
            // GetXRecordRawBytes.
            return null;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "ReadSegmentedData", "XRecordHelper.cs");
            return null;
        }
    }

    /// <summary>
    /// Returns a list of all Xrecord keys and their estimated total byte sizes (across all chunks).
    /// </summary>
    public static List<(string Key, long EstimatedBytes)> GetAllXRecordEntries(Database db, Transaction tr)
    {
        // Returns an empty list, not null, when the dictionaries are missing or the lookup fails.
        var result = new List<(string Key, long EstimatedBytes)>();
        try
        {
            var appDictId = GetAppDictionaryId(db, false);
            if (appDictId.IsNull)
                return result;

            var dict = (DBDictionary)tr.GetObject(appDictId, OpenMode.ForRead);
            if (dict == null)
                return result;

            // Every key is listed separately, so a segmented payload appears as its __HDR and
            // __SEGn keys rather than as one combined entry.
            foreach (DBDictionaryEntry entry in dict)
            {
                long totalBytes = 0;
                try
                {
                    var obj = tr.GetObject(entry.Value, OpenMode.ForRead);
                    var xr = obj as Xrecord;
                    if (xr != null)
                    {
                        using var buf = xr.Data;
                        if (buf != null)
                            foreach (var tv in buf.AsArray())
                            {
                                var chunk = tv.Value as byte[];
                                // Sums byte[] values only; other value kinds add nothing. An entry
                                // that is not an Xrecord, or that fails to read, is still listed
                                // with size 0.
                                if (chunk != null) totalBytes += chunk.Length;
                            }
                    }
                }
                catch { }
                result.Add((entry.Key, totalBytes));
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "GetAllXRecordEntries", "XRecordHelper.cs");
        }
        return result;
    }

    public static List<RiserDeviceXData> FindRiserDeviceElements(Database db, Transaction tr)
    {
        var result = new List<RiserDeviceXData>();

        try
        {
            // Scans only the top level of model space; other layouts and entities nested inside
            // block definitions are not visited.
            var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            var blockTableRecord =
                tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

            foreach (ObjectId objId in blockTableRecord)
            {
                var dbObj = tr.GetObject(objId, OpenMode.ForRead);
                // Only block references are checked. Each one's riser record is read through
                // GetRiserDeviceData, and references without a record are skipped.
                if (dbObj is BlockReference blockRef)
                {
                    var data = GetRiserDeviceData(blockRef, db, tr);
                    if (data != null)
                        result.Add(data);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure mid-scan is logged, and the list returns with the elements found before
            // it.
            ErrorLogger.LogException(ex, string.Empty, "FindRiserDeviceElements",
                "XRecordHelper.cs");
        }

        return result;
    }
}
