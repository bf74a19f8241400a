/*
 * Exercises the bridge's guards without any real service. The licence gate runs against a loopback
 * port with nothing listening, and the hosted catalog against a local listener that answers with
 * an HTML page. The SQL guard and the execute tool get statement text only, and the catalog
 * guard's per-read and hourly budgets are spent directly. NoLicenceServer is also used by the
 * engine tests for an address that never grants a licence.
 */
using System.Net;
using System.Net.Sockets;
using AlriMex.Bridge.Project;
using Xunit;

namespace Program.Tests.Bridge;

public class BridgeGuardTests
{
    /// <summary>A loopback address where nothing listens, so no licence is ever granted.</summary>
    internal static string NoLicenceServer()
    {
        // Port 0 lets the system pick a free port; stopping the listener at once leaves nothing
        // listening there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public void LicenceGateRefusesWhenTheServerCannotBeReached()
    {
        var refusal = new LicenseGate("TEST-KEY", NoLicenceServer()).Check();
        Assert.NotNull(refusal);
        Assert.Contains("could not reach", refusal);
        // An empty key is refused with its own message.
        Assert.Contains("has no license key", new LicenseGate("", NoLicenceServer()).Check());
    }

    [Fact]
    public void HostedCatalogReportsAnUnreadableExportAsAnError()
    {
        // The same free-port helper supplies a port for a listener that answers one request with a
        // sign-in page rather than an export.
        var port = new Uri(NoLicenceServer()).Port;
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var answer = Task.Run(() =>
        {
            var context = server.GetContext();
            var page = System.Text.Encoding.UTF8.GetBytes("<html><body>Sign in to the network</body></html>");
            context.Response.OutputStream.Write(page);
            context.Response.Close();
        });

        var (export, error) = new HostedCatalog(new LicenseGate("", $"http://127.0.0.1:{port}")).FetchParts(["P-100"], null);

        // Waiting shows the catalog did send its request, since GetContext returns only once one
        // arrives.
        answer.Wait();
        Assert.Null(export);
        Assert.Contains("could not be read", error);
    }

    [Fact]
    public void SqlGuardLetsOnlyOneReadOnlySelectThrough()
    {
        // Surrounding spaces and the final semicolon are trimmed, and the semicolon inside the
        // quoted literal is not taken as a second statement.
        Assert.Equal("select PartNo from DeviceTable where PartNo = 'a;b'", SqlGuard.Validate(" select PartNo from DeviceTable where PartNo = 'a;b'; ").Statement);
        Assert.NotNull(SqlGuard.Validate("with c as (select 1 x) select x from c").Statement);
        // Each is refused: a write, two statements, select into, a comment, exec, empty text and
        // openrowset.
        foreach (var sql in new[]
                 {
                     "delete from Circuits", "select 1; drop table Circuits", "select * into Copy from Circuits",
                     "select 1 -- comment", "exec sp_who", "", "select * from openrowset('x','y','z')",
                 })
            Assert.Null(SqlGuard.Validate(sql).Statement);
    }

    [Fact]
    public void ExecuteRefusesASecondWriteWithoutASemicolonAndPassesOneWrite()
    {
        // An open session whose server refuses at once, so a statement the guard passes ends at the connection.
        using var session = new ProjectSession();
        // Mode and connection string are set through reflection; port 1 with a one second timeout
        // makes the connection fail quickly.
        typeof(ProjectSession).GetProperty(nameof(ProjectSession.Mode))!.SetValue(session, SourceMode.Live);
        typeof(ProjectSession).GetProperty(nameof(ProjectSession.ConnectionString))!.SetValue(session, "Data Source=127.0.0.1,1;Connect Timeout=1;Encrypt=false");
        string Run(string sql) => AlriMex.Bridge.Tools.ExecuteTools.Execute(session, LicenseGate.VerifiedByHost("test", null, null), new CatalogGuard(), sql);

        // Two writes without a semicolon between them are refused before any connection is tried.
        Assert.StartsWith("One statement at a time", Run("update Circuits set Name = 'a' delete from Circuits"));
        // A keyword inside a string, a subquery and insert-select are each one write, so both pass
        // the guard and end at the failed connection.
        foreach (var sql in new[]
                 {
                     "update Circuits set Name = 'update later' where CircuitId in (select CircuitId from CircuitDevices)",
                     "insert into LockedAddresses (Address) select Address from LockedAddresses",
                 })
            Assert.Contains("nothing written", Run(sql));
    }

    [Fact]
    public void CatalogGuardCapsEachReadAndTheHour()
    {
        var guard = new CatalogGuard();
        Assert.Equal((true, false), guard.Classify("select * from DeviceTable"));
        // Joining EntitiesTable to DeviceTable on a column sets the second flag; a cross join of
        // the same tables does not.
        Assert.Equal((true, true), guard.Classify("select d.PartNo from EntitiesTable e join DeviceTable d on d.DeviceId = e.DeviceId"));
        Assert.Equal((true, false), guard.Classify("select * from DeviceTable d cross join EntitiesTable e"));

        // A request of 500 rows is cut to the per-read cap.
        Assert.Equal(CatalogGuard.RowsPerCatalogRead, guard.CatalogRowsAvailable(500));
        guard.SpendCatalogRows(CatalogGuard.CatalogRowsPerHour - 10);
        // With all but 10 of the hour's rows spent, a request of 25 gets only 10.
        Assert.Equal(10, guard.CatalogRowsAvailable(25));

        for (var i = 0; i < CatalogGuard.DatabaseWritesPerHour; i++) Assert.Null(guard.TakeDatabaseCall(dryRun: false));
        // The write after the hour's allowance is refused, yet a dry run still passes.
        Assert.NotNull(guard.TakeDatabaseCall(dryRun: false));
        Assert.Null(guard.TakeDatabaseCall(dryRun: true));
    }
}
