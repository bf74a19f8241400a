/*
 * Resolves a provider's logo to a local PNG path. It serves the file from a per-user cache folder
 * when present, and otherwise downloads it once from the back end and saves it there. Invalid
 * codes and failed downloads yield null, while cancellation still propagates to the caller.
 */
using BelveTix.RequestQuote.Interfaces;
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelveTix.RequestQuote.Services
{
    public class ProviderLogoService : IProviderLogoService
    {
        private static readonly string LogosDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FireCAD",
            "ProviderLogos");

        // Only allow safe provider codes from the back-end (alphanumeric + hyphen)
        private static readonly Regex SafeProviderCodeRegex = new Regex(@"^[a-zA-Z0-9\-]+$", RegexOptions.Compiled);

        private readonly IHttpClientFactory _httpClientFactory;

        public ProviderLogoService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public async Task<string> GetProviderLogoPathAsync(string providerCode, CancellationToken cancellationToken = default)
        {
            // The code becomes both a file name and a URL path segment, so the pattern admits no
            // slash or dot and the path stays inside the cache folder.
            if (string.IsNullOrWhiteSpace(providerCode) || !SafeProviderCodeRegex.IsMatch(providerCode))
                return null;

            var logoPath = Path.Combine(LogosDirectory, $"{providerCode}.png");

            if (File.Exists(logoPath))
                return logoPath;

            try
            {
                var client = _httpClientFactory.CreateClient("BackendApi");
                var bytes = await client.GetByteArrayAsync($"api/v2/quote/provider-logo/{providerCode}/light", cancellationToken);

                // The folder may not exist before the first download; creating it does nothing
                // when it already exists.
                Directory.CreateDirectory(LogosDirectory);
                await File.WriteAllBytesAsync(logoPath, bytes, cancellationToken);
                return logoPath;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than logged so the caller sees it; every other
                // failure falls through to the warning and a null result.
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Warning(ex, "ProviderLogoService: Failed to download logo for '{Prov}'", providerCode);
                return null;
            }
        }
    }
}
