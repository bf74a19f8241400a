/*
 * Runs the atfind_stray_device_data command as the host would, finding its method through the
 * assembly's CommandClass attributes. It checks that the command deletes the core-data xrecord
 * from the non-device block reference and keeps the one on the device reference. Insert gives both
 * references the same xrecord under the core-data key, so only the block name differs. The queued
 * "Yes" answers the command's prompt.
 */
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CircuitTools;
using CircuitTools.Initialization;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")] // the stand-in's document manager is one per process
public class StrayDeviceDataCommandTests
{
    [Fact]
    public void The_registered_command_removes_device_data_from_non_device_blocks_only()
    {
        var db = new Database(true, false);
        ObjectId stray, device;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            stray = Insert(tr, blocks, space, "FRAME");
            device = Insert(tr, blocks, space, "X_ 1");
            tr.Commit();
        }
        // Adopt returns the document, which must still be the active one after the command runs.
        var doc = CoreApplication.DocumentManager.Adopt(db, "stray.dwg");

        // The host registers the command through the assembly's CommandClass attributes.
        var method = typeof(StrayDeviceDataCommand).Assembly.GetCustomAttributes<CommandClassAttribute>()
            .SelectMany(a => a.Type.GetMethods())
            .Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == "atfind_stray_device_data");
        Editor.Answers.Clear();
        Editor.Answers.Enqueue("Yes");
        // An instance of the declaring class is created for the call, and null is passed because
        // the command takes no parameters.
        method.Invoke(Activator.CreateInstance(method.DeclaringType!), null);

        Assert.False(HasCoreData(db, stray));
        Assert.True(HasCoreData(db, device));
        Assert.Same(doc, CoreApplication.DocumentManager.MdiActiveDocument);
    }

    /// <summary>
    /// Insert creates an empty block definition with the given name and places a reference to it at
    /// the origin. It then attaches a one-text xrecord under the core-data key.
    /// </summary>
    private static ObjectId Insert(Transaction tr, BlockTable blocks, BlockTableRecord space, string name)
    {
        var definition = new BlockTableRecord { Name = name };
        var definitionId = blocks.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        var reference = new BlockReference(Point3d.Origin, definitionId);
        var id = space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        // The extension dictionary is created only after the reference is added to the database
        // and transaction, since an extension dictionary needs a database-resident owner.
        reference.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tr.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
        var record = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "data")) };
        dictionary.SetAt(Consts.Xrecords.CoreDataDictionaryKeyName, record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }

    /// <summary>
    /// HasCoreData opens its own transaction, so it reads the committed state the command left.
    /// </summary>
    private static bool HasCoreData(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var reference = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
        return ((DBDictionary)tr.GetObject(reference.ExtensionDictionary, OpenMode.ForRead)).Contains(Consts.Xrecords.CoreDataDictionaryKeyName);
    }
}
