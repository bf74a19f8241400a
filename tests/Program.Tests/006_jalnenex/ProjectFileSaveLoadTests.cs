/*
 * Round-trips a project through MsgPackFileHandler three ways. A file is saved and then read back
 * with MessagePackSerializer directly. A project is packed into drawing backup bytes and restored,
 * with an oversized buffer refused. Finally the active project is saved with no working database
 * behind it.
 */
using jalnenex.Dialogs;
using jalnenex.MessagePack;
using jalnenex.MessagePack.Data;
using MessagePack;
using Xunit;

namespace Program.Tests.Jalnenex;

public class ProjectFileSaveLoadTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the static flag is set before each one and no
    /// progress dialog opens during automation.
    /// </summary>
    public ProjectFileSaveLoadTests() => JalnenexProgressDialog.SuppressForAutomation = true;

    [Fact]
    public void SavedProjectFile_ReadsBackWithTheSameRows()
    {
        using var data = new ProjectFileTestData();
        var project = ProjectFileTestData.Project();

        // The path ends in .dwg, yet the file is read back from plant.atpx, because the save
        // writes the .atpx beside the drawing path.
        MsgPackFileHandler.SaveProjectFileToAtpx(project, Path.Combine(data.Folder, "plant.dwg"));
        // Reading with the serializer itself checks the bytes on disk without going through the
        // handler's own load code.
        var read = MessagePackSerializer.Deserialize<ProjectFile>(File.ReadAllBytes(Path.Combine(data.Folder, "plant.atpx")));

        Assert.Equal("Plant", Assert.Single(read.ProjectInfo).ProjectName);
        Assert.Equal(project.Circuits.Select(c => (c.CircuitId, c.CircuitName, c.WarnVoltage)), read.Circuits.Select(c => (c.CircuitId, c.CircuitName, c.WarnVoltage)));
        Assert.Equal(project.CircuitDevices.Select(d => (d.CircuitDeviceId, d.Sequence, d.BranchNoLocked)), read.CircuitDevices.Select(d => (d.CircuitDeviceId, d.Sequence, d.BranchNoLocked)));
        Assert.Equal("24VDC", Assert.Single(read.VoltageTypes).VoltageType1);
        // Equal shapes confirm that the row counts survived as well as the sampled columns.
        Assert.Equal(ProjectShape.Of(project), ProjectShape.Of(read));
    }

    [Fact]
    public void DrawingBackupBytes_RestoreTheProject_AndOversizedBackupsAreRefused()
    {
        var project = ProjectFileTestData.Project();

        var restored = MsgPackFileHandler.RestoreFromDrawingBackupBytes(MsgPackFileHandler.CreateDrawingBackupBytes(project));

        Assert.Equal(project.EntitiesTable.Select(e => e.EntityHandle), restored.EntitiesTable.Select(e => e.EntityHandle));
        Assert.Equal(ProjectFileTestData.DrawingId, Assert.Single(restored.Drawings).DrawingId);
        // The refused buffer is 64 × 1024 × 1024 + 1 = 67,108,865 bytes, one byte past the limit,
        // and it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => MsgPackFileHandler.RestoreFromDrawingBackupBytes(new byte[64 * 1024 * 1024 + 1]));
    }

    [Fact]
    public void SaveActiveProject_WithoutAWorkingDatabase_WritesNothing()
    {
        using var data = new ProjectFileTestData();
        var target = Path.Combine(data.Folder, "plant.atpx");

        // "missing.mdf" does not exist, so the save returns null, reports no file saved, and
        // leaves the target path unwritten.
        var saved = MsgPackFileHandler.SaveActiveProject(target, "missing.mdf", 3, out bool fileSaved, out _);

        Assert.Null(saved);
        Assert.False(fileSaved);
        Assert.False(File.Exists(target));
    }
}
