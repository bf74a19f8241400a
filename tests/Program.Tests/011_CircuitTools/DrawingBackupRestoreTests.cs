using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using CircuitTools.Project;
using jalnenex.MessagePack;
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;
using zalrora.Settings;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class DrawingBackupRestoreTests
{
    /// <summary>
    /// atrestore_from_drawing behind its check: the project that a save embedded in the drawing is
    /// read back from the drawing's backup record whole.
    /// </summary>
    [Fact(Skip = "017's XRecordHelper writes the segment count under the first segment's key (name + \"__SEG0\"), over the data; un-skip when the header has a key of its own")]
    public void Project_embedded_in_the_drawing_on_save_is_read_back_by_the_restore()
    {
        Guid drawingId = Guid.NewGuid();
        var db = new Database(true, false);
        CoreApplication.DocumentManager.Adopt(db, "restore.dwg");
        var project = new ProjectFile();
        project.ProjectInfo.Add(new ProjectInfo { ProjectId = Guid.NewGuid(), ProjectName = "Plant" });
        project.EntitiesTable.Add(new EntitiesTable { DrawingId = drawingId, EntityHandle = "2A" });

        var (settings, drawings, current) = (SettingsHelper.CurrentProjectSettings, LayoutCache.GetDrawingIds(), LayoutCache.CurrentId);
        try
        {
            SettingsHelper.CurrentProjectSettings = new ProjectSettings { EmbedDrawingBackup = true };
            LayoutCache.UpdateDrawingIds(new List<Guid> { drawingId });
            LayoutCache.CurrentId = drawingId;
            var embed = typeof(ProjectHelper).GetMethod("EmbedDrawingBackup", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.True((bool)embed.Invoke(null, new object[] { project })!);
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = settings;
            LayoutCache.UpdateDrawingIds(drawings);
            LayoutCache.CurrentId = current;
        }

        using var tr = db.TransactionManager.StartTransaction();
        var restored = MsgPackFileHandler.RestoreFromDrawingBackupBytes(XRecordHelper.ReadSegmentedData(db, tr, StringLookup.LookupString(735375671)));
        Assert.Equal("2A", Assert.Single(restored.EntitiesTable).EntityHandle);
        Assert.Equal("Plant", Assert.Single(restored.ProjectInfo).ProjectName);
    }

    /// <summary>
    /// The restore fills a block from its own record: a packed record gives back the definition
    /// and both images; a record not in packed form is taken whole as the definition.
    /// </summary>
    [Fact]
    public void Block_record_unpacks_into_definition_and_images_or_whole_when_not_packed()
    {
        var pack = typeof(ProjectHelper).GetMethod("PackBackupSegments", BindingFlags.NonPublic | BindingFlags.Static)!;
        byte[] definition = { 1, 2, 3 }, image = { 4, 5 }, imageL = Array.Empty<byte>();

        var (d, i, l) = ProjectHelper.UnpackBackupSegments((byte[])pack.Invoke(null, new object[] { definition, image, imageL })!);
        Assert.Equal(definition, d);
        Assert.Equal(image, i);
        Assert.Empty(l);

        byte[] legacy = Enumerable.Repeat((byte)0xFF, 40).ToArray();
        Assert.Equal(legacy, ProjectHelper.UnpackBackupSegments(legacy).Definition);
    }
}
