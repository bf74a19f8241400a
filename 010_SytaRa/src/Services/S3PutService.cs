/*
 * Uploads a local file in two steps. It asks the upload API for a presigned URL for the configured
 * bucket and project, then PUTs the file bytes to that URL. Each step uses its own named client
 * from the factory. Failures are logged and rethrown, so PutFileAsync either returns true or
 * throws.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using SytaRa.Options;

namespace SytaRa.Services;

public sealed class S3PutService : IPutFileService
{
    private readonly IHttpClientFactory _factory;
    private readonly string _bucket;
    private readonly ILogger<S3PutService> _logger;

    public S3PutService(IHttpClientFactory factory, IOptions<UploadOptions> uploadOptions, ILogger<S3PutService> logger)
    {
        _factory = factory;
        _bucket = uploadOptions.Value.Bucket;
        _logger = logger;
    }

    public async Task<bool> PutFileAsync(string filePath, string projectId, CancellationToken ct)
    {
        try
        {
            using HttpClient apiClient = _factory.CreateClient("upload-api");

            // Relative path, resolved against the upload-api client's base address. Both query
            // values are URI-escaped, so a project of "a b" is sent as a%20b.
            string presignUrl =
                $"Project/upload-url" +
                $"?bucket={Uri.EscapeDataString(_bucket)}" +
                $"&project={Uri.EscapeDataString(projectId!)}";

            HttpResponseMessage resp = await apiClient.GetAsync(presignUrl, ct);
            resp.EnsureSuccessStatusCode();

            await using Stream respBody = await resp.Content.ReadAsStreamAsync(ct);
            using JsonDocument doc = await JsonDocument.ParseAsync(respBody, cancellationToken: ct);

            // GetProperty throws if "url" is absent; the ?? only covers a "url" that is present
            // but JSON null.
            string s3Url = doc.RootElement.GetProperty("url").GetString()
                           ?? throw new InvalidOperationException("API response missing 'url'.");

            await UploadToS3Async(s3Url, filePath, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PutFileAsync failed.");
            // Rethrown after logging, so callers get the original exception rather than false.
            throw;
        }
    }

    private async Task UploadToS3Async(string presignedUrl, string filePath, CancellationToken ct)
    {
        using HttpClient s3Client = _factory.CreateClient("s3-upload");

        await using FileStream fs = File.OpenRead(filePath);
        using StreamContent content = new StreamContent(fs);

        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The explicit length sends the file stream with a fixed Content-Length rather than
        // chunked encoding.
        content.Headers.ContentLength = fs.Length;

        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, presignedUrl)
        {
            Content = content
        };

        req.Headers.ExpectContinue = false; // S3 doesn't need 'Expect: 100-continue'.

        // ResponseHeadersRead returns as soon as headers arrive; only the status is checked and
        // the body is never read.
        HttpResponseMessage resp = await s3Client.SendAsync(
            req,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        resp.EnsureSuccessStatusCode();
    }

}
