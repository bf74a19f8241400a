using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using AlriMex.Bridge.Project;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Serves the assistant's tool set over a named pipe, as an MCP server, so a local assistant or
/// agent can use it. The pipe is open only to the current Windows user.
///
/// <para>Several programs may connect at once, each with its own MCP session.</para>
///
/// <para>Tool calls are serialised across all sessions: each takes the shared turn before it
/// runs.</para>
/// </summary>
internal sealed class LocalBridgeServer
{
    /// <summary>The most programs served at the same time. Each is served by its own task; a ninth
    /// waits, in the pipe, until a slot is free rather than being refused.</summary>
    internal const int MaxClients = 8;

    private readonly IReadOnlyList<AIFunction> _tools;
    private readonly string _instructions;
    private readonly SemaphoreSlim _oneAtATime;
    private readonly ProjectSession _session;
    private readonly IServiceProvider? _services;
    private readonly ILoggerFactory _loggerFactory;

    public LocalBridgeServer(IEnumerable<AITool> tools, string instructions,
        SemaphoreSlim oneAtATime, ProjectSession session, IServiceProvider? services,
        ILoggerFactory? loggerFactory)
    {
        // Only AIFunction tools are kept; any other AITool in the list is never offered over the
        // pipe.
        _tools = tools.OfType<AIFunction>().ToList();
        _instructions = instructions;
        _oneAtATime = oneAtATime;
        _session = session;
        _services = services;
        // A null factory becomes the no-op factory, so logging calls below never need a null
        // check.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    /// <summary>Serves clients until <paramref name="ct"/> is cancelled.</summary>
    public async Task ServeAsync(string pipeName, IAssistantLocalBridgeObserver? observer, CancellationToken ct)
    {
        // Checked before any pipe is made, so a blank name fails at once rather than inside the
        // pipe API.
        if (string.IsNullOrWhiteSpace(pipeName))
            throw new ArgumentException("A pipe name is required.", nameof(pipeName));

        var log = _loggerFactory.CreateLogger<LocalBridgeServer>();

        // Each connection is served in its own task and frees its slot when its client goes,
        // so a second program is answered while the first is still working.
        using var slots = new SemaphoreSlim(MaxClients, MaxClients);

        var sessions = new List<Task>();
        var first = true;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A slot for a client before one is accepted: a ninth program waits
                // here, in the pipe queue, until one of the open eight goes away.
                try
                {
                    await slots.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }

                NamedPipeServerStream pipe;
                try
                {
                    // Only the first instance asks for FirstPipeInstance, so a name already held
                    // by another process fails on the first try; later instances share the name
                    // with those already open.
                    pipe = CreatePipe(pipeName, first);
                    first = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The slot taken above is returned on every path that does not hand the pipe
                    // to a session task.
                    slots.Release();
                    // On the first instance the failure means the name is taken, so serving stops;
                    // later failures are retried after a pause.
                    if (first) throw; // the pipe name is already in use
                    log.LogWarning(ex, "Local bridge: could not open another pipe instance");
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                try
                {
                    // Waits for a client in the slot already held, so at most eight pipes are
                    // connected or waiting at any time.
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The pipe never reached a session task, so it and its slot are released here.
                    pipe.Dispose();
                    slots.Release();
                    if (ex is OperationCanceledException) break;
                    // Only pipe errors are retried; anything else ends the server after the
                    // running sessions finish.
                    if (ex is not IOException) throw;
                    log.LogWarning(ex, "Local bridge: the pipe failed while waiting for a client");
                    continue;
                }

                // Forget the sessions that have ended, so the list does not grow
                // without limit, and start this one.
                sessions.RemoveAll(t => t.IsCompleted);
                sessions.Add(Task.Run(async () =>
                {
                    try
                    {
                        // The serving token is passed in, so cancelling the server also ends each
                        // open session.
                        await ServeClientAsync(pipe, pipeName, observer, log, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        pipe.Dispose();
                        slots.Release();
                    }
                }, CancellationToken.None)); // always started, so the pipe and its slot are released
            }
        }
        finally
        {
            // Wait for the sessions still running to wind down before the slots go away.
            try { await Task.WhenAll(sessions).ConfigureAwait(false); }
            catch { /* each session reports its own ending */ }
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, string pipeName,
        IAssistantLocalBridgeObserver? observer, ILogger log, CancellationToken ct)
    {
        log.LogInformation("Local bridge: a client connected on {Pipe}", pipeName);

        var options = new McpServerOptions
        {
            ServerInfo = new Implementation
            {
                Name = "alrimex-assistant-local",
                Version = "0.3.1",
            },
            ServerInstructions = _instructions,
        };

        // Each connection gets its own tool wrappers with the same shared turn, project session
        // and observer, so calls stay serialised across sessions.
        options.ToolCollection = new McpServerPrimitiveCollection<McpServerTool>();
        foreach (var tool in _tools)
            options.ToolCollection.Add(McpServerTool.Create(new BridgedFunction(tool, _oneAtATime, _session, observer)));

        McpServer? server = null;
        try
        {
            var transport = new StreamServerTransport(pipe, pipe, "alrimex-assistant-local", _loggerFactory);
            server = McpServer.Create(transport, options, _loggerFactory, _services);
            // Started without awaiting so the client's name can be watched for while the session
            // runs.
            var run = server.RunAsync(ct);

            // Not awaited: it only reports, swallows its own errors and stops when the run ends.
            _ = ReportClientAsync(server, observer, run, ct);

            await run.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Turning the server off: not an error.
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Local bridge: the session ended with an error");
        }
        finally
        {
            if (server is not null)
            {
                // Errors while disposing are ignored so the observer still hears of the
                // disconnect.
                try { await server.DisposeAsync().ConfigureAwait(false); } catch { }
            }
            // An observer that throws must not stop the logging or the release of the pipe and
            // slot.
            try { observer?.OnClientDisconnected(); } catch { }
            log.LogInformation("Local bridge: the client disconnected");
        }
    }

    /// <summary>
    /// Reports the connected client once its name is known, which is not at the moment it
    /// connects: the name arrives with the MCP initialise exchange.
    /// </summary>
    private static async Task ReportClientAsync(McpServer server, IAssistantLocalBridgeObserver? observer,
        Task run, CancellationToken ct)
    {
        try
        {
            // The exchange is normally quick; give up quietly if the client never names itself,
            // or ends first.
            for (var i = 0; i < 100 && !run.IsCompleted && !ct.IsCancellationRequested; i++)
            {
                var info = server.ClientInfo;
                if (info is not null)
                {
                    observer?.OnClientConnected(info.Name, info.Version);
                    return;
                }

                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    private static NamedPipeServerStream CreatePipe(string pipeName, bool first)
    {
        // The only rule grants the current user full control, so no other account can open the
        // pipe.
        var security = new PipeSecurity();
        var user = WindowsIdentity.GetCurrent().User!;
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

        // MaxClients is the instance limit, matching the slot count, so a new instance can always
        // be made while a slot is free.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            MaxClients,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            0,
            0,
            security);
    }

    /// <summary>
    /// A shared tool as one connection sees it: the call takes the shared turn, and the call,
    /// its result and the project changes it made are reported to the observer.
    /// </summary>
    private sealed class BridgedFunction : DelegatingAIFunction
    {
        private readonly SemaphoreSlim _oneAtATime;
        private readonly ProjectSession _session;
        private readonly IAssistantLocalBridgeObserver? _observer;

        public BridgedFunction(AIFunction inner, SemaphoreSlim oneAtATime, ProjectSession session,
            IAssistantLocalBridgeObserver? observer) : base(inner)
        {
            _oneAtATime = oneAtATime;
            _session = session;
            _observer = observer;
        }

        protected override async ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments, CancellationToken cancellationToken)
        {
            // Waited before anything is reported, so the call, its writes and its result are never
            // interleaved with another session's.
            await _oneAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
            var failed = false;
            try
            {
                try { _observer?.OnToolCall(Name); } catch { }

                // Clear writes left from before, so only this call's changes are reported.
                _session?.TakeWrites();

                var raw = await base.InvokeCoreAsync(arguments, cancellationToken).ConfigureAwait(false);

                // A tool that answered with an MCP result as JSON: pass it on as a result, and
                // note whether it reports an error.
                if (raw is JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Object
                    && el.TryGetProperty("content", out _))
                {
                    // Only a JSON true counts as an error; a missing or non-boolean isError means
                    // success.
                    failed = el.TryGetProperty("isError", out var isError)
                        && isError.ValueKind == System.Text.Json.JsonValueKind.True;

                    // If the JSON does not read as a CallToolResult, the raw element is passed on
                    // unchanged.
                    if (System.Text.Json.JsonSerializer.Deserialize<CallToolResult>(
                            el.GetRawText(), McpJsonUtilities.DefaultOptions) is { } result)
                    {
                        raw = result;
                    }
                }
                else if (raw is string errorText && errorText.StartsWith("Error:", StringComparison.Ordinal))
                {
                    failed = true;
                }

                return raw;
            }
            catch
            {
                // A thrown call is reported as failed, then rethrown to the MCP server.
                failed = true;
                throw;
            }
            finally
            {
                // Report what this call wrote to the project.
                var written = _session?.TakeWrites();
                if (written is { Count: > 0 })
                    try { _observer?.OnProjectChanged(written); } catch { }

                try { _observer?.OnToolResult(Name, failed); } catch { }
                // Released last, after every report, so the next call cannot take writes this one
                // made.
                _oneAtATime.Release();
            }
        }
    }
}
