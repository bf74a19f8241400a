/*
 * Three tests of device selection and per-entity settings. The first covers keyword matching
 * through CodeScope's four predicates. The second covers storing a typed location as an xrecord
 * setting on picked entities. The third covers UpdateEntities changing only the rows of the
 * current drawing. The location test adopts its drawing and queues the editor answer before the
 * call, because ManageEntityClasses takes the location from a prompt.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class SelectionAndEntitySettingsTests
{
    /// <summary>
    /// atselect_by_keyword behind its check: a keyword (lower-cased by the command) picks the
    /// devices whose part number, description, model or label holds it, in any case, and no other.
    /// </summary>
    [Fact]
    public void Keyword_picks_the_devices_whose_part_description_model_or_label_holds_it()
    {
        // Device leaves every field not given as null, so the predicates are run against null part
        // numbers, descriptions and models.
        DeviceTable Device(string part = null, string description = null, string model = null) =>
            new() { DeviceId = Guid.NewGuid(), PartNo = part, Description = description, Model = model };
        DeviceTable byPart = Device(part: "SD-Smoke-1"), byDescription = Device(description: "Photo SMOKE detector"),
            byModel = Device(model: "smoke/heat"), byLabel = Device(), other = Device("HD-1", "Heat detector", "H1");
        var devices = new[] { byPart, byDescription, byModel, byLabel, other };
        // LabelCache maps each device id to a label; only byLabel's label holds the keyword, so it
        // is the one device that can match by label alone.
        var code = new CodeInfo { LabelCache = devices.ToDictionary(d => d.DeviceId, d => d == byLabel ? "Zone Smoke 3" : "Zone 1") };

        // The keyword is lower-cased as the command does; "SD-Smoke-1" and "Photo SMOKE detector"
        // must still match, which shows the comparison ignores case.
        var scope = new CodeScope { Code = code, Text = "Smoke".ToLower() };
        var predicates = new Func<DeviceTable, bool>[] { scope.MatchesFirst, scope.MatchesSecond, scope.MatchesThird, scope.MatchesFourth };
        // A device is picked when any predicate accepts it, and Where keeps the order of devices,
        // so the expected array is in that order.
        var picked = devices.Where(d => predicates.Any(p => p(d))).ToList();

        Assert.Equal(new[] { byPart, byDescription, byModel, byLabel }, picked);
    }

    /// <summary>
    /// atset_location behind its check and the pick: the typed location, trimmed, is kept on each
    /// picked block under the location name, and the block's class is left alone.
    /// </summary>
    [Fact]
    public void Location_is_kept_on_each_picked_block_apart_from_its_class()
    {
        var db = new Database(true, false);
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            for (int i = 0; i < 2; i++)
            {
                var line = new Line(new Point3d(i, 0, 0), new Point3d(i, 5, 0));
                ids.Add(space.AppendEntity(line));
                tr.AddNewlyCreatedDBObject(line, true);
            }
            tr.Commit();
        }
        CoreApplication.DocumentManager.Adopt(db, "locations.dwg");
        // Prompts read answers from this queue; clearing it first keeps answers left by another
        // test from being consumed here.
        Editor.Answers.Clear();
        // The surrounding spaces check that the stored location is trimmed.
        Editor.Answers.Enqueue("  Level 2 lobby ");

        DeviceDataService.ManageEntityClasses(ids.Select(id => new LayoutCache.BlockInfo { ObjectId = id }).ToList(), true);

        using var read = db.TransactionManager.StartTransaction();
        Assert.All(ids, id =>
        {
            var entity = read.GetObject(id, OpenMode.ForRead);
            // The location is kept as a string array holding exactly one trimmed value.
            Assert.Equal("Level 2 lobby", Assert.Single(entity.GetXRecordSetting<string[]>(db, read, DeviceDataService.EntityLocationKey)));
            // No class setting may be written when only the location is set.
            Assert.Null(entity.GetXRecordSetting<string[]>(db, read, DeviceDataService.EntityClassKey));
        });
    }

    /// <summary>
    /// atset_riser_column and atset_panel_name after the pick and the answer: the entity rows of the
    /// current drawing named by the picked blocks' handles change, and no other drawing's row does.
    /// </summary>
    [Fact]
    public void Riser_column_changes_the_picked_rows_of_the_current_drawing_only()
    {
        Guid current = Guid.NewGuid(), other = Guid.NewGuid();
        var db = new Database(true, false);
        string handle;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var line = new Line(Point3d.Origin, new Point3d(1, 0, 0));
            handle = space.AppendEntity(line).Handle.ToString();
            tr.AddNewlyCreatedDBObject(line, true);
            tr.Commit();
        }
        // Open returns the connection that keeps the in-memory database alive along with the
        // context; the context is declared later, so it is disposed first.
        using var connection = WorkingModelParts.Open(options => new EntitiesOnlyModel(options), out var working);
        using var _ = working;
        // The rows are the picked handle in the current drawing, an unpicked handle in the current
        // drawing, and the picked handle in another drawing.
        working.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = current, EntityHandle = handle, DeviceId = Guid.NewGuid() },
            new EntitiesTable { DrawingId = current, EntityHandle = "FFFF", DeviceId = Guid.NewGuid() },
            new EntitiesTable { DrawingId = other, EntityHandle = handle, DeviceId = Guid.NewGuid() });
        working.SaveChanges();

        // UpdateEntities returns the number of rows changed; it is 1 because a row must match both
        // the drawing id and a listed handle.
        Assert.Equal(1, DeviceDataService.UpdateEntities(working, current, new List<string> { handle }, e => e.RiserColumn = 3));

        // Clearing the tracker makes the reads below come from the database instead of tracked
        // entities, so they prove the change was saved.
        working.ChangeTracker.Clear();
        Assert.Equal(new decimal?[] { 3, null, null }, new[] { (current, handle), (current, "FFFF"), (other, handle) }
            .Select(k => working.EntitiesTables.Single(e => e.DrawingId == k.Item1 && e.EntityHandle == k.Item2).RiserColumn));
    }
}
