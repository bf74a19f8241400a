/*
 * Tests the catalog editor's duplication against a private in-memory SQLite database. The
 * constructor opens one connection and creates the schema on it. Every context the tests make
 * shares that connection, so data saved through one context can be read by the next. Each test
 * seeds rows through one context, runs the controller through a second context that has loaded the
 * rows, saves, and reads back through a third, so the assertions see only what reached the
 * database. Disposing the class closes the connection, and the in-memory database goes with it.
 */
using App;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace Program.Tests.CatalogEditor;

public partial class CatalogCopyTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while a connection to it stays open, so this one
    /// connection is kept for the whole test instance and handed to every context.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public CatalogCopyTests()
    {
        _connection.Open();
        using var db = NewContext();
        // CreateTables builds the schema from the model without migrations. It must run after Open
        // so that the tables land in the database the tests use.
        db.GetService<IRelationalDatabaseCreator>().CreateTables();
    }

    public void Dispose() => _connection.Dispose();

    private ServerDataMdfContext NewContext() =>
        new(new DbContextOptionsBuilder<ServerDataMdfContext>().UseSqlite(_connection).Options);

    [Fact]
    public void A_copied_circuit_group_takes_its_templates_limits_and_parts_under_new_keys()
    {
        var part = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1" };
        var group = new CircuitTemplateGroup { CircuitTemplateGroupId = Guid.NewGuid(), TemplateName = "Panel A" };
        var template = new CircuitTemplate
        {
            CircuitTemplateId = Guid.NewGuid(), CircuitName = "Loop 1", CircuitLabel = "L1", CircuitTemplateGroup = group,
        };
        template.CircuitLimitTemplates.Add(new CircuitLimitTemplate { LimitTemplateId = Guid.NewGuid(), QuantityLimit = 159m });
        group.CircuitTemplateDevices.Add(new CircuitTemplateDevice { CircuitTemplateDeviceId = Guid.NewGuid(), Device = part });
        using (var db = NewContext())
        {
            db.CircuitTemplates.Add(template);
            db.SaveChanges();
        }

        Guid copyId;
        using (var db = NewContext())
        {
            // All four sets are loaded so that this context already tracks the group's templates,
            // limits and device links before the controller is handed the tracked groups from
            // Local.
            db.CircuitTemplateGroups.Load();
            db.CircuitTemplates.Load();
            db.CircuitLimitTemplates.Load();
            db.CircuitTemplateDevices.Load();
            // The factory returns this same context, so whatever the controller adds is tracked
            // here and is written by the SaveChanges below.
            var copies = new WindowController(() => db).Duplicate(db.CircuitTemplateGroups.Local.ToList());
            copyId = Assert.Single(copies).CircuitTemplateGroupId;
            db.SaveChanges();
        }

        using var read = NewContext();
        var copy = read.CircuitTemplateGroups.Include(g => g.CircuitTemplates).ThenInclude(t => t.CircuitLimitTemplates)
            .Include(g => g.CircuitTemplateDevices).Single(g => g.CircuitTemplateGroupId == copyId);
        // The new group needs a key of its own, so it cannot equal the original's.
        Assert.NotEqual(group.CircuitTemplateGroupId, copyId);
        Assert.Equal("Panel A (Copy)", copy.TemplateName);
        var copiedTemplate = Assert.Single(copy.CircuitTemplates);
        Assert.NotEqual(template.CircuitTemplateId, copiedTemplate.CircuitTemplateId);
        Assert.Equal("Loop 1", copiedTemplate.CircuitName);
        Assert.Equal(159m, Assert.Single(copiedTemplate.CircuitLimitTemplates).QuantityLimit);
        // The device link is copied, but the part itself is shared: the copy's link points at the
        // original DeviceId.
        Assert.Equal(part.DeviceId, Assert.Single(copy.CircuitTemplateDevices).DeviceId);
        // Two rows each of templates and limits means the originals were left in place and exactly
        // one of each was added.
        Assert.Equal(2, read.CircuitTemplates.Count());
        Assert.Equal(2, read.CircuitLimitTemplates.Count());
    }

    [Fact]
    public void A_copied_part_keeps_its_columns_and_is_named_as_a_copy()
    {
        var part = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1", Model = "M100", Description = "Smoke detector" };
        using (var db = NewContext())
        {
            db.DeviceTables.Add(part);
            db.SaveChanges();
        }

        using (var db = NewContext())
        {
            db.DeviceTables.Load();
            new WindowController(() => db).at(db.DeviceTables.Local.ToList());
            db.SaveChanges();
        }

        using var read = NewContext();
        // Only the original was seeded, so exactly one row with another DeviceId must exist after
        // the save. Single fails if there are none or several.
        var copy = read.DeviceTables.Single(d => d.DeviceId != part.DeviceId);
        Assert.Equal("SD-1 (Copy)", copy.PartNo);
        Assert.Equal("M100", copy.Model);
        Assert.Equal("Smoke detector", copy.Description);
        // The original still has its plain PartNo, so the suffix went only to the new row.
        Assert.Equal("SD-1", read.DeviceTables.Single(d => d.DeviceId == part.DeviceId).PartNo);
    }
}
