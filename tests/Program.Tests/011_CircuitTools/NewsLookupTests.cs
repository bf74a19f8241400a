/*
 * Runs the news fetch against a local HTTP listener that answers its one request with an empty
 * JSON array. The fetch should therefore report nothing new, and the test can check the path it
 * asked for. The API base address points at the listener only for the test's duration and is
 * cleared in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CircuitTools.Helpers;
using CircuitTools.Initialization;
using Microsoft.Extensions.Configuration;
using SytaRa.Configuration;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class NewsLookupTests
{
    /// <summary>
    /// atnews behind the check: the news service that 010's locator registers is found and asked
    /// for the active news (here a listener on this machine answering none).
    /// </summary>
    [Fact]
    public void News_command_finds_the_registered_news_service_and_asks_the_news_host()
    {
        int port;
        // Binding to port 0 lets the system pick a free port. The probe is stopped again so the
        // HTTP listener can take that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        string? asked = null;
        // Serves a single request in the background, recording its path before replying, while the
        // fetch runs on the test thread.
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            asked = context.Request.Url!.AbsolutePath;
            var body = System.Text.Encoding.UTF8.GetBytes("[]");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        AlriMexApiSettings.ApiUrl = $"http://localhost:{port}";
        try
        {
            SytaRa.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());

            var result = NewsFetcher.FetchAndShow(NewsWindow.EP.InitJalnenexAppData, true);

            Assert.Equal(NewsFetcherResult.Outcomes.NothingNew, result.Outcome);
            // Waits up to five seconds for the handler to finish, so the recorded path is set
            // before it is compared.
            answer.Wait(5000);
            Assert.Equal("/v1/news/active", asked);
        }
        finally
        {
            AlriMexApiSettings.ApiUrl = null;
        }
    }
}
