using System.Diagnostics;
using System.Net;
using AlriMex.Assistant.Contract;
using AlriMex.Assistant.Engine;
using Program.Tests.Bridge;
using Xunit;

namespace Program.Tests.Engine;

[CollectionDefinition("Engine starts", DisableParallelization = true)]
public class EngineStartsCollection { }

[Collection("Engine starts")] // the process's open handles are counted
public class EngineStartTests
{
    /// <summary>A host tool whose schema is a hidden string's placeholder is left out; the start goes on.</summary>
    [Fact]
    public async Task A_host_tool_whose_schema_cannot_be_read_is_left_out_of_the_start()
    {
        await using var engine = new AnthropicMessageEngine(new HttpStandIn());
        await engine.StartAsync(new AssistantEngineOptions
        {
            LicenseKey = "TEST-KEY",
            McpServer = BridgeGuardTests.NoLicenceServer(),
            HostTools =
            [
                new AssistantHostTool { Name = "drawing_info", InputSchema = "ln735276914", InvokeAsync = (_, _) => Task.FromResult("") },
                new AssistantHostTool { Name = "sheet_lookup", InvokeAsync = (_, _) => Task.FromResult("") },
            ],
        });

        Assert.Equal(31, engine.ToolCount);
    }

    /// <summary>A start that fails while listing the tools (a host tool without a schema) stops the in-process tool server it began.</summary>
    [Fact]
    public async Task A_start_that_fails_while_listing_tools_leaves_no_tool_server_open()
    {
        var options = new AssistantEngineOptions
        {
            LicenseKey = "TEST-KEY",
            McpServer = BridgeGuardTests.NoLicenceServer(),
            HostTools = [new AssistantHostTool { Name = "drawing_info", InputSchema = null!, InvokeAsync = (_, _) => Task.FromResult("") }],
        };
        async Task<int> HandlesAfterAFailedStart()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => new AnthropicMessageEngine(new HttpStandIn()).StartAsync(options));
            using var process = Process.GetCurrentProcess();
            return process.HandleCount;
        }

        // The first start loads what any start loads; the tool server's pipes would stay open after each
        // (handles of earlier tests may still close meanwhile).
        int first = await HandlesAfterAFailedStart();
        Assert.InRange(await HandlesAfterAFailedStart(), 0, first);
    }

    /// <summary>
    /// Without a key of its own the model is asked through the assistant service, with the signed-in
    /// user's token; with no service address known it goes to the model service, without the token.
    /// </summary>
    [Theory]
    [InlineData("https://assistant.example.invalid/assistant", "Bearer session-token")]
    [InlineData(null, null)]
    public async Task Without_a_key_the_session_token_goes_only_to_the_assistant_service(string? assistant, string? authorization)
    {
        var http = new HttpStandIn();
        await using var engine = new AnthropicMessageEngine(http);
        await engine.StartAsync(new AssistantEngineOptions
        {
            AssistantBaseUrl = assistant,
            CredentialProvider = _ => ValueTask.FromResult<string?>("session-token"),
            LicenseKey = "TEST-KEY",
            McpServer = BridgeGuardTests.NoLicenceServer(),
            Retries = 0,
        });

        var result = await engine.AskAsync("How many devices are on circuit 1?");

        Assert.Equal(AssistantStopReason.Error, result.StopReason);
        var request = http.Requests[0];
        Assert.StartsWith((assistant ?? "https://api.anthropic.com") + "/v1/messages", request.Uri);
        Assert.Equal(authorization, request.Authorization);
    }

    /// <summary>The model service's side: records each request and refuses it.</summary>
    private sealed class HttpStandIn : HttpMessageHandler
    {
        public List<(string Uri, string? Authorization)> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Requests) Requests.Add((request.RequestUri!.ToString(), request.Headers.Authorization?.ToString()));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = new StringContent("{\"type\":\"error\",\"error\":{\"type\":\"authentication_error\",\"message\":\"refused\"}}"),
            });
        }
    }
}
