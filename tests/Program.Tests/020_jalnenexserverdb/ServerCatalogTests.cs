/*
 * Round-trips the server catalog model through EF Core on a private in-memory SQLite database,
 * with lazy-loading proxies enabled. As in the editor tests, the constructor opens one connection
 * and creates the schema on it. Each step of a test uses a fresh context on that connection, so
 * every read checks what was stored rather than what a context still tracks. One test saves, reads
 * back, edits and deletes a circuit template with its limits. The other checks that a project's
 * many-to-many links are written to their join tables.
 */
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace Program.Tests.ServerDb;

/// <summary>
/// Each test instance gets its own connection and therefore its own empty database.
/// </summary>
public class ServerCatalogTests : IDisposable
{
    // Until the test project pins SQLitePCLRaw.bundle_e_sqlite3 2.1.12 (Microsoft.Data.Sqlite.Core
    // resolves to 8.0.30, which needs it), opening a SQLite connection fails here.

    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public ServerCatalogTests()
    {
        _connection.Open();
        using var db = NewContext();
        // CreateTables runs on the already open connection, so the schema exists in the same
        // in-memory database the test contexts use.
        db.GetService<IRelationalDatabaseCreator>().CreateTables();
    }

    public void Dispose() => _connection.Dispose();

    // The catalog editor's options (ServerConnectionHelper) with SQLite in place of SQL Server.
    private ServerDataMdfContext NewContext() =>
        new(new DbContextOptionsBuilder<ServerDataMdfContext>().UseSqlite(_connection).UseLazyLoadingProxies().Options);

    [Fact]
    public void A_circuit_template_with_its_limits_is_saved_read_back_changed_and_deleted()
    {
        var limitType = new LimitType { TypeId = Guid.NewGuid(), TypeName = "SLC", AddressFormat = "000" };
        var group = new CircuitTemplateGroup { CircuitTemplateGroupId = Guid.NewGuid(), TemplateName = "Panel A" };
        var template = new CircuitTemplate
        {
            CircuitTemplateId = Guid.NewGuid(), CircuitName = "Loop 1", CircuitLabel = "L1",
            CircuitTemplateGroup = group, CurrentLimit = 0.5m, Voltage = 24m,
        };
        // The limit refers to a new LimitType, so saving the template also inserts the type row
        // through that navigation.
        template.CircuitLimitTemplates.Add(new CircuitLimitTemplate { LimitTemplateId = Guid.NewGuid(), Type = limitType, QuantityLimit = 159m });
        using (var db = NewContext())
        {
            db.CircuitTemplates.Add(template);
            db.SaveChanges();
        }

        using (var db = NewContext())
        {
            // Include and ThenInclude load the limits and their type within this query, so the
            // asserts do not depend on lazy loading.
            var stored = db.CircuitTemplates.Include(t => t.CircuitLimitTemplates).ThenInclude(l => l.Type)
                .Single(t => t.CircuitTemplateId == template.CircuitTemplateId);
            Assert.Equal(group.CircuitTemplateGroupId, stored.CircuitTemplateGroupId);
            Assert.Equal("SLC", Assert.Single(stored.CircuitLimitTemplates).Type!.TypeName);
            stored.CircuitName = "Loop 2";
            db.SaveChanges();
        }

        using (var db = NewContext())
        {
            Assert.Equal("Loop 2", db.CircuitTemplates.Single().CircuitName);
            // The limits are removed explicitly in the same save as their template, so the delete
            // does not rely on any cascade rule.
            db.CircuitLimitTemplates.RemoveRange(db.CircuitLimitTemplates);
            db.CircuitTemplates.Remove(db.CircuitTemplates.Single());
            db.SaveChanges();
            Assert.Empty(db.CircuitTemplates);
            // The LimitType row survives, because deleting the limits that referred to it does not
            // remove the type.
            Assert.Single(db.LimitTypes);
        }
    }

    [Fact]
    public void A_project_keeps_its_circuit_classes_and_systems_through_the_map_tables()
    {
        var project = new ProjectInfo { ProjectId = Guid.NewGuid(), ProjectName = "Tower" };
        project.CircuitClasses.Add(new CircuitClass { ClassGuid = Guid.NewGuid(), ClassName = "Class A" });
        // SystemsTable is keyed by an integer set here, not by a Guid.
        project.Systems.Add(new SystemsTable { SystemId = 7, SystemName = "Fire" });
        using (var db = NewContext())
        {
            db.ProjectInfos.Add(project);
            db.SaveChanges();
        }

        using var read = NewContext();
        var stored = read.ProjectInfos.Include(p => p.CircuitClasses).Include(p => p.Systems).Single();
        Assert.Equal("Class A", Assert.Single(stored.CircuitClasses).ClassName);
        Assert.Equal(7, Assert.Single(stored.Systems).SystemId);
        // Set<Dictionary<string, object>> with a name opens the shared-type join entity, so this
        // counts the rows in ProjectSystemMap directly. One linked system gives exactly one row.
        Assert.Single(read.Set<Dictionary<string, object>>("ProjectSystemMap"));
    }
}
