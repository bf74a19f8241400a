using AlriMex.Bridge;
using AlriMex.Bridge.Project;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The bridge: an MCP server over stdio, serving the tools and resources of this assembly over the
// open project. Every tool checks the licence first (LicenseGate); --status prints that check.
var license = new LicenseGate();
if (args.Contains("--status"))
{
    Console.WriteLine(license.Check() ?? license.Summary);
    return;
}

var builder = Host.CreateApplicationBuilder(args);
// Standard output carries the protocol, so every log line goes to standard error.
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services
    .AddSingleton(license)
    .AddSingleton<ProjectSession>()
    .AddSingleton<CatalogGuard>()
    .AddSingleton<HostedCatalog>()
    .AddMcpServer(o => o.ServerInfo = new() { Name = BridgeInfo.Name, Version = BridgeInfo.Version })
    .WithStdioServerTransport()
    .WithToolsFromAssembly()
    .WithResourcesFromAssembly();
await builder.Build().RunAsync();
