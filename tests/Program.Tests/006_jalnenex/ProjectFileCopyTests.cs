/*
 * MakeSeparateCopy rewrites a ProjectFile in place as an independent copy. It remaps every
 * drawing-keyed row through the old-to-new drawing map and sets the new drawing paths, and it
 * renames the project and moves its revisions to the new id. AddRevision appends revision rows
 * that carry the project id. Each new row takes the next sort order, drops the time of day and
 * turns blank text into null.
 */
using jalnenex.MessagePack.Core;
using Xunit;

namespace Program.Tests.Jalnenex;

public class ProjectFileCopyTests
{
    [Fact]
    public void ASeparateCopy_MovesEveryRowToTheNewDrawingAndProject()
    {
        var project = ProjectFileTestData.Project(circuits: 2, devices: 2, entities: 2);
        project.ProjectRevisions.Add(new jalnenex.MessagePack.Models.ProjectRevision { ProjectId = ProjectFileTestData.ProjectId });
        Guid newDrawing = Guid.NewGuid(), newProject = Guid.NewGuid();

        // The first map is keyed by old drawing id and the second by new id. The path is stored
        // lower-cased, so "Copy\\LEVEL1.dwg" becomes "copy\\level1.dwg".
        ProjectFileCopy.MakeSeparateCopy(project, new Dictionary<Guid, Guid> { [ProjectFileTestData.DrawingId] = newDrawing },
            new Dictionary<Guid, string> { [newDrawing] = "Copy\\LEVEL1.dwg" }, "Plant copy", newProject);

        // Circuits, circuit devices and entity rows all move to the new drawing, with none left
        // behind.
        Assert.All(project.Circuits, c => Assert.Equal(newDrawing, c.DrawingId));
        Assert.All(project.CircuitDevices, d => Assert.Equal(newDrawing, d.DrawingId));
        Assert.All(project.EntitiesTable, e => Assert.Equal(newDrawing, e.DrawingId));
        Assert.Equal("copy\\level1.dwg", project.Drawings.Single().Path);
        Assert.Equal(("Plant copy", newProject), (project.ProjectInfo[0].ProjectName, project.ProjectInfo[0].ProjectId));
        // The revision added above started on the old project id and must follow the copy to the
        // new one.
        Assert.Equal(newProject, project.ProjectRevisions[0].ProjectId);
    }

    [Fact]
    public void AddRevision_FollowsTheLastSortOrder()
    {
        var project = ProjectFileTestData.Project();

        // The blank description " " is stored as null, and 13:00 is cut to midnight on 2024-05-01.
        var first = ProjectFileCopy.AddRevision(project, "A", new DateTime(2024, 5, 1, 13, 0, 0), " ", "JD");
        var second = ProjectFileCopy.AddRevision(project, "B", DateTime.Today, "Issued", " ");

        // The project starts with no revisions, so the first gets 0 and the next one after it gets
        // 1.
        Assert.Equal((0, 1), (first.SortOrder, second.SortOrder));
        Assert.Equal((ProjectFileTestData.ProjectId, new DateTime(2024, 5, 1)), (first.ProjectId!.Value, first.RevisionDate));
        Assert.Null(first.Description);
        Assert.Null(second.IssuedBy);
    }
}
