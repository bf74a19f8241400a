/*
 * ProjectCollapseGuard remembers the shape of each file it has seen. ChooseTarget then decides
 * whether a new save may overwrite that file or must go to a dated side file next to it. Remember,
 * ChooseTarget and LastSideFile are all static, so these tests run in a collection with parallel
 * runs turned off. The second test shows that the comparison uses what the file holds on disk now,
 * not only what was remembered.
 */
using jalnenex.MessagePack;
using Xunit;

namespace Program.Tests.Jalnenex;

/// <summary>
/// Turning parallelization off keeps these tests from racing on the guard's static memory and its
/// LastSideFile.
/// </summary>
[CollectionDefinition("ProjectCollapseGuard", DisableParallelization = true)]
public class ProjectCollapseGuardCollection
{
}

[Collection("ProjectCollapseGuard")]
public class ProjectCollapseGuardTests
{
    /// <summary>
    /// A fixed clock makes the side-file name predictable: 2024-03-03 14:05:09 becomes the suffix
    /// "-recovered-20240303-140509".
    /// </summary>
    private static readonly DateTime Now = new(2024, 3, 3, 14, 5, 9);

    [Fact]
    public void ASaveThatLosesEveryCircuit_GoesToADatedSideFile()
    {
        using var data = new ProjectFileTestData();
        var path = Path.Combine(data.Folder, "plant.atpx");
        MsgPackFileHandler.SaveProjectFileToAtpx(ProjectFileTestData.Project(), path);
        ProjectCollapseGuard.Remember(path, ProjectShape.Of(ProjectFileTestData.Project()));

        // The remembered project has 5 circuits. A shape whose second count is 0 is treated as a
        // collapse and redirected, while the same shape with 4 in that slot keeps the original
        // path.
        var target = ProjectCollapseGuard.ChooseTarget(path, new ProjectShape(10, 0, 10), Now);

        Assert.Equal(Path.Combine(data.Folder, "plant-recovered-20240303-140509.atpx"), target);
        Assert.Equal(target, ProjectCollapseGuard.LastSideFile);
        Assert.Equal(path, ProjectCollapseGuard.ChooseTarget(path, new ProjectShape(10, 4, 10), Now));
    }

    [Fact]
    public void AFileChangedOnDisk_IsWeighedByWhatItHoldsNow()
    {
        using var data = new ProjectFileTestData();
        var path = Path.Combine(data.Folder, "plant.atpx");
        MsgPackFileHandler.SaveProjectFileToAtpx(ProjectFileTestData.Project(), path);
        ProjectCollapseGuard.Remember(path, ProjectShape.Of(ProjectFileTestData.Project()));

        // Another writer leaves a project without circuits, so losing them is no collapse any more.
        MsgPackFileHandler.SaveProjectFileToAtpx(ProjectFileTestData.Project(circuits: 0, devices: 0, entities: 2), path);

        // The file now holds no circuits, so a shape with none is no loss, and the original path
        // is kept.
        Assert.Equal(path, ProjectCollapseGuard.ChooseTarget(path, new ProjectShape(2, 0, 0), Now));
    }
}
