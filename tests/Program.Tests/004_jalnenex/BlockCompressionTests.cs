/*
 * Checks that compressing the default block table deflates uncompressed drawing bytes, clears
 * their images, and leaves blocks already marked compressed alone. Every context opens over one
 * shared in-memory SQLite connection, so data saved by one context is read by the next.
 */
using System.IO.Compression;
using jalnenex.Dialogs;
using jalnenex.master;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace Program.Tests.Master;

public class BlockCompressionTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while this connection stays open, so it is closed
    /// only in Dispose.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public BlockCompressionTests()
    {
        // Keeps the progress dialog from opening during the test.
        JalnenexProgressDialog.SuppressForAutomation = true;
        _connection.Open();
        using var db = NewContext();
        db.GetService<IRelationalDatabaseCreator>().CreateTables();
    }

    public void Dispose() => _connection.Dispose();

    private ServerDataMdfContext NewContext() =>
        new(new DbContextOptionsBuilder<ServerDataMdfContext>().UseSqlite(_connection).Options);

    [Fact]
    public void Uncompressed_blocks_are_deflated_and_compressed_ones_left_as_they_are()
    {
        // The drawing cycles through 0 to 6 over 4096 bytes and is not marked compressed.
        byte[] drawing = Enumerable.Range(0, 4096).Select(i => (byte)(i % 7)).ToArray();
        byte[] packed = { 1, 2, 3 };
        using (var db = NewContext())
        {
            db.DefaultBlockDefinitions.Add(new DefaultBlockDefinition { BlockId = Guid.NewGuid(), BlockName = "SMOKE", BlockDefinition = drawing, BlockImageL = new byte[] { 9 } });
            db.DefaultBlockDefinitions.Add(new DefaultBlockDefinition { BlockId = Guid.NewGuid(), BlockName = "HORN", BlockDefinition = packed, IsCompressed = true });
            db.SaveChanges();
        }

        var context = NewContext();
        // The context is passed by ref, so it is saved and disposed afterwards through the
        // variable rather than in a using block.
        Assert.True(ServerDataHelper.CompressBlockTable(new PreviousServer { ServerName = "local" }, ref context));
        context.SaveChanges();
        context.Dispose();

        using var read = NewContext();
        var smoke = read.DefaultBlockDefinitions.Single(b => b.BlockName == "SMOKE");
        Assert.True(smoke.IsCompressed);
        Assert.Null(smoke.BlockImageL);
        using var inflated = new MemoryStream();
        // The stored bytes are a raw deflate stream, since DeflateStream reads them back to the
        // original.
        using (var deflate = new DeflateStream(new MemoryStream(smoke.BlockDefinition), CompressionMode.Decompress))
        {
            deflate.CopyTo(inflated);
        }
        Assert.Equal(drawing, inflated.ToArray());
        Assert.Equal(packed, read.DefaultBlockDefinitions.Single(b => b.BlockName == "HORN").BlockDefinition);
    }
}
