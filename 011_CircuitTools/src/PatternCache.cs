using System.Collections.Concurrent;

internal sealed class PatternCache
{
    public PatternCache()
    {
    }

    /// <summary>
    /// Compiled once and shared by all instances, so building it is a one-time cost.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _pattern = new System.Text.RegularExpressions.Regex(StringLookup.LookupString(735473875), System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Static and concurrent, so every instance and thread shares one text-per-item cache.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string> _textById = new System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string>();

    /// <summary>
    /// The name of the block definition a reference shows; a dynamic block's anonymous copy answers
    /// with the name of the dynamic block it was made from.
    /// </summary>
    internal static string GetBlockName(ref Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var definitionId = blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord;
        var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(definitionId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        return definition.Name;
    }

    /// <summary>
    /// The block definition a device is drawn with, in db: the library block of the device (its
    /// riser block when riserBlock is set, or the block named blockName), read into db from the
    /// library's drawing bytes when db lacks it or redefine is set. The definition carries the
    /// device's id (see ReadDeviceData); createLayer also adds the device's default layer. Null when
    /// the device has no block. extents are the library block's stored extents.
    /// </summary>
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId LoadBlockData(ref Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref jalnenex.workingdb.DeviceTable device, out Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool riserBlock, string blockName, bool redefine, bool createLayer, Autodesk.AutoCAD.DatabaseServices.Database sourceDb, jalnenex.Dialogs.JalnenexProgressDialog progress)
    {
        extents = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
        if (device == null)
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        jalnenex.workingdb.DefaultBlockDefinition library = riserBlock ? device.DefaultBlockDefinition_RiserBlockId : device.DefaultBlockDefinition_BlockId;
        string name = blockName ?? library?.BlockName;
        if (string.IsNullOrEmpty(name))
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        if (library?.MinX != null && library.MinY != null && library.MaxX != null && library.MaxY != null)
            extents = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Autodesk.AutoCAD.Geometry.Point3d((double)library.MinX, (double)library.MinY, 0), new Autodesk.AutoCAD.Geometry.Point3d((double)library.MaxX, (double)library.MaxY, 0));

        var blocks = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if ((!blocks.Has(name) || redefine) && library?.BlockDefinition != null && library.BlockDefinition.Length > 0)
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName() + ".dwg");
            try
            {
                using (var input = new System.IO.MemoryStream(library.BlockDefinition))
                using (var output = System.IO.File.Create(file))
                {
                    if (library.IsCompressed == true)
                        new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress).CopyTo(output);
                    else
                        input.CopyTo(output);
                }
                using (var library_db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                {
                    library_db.ReadDwgFile(file, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, null);
                    db.Insert(name, library_db, true);
                }
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
        if (!blocks.Has(name))
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = blocks[name];

        var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(blockId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
        WriteDeviceData(definition, transaction, device.DeviceId);

        if (createLayer && !string.IsNullOrWhiteSpace(device.DefaultLayer))
        {
            var layers = (Autodesk.AutoCAD.DatabaseServices.LayerTable)transaction.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string layer = CircuitTools.Initialization.Commands.NormalizeSymbolName(device.DefaultLayer);
            if (!string.IsNullOrEmpty(layer) && !layers.Has(layer))
            {
                layers.UpgradeOpen();
                var record = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = layer };
                layers.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
        }
        return blockId;
    }

    /// <summary>The device block for an export: the same definition LoadBlockData gives.</summary>
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId CreateExportDeviceBlockAndLayer(ref Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref jalnenex.workingdb.DeviceTable device, out Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool riserBlock, string blockName, bool redefine, bool createLayer, Autodesk.AutoCAD.DatabaseServices.Database sourceDb, jalnenex.Dialogs.JalnenexProgressDialog progress)
        => LoadBlockData(ref db, transaction, ref device, out extents, riserBlock, blockName, redefine, createLayer, sourceDb, progress);

    /// <summary>
    /// The device data a block reference (or definition) carries: the text of the first value of
    /// the device data record (CORE_DATA) in its extension dictionary, or null without one.
    /// </summary>
    internal static string ReadDeviceData(ref Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        => ReadDeviceData(blockReference, transaction);

    /// <summary>The device data of a block reference that is one of the project's device blocks; see ReadDeviceData.</summary>
    internal static string CheckIfBlockIsFireCADBlock(ref Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        => ReadDeviceData(ref blockReference, transaction);

    /// <summary>The device id held by device data text.</summary>
    internal static bool TryGetDeviceId(string deviceData, out System.Guid deviceId) => System.Guid.TryParse(deviceData, out deviceId);

    /// <summary>The id held by device data text; see TryGetDeviceId.</summary>
    internal static bool TryGetGuid(string deviceData, out System.Guid id) => TryGetDeviceId(deviceData, out id);

    internal static string ReadDeviceData(Autodesk.AutoCAD.DatabaseServices.DBObject owner, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        if (owner == null || owner.ExtensionDictionary.IsNull || owner.ExtensionDictionary.IsErased)
            return null;
        var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(owner.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains(CircuitTools.Consts.Xrecords.CoreDataDictionaryKeyName))
            return null;
        var record = (Autodesk.AutoCAD.DatabaseServices.Xrecord)transaction.GetObject(dictionary.GetAt(CircuitTools.Consts.Xrecords.CoreDataDictionaryKeyName), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        return record.Data?.AsArray().FirstOrDefault().Value?.ToString();
    }

    /// <summary>Writes the device id as the device data record (CORE_DATA) of a block reference or definition.</summary>
    internal static void WriteDeviceData(Autodesk.AutoCAD.DatabaseServices.DBObject owner, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, System.Guid deviceId)
    {
        owner.CreateExtensionDictionary();
        var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(owner.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
        var record = new Autodesk.AutoCAD.DatabaseServices.Xrecord { Data = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Text, deviceId.ToString())) };
        dictionary.SetAt(CircuitTools.Consts.Xrecords.CoreDataDictionaryKeyName, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>The names of the master block definitions, as last read from the server.</summary>
    internal static List<string> LayoutBlockNames { get; private set; } = new List<string>();

    /// <summary>Reads the master block definitions' names from the server's context; none without one.</summary>
    internal static void LoadLayout(ref jalnenex.serverdb.Data.ServerDataMdfContext context)
    {
        LayoutBlockNames = context == null
            ? new List<string>()
            : Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(context.DefaultBlockDefinitions).Select(b => b.BlockName).Where(n => n != null).ToList();
    }

    /// <summary>The device block a replaced device gets: the same definition LoadBlockData gives.</summary>
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId GetBlockIdForDevice(ref Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, ref jalnenex.workingdb.DeviceTable device, out Autodesk.AutoCAD.DatabaseServices.Extents3d extents, bool riserBlock, string blockName, bool redefine, bool createLayer, Autodesk.AutoCAD.DatabaseServices.Database sourceDb, jalnenex.Dialogs.JalnenexProgressDialog progress)
        => LoadBlockData(ref db, transaction, ref device, out extents, riserBlock, blockName, redefine, createLayer, sourceDb, progress);
}
