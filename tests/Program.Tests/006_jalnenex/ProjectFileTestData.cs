/*
 * Builds small in-memory ProjectFile instances for the file tests and gives each instance a
 * throwaway folder. Every row a project holds points at the one shared DrawingId. The project info
 * carries the shared ProjectId. This lets tests compare or remap rows taken from separate
 * Project() calls.
 */
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;

namespace Program.Tests.Jalnenex;

/// <summary>
/// A small project: one drawing holding the given numbers of circuits, circuit devices and
/// entities, and a folder of its own for the files a test writes.
/// </summary>
internal sealed class ProjectFileTestData : IDisposable
{
    /// <summary>
    /// Each instance makes a fresh temp subdirectory prefixed "jalnenex006_", so tests never share
    /// files. It is owned by the instance and removed by Dispose.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("jalnenex006_").FullName;

    /// <summary>
    /// These ids are static readonly, so every Project() call in the test run reuses the same
    /// project and drawing ids, while circuit and device ids are new each time.
    /// </summary>
    public static readonly Guid ProjectId = Guid.NewGuid();
    public static readonly Guid DrawingId = Guid.NewGuid();

    /// <summary>
    /// The defaults give 5 circuits (C0–C4), 10 devices with sequences 0–9, and 10 entities with
    /// handles H0–H9 and LocX equal to their index.
    /// </summary>
    public static ProjectFile Project(int circuits = 5, int devices = 10, int entities = 10)
    {
        var project = new ProjectFile();
        project.ProjectInfo.Add(new ProjectInfo { ProjectId = ProjectId, ProjectName = "Plant" });
        project.Drawings.Add(new Drawing { DrawingId = DrawingId, Path = "Level1.DWG", Elevation = 3.5m });
        project.VoltageTypes.Add(new VoltageType { VoltageTypeId = 1, VoltageType1 = "24VDC", VoltageTypeGuid = Guid.NewGuid() });
        for (int i = 0; i < circuits; i++)
            project.Circuits.Add(new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "C" + i, DrawingId = DrawingId, WarnVoltage = 20.4m });
        for (int i = 0; i < devices; i++)
            project.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), DrawingId = DrawingId, Sequence = i, BranchNoLocked = true });
        for (int i = 0; i < entities; i++)
            project.EntitiesTable.Add(new EntitiesTable { DrawingId = DrawingId, EntityHandle = "H" + i, LocX = i });
        return project;
    }

    /// <summary>
    /// The deletion is recursive, so use the instance with using and it takes every file a test
    /// wrote with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
