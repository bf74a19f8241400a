/*
 * Extends the copy tests with the editor's other jobs, sharing their in-memory connection and
 * schema through the partial class. WindowContext takes the options the controller builds for a
 * saved server, strips the relational extension that carries the SQL Server connection, and adds
 * SQLite on the shared connection in its place. The window's other options are kept, so they are
 * tested against the in-memory catalog. The other tests parse the connection string that
 * ServerOptions builds, and check the manufacturer delete guard against cables in a context whose
 * rows are never saved.
 */
using App;
using jalnenex.master;
using jalnenex.master.Enums;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Xunit;

namespace Program.Tests.CatalogEditor;

// The editor's jobs beside the copies, on the same in-memory catalog.
public partial class CatalogCopyTests
{
    // The options the window opens its context with, SQLite in place of SQL Server.
    private ServerDataMdfContext WindowContext()
    {
        var options = WindowController.ServerOptions(new PreviousServer
        {
            ServerName = "catalog-server", DatabaseName = "catalog", AuthConnectionType = ConnectionTypeEnum.WindowsAuth,
        });
        // Each options extension is keyed by its type. Dropping every RelationalOptionsExtension
        // removes the SQL Server provider, so UseSqlite can add its own without two providers
        // being configured.
        var withoutServer = new DbContextOptions<ServerDataMdfContext>(
            options.Extensions.Where(e => e is not RelationalOptionsExtension).ToDictionary(e => e.GetType()));
        return new(new DbContextOptionsBuilder<ServerDataMdfContext>(withoutServer).UseSqlite(_connection).Options);
    }

    [Fact]
    public void A_duplicated_template_takes_its_files_in_the_windows_data_context()
    {
        var template = new Template { TemplateId = Guid.NewGuid(), TemplateName = "Office" };
        template.TemplateFiles.Add(new TemplateFile
        {
            TemplateFileId = Guid.NewGuid(), FileName = "title", FileExtension = ".dwg", FileBytes = [1, 2, 3], SubDirectoryName = "blocks",
        });
        using (var db = NewContext())
        {
            db.Templates.Add(template);
            db.SaveChanges();
        }

        Guid copyId;
        using (var db = WindowContext())
        {
            db.Templates.Load();
            // Only the Templates set is loaded here, yet the test expects the file row to come
            // along with the new template through the window's context.
            copyId = Assert.Single(new WindowController(() => db).Duplicate(db.Templates.Local.ToList())).TemplateId;
            db.SaveChanges();
        }

        using var read = NewContext();
        var file = Assert.Single(read.TemplateFiles.Where(f => f.TemplateId == copyId));
        Assert.Equal("title", file.FileName);
        Assert.Equal(new byte[] { 1, 2, 3 }, file.FileBytes);
        // The original template still owns one file, so the file was copied rather than moved to
        // the new template.
        Assert.Single(read.TemplateFiles.Where(f => f.TemplateId == template.TemplateId));
    }

    [Fact]
    public void A_server_saved_with_sql_server_sign_in_opens_with_its_user_and_mars_on()
    {
        var options = WindowController.ServerOptions(new PreviousServer
        {
            ServerName = "catalog-server", DatabaseName = "catalog", AuthConnectionType = ConnectionTypeEnum.SqlServerAuth,
            UserName = "editor", Password = "secret",
        });

        // The connection string is parsed by SqlClient's builder, so the checks are on the keys it
        // recognises rather than on the string's text.
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(
            options.Extensions.OfType<RelationalOptionsExtension>().Single().ConnectionString);
        Assert.False(builder.IntegratedSecurity);
        Assert.Equal("editor", builder.UserID);
        Assert.Equal("secret", builder.Password);
        // MultipleActiveResultSets lets one connection keep several readers open at once.
        Assert.True(builder.MultipleActiveResultSets);
    }

    [Fact]
    public void A_manufacturer_is_kept_while_a_cable_links_it_by_guid()
    {
        using var db = NewContext();
        var used = new Manufacturer { ManufacturerGuid = Guid.NewGuid(), ManufacturerName = "Acme" };
        var unused = new Manufacturer { ManufacturerGuid = Guid.NewGuid(), ManufacturerName = "Other" };
        db.Manufacturers.AddRange(used, unused);
        // The cable's Manufacturer text does not match either manufacturer's name, so the only
        // link to used is its ManufacturerGuid.
        db.Cables.Add(new Cable { CableId = Guid.NewGuid(), Manufacturer = "ACME Corp.", PartNumber = "FPL-18", ManufacturerGuid = used.ManufacturerGuid });

        // Nothing is saved before the checks, so the guard has to see the rows that are only added
        // and tracked in this context.
        var guard = new WindowController(() => db);

        Assert.False(guard.CanDelete(used));
        Assert.True(guard.CanDelete(unused));
    }
}
