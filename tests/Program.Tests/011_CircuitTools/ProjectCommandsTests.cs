using System.Reflection;
using CircuitTools.Initialization;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zalrora.Helpers;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// The project commands past their licence checks and windows. Opening, closing and saving a
/// project run on the LocalDB working database and the server's templates, which can't run here.
/// </summary>
[Collection("AutoCAD documents")]
public class ProjectCommandsTests
{
    /// <summary>
    /// atedit_project_properties: a project never given a code list shows its legacy code columns;
    /// the list and revisions the window hands back are saved in one go, keep the legacy columns
    /// in step, and load back in order.
    /// </summary>
    [Fact]
    public void Edited_project_properties_are_saved_and_load_back()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options;
        using (var db = new PropertiesModel(options))
        {
            db.Database.EnsureCreated();
            db.ProjectInfos.Add(new ProjectInfo { ProjectId = Guid.NewGuid(), ProjectName = "Plant", NfpaCode = "NFPA 72" });
            db.SaveChanges();
        }

        using (var db = new PropertiesModel(options))
        {
            var info = db.ProjectInfos.First();
            var codes = ProjectCodeStore.Load(db, info);
            Assert.Equal("NFPA 72", Assert.Single(codes).Display);

            codes.Add(new ProjectCodeRow { Category = ProjectCodeCatalog.Electrical, Document = "NFPA 70", Edition = "2023" });
            var revisions = ProjectRevisionStore.Load(db);
            revisions.Add(new ProjectRevisionRow { RevisionNumber = " REV 1 ", RevisionDate = new DateTime(2026, 3, 2), IssuedBy = "JDOE-X" });
            revisions.Add(new ProjectRevisionRow());
            ProjectCodeStore.Save(db, info, codes);
            ProjectRevisionStore.Save(db, info, revisions);
            db.SaveChanges();
        }

        using (var db = new PropertiesModel(options))
        {
            var info = db.ProjectInfos.First();
            Assert.Equal(new[] { "NFPA 72", "NFPA 70 (2023)" }, ProjectCodeStore.Load(db, info).Select(c => c.Display));
            Assert.Equal(("NFPA 72", "NFPA 70 (2023)"), (info.NfpaCode, info.NecCode));
            var revision = Assert.Single(ProjectRevisionStore.Load(db));
            Assert.Equal(("REV 1", "JDOE"), (revision.RevisionNumber, revision.IssuedBy));
            Assert.Equal(info.ProjectId, db.ProjectRevisions.Single().ProjectId);
        }
    }

    /// <summary>
    /// atcreate_project after the wizard: the drawings land in the project folder named for the
    /// project (each keeping its own name behind it when several come in), and the first copy on
    /// disk is opened, or switched to when it is open already.
    /// </summary>
    [Fact]
    public void A_new_projects_drawings_are_named_for_it_and_the_first_is_opened()
    {
        var sources = new[] { "/in/Level 1.dwg", "/in/Level 2.DWG", "/in/notes.txt" };
        Assert.Equal("Plant_A-Level 1.dwg", ProjectDrawingFiles.DestinationFileName(sources[0], sources, " Plant/A "));
        Assert.Equal("Plant.dwg", ProjectDrawingFiles.DestinationFileName(sources[0], sources.Take(1), "Plant"));
        Assert.Equal("notes.dwg", ProjectDrawingFiles.DestinationFileName(sources[2], sources, "Plant"));

        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var copy = Path.Combine(folder, "Plant.dwg");
            File.WriteAllBytes(copy, Array.Empty<byte>());
            var open = typeof(Commands).GetMethod("OpenAndActivateDrawing", BindingFlags.NonPublic | BindingFlags.Static)!;
            var documents = CoreApplication.DocumentManager;
            var before = documents.Count;

            open.Invoke(null, new object[] { new List<string> { Path.Combine(folder, "missing.dwg"), copy } });
            var opened = documents.MdiActiveDocument;
            Assert.Equal(copy, opened.Name);
            documents.Add(null);
            open.Invoke(null, new object[] { new List<string> { copy } });

            Assert.Same(opened, documents.MdiActiveDocument);
            Assert.Equal(before + 2, documents.Count);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The working database with the project info, its codes and its revisions alone.</summary>
    private sealed class PropertiesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepOnly(modelBuilder, typeof(ProjectInfo), typeof(ProjectCode), typeof(ProjectRevision));
            modelBuilder.Entity<ProjectInfo>().HasKey(p => p.ProjectId);
        }
    }
}
