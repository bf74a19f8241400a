/*
 * Starts the bridge as a child process over standard input and output, and checks that its tools
 * and its one resource list without a licence while a tool call is refused. The second test checks
 * that every mapped table has a CREATE TABLE block in the schema script that names each writable
 * member of its row type.
 */
using AlriMex.Bridge.Project;
using jalnenex.MessagePack.Data;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Program.Tests.Bridge;

public class BridgeStartTests
{
    [Fact]
    public async Task BridgeListsItsToolsOverStdioAndTheLicenceGateRefusesACall()
    {
        // Runs the bridge dll with dotnet and lets it roll forward to a newer major runtime. It is
        // given a test licence key and the licence server from BridgeGuardTests.
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "AlriMex.Bridge.dll")],
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["DOTNET_ROLL_FORWARD"] = "Major",
                ["ALRIMEX_LICENSE_KEY"] = "TEST-KEY",
                ["ALRIMEX_MCP_SERVER"] = BridgeGuardTests.NoLicenceServer(),
            },
        });
        await using var client = await McpClient.CreateAsync(transport);

        var tools = await client.ListToolsAsync();
        Assert.Equal(25, tools.Count);
        Assert.Contains(tools, t => t.Name == "firecad_project_query");
        Assert.Single(await client.ListResourcesAsync());

        // Listing needs no licence, but calling a tool does, so the reply is a single text block
        // that carries the licensing failure.
        var result = await client.CallToolAsync("firecad_project_schema");
        Assert.Contains("could not reach AlriMex licensing", Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public void EveryMappedTableHasASchemaTableWithAColumnForEachMember()
    {
        var schema = ProjectSession.ReadResource("ProjectSchema.sql");
        foreach (var table in ProjectMapper.TableOrder)
        {
            var start = schema.IndexOf($"CREATE TABLE [{table}] (", StringComparison.Ordinal);
            Assert.True(start >= 0, table);
            // The block runs only to the first ");" after its CREATE, so a member is matched
            // within its own table alone.
            var body = schema[start..schema.IndexOf(");", start, StringComparison.Ordinal)];
            var row = typeof(ProjectFile).GetProperty(table)!.PropertyType.GetGenericArguments()[0];
            // Each writable property must appear as a bracketed column, or as one with its last
            // letter dropped, so a member Notes would also match [Note].
            foreach (var member in row.GetProperties().Where(p => p.CanWrite))
                Assert.True(body.Contains($"[{member.Name}]") || body.Contains($"[{member.Name[..^1]}]"), $"{table}.{member.Name}");
        }
    }
}
